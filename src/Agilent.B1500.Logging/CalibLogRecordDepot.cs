/*
 * Stores each calibration record as its own XML file, named from the record's logged time and
 * order so the names sort chronologically, and prunes the oldest files in the background. A
 * StatCache mirrors the directory as names in logged order plus their total byte size, and every
 * write, read and pruning step holds statMutex while using it. Writes append to the cache, which
 * stays sorted because each new name is made to compare after the last one. When size or count
 * reaches twice its limit, a below-normal-priority thread rebuilds the cache from disk and deletes
 * the oldest files until both are within limits.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml.Serialization;

namespace Agilent.B1500.Logging
{
	using Agilent.B1500.Logging.ServiceInterface;


	internal class CalibLogRecordDepot
	{
		public class Traits
		{
			public const string CalibLogRecordExtension = ".xml";
			public static readonly string CalibLogRecordPattern;

			static Traits()
			{
				CalibLogRecordPattern = Path.ChangeExtension("*", CalibLogRecordExtension);
			}
		}


		private readonly DirectoryInfo depot;
		private readonly CalibLogConfig config;
		/// <summary>
		/// Guards stat across writer threads, reader threads and the regulation thread.
		/// </summary>
		private Mutex statMutex;
		private StatCache stat;
		private Thread regulation;
		/// <summary>
		/// Volatile so that the regulation loop sees a stop request set by another thread.
		/// </summary>
		private volatile bool abortingRegulation;


		public CalibLogRecordDepot(string depotPath)
			: this(depotPath, null)
		{
		}
		public CalibLogRecordDepot(string depotPath, CalibLogConfig config)
		{
			try
			{
				depot = SecureDepot(depotPath);
				this.config = (config == null) ? new CalibLogConfig() : config;
				statMutex = new Mutex();
				stat = new StatCache(depot);
				regulation = null;
				abortingRegulation = false;
			}
			catch (System.SystemException x)
			{
				throw new CalibLogRecordOperationException(x);
			}
		}

		/// <summary>
		/// The finalizer releases the mutex handle.
		/// </summary>
		~CalibLogRecordDepot()
		{
			if (statMutex != null)
			{
				statMutex.Close();
			}
		}



		public string DepotPath
		{
			get
			{
				return depot.FullName;
			}
		}

		public long CalibLogRecordTtlSizeCriterion
		{
			get
			{
				return config.CalibLogRecordTtlSizeCriterion;
			}
			set
			{
				config.CalibLogRecordTtlSizeCriterion = value;
			}
		}

		public int CalibLogRecordCountCriterion
		{
			get
			{
				return config.CalibLogRecordCountCriterion;
			}
			set
			{
				config.CalibLogRecordCountCriterion = value;
			}
		}


		[Conditional("DEBUG")]
		public void Inactivate()
		{
			// Asks a running regulation thread to stop after its current deletion and waits for it
			// to end.
			if (Regulating && !abortingRegulation)
			{
				abortingRegulation = true;
				regulation.Join();
				regulation = null;
				abortingRegulation = false;
			}
		}


		public void Write(CalibLogRecord record)
		{
			try
			{
				WriteWithSortableFileName(record);

				// Only one regulation thread runs at a time; a write made during regulation does
				// not start another.
				if (!Regulating && BeyondThreshold())
				{
					StartRegulation();
				}
			}
			catch (System.SystemException x)
			{
				throw new CalibLogRecordOperationException(x);
			}
		}

		public CalibLogRecord[] ReadTo(CalibLogRecord last, CalibLogRecordPattern filterPattern)
		{
			try
			{
				return ReadTo(last == null ? null : new CalibLogRecordName(last), filterPattern);
			}
			catch (System.SystemException x)
			{
				throw new CalibLogRecordOperationException(x);
			}
		}

		public CalibLogRecord[] ReadFrom(CalibLogRecord offset, int count, CalibLogRecordPattern filterPattern)
		{
			try
			{
				return ReadFrom(offset == null ? null : new CalibLogRecordName(offset), count, filterPattern);
			}
			catch (System.SystemException x)
			{
				throw new CalibLogRecordOperationException(x);
			}
		}


		private bool Regulating
		{
			get
			{
				return (regulation != null) && (regulation.IsAlive);
			}
		}


		private void WriteWithSortableFileName(CalibLogRecord record)
		{
			statMutex.WaitOne();

			try
			{
				record.CalibLoggedTime = DateTime.Now;
				CalibLogRecordName recordName = new CalibLogRecordName(record);

				// lastName is the newest cached name, or null when the cache is empty.
				int last = stat.Count - 1;
				CalibLogRecordName lastName = (last < 0) ? null : stat[last];

				// When the new name doesn't compare after the last one, for example because both
				// got the same DateTime.Now value, its order becomes the last order plus one: a
				// last order of 3 gives 4. The record gets the same order, so the file content
				// matches its name.
				if ((lastName != null) && (CalibLoggedOrderComparer.Compare(recordName, lastName) <= 0))
				{
					record.CalibLoggedTimeOrder = recordName.CalibLoggedTimeOrder = lastName.CalibLoggedTimeOrder + 1;
				}

				// The name is cached before the file is written; if writing throws, the name stays
				// cached without a file, and reads skip it because loading returns null.
				stat.Add(recordName);

				// Serialize returns the byte count written, which keeps TotalSize current without
				// rescanning the directory.
				stat.TotalSize += Serialize(CreateFullPathFrom(recordName), record);
			}
			finally
			{
				statMutex.ReleaseMutex();
			}
		}

		private bool BeyondThreshold()
		{
			// Integer halving gives a trigger at twice the limit: with a count limit of 1000, 1999
			// records give 999 and don't trigger, while 2000 give 1000 and do; the default size
			// limit triggers at 2000000 bytes.
			return (stat.TotalSize / 2 >= config.CalibLogRecordTtlSizeCriterion)
				|| (stat.Count / 2 >= config.CalibLogRecordCountCriterion);
		}

		private bool BeyondCriteria()
		{
			// Pruning goes on while either value is over its limit, so a run started at 2000
			// records deletes down to 1000.
			return (stat.TotalSize > config.CalibLogRecordTtlSizeCriterion)
				|| (stat.Count > config.CalibLogRecordCountCriterion);
		}

		private void StartRegulation()
		{
			regulation = new Thread(new ThreadStart(Regulate));
			regulation.Priority = ThreadPriority.BelowNormal;
			regulation.Start();
		}


		private bool UpdateStat()
		{
			try
			{
				// A fresh scan replaces the cache and picks up files changed outside this
				// instance; a failed scan ends regulation quietly.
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


		private void Regulate()
		{
			if (!UpdateStat())
			{
				return;
			}

			while (BeyondCriteria() && !abortingRegulation)
			{
				// The lock is taken once per deletion, so writers and readers can interleave with
				// a long pruning run.
				statMutex.WaitOne();

				try
				{
					if (stat.Count == 0)
					{
						return;
					}

					// stat[0] is the oldest name.
					FileInfo file = new FileInfo(CreateFullPathFrom(stat[0]));
					long size = file.Length;
					file.Delete();
					stat.TotalSize -= size;
					stat.RemoveAt(0);
				}
				catch
				{
					// On any failure, such as an already missing file, the name is still dropped
					// so the loop advances; its size is not subtracted.
					stat.RemoveAt(0);
				}
				finally
				{
					statMutex.ReleaseMutex();
				}
			}
		}


		private CalibLogRecord[] ReadTo(CalibLogRecordName last, CalibLogRecordPattern filterPattern)
		{
			ArrayList recordList = new ArrayList();
			CalibLogRecordNameFilter filter = new CalibLogRecordNameFilter(filterPattern);

			statMutex.WaitOne();

			try
			{
				// Walks from newest to oldest and stops at the first name that is not after last,
				// so results come newest first; a null last returns every matching record.
				for (int i = stat.Count; --i >= 0; )
				{
					CalibLogRecordName recordName = stat[i];

					if ((last != null) && (CalibLoggedOrderComparer.Compare(recordName, last) <= 0))
					{
						break;
					}

					if (filter.Passes(recordName))
					{
						// Names are filtered before any file is opened; files that fail to load
						// are skipped.
						CalibLogRecord record = CreateCalibLogRecordFromFile(CreateFullPathFrom(recordName));
						if (record != null)
						{
							recordList.Add(record);
						}
					}
				}
			}
			finally
			{
				statMutex.ReleaseMutex();
			}

			return (CalibLogRecord[])(recordList.ToArray(typeof(CalibLogRecord)));
		}

		private CalibLogRecord[] ReadFrom(CalibLogRecordName offset, int count, CalibLogRecordPattern filterPattern)
		{
			ArrayList recordList = new ArrayList();
			CalibLogRecordNameFilter filter = new CalibLogRecordNameFilter(filterPattern);

			statMutex.WaitOne();

			try
			{
				// Collects up to count records strictly older than offset, newest first; newer
				// names are passed over rather than ending the loop. A count of 0 or less returns
				// an empty array, and a null offset starts at the newest.
				for (int i = stat.Count; (--i >= 0) && (recordList.Count < count);)
				{
					CalibLogRecordName recordName = stat[i];

					if ((offset == null) || (CalibLoggedOrderComparer.Compare(recordName, offset) < 0))
					{
						if (filter.Passes(recordName))
						{
							CalibLogRecord record = CreateCalibLogRecordFromFile(CreateFullPathFrom(recordName));
							if (record != null)
							{
								recordList.Add(record);
							}
						}
					}
				}
			}
			finally
			{
				statMutex.ReleaseMutex();
			}

			return (CalibLogRecord[])(recordList.ToArray(typeof(CalibLogRecord)));
		}


		private string CreateFullPathFrom(CalibLogRecordName name)
		{
			// The file name is the name's text plus ".xml", the form StatCache parses back.
			return Path.Combine(depot.FullName, name.ToString() + Traits.CalibLogRecordExtension);
		}

		private static DirectoryInfo SecureDepot(string depotPath)
		{
			DirectoryInfo info = new DirectoryInfo(depotPath);
			info.Create();
			Directory.GetFiles(info.FullName);
			return info;
		}


		private static CalibLogRecord CreateCalibLogRecordFromFile(string path)
		{
			try
			{
				return Deserialize(path);
			}
			catch (System.SystemException)
			{
				return null;
			}
		}

		private static long Serialize(string path, CalibLogRecord record)
		{
			// FileShare.Read allows concurrent readers; FileMode.Create overwrites an existing
			// file of the same name.
			FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);

			try
			{
				XmlSerializer serializer = new XmlSerializer(typeof(CalibLogRecord));
				serializer.Serialize(stream, record);
				return stream.Length;
			}
			finally
			{
				stream.Close();
			}
		}

		private static CalibLogRecord Deserialize(string path)
		{
			FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read);

			try
			{
				XmlSerializer serializer = new XmlSerializer(typeof(CalibLogRecord));

				return (CalibLogRecord)(serializer.Deserialize(stream));
			}
			finally
			{
				stream.Close();
			}
		}


		/// <summary>
		/// Snapshot of the depot: record names sorted by logged order, with their combined file
		/// size.
		/// </summary>
		protected class StatCache
		{
			private long totalSize;
			private ArrayList sortedNames;


			public StatCache(DirectoryInfo depot)
			{
				totalSize = 0;
				sortedNames = new ArrayList();
				string[] paths = Directory.GetFiles(depot.FullName, Traits.CalibLogRecordPattern);
				foreach (string path in paths)
				{
					try
					{
						// Files whose names don't parse are skipped, and their size is not
						// counted.
						CalibLogRecordName recordName = CalibLogRecordName.Parse(Path.GetFileNameWithoutExtension(path));
						FileInfo file = new FileInfo(path);
						totalSize += file.Length;
						sortedNames.Add(recordName);
					}
					catch
					{
					}
				}

				sortedNames.Sort(new CalibLoggedOrderComparer());
			}

			public long TotalSize
			{
				get
				{
					return totalSize;
				}
				set
				{
					totalSize = value;
				}
			}

			public int Count
			{
				get
				{
					return sortedNames.Count;
				}
			}

			public CalibLogRecordName this[int i]
			{
				get
				{
					return (CalibLogRecordName)(sortedNames[i]);
				}
			}

			public void Add(CalibLogRecordName name)
			{
				sortedNames.Add(name);
			}

			public void RemoveAt(int i)
			{
				sortedNames.RemoveAt(i);
			}
		}
	}
}
