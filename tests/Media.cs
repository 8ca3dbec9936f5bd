using System;
using System.Globalization;
using System.IO;
using DCut.Api;
using DCut.Core;

namespace DCut.Tests
{
    /// <summary>
    /// Test media made with ffmpeg, and jobs run by the worker. Paths are given as the service
    /// gives them: an absolute folder, "\", the file name.
    /// </summary>
    public static class Media
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "dcut-tests");
        public static string DefaultProfile { get { return Install.Dir + "\\DCutDefault.prx"; } }

        /// <summary>Makes an ASF file of wmv2 video and wmav2 audio, with a keyframe each second.</summary>
        public static string Make(string folder, string name, int seconds, string title, string tags = "")
        {
            Directory.CreateDirectory(folder);
            string arguments = String.Format("-v error -y -f lavfi -i testsrc=duration={0}:size=160x120:rate=10 -f lavfi -i sine=duration={0} -g 10 -c:v wmv2 -c:a wmav2 -metadata title=\"{1}\" -metadata genre=Drama -metadata WM/SubTitle=Pilot {3} -f asf \"{2}\"", seconds, title, Path.Combine(folder, name), tags);
            Assert0(Install.Run("ffmpeg", arguments));
            return folder + "\\" + name;
        }

        public static string Make(string name, int seconds, string title, string tags = "")
        {
            return Make(Folder, name, seconds, title, tags);
        }

        public static string Unix(string path)
        {
            return path.Replace('\\', '/');
        }

        /// <summary>ffprobe's lines on the format and streams of a file, or empty when it can not read it.</summary>
        public static string Probe(string path)
        {
            string output;
            Install.Run("ffprobe", "-v error -show_entries format=duration:format_tags:stream=codec_name -of default=nw=1 \"" + Unix(path) + "\"", out output);
            return output;
        }

        public static double Duration(string path)
        {
            foreach (string line in Probe(path).Split('\n'))
                if (line.StartsWith("duration=")) return Double.Parse(line.Substring(9), CultureInfo.InvariantCulture);
            return 0;
        }

        public static Job Job(string source, string destination, bool compress, string[] profiles, params Segment[] segments)
        {
            return new Job { SourceFilePath = source, DestinationFilePath = destination, CompressFile = compress, CutFile = segments.Length > 0, Segments = segments, Profiles = profiles };
        }

        /// <summary>Runs the worker on the job as the service does; gives its exit code.</summary>
        public static int Run(Job job)
        {
            string output;
            return Run(job, out output);
        }

        public static int Run(Job job, out string output)
        {
            string jobFile = Path.Combine(Folder, Guid.NewGuid() + ".xml");
            Directory.CreateDirectory(Folder);
            job.WriteToXML(jobFile);
            return Install.Run(Path.Combine(Install.Dir, "DCutWorker.exe"), "\"" + jobFile + "\"", out output);
        }

        static void Assert0(int exitCode)
        {
            if (exitCode != 0) throw new InvalidOperationException("ffmpeg failed");
        }
    }
}
