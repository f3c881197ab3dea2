/*
 * Appends formatted log records to "latest.log" in a depot directory and rotates it. Before each
 * write, a latest file larger than the size limit is renamed after its last-write time. Then older
 * .log files are deleted until the count limit is met. Limits come from the supplied LogConfig, or
 * from a fresh pathless default when none is given. Write still tries to append the record when
 * rotation fails, and then rethrows.
 */
using System;
using System.IO;
using Agilent.B1500.Logging.ServiceInterface;

namespace Agilent.B1500.Logging
{
    class LogFileDepot
    {
        public class Traits
        {
            public const string DateTimePattern = "yyyy-MM-ddTHH-mm-ss";
            public const string LogFileExtension = ".log";
            public static readonly string LogFilePattern = Path.ChangeExtension("*", LogFileExtension);
            public const string LatestLogFile = "latest";
            public const char BranchPrefix = '~';
        }

        private readonly DirectoryInfo depot;
        private readonly FileInfo latest;
        private readonly LogConfig config;

        public LogFileDepot(string depotPath)
            : this(depotPath, null)
        {
        }
        public LogFileDepot(string depotPath, LogConfig config)
        {
            try
            {
                this.depot = SecureDepot(depotPath);
                this.latest = new FileInfo(Path.Combine(this.depot.FullName, Path.ChangeExtension(Traits.LatestLogFile, Traits.LogFileExtension)));
                this.config = (null == config) ? new LogConfig() : config;
            }
            catch (SystemException e)
            {
                throw new LogFileOperationException(e);
            }
        }

        public string DepotPath
        {
            get { return depot.FullName; }
        }
        public string LatestLogFilePath
        {
            get { return latest.FullName; }
        }
        public long LogFileSizeCriterion
        {
            get { return config.LogFileSizeCriterion; }
            set { config.LogFileSizeCriterion = value; }
        }
        public int LogFileCountCriterion
        {
            get { return config.LogFileCountCriterion; }
            set { config.LogFileCountCriterion = value; }
        }

        public void Write(LogRecord record)
        {
            try
            {
                // If rotation throws, the record is still appended before the rotation exception
                // is rethrown, so a rotation failure does not lose the entry. A SystemException is
                // then wrapped as LogFileOperationException.
                try
                {
                    Regulate();
                }
                catch { WriteToLatest(record); throw; }
                WriteToLatest(record);
            }
            catch (SystemException e)
            {
                throw new LogFileOperationException(e);
            }
        }

        void Regulate()
        {
            try
            {
                latest.Refresh();
                // Size is checked before the append. With the default limit of 100000, a
                // 100001-byte file is rotated but a 100000-byte file is kept, so a file can end up
                // larger than the limit by its last record.
                if (latest.Exists && config.LogFileSizeCriterion < latest.Length)
                {
                    PreserveLatestLogFile();
                }
                RegulateLogFileCount();
            }
            catch (SystemException e)
            {
                throw new LogFileOperationException(e);
            }
        }

        void WriteToLatest(LogRecord record)
        {
            // Appends with read sharing, so other readers can keep the file open. Closing the
            // StreamWriter also closes this stream.
            FileStream stream = latest.Open(FileMode.Append, FileAccess.Write, FileShare.Read);
            StreamWriter writer = new StreamWriter(stream);
            try
            {
                // Stamps the local time at the moment of writing, overwriting any LoggedTime the
                // caller set, before the record is formatted.
                record.LoggedTime = DateTime.Now;
                writer.WriteLine(LogRecordFormatter.Format(record));
            }
            finally
            {
                writer.Close();
            }
        }

        void PreserveLatestLogFile()
        {
            File.Move(latest.FullName, CreatePathForPreservation());
        }

        void RegulateLogFileCount()
        {
            // The files are sorted by name. Archive names begin with their timestamp, so older
            // archives come first, and "latest.log" is skipped rather than deleted.
            string[] paths = Directory.GetFiles(depot.FullName, Traits.LogFilePattern);
            Array.Sort(paths);
            // The count includes latest.log. With a limit of 4 and four archives plus latest, the
            // count is 5, so the oldest archive is deleted and the loop stops at 4.
            for (int i = 0, count = paths.Length; (i < paths.Length) && (count > config.LogFileCountCriterion); i++)
            {
                if (paths[i] == latest.FullName) { continue; }
                try
                {
                    File.Delete(paths[i]);
                    // The count drops only when a delete succeeds. A failing delete is ignored,
                    // and the next file is tried in its place.
                    count--;
                }
                catch { }
            }
        }
        string CreatePathForPreservation()
        {
            latest.Refresh();
            // Names have second resolution, so two archives from the same second would collide.
            // When the base name exists it becomes base~1, then base~2, and so on until a free
            // name is found.
            string archiveNameBase = latest.LastWriteTime.ToString(Traits.DateTimePattern);
            string archivePath = Path.Combine(depot.FullName, Path.ChangeExtension(archiveNameBase, Traits.LogFileExtension));
            for (int seq = 1; File.Exists(archivePath); )
            {
                archivePath = Path.Combine(depot.FullName, Path.ChangeExtension(archiveNameBase + Traits.BranchPrefix + seq, Traits.LogFileExtension));
                seq++;
            }
            return archivePath;
        }

        static DirectoryInfo SecureDepot(string depotPath)
        {
            DirectoryInfo depot = new DirectoryInfo(depotPath);
            depot.Create();
            // Listing the files makes a directory that cannot be read fail during construction.
            Directory.GetFiles(depot.FullName); //Forced check for existence.
            return depot;
        }
    }
}
