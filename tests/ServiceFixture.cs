using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using DCut.Api;
using Xunit;

namespace DCut.Tests
{
    /// <summary>
    /// Starts the service as the README does, for the tests of one collection, and stops it after them.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        private Process service;

        public ServiceFixture()
        {
            Directory.SetCurrentDirectory(Install.Dir);
            service = Process.Start(new ProcessStartInfo(Path.Combine(Install.Dir, "DCutService")) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Install.Dir });
            service.OutputDataReceived += (s, e) => { };
            service.BeginOutputReadLine();
            for (int i = 0; ; i++)
            {
                try
                {
                    ServiceProxy.GetService().GetConfiguration();
                    return;
                }
                catch (Exception)
                {
                    if (i == 100) throw;
                    Thread.Sleep(300);
                }
            }
        }

        public IDCut Service { get { return ServiceProxy.GetService(); } }

        /// <summary>Waits up to a minute for a file that a job writes.</summary>
        public static bool WaitFor(Func<bool> done)
        {
            for (int i = 0; i < 120 && !done(); i++) Thread.Sleep(500);
            return done();
        }

        public void Dispose()
        {
            service.Kill();
            service.WaitForExit();
        }
    }

    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
