/*
 * Runs the worker on compress jobs over recordings made by ffmpeg and checks the results with
 * ffprobe. The checks cover the codec and duration, one output per profile, what happens with a
 * missing profile or none, and the properties and exceptions of FilePropertyProvider.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using DCut.Api;
using DCut.Core;
using Xunit;

namespace DCut.Tests
{
    public class CompressTests : InstallFolderTest
    {
        [Fact]
        public void CompressJobWritesWmvOfTheSourceDuration()
        {
            string source = Media.Make("compress.dvr-ms", 6, "Compressed");
            string destination = Install.Dir + "\\Unedited\\compress.wmv";

            Assert.Equal(0, Media.Run(Media.Job(source, destination, true, new[] { Media.DefaultProfile })));

            Assert.Contains("codec_name=wmv2", Media.Probe(destination));
            // The source is 6 seconds long, and one second either way is accepted.
            Assert.InRange(Media.Duration(destination), 5, 7);

            DvrmsCompressor compressor = new DvrmsCompressor();
            compressor.SetSourceFile(source);
            compressor.SetDestFile(Media.Folder + "\\again.wmv");
            compressor.SetProfileFile(Media.DefaultProfile);
            compressor.Start();
            // A Stop right after Start must leave IsRunning false. The second Start then checks
            // that the compressor runs again to the end after a stop.
            compressor.Stop();
            Assert.False(compressor.IsRunning);
            compressor.Start();
            while (compressor.IsRunning) System.Threading.Thread.Sleep(200);
            compressor.Stop();
            Assert.InRange(Media.Duration(Media.Folder + "/again.wmv"), 5, 7);
        }

        [Fact]
        public void CompressJobWithTwoProfilesWritesAFileForEach()
        {
            string source = Media.Make("profiles.dvr-ms", 6, "Profiles");
            string small = Path.Combine(Media.Folder, "Small.prx");
            // The copy differs only in bitrate, 500000 against 20000, so its output must be the
            // smaller one.
            File.WriteAllText(small, File.ReadAllText(Media.Unix(Media.DefaultProfile)).Replace("bitrate=\"500000\"", "bitrate=\"20000\""));
            string destination = Install.Dir + "\\Unedited\\profiles.wmv";

            Job job = Media.Job(source, destination, true, new[] { Media.DefaultProfile, small });
            job.DeleteSourceFile = true;

            Assert.Equal(0, Media.Run(job));

            // With two profiles, each output gets the profile's file name as a suffix, for example
            // profiles_DCutDefault.wmv and profiles_Small.wmv, and nothing is written at the
            // destination itself.
            FileInfo large = new FileInfo(Install.Dir + "/Unedited/profiles_DCutDefault.wmv");
            Assert.True(large.Length > new FileInfo(Install.Dir + "/Unedited/profiles_Small.wmv").Length);
            Assert.False(File.Exists(Media.Unix(destination)));
            // DeleteSourceFile removes the recording once the job is done.
            Assert.False(File.Exists(Media.Unix(source)));
        }

        [Fact]
        public void JobWithAMissingProfileTakesTheDefaultOne()
        {
            string source = Media.Make("fallback.dvr-ms", 3, "Fallback");
            string destination = Install.Dir + "\\Unedited\\fallback.wmv";

            // The first profile file does not exist, and the job must still give wmv2 output.
            Assert.Equal(0, Media.Run(Media.Job(source, destination, true, new[] { Media.Folder + "/missing.prx", Media.DefaultProfile })));

            Assert.Contains("codec_name=wmv2", Media.Probe(destination));
            File.Delete(Media.Unix(destination));
            // A null profile list must also succeed.
            Assert.Equal(0, Media.Run(Media.Job(source, destination, true, null)));
            Assert.Contains("codec_name=wmv2", Media.Probe(destination));
        }

        [Fact]
        public void FilePropertiesComeFromTheFileOrFail()
        {
            string source = Media.Make("properties.dvr-ms", 4, "Properties");
            FilePropertyProvider provider = new FilePropertyProvider();

            NameValueCollection properties = provider.GetFileProperties(source);

            // The duration comes back in milliseconds: a 4-second file gives 3900 to 4200.
            Assert.InRange(Int64.Parse(properties["Duration"]), 3900, 4200);
            Assert.Equal("Properties", properties["Title"]);
            Assert.Equal("Drama", properties["Genre"]);
            Assert.Equal("Pilot", properties["SubTitle"]);
            Assert.Equal("", properties["SubTitleDescription"]);
            string text = Path.Combine(Media.Folder, "notes.txt");
            File.WriteAllText(text, "not media");
            // A file that exists but is not media gives ArgumentException, and a missing file
            // gives FileNotFoundException.
            Assert.Throws<ArgumentException>(() => provider.GetFileProperties(text));
            Assert.Throws<FileNotFoundException>(() => provider.GetFileProperties(text + ".missing"));
        }
    }
}
