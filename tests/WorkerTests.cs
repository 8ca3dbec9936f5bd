/*
 * Runs the worker executable directly with a bad job path and checks the -1 exit code together
 * with the error text in its output and in the install log. These tests sit outside the "Service"
 * collection, so no ServiceFixture is started for them, and the proxy is expected to report that
 * the service is not running.
 */
using System;
using System.IO;
using DCut.Api;
using Xunit;

namespace DCut.Tests
{
    public class WorkerTests : InstallFolderTest
    {
        [Fact]
        public void WithoutJobPathExitsWithError()
        {
            string output;
            Assert.Equal(-1, Install.Run(Path.Combine(Install.Dir, "DCutWorker.exe"), "", out output));
            Assert.Contains("Invalid Arguments Specified", output);
            Assert.Contains("Invalid Arguments Specified", Install.LogText());
        }

        [Fact]
        public void WithMissingJobFileExitsWithError()
        {
            string output;
            Assert.Equal(-1, Install.Run(Path.Combine(Install.Dir, "DCutWorker.exe"), "\"" + Guid.NewGuid() + ".xml\"", out output));
            Assert.Contains("FileNotFoundException", output);
        }

        [Fact]
        public void ServiceIsNotSeenRunningWhenItIsNot()
        {
            Assert.False(ServiceProxy.IsLocalDcutServiceRunning());
        }
    }
}
