/*
 * Runs the calib logging service end to end against a fresh temporary folder for each test. Each
 * test points CalibLogManager at a root, writes records through writers from
 * CalibLoggingServiceProvider, and then checks either the files on disk or what readers from the
 * same provider return. Criteria are set by writing .calib.config.xml before SetRepositoryRoot is
 * called. The manager holds one root for the whole process, so every test sets it before writing
 * anything.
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
    public class CalibLogTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each fact, so every test gets its own
        /// folder.
        /// </summary>
        private readonly TemporaryRepository repository;
        private readonly CalibLoggingServiceProvider provider;

        public CalibLogTests()
        {
            repository = new TemporaryRepository();
            provider = new CalibLoggingServiceProvider();
        }

        /// <summary>
        /// Only the folder is removed; the manager keeps pointing at it until the next test sets a
        /// new root.
        /// </summary>
        public void Dispose()
        {
            repository.Dispose();
        }

        [Fact]
        public void WriteAppendsALineAndStoresARecordFile()
        {
            CalibLogManager.SetRepositoryRoot(repository.Root);
            Write("a", "b");

            string[] lines = File.ReadAllLines(repository.PathOf("latest.log"));
            Assert.Equal(2, lines.Length);
            // Lines are tab-separated with the item in field 2 and the message as the last field;
            // the second line belongs to b.
            Assert.Equal("b", lines[1].Split('\t')[2]);
            Assert.EndsWith("\tmessage b", lines[1]);
            // One XML record file is stored per record, so two items give two files.
            Assert.Equal(2, repository.Files(".calib.records", "*.xml").Length);
        }

        [Fact]
        public void ReadReturnsRecordsNewestFirstAndFiltered()
        {
            CalibLogManager.SetRepositoryRoot(repository.Root);
            Write("a", "b");
            ICalibLogReader reader = provider.CreateCalibLogReader();

            CalibLogRecord[] records = reader.ReadToEnd();
            // ReadToEnd returns the newest record first, so b precedes a.
            Assert.Equal(new string[] { "b", "a" }, ItemsOf(records));
            // Starting from the newest record with a count of 1 yields the next older one, a, not
            // the starting record itself.
            Assert.Equal(new string[] { "a" }, ItemsOf(reader.ReadFrom(records[0], 1)));

            CalibLogRecordPattern pattern = new CalibLogRecordPattern();
            // The pattern is anchored at both ends, so only an item exactly equal to b passes the
            // filter.
            pattern.CalibItem = new Regex("^b$");
            Assert.Equal(new string[] { "b" }, ItemsOf(provider.CreateCalibLogReader(pattern).ReadToEnd()));
        }

        [Fact]
        public void ReadFollowsTheRecordsLoggedSinceTheLastRead()
        {
            CalibLogManager.SetRepositoryRoot(repository.Root);
            Write("a");
            ICalibLogReader reader = provider.CreateCalibLogReader();
            // Draining the existing record first means the following Read can only see records
            // logged after this point.
            reader.ReadToEnd();

            // WriteLater sleeps 200 ms before writing, so Read is already waiting when b arrives;
            // the 10 s timeout is only an upper bound.
            Thread later = new Thread(new ThreadStart(WriteLater));
            later.Start();
            Assert.Equal(new string[] { "b" }, ItemsOf(reader.Read(TimeSpan.FromSeconds(10))));
            later.Join();
            // Nothing new is logged after b, so a short wait returns an empty array instead of b
            // again.
            Assert.Empty(reader.Read(TimeSpan.FromMilliseconds(100)));

            reader.Close();
            Stopwatch watch = Stopwatch.StartNew();
            // After Close, Read is expected to return empty at once; finishing well under 5 s of
            // the 10 s allowed shows it did not wait out the timeout.
            Assert.Empty(reader.Read(TimeSpan.FromSeconds(10)));
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5));
        }

        [Fact]
        public void LatestLogIsKeptPastTheSizeAndTheOldestDeletedPastTheCount()
        {
            // Size 0 makes latest.log roll over as records are added, and count 1 keeps a single
            // older log: after a, b and c, a's log is gone, b's is kept and c sits in latest.log.
            repository.WriteConfig(".calib.config.xml", "CalibLogConfig",
                "<CalibLogFile.SizeCriterion>0</CalibLogFile.SizeCriterion><CalibLogFile.CountCriterion>1</CalibLogFile.CountCriterion>");
            CalibLogManager.SetRepositoryRoot(repository.Root);
            Write("a", "b", "c");

            string[] logs = repository.Files("", "*.log");
            Assert.Equal(2, logs.Length);
            // Ordinal sorting puts the digit-led kept name before latest.log, so logs[0] is the
            // kept log, named by a timestamp with an optional ~n suffix.
            Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d-\d\d-\d\d(~\d+)?\.log$", Path.GetFileName(logs[0]));
            Assert.Contains("message b", File.ReadAllText(logs[0]));
            Assert.Contains("message c", File.ReadAllText(repository.PathOf("latest.log")));
        }

        [Fact]
        public void KeptLogsWithTheSameLastWriteTimeGetABranchSuffix()
        {
            // Only the size criterion is set, so kept logs build up under the default count.
            repository.WriteConfig(".calib.config.xml", "CalibLogConfig", "<CalibLogFile.SizeCriterion>0</CalibLogFile.SizeCriterion>");
            CalibLogManager.SetRepositoryRoot(repository.Root);
            DateTime time = new DateTime(2020, 1, 2, 3, 4, 5);
            Write("a");
            // Both rolled logs get the same last write time, so their timestamp names collide.
            File.SetLastWriteTime(repository.PathOf("latest.log"), time);
            Write("b");
            File.SetLastWriteTime(repository.PathOf("latest.log"), time);
            Write("c");

            // Trace: writing b moves a's log to the plain timestamp name; writing c finds that
            // name taken, so b's log gets the ~1 suffix.
            Assert.Contains("message a", File.ReadAllText(repository.PathOf("2020-01-02T03-04-05.log")));
            Assert.Contains("message b", File.ReadAllText(repository.PathOf("2020-01-02T03-04-05~1.log")));
        }

        [Fact]
        public void RecordStoreIsTrimmedToTheCountCriterion()
        {
            // With a count of 2, four records must end up as only the two newest files.
            repository.WriteConfig(".calib.config.xml", "CalibLogConfig", "<CalibLogRecord.CountCriterion>2</CalibLogRecord.CountCriterion>");
            CalibLogManager.SetRepositoryRoot(repository.Root);
            Write("a", "b", "c", "d");

            // The count is polled because it is expected to drop to 2 within a few seconds of the
            // writes rather than at once.
            Assert.Equal(2, repository.WaitForFiles(".calib.records", 2).Length);
            Assert.Equal(new string[] { "d", "c" }, ItemsOf(provider.CreateCalibLogReader().ReadToEnd()));
        }

        [Fact]
        public void RecordStoreIsTrimmedPastARecordFileRemovedFromOutside()
        {
            repository.WriteConfig(".calib.config.xml", "CalibLogConfig", "<CalibLogRecord.CountCriterion>100</CalibLogRecord.CountCriterion>");
            CalibLogManager.SetRepositoryRoot(repository.Root);
            for (int item = 1; item < 200; item++)
            {
                Write(item.ToString());
            }
            // Snapshot of the record files taken before the 200th write, which sets off the
            // trimming.
            string[] files = repository.Files(".calib.records", "*.xml");
            Write("200");
            // Waits for the first file of the snapshot to go, then removes the one at index 50
            // itself.
            repository.DeleteAheadOfTrimming(files, 50);

            // The trimming must get past the file that vanished under it and still settle at
            // exactly 100.
            Assert.Equal(100, repository.WaitForFiles(".calib.records", 100).Length);
        }

        [Fact]
        public void SettingsAreWrittenWithDefaultsAndReadBackWithOutOfRangeValuesDefaulted()
        {
            // With no config file present, setting the root writes one holding the defaults, which
            // is read back here through the same serializer type.
            CalibLogManager.SetRepositoryRoot(repository.Root);
            CalibLogConfig written;
            using (FileStream stream = File.OpenRead(repository.PathOf(".calib.config.xml")))
            {
                written = (CalibLogConfig)new XmlSerializer(typeof(CalibLogConfig)).Deserialize(stream);
            }
            Assert.Equal(100000L, written.CalibLogFileSizeCriterion);
            Assert.Equal(4, written.CalibLogFileCountCriterion);
            Assert.Equal(1000000L, written.CalibLogRecordTtlSizeCriterion);
            Assert.Equal(1000, written.CalibLogRecordCountCriterion);

            using (TemporaryRepository other = new TemporaryRepository())
            {
                // Size 0 is accepted, but count 0 is out of range; count 1 left two logs above, so
                // three logs after three rolling writes show that the default count replaced 0.
                other.WriteConfig(".calib.config.xml", "CalibLogConfig",
                    "<CalibLogFile.SizeCriterion>0</CalibLogFile.SizeCriterion><CalibLogFile.CountCriterion>0</CalibLogFile.CountCriterion>");
                CalibLogManager.SetRepositoryRoot(other.Root);
                Write("a", "b", "c");
                Assert.Equal(3, other.Files("", "*.log").Length);
            }
        }

        [Fact]
        public void ReopenedRepositoryFindsItsRecordsInLoggedOrder()
        {
            CalibLogManager.SetRepositoryRoot(repository.Root);
            CalibLogRecord record = new CalibLogRecord();
            record.CalibItem = "a";
            record.CalibResult = "0.5";
            // This writer is never closed and its record has no message; it is written before b so
            // the order check spans two separate writers.
            provider.CreateCalibLogWriter().Write(record);
            Write("b");
            // An XML file that is not a record sits among the records and is expected to be
            // ignored on reload.
            File.WriteAllText(Path.Combine(repository.PathOf(".calib.records"), "notes.xml"), "<notes/>");

            // Switching to another root and back makes the manager reopen this folder before the
            // read.
            using (TemporaryRepository other = new TemporaryRepository())
            {
                CalibLogManager.SetRepositoryRoot(other.Root);
            }
            CalibLogManager.SetRepositoryRoot(repository.Root);
            // The reopened store must still list b before a, as they were logged, and leave
            // notes.xml out.
            Assert.Equal(new string[] { "b", "a" }, ItemsOf(provider.CreateCalibLogReader().ReadToEnd()));
        }

        [Fact]
        public void RecordNameSurvivesToStringAndParseAndRejectsAWrongFieldCount()
        {
            CalibLogRecord record = new CalibLogRecord();
            record.CalibLoggedTime = DateTime.Now;
            record.CalibLoggedTimeOrder = 3;
            record.CalibItem = "Offset";
            record.CalibResult = "Pass";
            // The name is built from the logged time, its order, the item and the result.
            string name = new CalibLogRecordName(record).ToString();

            CalibLogRecordName parsed = CalibLogRecordName.Parse(name);
            Assert.Equal(name, parsed.ToString());
            // DateTime equality compares ticks, so the time must survive the round trip at full
            // precision.
            Assert.Equal(record.CalibLoggedTime, parsed.CalibLoggedTime);
            Assert.Equal("Pass", parsed.CalibResult);

            Exception caught = null;
            try
            {
                // Appending %1 adds one field past the expected count, which Parse must reject
                // with its nested ParsingException.
                CalibLogRecordName.Parse(name + "%1");
            }
            catch (CalibLogRecordName.ParsingException e)
            {
                caught = e;
            }
            Assert.NotNull(caught);
        }

        [Fact]
        public void UnreadableRecordFileIsSkipped()
        {
            CalibLogManager.SetRepositoryRoot(repository.Root);
            Write("a", "b");
            string[] files = repository.Files(".calib.records", "*.xml");
            // In ordinal order b's file comes second; cutting its XML short makes it unreadable,
            // and ReadToEnd is expected to drop it and still return a.
            File.WriteAllText(files[1], "<?xml version=\"1.0\"?><CalibLogRecord");

            Assert.Equal(new string[] { "a" }, ItemsOf(provider.CreateCalibLogReader().ReadToEnd()));
        }

        [Fact]
        public void RootThatCannotBeAFolderIsRefusedAndTheFormerRepositoryStays()
        {
            CalibLogManager.SetRepositoryRoot(repository.Root);
            File.WriteAllText(repository.PathOf("file"), string.Empty);
            // A path that is a plain file cannot become the root folder.
            Assert.True(Refused(repository.PathOf("file")));
            Directory.CreateDirectory(repository.PathOf("other"));
            // This folder exists, but its .calib.records path is taken by a file, so the records
            // folder cannot be created there.
            File.WriteAllText(repository.PathOf(Path.Combine("other", ".calib.records")), string.Empty);
            Assert.True(Refused(repository.PathOf("other")));
            // Finalizers of anything the refused attempts left behind run here, before the write
            // checks which repository is in use.
            GC.Collect();
            GC.WaitForPendingFinalizers();

            Write("a");
            // A single line shows the record went to the first repository's new latest.log and to
            // neither refused path.
            Assert.Single(File.ReadAllLines(repository.PathOf("latest.log")));
        }

        /// <summary>
        /// Uses one writer per call and closes it after the last record; callers read the files as
        /// soon as Write returns.
        /// </summary>
        private void Write(params string[] items)
        {
            ICalibLogWriter writer = provider.CreateCalibLogWriter();
            foreach (string item in items)
            {
                CalibLogRecord record = new CalibLogRecord();
                record.CalibItem = item;
                record.NlsMessageValue = "message " + item;
                writer.Write(record);
            }
            writer.Close();
        }

        private void WriteLater()
        {
            // The 200 ms delay gives the main thread time to enter Read before b is logged.
            Thread.Sleep(200);
            Write("b");
        }

        /// <summary>
        /// Keeps the reader's order, so tests can compare the item arrays directly.
        /// </summary>
        private static string[] ItemsOf(CalibLogRecord[] records)
        {
            string[] items = new string[records.Length];
            for (int i = 0; i < records.Length; i++)
            {
                items[i] = records[i].CalibItem;
            }
            return items;
        }

        /// <summary>
        /// Returns true only for the repository exception; on success it returns false with the
        /// root changed, and any other exception fails the test.
        /// </summary>
        private static bool Refused(string root)
        {
            try
            {
                CalibLogManager.SetRepositoryRoot(root);
            }
            catch (CalibLogRepositoryOperationException)
            {
                return true;
            }
            return false;
        }
    }
}
