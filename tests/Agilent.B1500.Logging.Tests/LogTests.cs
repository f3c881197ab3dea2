/*
 * Runs the general logging service end to end, mirroring the calib tests against LogManager and
 * LoggingServiceProvider. Records are identified by NlsMessageId, and each test writes through a
 * provider writer and then checks either the tab-separated latest.log, the .records folder or what
 * a reader returns. Config values come from .config.xml, written before SetRepositoryRoot is
 * called. The manager is process-wide, so each test sets the root itself and Dispose only deletes
 * the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Serialization;
using Agilent.B1500.Logging.ServiceInterface;
using Xunit;

namespace Agilent.B1500.Logging.Tests
{
    public class LogTests : IDisposable
    {
        /// <summary>
        /// A new folder per test, since xUnit creates a fresh class instance for each fact.
        /// </summary>
        private readonly TemporaryRepository repository;
        private readonly LoggingServiceProvider provider;

        public LogTests()
        {
            repository = new TemporaryRepository();
            provider = new LoggingServiceProvider();
        }

        /// <summary>
        /// The manager still points at the deleted folder until the next test sets its own root.
        /// </summary>
        public void Dispose()
        {
            repository.Dispose();
        }

        [Fact]
        public void WriteAppendsALineAndStoresARecordFile()
        {
            LogManager.SetRepositoryRoot(repository.Root);
            Write(1, 2);

            String[] lines = File.ReadAllLines(repository.PathOf("latest.log"));
            Assert.Equal(2, lines.Length);
            String[] fields = lines[1].Split('\t');
            // Field 1 carries the current user and machine joined by @, and field 5 the message
            // text.
            Assert.Equal(Environment.UserName + "@" + Environment.MachineName, fields[1]);
            Assert.Equal("message 2", fields[5]);
            // Each record is stored as its own XML file under .records.
            Assert.Equal(2, repository.Files(".records", "*.xml").Length);
        }

        [Fact]
        public void ReadReturnsRecordsNewestFirstAndFiltered()
        {
            LogManager.SetRepositoryRoot(repository.Root);
            Write(1, 2);
            ILogReader reader = provider.CreateLogReader();

            LogRecord[] records = reader.ReadToEnd();
            // ReadToEnd returns records newest first, so id 2 precedes id 1.
            Assert.Equal(new Int32[] { 2, 1 }, IdsOf(records));
            // From the newest record a count of 1 yields only the next older one; the starting
            // record is excluded.
            Assert.Equal(new Int32[] { 1 }, IdsOf(reader.ReadFrom(records[0], 1)));

            LogRecordPattern pattern = new LogRecordPattern();
            // The anchored pattern matches the id's text exactly, so only id 2 passes.
            pattern.NlsMessageId = new Regex("^2$");
            Assert.Equal(new Int32[] { 2 }, IdsOf(provider.CreateLogReader(pattern).ReadToEnd()));
        }

        [Fact]
        public void ReadFollowsTheRecordsLoggedSinceTheLastRead()
        {
            LogManager.SetRepositoryRoot(repository.Root);
            Write(1);
            ILogReader reader = provider.CreateLogReader();
            // Consuming the existing record first limits the following Read to records logged
            // after this point.
            reader.ReadToEnd();

            Thread later = new Thread(new ThreadStart(WriteLater));
            later.Start();
            // WriteLater waits 200 ms before logging, so Read is already blocked when id 2
            // arrives; 10 s is only its ceiling.
            Assert.Equal(new Int32[] { 2 }, IdsOf(reader.Read(TimeSpan.FromSeconds(10))));
            later.Join();
            // Nothing follows id 2, so a short wait gives an empty array rather than id 2 again.
            Assert.Empty(reader.Read(TimeSpan.FromMilliseconds(100)));

            reader.Close();
            Stopwatch watch = Stopwatch.StartNew();
            // A closed reader is expected to return empty without waiting; taking under 5 s of the
            // 10 s allowed proves it did not block.
            Assert.Empty(reader.Read(TimeSpan.FromSeconds(10)));
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5));
        }

        [Fact]
        public void LatestLogIsKeptPastTheSizeAndTheOldestDeletedPastTheCount()
        {
            // Size 0 rolls latest.log as records are added and count 1 keeps one older log: after
            // ids 1, 2 and 3, id 1's log is deleted, id 2's is kept and id 3 is in latest.log.
            repository.WriteConfig(".config.xml", "LogConfig",
                "<LogFile.SizeCriterion>0</LogFile.SizeCriterion><LogFile.CountCriterion>1</LogFile.CountCriterion>");
            LogManager.SetRepositoryRoot(repository.Root);
            Write(1, 2, 3);

            String[] logs = repository.Files("", "*.log");
            Assert.Equal(2, logs.Length);
            // Digit-led kept names sort ordinally before latest.log, so logs[0] is the kept log
            // with its timestamp name.
            Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d-\d\d-\d\d(~\d+)?\.log$", Path.GetFileName(logs[0]));
            Assert.Contains("message 2", File.ReadAllText(logs[0]));
            Assert.Contains("message 3", File.ReadAllText(repository.PathOf("latest.log")));
        }

        [Fact]
        public void KeptLogsWithTheSameLastWriteTimeGetABranchSuffix()
        {
            // Only size 0 is set, so rolled logs accumulate under the default count.
            repository.WriteConfig(".config.xml", "LogConfig", "<LogFile.SizeCriterion>0</LogFile.SizeCriterion>");
            LogManager.SetRepositoryRoot(repository.Root);
            DateTime time = new DateTime(2020, 1, 2, 3, 4, 5);
            Write(1);
            // Giving latest.log the same last write time twice makes the two rolled names collide.
            File.SetLastWriteTime(repository.PathOf("latest.log"), time);
            Write(2);
            File.SetLastWriteTime(repository.PathOf("latest.log"), time);
            Write(3);

            Assert.Contains("message 1", File.ReadAllText(repository.PathOf("2020-01-02T03-04-05.log")));
            // Trace: writing id 2 moves id 1's log to the bare timestamp name; writing id 3 finds
            // it taken, so id 2's log gets ~1.
            Assert.Contains("message 2", File.ReadAllText(repository.PathOf("2020-01-02T03-04-05~1.log")));
        }

        [Fact]
        public void RecordStoreIsTrimmedToTheCountCriterion()
        {
            // A count of 2 must leave only the two newest of four records.
            repository.WriteConfig(".config.xml", "LogConfig", "<LogRecord.CountCriterion>2</LogRecord.CountCriterion>");
            LogManager.SetRepositoryRoot(repository.Root);
            Write(1, 2, 3, 4);

            // Polled because the store is expected to shrink to 2 within a few seconds of the
            // writes, not at once.
            Assert.Equal(2, repository.WaitForFiles(".records", 2).Length);
            Assert.Equal(new Int32[] { 4, 3 }, IdsOf(provider.CreateLogReader().ReadToEnd()));
        }

        [Fact]
        public void RecordStoreIsTrimmedPastARecordFileRemovedFromOutside()
        {
            repository.WriteConfig(".config.xml", "LogConfig", "<LogRecord.CountCriterion>100</LogRecord.CountCriterion>");
            LogManager.SetRepositoryRoot(repository.Root);
            for (Int32 id = 1; id < 200; id++)
            {
                Write(id);
            }
            // Snapshot of record files before the 200th write, which exceeds the count of 100 and
            // sets off the trimming.
            String[] files = repository.Files(".records", "*.xml");
            Write(200);
            // Waits for the snapshot's first file to disappear, then removes the file at index 50
            // itself.
            repository.DeleteAheadOfTrimming(files, 50);

            // The trimming has to skip the file deleted under it and still end at exactly 100.
            Assert.Equal(100, repository.WaitForFiles(".records", 100).Length);
        }

        [Fact]
        public void SettingsAreWrittenWithDefaultsAndReadBackWithOutOfRangeValuesDefaulted()
        {
            // Setting a root that has no config file writes one with the default criteria, read
            // back here as LogConfig.
            LogManager.SetRepositoryRoot(repository.Root);
            LogConfig written;
            using (FileStream stream = File.OpenRead(repository.PathOf(".config.xml")))
            {
                written = (LogConfig)new XmlSerializer(typeof(LogConfig)).Deserialize(stream);
            }
            Assert.Equal(100000L, written.LogFileSizeCriterion);
            Assert.Equal(4, written.LogFileCountCriterion);
            Assert.Equal(1000000L, written.LogRecordTtlSizeCriterion);
            Assert.Equal(1000, written.LogRecordCountCriterion);

            using (TemporaryRepository other = new TemporaryRepository())
            {
                other.WriteConfig(".config.xml", "LogConfig",
                    "<LogFile.SizeCriterion>0</LogFile.SizeCriterion><LogFile.CountCriterion>0</LogFile.CountCriterion>");
                LogManager.SetRepositoryRoot(other.Root);
                Write(1, 2, 3);
                Assert.Equal(3, other.Files("", "*.log").Length);
            }
        }

        [Fact]
        public void ReopenedRepositoryFindsItsRecordsInLoggedOrder()
        {
            LogManager.SetRepositoryRoot(repository.Root);
            LogRecord record = new LogRecord();
            record.ProcessName = "Agilent.B1500.EasyEXPERT";
            record.NlsMessageId = 1;
            // This record, written before id 2 by a writer that is never closed, checks ordering
            // across two writers.
            provider.CreateLogWriter().Write(record);
            Write(2);
            // A non-record XML file among the records, expected to be ignored when the store is
            // reloaded.
            File.WriteAllText(Path.Combine(repository.PathOf(".records"), "notes.xml"), "<notes/>");

            // Moving to another root and back makes the manager reopen this folder before reading.
            using (TemporaryRepository other = new TemporaryRepository())
            {
                LogManager.SetRepositoryRoot(other.Root);
            }
            LogManager.SetRepositoryRoot(repository.Root);
            // The reopened store must still give id 2 before id 1 and leave notes.xml out.
            Assert.Equal(new Int32[] { 2, 1 }, IdsOf(provider.CreateLogReader().ReadToEnd()));
        }

        [Fact]
        public void RecordNameSurvivesToStringAndParseAndRejectsAWrongFieldCount()
        {
            LogRecord record = new LogRecord();
            record.LoggedTime = DateTime.Now;
            record.LoggedTimeOrder = 3;
            record.NlsMessageId = 42;
            // UserName is left at the record's default, and the check below expects parsing to
            // bring back that same value.
            String name = new LogRecordName(record).ToString();

            LogRecordName parsed = LogRecordName.Parse(name);
            Assert.Equal(name, parsed.ToString());
            // DateTime equality compares ticks, so the round trip must keep the time exact.
            Assert.Equal(record.LoggedTime, parsed.LoggedTime);
            Assert.Equal(record.UserName, parsed.UserName);

            Exception caught = null;
            try
            {
                // One field too many after %1 must make Parse throw its nested ParsingException.
                LogRecordName.Parse(name + "%1");
            }
            catch (LogRecordName.ParsingException e)
            {
                caught = e;
            }
            Assert.NotNull(caught);
        }

        [Fact]
        public void UnreadableRecordFileIsSkipped()
        {
            LogManager.SetRepositoryRoot(repository.Root);
            Write(1, 2);
            String[] files = repository.Files(".records", "*.xml");
            // files[1] is id 2's file in ordinal order; its truncated XML should be skipped,
            // leaving only id 1.
            File.WriteAllText(files[1], "<?xml version=\"1.0\"?><LogRecord");

            Assert.Equal(new Int32[] { 1 }, IdsOf(provider.CreateLogReader().ReadToEnd()));
        }

        [Fact]
        public void RootThatCannotBeAFolderIsRefusedAndTheFormerRepositoryStays()
        {
            LogManager.SetRepositoryRoot(repository.Root);
            File.WriteAllText(repository.PathOf("file"), String.Empty);
            // A path that is a plain file is refused as a root.
            Assert.True(Refused(repository.PathOf("file")));
            Directory.CreateDirectory(repository.PathOf("other"));
            // The folder exists, but a file occupies its .records path, so the root is refused.
            File.WriteAllText(repository.PathOf(Path.Combine("other", ".records")), String.Empty);
            Assert.True(Refused(repository.PathOf("other")));
            // Runs the finalizers of whatever the refused attempts created before checking that
            // the original repository is still in use.
            GC.Collect();
            GC.WaitForPendingFinalizers();

            Write(1);
            // One line means the record reached the original root's new latest.log.
            Assert.Single(File.ReadAllLines(repository.PathOf("latest.log")));
        }

        /// <summary>
        /// One writer per call, closed after its last record, because tests inspect the files as
        /// soon as Write returns.
        /// </summary>
        private void Write(params Int32[] ids)
        {
            ILogWriter writer = provider.CreateLogWriter();
            foreach (Int32 id in ids)
            {
                LogRecord record = new LogRecord();
                record.NlsMessageId = id;
                record.NlsMessageValue = "message " + id;
                writer.Write(record);
            }
            writer.Close();
        }

        private void WriteLater()
        {
            // The delay lets the main thread enter Read before id 2 is logged.
            Thread.Sleep(200);
            Write(2);
        }

        private static Int32[] IdsOf(LogRecord[] records)
        {
            Int32[] ids = new Int32[records.Length];
            for (Int32 i = 0; i < records.Length; i++)
            {
                ids[i] = records[i].NlsMessageId;
            }
            return ids;
        }

        /// <summary>
        /// True only for the repository exception; false means the root was changed, and any other
        /// exception fails the test.
        /// </summary>
        private static Boolean Refused(String root)
        {
            try
            {
                LogManager.SetRepositoryRoot(root);
            }
            catch (LogRepositoryOperationException)
            {
                return true;
            }
            return false;
        }
    }
}
