/*
 * Creates or reuses a repository directory and wires a CalibLogConfig, a file depot at the root
 * and a record depot in the ".calib.records" subdirectory. Both depots receive the same config.
 * The config is built from the resolved directory path before either depot, so both depots start
 * with the settings stored in that directory. Setup failures of the three caught exception kinds
 * are rethrown as CalibLogRepositoryOperationException, so callers handle a single type.
 */
using System;
using Agilent.B1500.Logging.ServiceInterface;
using System.IO;

namespace Agilent.B1500.Logging
{
    class CalibLogRepository
    {
        public const string FallbackRepositoryName = "Agilent.B1500.Log";
        public const string CalibLogRecordDirectory = ".calib.records";
        private readonly DirectoryInfo repository;
        private CalibLogConfig config;
        private CalibLogFileDepot calibLogFileDepot;
        private CalibLogRecordDepot calibLogRecordDepot;

        public CalibLogRepository(string path)
        {
            // If any step throws, the constructor fails as a whole; a partly built repository is
            // never returned.
            try
            {
                repository = SecureRepository(path);
                this.config = CalibLogConfig.CreateInstanceAssociatedWith(this.repository.FullName);
                this.calibLogFileDepot = new CalibLogFileDepot(this.repository.FullName, this.config);
                this.calibLogRecordDepot = new CalibLogRecordDepot(Path.Combine(repository.FullName, CalibLogRecordDirectory), this.config);
            }
            catch (CalibLogFileOperationException e) { throw new CalibLogRepositoryOperationException(e); }
            catch (CalibLogRecordOperationException e) { throw new CalibLogRepositoryOperationException(e); }
            catch (SystemException e) { throw new CalibLogRepositoryOperationException(e); }
        }

        public string FullPath
        {
            get { return this.repository.FullName; }
        }
        public CalibLogConfig Config
        {
            get { return config; }
        }
        public CalibLogFileDepot CalibLogFileDepot
        {
            get { return calibLogFileDepot; }
        }
        public CalibLogRecordDepot CalibLogRecordDepot
        {
            get { return calibLogRecordDepot; }
        }

        /// <summary>
        /// Calls to this empty method are removed by the compiler in builds without the DEBUG
        /// symbol.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public void Inactivate()
        {
        }

        static DirectoryInfo SecureRepository(string path)
        {
            // GetFullPath resolves a relative path against the current directory. Create does
            // nothing if the directory already exists, and listing its files makes an unreadable
            // or missing directory fail here rather than at the first write.
            DirectoryInfo repository = new DirectoryInfo(Path.GetFullPath(path));
            repository.Create();
            Directory.GetFiles(repository.FullName); //Forced check for existence.
            return repository;
        }
    }
}
