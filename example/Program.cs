/*
 * Writes every argument after the first as both a general log record and a calibration log record,
 * with repositories rooted at the Log and CalibLog subfolders of the first argument. It then reads
 * each repository to the end and prints one tab-separated line per record. Roots are set before
 * any provider is created, and each writer is closed before its matching reader is opened.
 */
using System;
using System.IO;
using Agilent.B1500.Logging;
using Agilent.B1500.Logging.ServiceInterface;

namespace Agilent.B1500.Logging.Example
{
    public class Program
    {
        public static Int32 Main(String[] args)
        {
            // Without the folder argument there is nothing to root the repositories in, so it
            // prints usage and exits with code 1.
            if (args.Length == 0)
            {
                Console.WriteLine("usage: dotnet run --project example -- FOLDER TEXT...");
                return 1;
            }

            LogManager.SetRepositoryRoot(Path.Combine(args[0], "Log"));
            CalibLogManager.SetRepositoryRoot(Path.Combine(args[0], "CalibLog"));

            LoggingServiceProvider provider = new LoggingServiceProvider();
            CalibLoggingServiceProvider calibProvider = new CalibLoggingServiceProvider();
            ILogWriter writer = provider.CreateLogWriter();
            ICalibLogWriter calibWriter = calibProvider.CreateCalibLogWriter();
            // Starts at 1 because args[0] is the folder; "FOLDER a b" writes two records of each
            // kind.
            for (Int32 i = 1; i < args.Length; i++)
            {
                LogRecord record = new LogRecord();
                record.NlsMessageValue = args[i];
                writer.Write(record);

                CalibLogRecord calibRecord = new CalibLogRecord();
                calibRecord.CalibItem = args[i];
                calibWriter.Write(calibRecord);
            }
            writer.Close();
            calibWriter.Close();

            ILogReader reader = provider.CreateLogReader();
            foreach (LogRecord record in reader.ReadToEnd())
            {
                Console.WriteLine("log\t" + record.LoggedTime.ToString("s") + "\t" +
                    record.UserName + "@" + record.HostName + "\t" + record.NlsMessageValue);
            }
            reader.Close();

            ICalibLogReader calibReader = calibProvider.CreateCalibLogReader();
            foreach (CalibLogRecord record in calibReader.ReadToEnd())
            {
                Console.WriteLine("calib\t" + record.CalibLoggedTime.ToString("s") + "\t" + record.CalibItem);
            }
            calibReader.Close();
            return 0;
        }
    }
}
