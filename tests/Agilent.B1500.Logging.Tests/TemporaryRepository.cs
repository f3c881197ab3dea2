/*
 * Gives each test its own uniquely named folder under the system temp directory, along with file
 * helpers on it: paths inside the root, ordinally sorted listings, config files wrapped in their
 * XML namespace, and time-limited polls for record files to be deleted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Agilent.B1500.Logging.Tests
{
    // A new folder for one test's repository; LogManager and CalibLogManager are
    // process-wide singletons, so the tests run one at a time.
    public class TemporaryRepository : IDisposable
    {
        private readonly String root;

        public TemporaryRepository()
        {
            root = Directory.CreateTempSubdirectory("Agilent.B1500.Logging.Tests.").FullName;
        }

        public String Root
        {
            get { return root; }
        }

        public String PathOf(String name)
        {
            return Path.Combine(root, name);
        }

        public String[] Files(String folder, String pattern)
        {
            String[] files = Directory.GetFiles(PathOf(folder), pattern);
            // Directory.GetFiles has no guaranteed order; ordinal sorting lets tests pick files by
            // index, and an empty folder lists the root.
            Array.Sort(files, StringComparer.Ordinal);
            return files;
        }

        public void WriteConfig(String fileName, String rootElement, String elements)
        {
            // Only the given elements are written, so any criterion left out is expected to take
            // its default.
            File.WriteAllText(PathOf(fileName), "<" + rootElement + " xmlns=\"Agilent.B1500.Logging\">" +
                elements + "</" + rootElement + ">");
        }

        public String[] WaitForFiles(String folder, Int32 count)
        {
            DateTime deadline = DateTime.Now.AddSeconds(5);
            // Waits only while more than count XML files remain, for at most 5 s, and returns what
            // is left so the caller's assert reports the real count.
            while (Files(folder, "*.xml").Length > count && DateTime.Now < deadline)
            {
                Thread.Sleep(20);
            }
            return Files(folder, "*.xml");
        }

        // Waits until the background trimming has deleted the oldest of files, then
        // deletes files[index] from outside, ahead of the trimming.
        public void DeleteAheadOfTrimming(String[] files, Int32 index)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // A busy wait capped at 5 s; files[index] is deleted even if files[0] still exists
            // when time runs out.
            while (File.Exists(files[0]) && watch.Elapsed < TimeSpan.FromSeconds(5))
            {
            }
            File.Delete(files[index]);
        }

        public void Dispose()
        {
            try
            {
                // An IOException is swallowed so a folder still in use does not fail teardown.
                Directory.Delete(root, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
