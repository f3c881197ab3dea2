/*
 * Opens a log repository at a given path. It creates the directory, loads the config tied to it,
 * and builds a file depot at its root and a record depot in its ".records" subdirectory. Failures
 * of the caught kinds come out as LogRepositoryOperationException, so callers handle one exception
 * type.
 */
using System;
using System.IO;
using Agilent.B1500.Logging.ServiceInterface;

namespace Agilent.B1500.Logging
{
    internal class LogRepository
    {
        public const String FallbackRepositoryName = "Agilent.B1500.Log";

        public const String LogRecordDirectory = ".records";

        private readonly DirectoryInfo repository;
        private LogConfig config;
        private LogFileDepot logFileDepot;
        private LogRecordDepot logRecordDepot;

        public LogRepository(String path)
        {
          try
          {
            repository = SecureRepository(path);
            // The config is created before both depots because each depot constructor receives it.
            config = LogConfig.CreateInstanceAssociatedWith(repository.FullName);
            logFileDepot = new LogFileDepot(repository.FullName, config);
            logRecordDepot = new LogRecordDepot(Path.Combine(
                repository.FullName, LogRecordDirectory), config);
          }
          catch (LogFileOperationException e)
          {
            throw new LogRepositoryOperationException(e);
          }
          catch (LogRecordOperationException e)
          {
            throw new LogRepositoryOperationException(e);
          }
          catch (SystemException e)
          {
            // This also covers IO, access and argument errors raised by path resolution, directory
            // creation or listing, since those types derive from SystemException.
            throw new LogRepositoryOperationException(e);
          }
        }

        public String FullPath
        {
            get { return repository.FullName; }
        }

        public LogConfig Config
        {
            get { return config; }
        }

        public LogFileDepot LogFileDepot
        {
            get { return logFileDepot; }
        }

        public LogRecordDepot LogRecordDepot
        {
            get { return logRecordDepot; }
        }

        /// <summary>
        /// Because of the Conditional attribute, calls to this method are dropped from builds where
        /// DEBUG is not defined.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public void Inactivate()
        {
        }

        private static DirectoryInfo SecureRepository(String path)
        {
          // A relative path is resolved against the current directory before use.
          DirectoryInfo dir = new DirectoryInfo(Path.GetFullPath(path));
          // Create does nothing when the directory already exists.
          dir.Create();

          // The listing is discarded. Its purpose is to make an unreadable directory throw here,
          // during construction, rather than on later use.
          Directory.GetFiles(dir.FullName);

          return dir;
        }
    }
}
