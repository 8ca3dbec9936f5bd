using System;
using System.IO;
using System.Linq;
using DCut.Api;
using DCut.Control;
using Xunit;

namespace DCut.Tests
{
    /// <summary>
    /// Tests in one xUnit collection run one at a time; these share the Recorded TV folder and the
    /// service's configuration.
    /// </summary>
    [Collection("Service")]
    public class ControlTests
    {
        private readonly string recordings = Install.Dir + "/Recorded TV";

        [Fact]
        public void ExampleListsTheRecordingsOfEachKindWithTheirProperties()
        {
            string dvrms = Media.Make(recordings, "page.dvr-ms", 2, "Page");
            string wmv = Media.Make(recordings, "page.wmv", 2, "Page Wmv");
            File.WriteAllText(recordings + "/bad.dvr-ms", "not media");
            string dvrmsList, wmvList;

            try
            {
                Assert.Equal(0, Install.Run(Path.Combine(Install.Dir, "DCutExample.exe"), "dvr-ms", out dvrmsList));
            }
            finally
            {
                // Deleted right after the dvr-ms listing so no other test lists the bad file.
                File.Delete(recordings + "/bad.dvr-ms");
            }
            Assert.Equal(0, Install.Run(Path.Combine(Install.Dir, "DCutExample.exe"), "wmv", out wmvList));

            Assert.Contains("\n    Unable to load properties for specified file\nParameter name: " + recordings + "\\bad.dvr-ms\n", dvrmsList);
            // The extra line is bad.dvr-ms, listed by the example but already deleted when the
            // folder is counted here.
            Assert.Equal(Directory.GetFiles(recordings, "*.dvr-ms").Length + 1, dvrmsList.Split('\n').Count(line => line.StartsWith(recordings)));
            Assert.Contains(dvrms + "\n    Duration: 2", dvrmsList);
            Assert.Contains("    Title: Page\n", dvrmsList);
            Assert.DoesNotContain(wmv, dvrmsList);
            Assert.Contains(wmv, wmvList);
            Assert.Contains("    Title: Page Wmv\n", wmvList);
            Assert.DoesNotContain(dvrms, wmvList);
        }

        [Fact]
        public void ExampleQueuesACutAndCompressOfTheChosenRecording()
        {
            Media.Make(recordings, "example.dvr-ms", 8, "Example");
            string edited = Install.Dir + "/Edited/example.wmv";
            File.Delete(edited);
            string output;

            // Keeping 1-3 s and 4-6 s of the 8 s recording leaves 4 s.
            Assert.Equal(0, Install.Run(Path.Combine(Install.Dir, "DCutExample.exe"), "dvr-ms example.dvr-ms true 1 3 4 6", out output));

            Assert.Contains("Queued", output);
            Assert.True(ServiceFixture.WaitFor(() => File.Exists(edited)));
            Assert.Contains("codec_name=wmv2", Media.Probe(edited));
            Assert.InRange(Media.Duration(edited), 3.5, 4.5);

            string source = Media.Make(recordings, "inplace.wmv", 8, "In Place");
            IDCut service = ServiceProxy.GetService();
            // Two separate reads, so changing one leaves the other to restore in the finally.
            Configuration original = service.GetConfiguration(), changed = service.GetConfiguration();
            // With the edited destination set to the recordings folder the cut replaces the
            // source, so the source's duration is polled.
            changed.EditedFileDestinationPath = recordings;
            service.SetConfiguration(changed);
            try
            {
                Assert.Equal(0, Install.Run(Path.Combine(Install.Dir, "DCutExample.exe"), "wmv inplace.wmv false 1 3 4 6"));
                Assert.True(ServiceFixture.WaitFor(() => { double seconds = Media.Duration(source); return seconds > 3.5 && seconds < 4.5; }));
            }
            finally
            {
                service.SetConfiguration(original);
                File.Delete(Media.Unix(source));
            }
        }

        [Fact]
        public void ErrorsAreGivenByGetLastError()
        {
            string wmv = Media.Make(recordings, "nothing.wmv", 2, "Nothing");
            DCutControl control = new DCutControl();

            // A wmv to compress with no segments makes a job with no tasks.
            Assert.False(control.QueueFile(wmv, true));
            Assert.Contains("Job contains no tasks", control.GetLastError());
            // Equal start and end is refused as well.
            Assert.Throws<ArgumentOutOfRangeException>(() => control.AddSegment(5, 5));
            Assert.Contains("can not be greater than end time", control.GetLastError());
            // Straight on IUnknown, unlike Windows' IWMHeaderInfo3, which extends IWMHeaderInfo2,
            // so slots differ.
            control.Dispose();
        }
    }
}
