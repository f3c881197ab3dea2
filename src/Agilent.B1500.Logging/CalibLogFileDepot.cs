/*
 * Appends formatted calibration-log lines to "latest.log" in a depot directory and rotates that
 * file. Before each append, a current file that has grown past the size limit is renamed after its
 * last write time. Then the oldest ".log" files are deleted until their count, the current file
 * included, is within the count limit. The limits are read from and written to the shared
 * CalibLogConfig, so a bound config saves changes.
 */
using System;
using System.IO;

namespace Agilent.B1500.Logging
{
	using Agilent.B1500.Logging.ServiceInterface;


	internal class CalibLogFileDepot
	{
		public class Traits
		{
			/// <summary>
			/// Names rotated files; it has no colons, so the stamp is valid in a file name and
			/// sorts chronologically as text.
			/// </summary>
			public const string DateTimePattern = "yyyy-MM-ddTHH-mm-ss";
			public const string CalibLogFileExtension = ".log";
			public const string LatestCalibLogFile = "latest";
			public const char BranchPrefix = '~';
			public static readonly string CalibLogFilePattern;

			static Traits()
			{
				CalibLogFilePattern = Path.ChangeExtension("*", CalibLogFileExtension);
			}
		}


		private readonly DirectoryInfo depot;
		private readonly FileInfo latest;
		private readonly CalibLogConfig config;


		public CalibLogFileDepot(string depotPath)
			: this(depotPath, null)
		{
		}
		public CalibLogFileDepot(string depotPath, CalibLogConfig config)
		{
			try
			{
				depot = SecureDepot(depotPath);
				latest = new FileInfo(Path.Combine(depot.FullName, Path.ChangeExtension(Traits.LatestCalibLogFile, Traits.CalibLogFileExtension)));
				// Without a config, an unbound default one is used, so limit changes are not
				// saved.
				this.config = (config == null) ? new CalibLogConfig() : config;
			}
			catch (System.SystemException x)
			{
				throw new CalibLogFileOperationException(x);
			}
		}


		public string DepotPath
		{
			get
			{
				return depot.FullName;
			}
		}

		public string LatestCalibLogFilePath
		{
			get
			{
				return latest.FullName;
			}
		}

		public long CalibLogFileSizeCriterion
		{
			get
			{
				return config.CalibLogFileSizeCriterion;
			}
			set
			{
				config.CalibLogFileSizeCriterion = value;
			}
		}

		public int CalibLogFileCountCriterion
		{
			get
			{
				return config.CalibLogFileCountCriterion;
			}
			set
			{
				config.CalibLogFileCountCriterion = value;
			}
		}


		public void Write(CalibLogRecord record)
		{
			try
			{
				try
				{
					Regulate();
				}
				catch
				{
					// If regulation fails, the record is still appended before the error is
					// rethrown, so a rotation problem doesn't lose the line; the caller still sees
					// the failure, wrapped.
					WriteToLatest(record);
					throw;
				}

				WriteToLatest(record);
			}
			catch (System.SystemException x)
			{
				throw new CalibLogFileOperationException(x);
			}
		}


		private void Regulate()
		{
			try
			{
				latest.Refresh();
				// Length is in bytes; with the default 100000, a 100001-byte file is renamed
				// before the next append, which then recreates latest.log.
				if (latest.Exists && latest.Length > config.CalibLogFileSizeCriterion)
				{
					PreserveLatestCalibLogFile();
				}

				RegulateCalibLogFileCount();
			}
			catch (System.SystemException x)
			{
				throw new CalibLogFileOperationException(x);
			}
		}

		private void WriteToLatest(CalibLogRecord record)
		{
			// Append creates the file if it is missing; FileShare.Read lets others read it while
			// it is being written.
			FileStream stream = latest.Open(FileMode.Append, FileAccess.Write, FileShare.Read);
			StreamWriter writer = new StreamWriter(stream);

			try
			{
				// Overwrites the record's logged time with the moment of writing.
				record.CalibLoggedTime = DateTime.Now;

				writer.WriteLine(CalibLogRecordFormatter.Format(record));
			}
			finally
			{
				writer.Close();
			}
		}

		private void PreserveLatestCalibLogFile()
		{
			File.Move(latest.FullName, CreatePathForPreservation());
		}

		private void RegulateCalibLogFileCount()
		{
			string[] paths = Directory.GetFiles(depot.FullName, Traits.CalibLogFilePattern);
			// A text sort puts the timestamped names oldest first, so the loop deletes from the
			// oldest end.
			Array.Sort(paths);

			// count starts at all matched files, latest.log included. Example: limit 4 with
			// latest.log and five rotated files gives 6, so the two oldest are deleted. A failed
			// delete leaves count unchanged, and the next file is tried.
			for (int i = 0, count = paths.Length; (i < paths.Length) && (count > config.CalibLogFileCountCriterion); ++i)
			{
				if (paths[i] == latest.FullName)
				{
					continue;
				}

				try
				{
					File.Delete(paths[i]);

					--count;
				}
				catch {}
			}
		}

		private string CreatePathForPreservation()
		{
			latest.Refresh();
			string date = latest.LastWriteTime.ToString(Traits.DateTimePattern);
			string path = Path.Combine(depot.FullName, Path.ChangeExtension(date, Traits.CalibLogFileExtension));

			// Same-second collisions get a suffix: <stamp>.log, then <stamp>~1.log, <stamp>~2.log
			// and so on until a free name is found.
			for (int i = 1; File.Exists(path); ++i)
			{
				path = Path.Combine(depot.FullName, Path.ChangeExtension(date + Traits.BranchPrefix + i, Traits.CalibLogFileExtension));
			}

			return path;
		}

		private static DirectoryInfo SecureDepot(string depotPath)
		{
			DirectoryInfo info = new DirectoryInfo(depotPath);
			info.Create();
			// The listing is discarded; the call makes a directory that can't be listed fail here,
			// inside the constructor's catch.
			Directory.GetFiles(info.FullName);
			return info;
		}
	}
}
