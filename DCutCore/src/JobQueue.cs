using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Threading;

using DCut.Api;

namespace DCut.Core
{
    /// <summary>
    /// Keeps the queued jobs as XML files in a folder and runs them one at a time, oldest
    /// <see cref="Job.CreationDate"/> first, each in its own DCutWorker process.
    /// </summary>
    public class JobQueue
    {
        private const string WorkerCommandName = "DCutWorker.exe";

        private string jobFolder;
        private ArrayList jobs = new ArrayList();
        private object syncRoot = new object();
        private AutoResetEvent jobAdded = new AutoResetEvent(false);

        /// <summary>
        /// Creates a queue over the given folder, taking up the job files left in it.
        /// </summary>
        /// <param name="jobFolder">The folder that holds the job files.</param>
        public JobQueue(string jobFolder)
        {
            this.jobFolder = jobFolder;
            Directory.CreateDirectory(jobFolder);

            foreach (string file in Directory.GetFiles(jobFolder, "*.xml"))
            {
                try
                {
                    jobs.Add(Job.ReadFromXML(file));
                }
                catch (Exception e)
                {
                    Log.Instance.LogMessage(LogLevel.Error, "Unable to load job file {0}: {1}", file, e);
                }
            }
        }

        /// <summary>
        /// Starts running the queued jobs on a background thread.
        /// </summary>
        public void Start()
        {
            Thread runner = new Thread(new ThreadStart(this.RunJobs));
            runner.IsBackground = true;
            runner.Start();
        }

        /// <summary>
        /// Writes the job to its file and queues it.
        /// </summary>
        /// <returns>The JobID of the job.</returns>
        public Guid Add(Job job)
        {
            job.WriteToXML(jobFolder + "\\" + job.JobID + ".xml");
            lock (syncRoot)
            {
                jobs.Add(job);
            }
            jobAdded.Set();

            return job.JobID;
        }

        private void RunJobs()
        {
            while (true)
            {
                Job next = null;
                lock (syncRoot)
                {
                    foreach (Job job in jobs)
                        if (next == null || job.CreationDate < next.CreationDate) next = job;
                }

                if (next == null)
                {
                    jobAdded.WaitOne();
                    continue;
                }

                RunJob(next);
                lock (syncRoot)
                {
                    jobs.Remove(next);
                }
            }
        }

        /// <summary>
        /// Runs the worker on the job file and deletes the file once the worker has exited.
        /// </summary>
        private void RunJob(Job job)
        {
            try
            {
                string arguments = String.Format("\"{0}\" {1}", job.FilePath, Process.GetCurrentProcess().Id);
                Log.Instance.LogMessage(LogLevel.Info, "Starting {0} {1}", WorkerCommandName, arguments);

                // Joined with Path.Combine: Mono takes a program's folder from the path it is started by.
                ProcessStartInfo processInfo = new ProcessStartInfo(Path.Combine(ConfigurationManager.InstallPath, WorkerCommandName), arguments);
                processInfo.UseShellExecute = false;
                using (Process worker = Process.Start(processInfo))
                {
                    worker.WaitForExit();
                    Log.Instance.LogMessage(LogLevel.Info, "Job file {0} done, worker exit code {1}", job.FilePath, worker.ExitCode);
                }

                File.Delete(job.FilePath);
            }
            catch (Exception e)
            {
                Log.Instance.LogMessage(LogLevel.Error, "Unable to run job file {0}: {1}", job.FilePath, e);
            }
        }
    }
}
