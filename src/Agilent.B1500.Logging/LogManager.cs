/*
 * Process-wide owner of one LogRepository that serializes writes and reads on it with a
 * per-instance mutex and notifies subscribers after each write. The static instance is created on
 * first use in the current directory, or explicitly through SetRepositoryRoot. Changing the root
 * builds a new manager; callers still holding the old instance keep using the old repository.
 * Logged subscribers are added and removed under the same mutex that guards the depots.
 */
using System;
using System.Threading;
using Agilent.B1500.Logging.ServiceInterface;
using System.IO;

namespace Agilent.B1500.Logging
{
    public class LogManager
    {
        private static Mutex singleton = new Mutex();
        private static LogManager instance = null;
        private Mutex mutex;
        private LogRepository repository;
        private EventHandler logged;

        public static void SetRepositoryRoot(string path)
        {
            try
            {
                // Asking again for the current root does nothing. The comparison is an exact
                // string match of full paths.
                if ((null != instance) && (Path.GetFullPath(path) == instance.repository.FullPath))
                {
                    return;
                }
                CreateInstance(path);
            }
            catch (SystemException e)
            {
                throw new LogRepositoryOperationException(e);
            }
        }
        [System.Diagnostics.Conditional("DEBUG")]
        public static void Inactivate()
        {
        }
        internal static LogManager Instance
        {
            get
            {
                if (null == instance)
                {
                    return CreateInstance(Environment.CurrentDirectory);
                }
                return instance;
            }
        }

        private LogManager(string path)
        {
            this.mutex = new Mutex();
            this.repository = new LogRepository(path);
            // Starts the delegate with an empty handler, so it is never null even after every real
            // subscriber is removed.
            this.logged = new EventHandler(Fallback);
        }
        internal event EventHandler Logged
        {
            add
            {
                this.mutex.WaitOne();
                try { this.logged += value; }
                finally { this.mutex.ReleaseMutex(); }
            }
            remove
            {
                this.mutex.WaitOne();
                try { this.logged -= value; }
                finally { this.mutex.ReleaseMutex(); }
            }
        }

        internal void Write(LogRecord record)
        {
            this.mutex.WaitOne();
            try
            {
                this.repository.LogFileDepot.Write(record);
                this.repository.LogRecordDepot.Write(record);
            }
            finally
            {
                // The mutex is released before notifying, even when a depot write threw. Readers
                // woken on other threads can then take it to read the new record.
                this.mutex.ReleaseMutex();
                NotifyLogged();
            }
        }

        internal LogRecord[] ReadTo(LogRecord last, LogRecordPattern filterPattern)
        {
            this.mutex.WaitOne();
            try
            {
                return this.repository.LogRecordDepot.ReadTo(last, filterPattern);
            }
            finally
            {
                this.mutex.ReleaseMutex();
            }
        }

        internal LogRecord[] ReadFrom(LogRecord offset, int count, LogRecordPattern filterPattern)
        {
            this.mutex.WaitOne();
            try
            {
                return this.repository.LogRecordDepot.ReadFrom(offset, count, filterPattern);
            }
            finally
            {
                this.mutex.ReleaseMutex();
            }
        }

        private void NotifyLogged()
        {
            // An exception from a handler is swallowed; it also stops any handlers after it in the
            // invocation list for this notification.
            try { logged(this, new EventArgs()); }
            catch { }
        }

        static LogManager CreateInstance(string path)
        {
            // If building the new repository fails, the previous manager stays the current
            // instance and the error propagates.
            LogManager formerInstance = instance;
            singleton.WaitOne(); //wait for exclusive access. actually NOT necessary.
            try { return instance = new LogManager(path); }
            catch (LogRepositoryOperationException e) { instance = formerInstance; throw e; }
            finally { singleton.ReleaseMutex(); }
        }

        static void Fallback(object sender, EventArgs args)
        {
        }

    }
}
