/*
 * Integration tests that call the running DCut service through the IDCut proxy and assert on its
 * replies, its registry values and the files its jobs write. Every test class in the "Service"
 * collection shares one ServiceFixture, so the service process is started once and its state
 * carries across tests; the configuration test restores what it changes for that reason. Tests
 * that depend on background work poll with ServiceFixture.WaitFor, which gives up after 120 checks
 * half a second apart.
 */
using System;
using System.IO;
using DCut.Api;
using Microsoft.Win32;
using Xunit;

namespace DCut.Tests
{
    [Collection("Service")]
    public class ServiceTests
    {
        private readonly IDCut service;
        /// <summary>
        /// Recordings made in this folder are the ones the tests expect GetAvailableFiles to report
        /// and rules to pick up.
        /// </summary>
        private readonly string recordings = Install.Dir + "/Recorded TV";

        public ServiceTests(ServiceFixture fixture)
        {
            service = fixture.Service;
        }

        [Fact]
        public void FilesOfEachKindAreListedWithTheirProperties()
        {
            string dvrms = Media.Make(recordings, "listed.dvr-ms", 2, "Listed");
            string wmv = Media.Make(recordings, "listed.wmv", 2, "Listed Wmv");

            // With false only the dvr-ms recording is listed, and the wmv appears only when true
            // is passed.
            Assert.Contains(dvrms, service.GetAvailableFiles(false));
            Assert.DoesNotContain(wmv, service.GetAvailableFiles(false));
            Assert.Contains(wmv, service.GetAvailableFiles(true));
            Assert.Equal("Listed Wmv", service.GetFileProperties(wmv)["Title"]);
            Assert.True(ServiceProxy.IsLocalDcutServiceRunning());
        }

        [Fact]
        public void AddedCompressJobIsRunAndLinksSourceAndDestination()
        {
            string source = Media.Make("queued.dvr-ms", 3, "Queued");
            // The mixed separators are kept as written, because the later Equal check needs
            // GetLinkedFiles to return this exact string.
            string destination = Install.Dir + "/Unedited\\queued.wmv";

            service.AddJob(source, destination, true, false, new Segment[0], new[] { Media.DefaultProfile }, false, true);

            // The job runs in the background, so the test waits for the source to gain linked
            // files before probing the output.
            Assert.True(ServiceFixture.WaitFor(() => service.GetLinkedFiles(source).Length > 0));
            Assert.Contains("codec_name=wmv2", Media.Probe(destination));
            Assert.Equal(new[] { source, destination }, service.GetLinkedFiles(source));
        }

        [Fact]
        public void LinkedFilesAreKeptInGroups()
        {
            // Unlinking b leaves a and c in one group. Linking c with d then moves c out, which
            // leaves a on its own, and a file alone in a group reports no links.
            service.LinkFiles(new[] { "a", "b", "c" });
            service.UnlinkFile("b");
            Assert.Equal(new[] { "a", "c" }, service.GetLinkedFiles("c"));
            Assert.Empty(service.GetLinkedFiles("b"));

            service.LinkFiles(new[] { "c", "d" });
            Assert.Empty(service.GetLinkedFiles("a"));
            Assert.Equal(new[] { "c", "d" }, service.GetLinkedFiles("c"));
            service.UnlinkFile("d");
            Assert.Empty(service.GetLinkedFiles("c"));
        }

        [Fact]
        public void ConfigurationIsSetAndGivenBack()
        {
            Configuration original = service.GetConfiguration();
            Configuration changed = service.GetConfiguration();
            changed.ShouldDeleteSourceFile = true;
            changed.TraceLevel = 3;
            changed.EditedFileDestinationPath = Media.Folder;
            changed.DefaultProfiles = new[] { Media.DefaultProfile, "/elsewhere/other.prx" };
            // The finally block restores the original settings so that later tests on the shared
            // service see them unchanged.
            try
            {
                service.SetConfiguration(changed);
                Configuration back = service.GetConfiguration();

                Assert.True(back.ShouldDeleteSourceFile);
                Assert.Equal(3u, back.TraceLevel);
                Assert.Equal(Media.Folder, back.EditedFileDestinationPath);
                Assert.Equal(changed.DefaultProfiles, back.DefaultProfiles);
                // Checks that the saved values file under the install's registry folder holds the
                // DCutDefault.prx string entry.
                Assert.Contains("<string>DCutDefault.prx</string>", File.ReadAllText(Install.Dir + "/registry/LocalMachine/software/dcut/values.xml"));
            }
            finally
            {
                service.SetConfiguration(original);
            }

            // With the trace-level value deleted, both the core and the API configuration managers
            // must report 0; the value is then written back as 0.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(DCut.Core.ConfigurationManager.DCutRegistryLocation, true))
            {
                key.DeleteValue(DCut.Core.ConfigurationManager.TraceLevelKey);
                try
                {
                    Assert.Equal(0u, DCut.Core.ConfigurationManager.Instance.GetConfiguration().TraceLevel);
                    Assert.Equal(0u, DCut.Api.ConfigurationManager.Instance.GetConfiguration().TraceLevel);
                }
                finally
                {
                    key.SetValue(DCut.Core.ConfigurationManager.TraceLevelKey, 0);
                }
            }
        }

        [Fact]
        public void RuleCompressesMatchingRecordingsWrittenAfterItsLastRun()
        {
            // This recording exists before the rule is added, so the rule must leave it
            // uncompressed.
            Media.Make(recordings, "older-ruled.dvr-ms", 2, "Older");
            Rule rule = new Rule { FileNameFilter = "-ruled", DestinationPath = Install.Dir + "/Edited", Profiles = new[] { Media.DefaultProfile }, Description = "Compress" };
            string newer = Install.Dir + "/Edited/newer-ruled.wmv";
            File.Delete(newer);

            service.AddRule(rule);
            // The rule is found again by its filter, because its ID and FilePath are assigned by
            // the service.
            Rule added = Array.Find(service.GetRules(), r => r.FileNameFilter == "-ruled");
            Media.Make(recordings, "newer-ruled.dvr-ms", 2, "Newer");
            // This name lacks "-ruled", so the rule must not produce a file for it.
            Media.Make(recordings, "newer-other.dvr-ms", 2, "Other");

            Assert.NotEqual(Guid.Empty, added.ID);
            Assert.NotNull(added.FilePath);
            Assert.True(ServiceFixture.WaitFor(() => File.Exists(newer)));
            Assert.False(File.Exists(Install.Dir + "/Edited/older-ruled.wmv"));
            Assert.False(File.Exists(Install.Dir + "/Edited/newer-other.wmv"));
            // Removing the rule keeps it from acting on recordings made by later tests.
            service.RemoveRule(added.ID);
            Assert.DoesNotContain(service.GetRules(), r => r.ID == added.ID);
        }
    }
}
