using System;
using System.Collections.Generic;
using System.IO;
using DCut.Control;
using Xunit;

namespace DCut.Tests
{
    [Collection("Service")]
    public class ControlTests
    {
        private readonly string recordings = Install.Dir + "/Recorded TV";

        private static List<string> Files(DCutControl control, bool wmvFiles)
        {
            control.LoadFileList(wmvFiles);
            List<string> files = new List<string>();
            for (int i = 0; i < control.GetFileCount(); i++) files.Add(control.GetFile(i));
            return files;
        }

        [Fact]
        public void FileListsGiveTheRecordingsOfEachKindWithTheirProperties()
        {
            string dvrms = Media.Make(recordings, "page.dvr-ms", 2, "Page");
            string wmv = Media.Make(recordings, "page.wmv", 2, "Page Wmv");
            DCutControl control = new DCutControl();

            Assert.Contains(dvrms, Files(control, false));
            Assert.Contains("Title", control.GetFilePropertyNames(dvrms));
            Assert.Equal("Page", control.GetFileProperty(dvrms, "Title"));
            List<string> wmvFiles = Files(control, true);
            Assert.Contains(wmv, wmvFiles);
            Assert.DoesNotContain(dvrms, wmvFiles);
            control.Dispose();
        }

        [Fact]
        public void ExampleQueuesACutAndCompressOfTheChosenRecording()
        {
            Media.Make(recordings, "example.dvr-ms", 8, "Example");
            string edited = Install.Dir + "/Edited/example.wmv";
            File.Delete(edited);
            string output;

            Assert.Equal(0, Install.Run(Path.Combine(Install.Dir, "DCutExample.exe"), "dvr-ms example.dvr-ms true 1 3 4 6", out output));

            Assert.Contains("Queued", output);
            Assert.True(ServiceFixture.WaitFor(() => File.Exists(edited)));
            Assert.Contains("codec_name=wmv2", Media.Probe(edited));
            Assert.InRange(Media.Duration(edited), 3.5, 4.5);
        }

        [Fact]
        public void ErrorsAreGivenByGetLastError()
        {
            string wmv = Media.Make(recordings, "nothing.wmv", 2, "Nothing");
            DCutControl control = new DCutControl();

            Assert.False(control.QueueFile(wmv, true));
            Assert.Contains("Job contains no tasks", control.GetLastError());
            Assert.Throws<ArgumentOutOfRangeException>(() => control.AddSegment(5, 5));
            Assert.Contains("can not be greater than end time", control.GetLastError());
            control.Dispose();
        }
    }
}
