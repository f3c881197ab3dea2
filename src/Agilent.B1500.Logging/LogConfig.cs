/*
 * Holds four limits for log files and log records and persists them as XML in ".config.xml" inside
 * a repository directory. Instances made by CreateInstanceAssociatedWith carry that file path, and
 * every property setter rewrites the whole file. Instances from the public constructor, including
 * those XmlSerializer builds while reading, have no path, so their setters change only memory. A
 * stored file is read into such a pathless copy, and the private copy constructor then attaches
 * the path.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using Agilent.B1500.Logging.ServiceInterface;

namespace Agilent.B1500.Logging
{
    [XmlRoot("LogConfig", Namespace = "Agilent.B1500.Logging")]
    public class LogConfig
    {
        /// <summary>
        /// LogFileDepot compares LogFileSizeCriterion with the latest log file's length in bytes.
        /// </summary>
        public struct Defaults
        {
            public const long LogFileSizeCriterion = 100000L;
            public const int LogFileCountCriterion = 4;
            public const int LogRecordTtlSizeCriterion = 1000000;
            public const int LogRecordCountCriterion = 1000;
        }

        public LogConfig()
            : this(null, Defaults.LogFileSizeCriterion, Defaults.LogFileCountCriterion,
                    Defaults.LogRecordTtlSizeCriterion, Defaults.LogRecordCountCriterion)
        {
        }

        /// <summary>
        /// Copies the four limits without calling the setters, so building the path-bearing
        /// instance writes nothing to disk.
        /// </summary>
        private LogConfig(string path, LogConfig x)
            : this(path, x.logFileSizeCriterion, x.logFileCountCriterion, x.logRecordTtlSizeCriterion, x.logRecordCountCriterion)
        {
        }

        private const string fileName = ".config.xml";
        private readonly string path;
        private long logFileSizeCriterion;
        private int logFileCountCriterion;
        private long logRecordTtlSizeCriterion;
        private int logRecordCountCriterion;

        private LogConfig(string path, long logFileSizeCriterion, int logFileCountCriterion, long logRecordTtlSizeCriterion, int logRecordCountCriterion)
        {
            this.path = path;
            this.logFileSizeCriterion = logFileSizeCriterion;
            this.logFileCountCriterion = logFileCountCriterion;
            this.logRecordTtlSizeCriterion = logRecordTtlSizeCriterion;
            this.logRecordCountCriterion = logRecordCountCriterion;
        }

        /// <summary>
        /// Null for pathless instances. Having only a getter, it is not written to the XML.
        /// </summary>
        public string FilePath
        { get { return path; } }

        [XmlElement("LogFile.SizeCriterion")]
        public long LogFileSizeCriterion
        {
            get { return logFileSizeCriterion; }
            set
            {
                // A negative value falls back to the default while zero is kept. For example, -5
                // becomes 100000, but 0 stays 0, and then any non-empty latest log file is rotated
                // before each write.
                logFileSizeCriterion = value < 0 ? Defaults.LogFileSizeCriterion : value;
                Serialize();
            }
        }
        [XmlElement("LogFile.CountCriterion")]
        public int LogFileCountCriterion
        {
            get { return logFileCountCriterion; }
            set
            {
                // Values below one fall back to the default, so 0 or -3 becomes 4.
                logFileCountCriterion = value < 1 ? Defaults.LogFileCountCriterion : value;
                Serialize();
            }
        }
        [XmlElement("LogRecord.TotalSizeCriterion")]
        public long LogRecordTtlSizeCriterion
        {
            get { return logRecordTtlSizeCriterion; }
            set
            {
                logRecordTtlSizeCriterion = value < 0 ? Defaults.LogRecordTtlSizeCriterion : value;
                Serialize();
            }
        }
        [XmlElement("LogRecord.CountCriterion")]
        public int LogRecordCountCriterion
        {
            get { return logRecordCountCriterion; }
            set
            {
                logRecordCountCriterion = value < 1 ? Defaults.LogRecordCountCriterion : value;
                Serialize();
            }
        }

        internal static LogConfig CreateInstanceAssociatedWith(string directory)
        {
            try
            {
                string path = Path.Combine(directory, fileName);
                // When no file exists, the defaults are written at once, so the file is present
                // after the first call for a directory.
                if (File.Exists(path))
                {
                    LogConfig deserialized = Deserialize(path);
                    return new LogConfig(path, deserialized);
                }
                else
                {
                    LogConfig config = new LogConfig(path, new LogConfig());
                    Serialize(path, config);
                    return config;
                }
            }
            catch (SystemException e)
            {
                // Malformed XML makes XmlSerializer throw InvalidOperationException, which is a
                // SystemException. Such a file is therefore reported as
                // LogRepositoryOperationException and is not replaced with defaults.
                throw new LogRepositoryOperationException(e);
            }
        }
        void Serialize()
        {
            // During deserialization the setters run on a pathless object, and this early return
            // keeps them from writing anywhere.
            if (path == null) { return; }
            try
            {
                Serialize(path, this);
            }
            catch (SystemException e)
            {
                throw new LogRepositoryOperationException(e);
            }
        }
        
        private static void Serialize(string path, LogConfig config)
        {
            // FileMode.Create creates or truncates the file, so each save rewrites the whole
            // document. The finally block closes the stream even when serialization throws.
            FileStream stream = new FileStream(path, FileMode.Create);
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(LogConfig));
                serializer.Serialize(stream, config);
            }
            finally { stream.Close(); }
        }

        private static LogConfig Deserialize(string path)
        {
            FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read);
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(LogConfig));
                XmlReaderSettings settings = new XmlReaderSettings();
                // DTDs are ignored and there is no resolver, so no external resource is fetched
                // while reading the config.
                settings.DtdProcessing = DtdProcessing.Ignore;
                settings.XmlResolver = null;
                XmlReader reader = XmlReader.Create(stream, settings);
                return (LogConfig)serializer.Deserialize(reader);
            }
            finally
            {
                stream.Close();
            }

        }

    }
}
