/*
 * Runs cut jobs through the worker. A dvr-ms cut joins the kept segments, carries over the title,
 * drops WM/WMRVEndTime and clears its temporary files. A wmv cut joins its segments, deletes its
 * .segments file and also accepts a source path relative to the install folder. A non-media source
 * gives exit code -1, a logged error and no output.
 */
using System;
using System.IO;
using DCut.Api;
using Xunit;

namespace DCut.Tests
{
    public class CutTests : InstallFolderTest
    {
        [Fact]
        public void DvrmsCutJobJoinsTheSegmentsWithTheSourceTitle()
        {
            string source = Media.Make("cut.dvr-ms", 12, "Cut Show", "-metadata WM/WMRVEndTime=123");
            string destination = Install.Dir + "\\Edited\\cut.dvr-ms";
            // leftOver has the shape of a temporary file, a GUID followed by _old.wmv, and must be
            // deleted. kept does not have that shape and must survive.
            string leftOver = Install.Dir + "/Temp/" + Guid.NewGuid() + "_old.wmv", kept = Install.Dir + "/Temp/kept.txt";
            File.WriteAllText(leftOver, "");
            File.WriteAllText(kept, "");

            Assert.Equal(0, Media.Run(Media.Job(source, destination, false, new[] { Media.DefaultProfile }, new Segment(1, 4), new Segment(6, 10))));

            // Segments 1 to 4 and 6 to 10 keep 3 + 4 = 7 seconds of the 12.
            Assert.InRange(Media.Duration(destination), 6.5, 7.5);
            string tags = Media.Probe(destination);
            Assert.Contains("TAG:title=Cut Show", tags);
            Assert.DoesNotContain("WMRVEndTime", tags);
            // No *_?.dvr-ms segment files may be left in Temp.
            Assert.Empty(Directory.GetFiles(Install.Dir + "/Temp", "*_?.dvr-ms"));
            Assert.False(File.Exists(leftOver));
            Assert.True(File.Exists(kept));
        }

        [Fact]
        public void WmvCutJobJoinsTheSegmentsAndDeletesTheSegmentsFile()
        {
            string source = Media.Make("wmvcut.wmv", 12, "Wmv Cut");
            string destination = Install.Dir + "\\Edited\\wmvcut.wmv";

            Assert.Equal(0, Media.Run(Media.Job(source, destination, false, new[] { Media.DefaultProfile }, new Segment(1, 4), new Segment(6, 10))));

            Assert.InRange(Media.Duration(destination), 6.5, 7.5);
            Assert.False(File.Exists(Install.Dir + "/Edited/wmvcut.segments"));

            File.Move(Media.Unix(source), Install.Dir + "/relative.wmv");
            try
            {
                // The relative path is taken against the worker's working folder, which
                // Install.Run sets to the install folder.
                Assert.Equal(0, Media.Run(Media.Job("relative.wmv", destination, false, new[] { Media.DefaultProfile }, new Segment(2, 4))));
            }
            finally
            {
                File.Delete(Install.Dir + "/relative.wmv");
            }
            // One segment from 2 to 4 seconds gives about 2 seconds.
            Assert.InRange(Media.Duration(destination), 1.5, 2.5);
        }

        [Theory]
        [InlineData("broken.dvr-ms", "An error occurred while editing a DVR-MS File")]
        [InlineData("broken.wmv", "Cut of file failed.")]
        public void CutJobOfAFileThatIsNotMediaFails(string name, string error)
        {
            Directory.CreateDirectory(Media.Folder);
            File.WriteAllText(Path.Combine(Media.Folder, name), "not media");
            string destination = Install.Dir + "\\Edited\\" + name;
            string output;

            // Install.Run casts the exit code to sbyte, so the worker's -1 compares equal here.
            Assert.Equal(-1, Media.Run(Media.Job(Media.Folder + "\\" + name, destination, false, new[] { Media.DefaultProfile }, new Segment(1, 4)), out output));

            Assert.Contains(error, output);
            Assert.Contains(error, Install.LogText());
            Assert.False(File.Exists(Media.Unix(destination)));
        }
    }
}
