/*
 * Stores each LogRecord as its own XML file in one directory and returns records newest first. A
 * StatCache, guarded by statMutex, mirrors the directory as a list of LogRecordName in logged
 * order plus a running byte total. Write appends to the tail of that list. Once size or count
 * reaches twice its criterion, Write starts a background thread that rescans the directory and
 * deletes files from the head until both are within the criteria. Public methods rethrow
 * SystemException as LogRecordOperationException.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using Agilent.B1500.Logging.ServiceInterface;

namespace Agilent.B1500.Logging
{
    internal class LogRecordDepot
    {
        public class Traits
        {
            public const string LogRecordExtension = ".xml";

            /// <summary>
            /// Glob used to list record files; ChangeExtension("*", ".xml") gives "*.xml".
            /// </summary>
            public static readonly string LogRecordPattern;

            static Traits()
            {
                LogRecordPattern = Path.ChangeExtension("*", LogRecordExtension);
            }
        }
        private readonly DirectoryInfo depot;
        private readonly LogConfig config;

        /// <summary>
        /// Held around each change to stat and around each read walk over it, since writers,
        /// readers and the regulation thread all use the same cache.
        /// </summary>
        private Mutex statMutex;
        private StatCache stat;

        private Thread regulation;
        /// <summary>
        /// Volatile because the Regulate loop polls it on another thread; Inactivate sets it only
        /// while it waits for that thread to end.
        /// </summary>
        private volatile Boolean abortingRegulation;

        public LogRecordDepot(String depotPath) : this(depotPath, null)
        {
        }

        /// <summary>
        /// A null config falls back to default LogConfig values; failure to create or list the
        /// directory surfaces as LogRecordOperationException.
        /// </summary>
        public LogRecordDepot(String depotPath, LogConfig config)
        {
          try
          {
            depot = SecureDepot(depotPath);
            this.config = (config == null) ? new LogConfig() : config;

            statMutex = new Mutex();
            stat = new StatCache(depot);

            regulation = null;
            abortingRegulation = false;
          }
          catch (SystemException e)
          {
            throw new LogRecordOperationException(e);
          }
        }

        ~LogRecordDepot()
        {
            if (statMutex != null)
            {
                statMutex.Close();
            }
        }

        public String DepotPath
        {
            get { return depot.FullName; }
        }

        /// <summary>
        /// These criteria write through to the shared config object, so a change applies from the
        /// next threshold check.
        /// </summary>
        public Int64 LogRecordTtlSizeCriterion
        {
            get { return config.LogRecordTtlSizeCriterion; }
            set { config.LogRecordTtlSizeCriterion = value; }
        }

        public Int32 LogRecordCountCriterion
        {
            get { return config.LogRecordCountCriterion; }
            set { config.LogRecordCountCriterion = value; }
        }

        /// <summary>
        /// Calls compile away unless the caller is built with DEBUG. Signals the regulation thread
        /// to stop and joins it, so no deletion is running once this returns.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public void Inactivate()
        {
            if (Regulating && !abortingRegulation)
            {
                abortingRegulation = true;
                regulation.Join();
                regulation = null;
                abortingRegulation = false;
            }
        }

        /// <summary>
        /// The record is written first; a regulation thread is then started only if none is alive
        /// and the threshold is reached.
        /// </summary>
        public void Write(LogRecord record)
        {
          try
          {
            WriteWithSortableFileName(record);

            if ((!Regulating && BeyondThreshold()))
            {
                StartRegulation();
            }
          }
          catch (SystemException e)
          {
            throw new LogRecordOperationException(e);
          }
        }

        public LogRecord[] ReadTo(LogRecord last, LogRecordPattern filterPattern)
        {
          try
          {
            return ReadTo((last == null) ? null : new LogRecordName(last), filterPattern);
          }
          catch (SystemException e)
          {
            throw new LogRecordOperationException(e);
          }
        }

        public LogRecord[] ReadFrom(LogRecord offset, Int32 count, LogRecordPattern filterPattern)
        {
          try
          {
            return ReadFrom((offset == null) ? null : new LogRecordName(offset), count, filterPattern);
          }
          catch (SystemException e)
          {
            throw new LogRecordOperationException(e);
          }
        }

        private Boolean Regulating
        {
            get { return (regulation != null && regulation.IsAlive); }
        }

        private void WriteWithSortableFileName(LogRecord record)
        {
          statMutex.WaitOne();
          try
          {
            record.LoggedTime = DateTime.Now;

            LogRecordName name = new LogRecordName(record);

            Int32 tailIndex = (stat.Count - 1);
            LogRecordName lastName = (tailIndex < 0) ? null : stat[tailIndex];
            // If the new name does not sort after the tail, it takes the tail's LoggedTimeOrder
            // plus one (tail 3 gives 4), set on both the record and its name, so the file name
            // differs from the tail's.
            if ((lastName != null) && (LoggedOrderComparer.Compare(name, lastName) <= 0))
            {
                record.LoggedTimeOrder =
                    name.LoggedTimeOrder = lastName.LoggedTimeOrder + 1;
            }
            String path = CreateFullPathFrom(name);
            stat.Add(name);

            // The serialized file's byte length feeds the running total used by the threshold
            // checks.
            stat.TotalSize += Serialize(path, record);
          }
          finally
          {
            statMutex.ReleaseMutex();
          }
        }

        /// <summary>
        /// Start trigger: the integer half of size or count must reach its criterion. With a count
        /// criterion of 100, a count of 200 or 201 triggers and 199 does not.
        /// </summary>
        private Boolean BeyondThreshold()
        {
            return ((stat.TotalSize / 2 >= config.LogRecordTtlSizeCriterion) ||
                ((stat.Count / 2) >= config.LogRecordCountCriterion));
        }

        /// <summary>
        /// Stop condition for the Regulate loop (strictly over a criterion). The gap from the
        /// doubled start trigger makes deletions happen in batches: 200 records trimmed to 100 with
        /// a count criterion of 100.
        /// </summary>
        private Boolean BeyondCriteria()
        {
            return ((stat.TotalSize > config.LogRecordTtlSizeCriterion) ||
                (stat.Count > config.LogRecordCountCriterion));
        }

        private void StartRegulation()
        {
            regulation = new Thread(new ThreadStart(Regulate));
            regulation.Priority = ThreadPriority.BelowNormal;
            regulation.Start();
        }

        /// <summary>
        /// Returns false instead of throwing, so the regulation thread ends quietly when the rescan
        /// fails.
        /// </summary>
        private Boolean UpdateStat()
        {
            try
            {
                SetStat(new StatCache(depot));
            }
            catch
            {
                return false;
            }
            return true;
        }

        private void SetStat(StatCache update)
        {
            statMutex.WaitOne();
            try
            {
                stat = update;
            }
            finally
            {
                statMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Starts from a rescan so names and sizes match the disk, then deletes the head of the
        /// sorted list one file per mutex hold, letting writes and reads interleave between
        /// deletions.
        /// </summary>
        private void Regulate()
        {
            if (!UpdateStat())
            {
                return;
            }

            while (BeyondCriteria() && !abortingRegulation)
            {
                statMutex.WaitOne();
                try
                {
                    // Ends the loop when the list is empty, even if the size total still exceeds
                    // its criterion.
                    if (stat.Count == 0)
                    {
                        break;
                    }

                    FileInfo info = new FileInfo(CreateFullPathFrom(stat[0]));
                    Int64 deletionFileSize = info.Length;
                    info.Delete();

                    stat.TotalSize -= deletionFileSize;
                    stat.RemoveAt(0);
                }
                catch
                {
                    // If the file cannot be measured or deleted, its name is still dropped so the
                    // loop advances; its bytes stay counted in TotalSize.
                    stat.RemoveAt(0);
                }
                finally
                {
                    statMutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Walks from the tail, so results are newest first, and stops at the first name not after
        /// last, since every earlier name sorts lower too. Files that fail to load are skipped.
        /// </summary>
        private LogRecord[] ReadTo(LogRecordName last, LogRecordPattern filterPattern)
        {
            ArrayList records = new ArrayList();
            LogRecordNameFilter filter = new LogRecordNameFilter(filterPattern);

            statMutex.WaitOne();
            try
            {
                Int32 i = stat.Count;
                while (--i >= 0)
                {
                    LogRecordName name = stat[i];
                    if ((last != null) &&
                        LoggedOrderComparer.Compare(name, last) <= 0)
                    {
                        break;
                    }

                    if (filter.Passes(name))
                    {
                        LogRecord record =
                            CreateLogRecordFromFile(CreateFullPathFrom(name));
                        if (record != null)
                        {
                            records.Add(record);
                        }
                    }
                }

                return (LogRecord[])records.ToArray(typeof(LogRecord));
            }
            finally
            {
                statMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Names at or after offset are passed over rather than ending the walk. The loop ends once
        /// count matches are collected or the head is reached, so a count of zero or less yields an
        /// empty array.
        /// </summary>
        private LogRecord[] ReadFrom(LogRecordName offset,
            Int32 count, LogRecordPattern filterPattern)
        {
            ArrayList records = new ArrayList();
            LogRecordNameFilter filter = new LogRecordNameFilter(filterPattern);

            statMutex.WaitOne();
            try
            {
                Int32 i = stat.Count;
                while (--i >= 0 && records.Count < count)
                {
                    LogRecordName name = stat[i];
                    if (offset == null ||
                        LoggedOrderComparer.Compare(name, offset) < 0)
                    {
                        if (filter.Passes(name))
                        {
                            LogRecord record =
                                CreateLogRecordFromFile(CreateFullPathFrom(name));
                            if (record != null)
                            {
                                records.Add(record);
                            }
                        }
                    }
                }

                return (LogRecord[])records.ToArray(typeof(LogRecord));
            }
            finally
            {
                statMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Rejects names with path separators, other invalid file-name characters or the volume
        /// separator, so the combined path names a file directly inside the depot directory.
        /// </summary>
        private String CreateFullPathFrom(LogRecordName name)
        {
            String fileName = name.ToString() + Traits.LogRecordExtension;
            if (fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                fileName.IndexOf(Path.VolumeSeparatorChar) >= 0)
            {
                throw new ArgumentException("'" + fileName + "' is not a valid Log Record file name.");
            }
            return Path.Combine(depot.FullName, fileName);
        }

        /// <summary>
        /// Creates the directory if needed, then lists it once and discards the result, so an
        /// unreadable directory fails in the constructor instead of on the first write.
        /// </summary>
        private static DirectoryInfo SecureDepot(String depotPath)
        {
          DirectoryInfo dir = new DirectoryInfo(depotPath);
          dir.Create();

          Directory.GetFiles(dir.FullName);

          return dir;
        }

        /// <summary>
        /// Any SystemException from opening or parsing becomes null, which both read methods skip.
        /// </summary>
        private static LogRecord CreateLogRecordFromFile(String path)
        {
            try
            {
                return Deserialize(path);
            }
            catch (SystemException)
            {
                return null;
            }
        }

        /// <summary>
        /// FileMode.Create replaces a file of the same name, and FileShare.Read lets readers open
        /// it meanwhile. The returned stream length is the file's byte count.
        /// </summary>
        private static Int64 Serialize(String path, LogRecord record)
        {
            FileStream stream = new FileStream(path,
                FileMode.Create, FileAccess.Write, FileShare.Read);
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(LogRecord));
                serializer.Serialize(stream, record);

                return stream.Length;
            }
            finally
            {
                stream.Close();
            }
        }

        private static LogRecord Deserialize(String path)
        {
            FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read);
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(LogRecord));
                return (LogRecord)serializer.Deserialize(stream);
            }
            finally
            {
                stream.Close();
            }
        }

        /// <summary>
        /// Snapshot from one directory scan: the names of "*.xml" files that parse as
        /// LogRecordName, sorted by LoggedOrderComparer, and their summed size. Add and RemoveAt do
        /// not re-sort, so order holds only because Write adds at the tail and Regulate removes at
        /// the head.
        /// </summary>
        protected class StatCache
        {
            private Int64 totalSize;
            private ArrayList sortedNames;

            public StatCache(DirectoryInfo depot)
            {
                totalSize = 0;
                sortedNames = new ArrayList();

                String[] files = Directory.GetFiles(
                    depot.FullName, Traits.LogRecordPattern);
                foreach (String file in files)
                {
                    // A file whose name does not parse is left out of both the list and the size
                    // total, so regulation never deletes it.
                    try
                    {
                        LogRecordName name = LogRecordName.Parse(Path.GetFileNameWithoutExtension(file));
                        FileInfo info = new FileInfo(file);

                        totalSize += info.Length;
                        sortedNames.Add(name);
                    }
                    catch
                    {
                    }
                }

                sortedNames.Sort(new LoggedOrderComparer());
            }

            public Int64 TotalSize
            {
                get { return totalSize; }
                set { totalSize = value; }
            }

            public Int32 Count
            {
                get { return sortedNames.Count; }
            }

            public LogRecordName this[Int32 i]
            {
                get { return (LogRecordName)sortedNames[i]; }
            }

            public void Add(LogRecordName name)
            {
                sortedNames.Add(name);
            }

            public void RemoveAt(Int32 i)
            {
                sortedNames.RemoveAt(i);
            }
        }
    }
}
