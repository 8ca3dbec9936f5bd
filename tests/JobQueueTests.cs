/*
 * Checks that a JobQueue started over a folder of leftover job files runs them oldest CreationDate
 * first and deletes each file after its worker exits.
 */
using System;
using System.IO;
using DCut.Core;
using Xunit;

namespace DCut.Tests
{
    public class JobQueueTests : InstallFolderTest
    {
        [Fact]
        public void JobFilesLeftInTheFolderRunOldestFirstAndAreDeleted()
        {
            string folder = Path.Combine(Media.Folder, "Jobs" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            string source = Media.Make("queue.dvr-ms", 2, "Queue");
            string newer = Install.Dir + "/Unedited/queue-newer.wmv", older = Install.Dir + "/Unedited/queue-older.wmv";
            Job newerJob = Media.Job(source, newer, true, new[] { Media.DefaultProfile });
            Job olderJob = Media.Job(source, older, true, new[] { Media.DefaultProfile });
            // The older job goes into b.xml, after a.xml in name order, so running it first shows
            // that the order comes from CreationDate and not from file names.
            olderJob.CreationDate = newerJob.CreationDate.AddMinutes(-1);
            newerJob.WriteToXML(Path.Combine(folder, "a.xml"));
            olderJob.WriteToXML(Path.Combine(folder, "b.xml"));

            new JobQueue(folder).Start();

            Assert.True(ServiceFixture.WaitFor(() => Directory.GetFiles(folder).Length == 0));
            // Jobs run one at a time, so the older job's output is written no later than the newer
            // one's.
            Assert.True(File.GetLastWriteTime(older) <= File.GetLastWriteTime(newer));
        }
    }
}
