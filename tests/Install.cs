using System;
using System.Diagnostics;
using System.IO;

namespace DCut.Tests
{
    /// <summary>
    /// The tests run from the install folder, as every program starts there; the runner starts
    /// them in their own folder, so the install folder is taken from the settings' place in it.
    /// </summary>
    public abstract class InstallFolderTest
    {
        static InstallFolderTest()
        {
            Directory.SetCurrentDirectory(Install.Dir);
        }
    }

    public static class Install
    {
        public static readonly string Dir = Path.GetDirectoryName(Path.GetFullPath(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH")));

        public static string LogText()
        {
            string log = Path.Combine(Dir, "Log.txt");
            return File.Exists(log) ? File.ReadAllText(log) : string.Empty;
        }

        /// <summary>Runs a program of the install folder to its end; gives its exit code as the signed byte the process returned.</summary>
        public static int Run(string program, string arguments)
        {
            string output;
            return Run(program, arguments, out output);
        }

        public static int Run(string program, string arguments, out string output)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Dir };
            using (Process p = Process.Start(info))
            {
                p.ErrorDataReceived += (s, e) => { };
                p.BeginErrorReadLine();
                output = p.StandardOutput.ReadToEnd();
                if (!p.WaitForExit(300000)) { p.Kill(); throw new TimeoutException(program + " " + arguments); }
                return (sbyte)p.ExitCode;
            }
        }
    }
}
