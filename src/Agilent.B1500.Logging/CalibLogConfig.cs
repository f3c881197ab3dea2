/*
 * Holds the four limits that govern calibration-log rotation and pruning, and keeps them in an XML
 * file named ".calib.config.xml" inside a repository directory. CreateInstanceAssociatedWith
 * either loads that file or writes one with the defaults, then returns an instance bound to the
 * file's path. Every property setter of a bound instance rewrites the whole file at once. An
 * unbound instance, made by the public constructor, keeps its values only in memory. A setter that
 * gets an out-of-range value stores the matching default instead of failing.
 */
using System.IO;
using System.Xml.Serialization;

namespace Agilent.B1500.Logging
{
	using Agilent.B1500.Logging.ServiceInterface;


	[XmlRoot("CalibLogConfig", Namespace="Agilent.B1500.Logging")]
	public class CalibLogConfig
	{
		/// <summary>
		/// Values used for a new configuration and as replacements for rejected setter input; both
		/// size limits are compared against file lengths, so they are in bytes.
		/// </summary>
		public struct Defaults
		{
			public const long CalibLogFileSizeCriterion = 100000;
			public const int CalibLogFileCountCriterion = 4;
			public const int CalibLogRecordTtlSizeCriterion = 1000000;
			public const int CalibLogRecordCountCriterion = 1000;
		};
		
		private const string fileName = ".calib.config.xml";


		/// <summary>
		/// Target file of the automatic saves; null means the instance never writes to disk.
		/// </summary>
		private readonly string path;
		private long calibLogFileSizeCriterion;
		private int calibLogFileCountCriterion;
		private long calibLogRecordTtlSizeCriterion;
		private int calibLogRecordCountCriterion;


		/// <summary>
		/// Leaves the path null, so XmlSerializer can build an instance while loading and set each
		/// property without the setters writing back to a file.
		/// </summary>
		public CalibLogConfig()
			: this(null, Defaults.CalibLogFileSizeCriterion, Defaults.CalibLogFileCountCriterion, Defaults.CalibLogRecordTtlSizeCriterion, Defaults.CalibLogRecordCountCriterion)
		{
		}
		/// <summary>
		/// Copies the four limits from a loaded or default instance into one bound to path.
		/// </summary>
		private CalibLogConfig(string path, CalibLogConfig x)
			: this(path, x.calibLogFileSizeCriterion, x.calibLogFileCountCriterion, x.calibLogRecordTtlSizeCriterion, x.calibLogRecordCountCriterion)
		{
		}
		private CalibLogConfig(string path, long calibLogFileSizeCriterion, int calibLogFileCountCriterion, long calibLogRecordTtlSizeCriterion, int calibLogRecordCountCriterion)
		{
			this.path = path;
			this.calibLogFileSizeCriterion = calibLogFileSizeCriterion;
			this.calibLogFileCountCriterion = calibLogFileCountCriterion;
			this.calibLogRecordTtlSizeCriterion = calibLogRecordTtlSizeCriterion;
			this.calibLogRecordCountCriterion = calibLogRecordCountCriterion;
		}


		/// <summary>
		/// Has no setter, so XmlSerializer leaves it out of the XML and the path is never stored in
		/// the file.
		/// </summary>
		public string FilePath
		{
			get
			{
				return path;
			}
		}

		[XmlElement("CalibLogFile.SizeCriterion")]
		public long CalibLogFileSizeCriterion
		{
			get
			{
				return calibLogFileSizeCriterion;
			}
			set
			{
				// Only a negative size becomes the default, so 0 is kept; the count setters below
				// reject anything under 1 instead. Example: setting -5 stores 100000.
				calibLogFileSizeCriterion = (value < 0) ? Defaults.CalibLogFileSizeCriterion : value;
				Serialize();
			}
		}

		[XmlElement("CalibLogFile.CountCriterion")]
		public int CalibLogFileCountCriterion
		{
			get
			{
				return calibLogFileCountCriterion;
			}
			set
			{
				calibLogFileCountCriterion = (value < 1) ? Defaults.CalibLogFileCountCriterion : value;
				Serialize();
			}
		}

		[XmlElement("CalibLogRecord.TotalSizeCriterion")]
		public long CalibLogRecordTtlSizeCriterion
		{
			get
			{
				return calibLogRecordTtlSizeCriterion;
			}
			set
			{
				calibLogRecordTtlSizeCriterion = (value < 0) ? Defaults.CalibLogRecordTtlSizeCriterion : value;
				Serialize();
			}
		}

		[XmlElement("CalibLogRecord.CountCriterion")]
		public int CalibLogRecordCountCriterion
		{
			get
			{
				return calibLogRecordCountCriterion;
			}
			set
			{
				calibLogRecordCountCriterion = (value < 1) ? Defaults.CalibLogRecordCountCriterion : value;
				Serialize();
			}
		}


		internal static CalibLogConfig CreateInstanceAssociatedWith(string directory)
		{
			try
			{
				string path = Path.Combine(directory, fileName);
				if (File.Exists(path))
				{
					// The loaded instance has no path, so it is copied into a bound one; otherwise
					// later setters would not persist.
					CalibLogConfig config = Deserialize(path);
					return new CalibLogConfig(path, config);
				}
				else
				{
					// No file yet: bind a default instance and write it out, so the file exists
					// after the first call.
					CalibLogConfig config = new CalibLogConfig(path, new CalibLogConfig());
					Serialize(path, config);
					return config;
				}
			}
			catch (System.SystemException x)
			{
				// XmlSerializer reports malformed XML as InvalidOperationException, which is a
				// SystemException, so load failures are wrapped here too.
				throw new CalibLogRepositoryOperationException(x);
			}
		}


		private void Serialize()
		{
			if (path == null)
			{
				return;
			}

			try
			{
				Serialize(path, this);
			}
			catch (System.SystemException x)
			{
				throw new CalibLogRepositoryOperationException(x);
			}
		}

		private static void Serialize(string path, CalibLogConfig config)
		{
			// FileMode.Create truncates an existing file, so each save replaces the previous
			// content.
			FileStream stream = new FileStream(path, FileMode.Create);

			try
			{
				XmlSerializer serializer = new XmlSerializer(typeof(CalibLogConfig));

				serializer.Serialize(stream, config);
			}
			finally
			{
				stream.Close();
			}
		}

		private static CalibLogConfig Deserialize(string path)
		{
			FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read);

			try
			{
				XmlSerializer serializer = new XmlSerializer(typeof(CalibLogConfig));

				return (CalibLogConfig)(serializer.Deserialize(stream));
			}
			finally
			{
				stream.Close();
			}
		}
	}
}
