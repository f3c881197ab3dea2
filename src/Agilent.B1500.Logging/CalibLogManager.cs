/*
 * Process-wide entry point shared by readers and writers of the calibration log. A single instance
 * owns a repository and serialises every write, read and event subscription on its own mutex,
 * while a separate static mutex guards replacing the instance. Each write goes to the text-file
 * depot first and then to the per-record depot. After that, subscribers are notified so that
 * waiting readers can wake.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Agilent.B1500.Logging
{
	using Agilent.B1500.Logging.ServiceInterface;


	public class CalibLogManager
	{
		private static Mutex singleton = new Mutex();

		private static CalibLogManager instance = null;


		private Mutex mutex;
		private CalibLogRepository repository;

		private EventHandler calibLogged;


		private CalibLogManager(string path)
		{
			mutex = new Mutex();
			repository = new CalibLogRepository(path);
			// A private no-op handler keeps the delegate non-null after every public subscriber
			// has been removed, so NotifyCalibLogged can invoke it without a null check.
			calibLogged = new EventHandler(Fallback);
		}


		public static void SetRepositoryRoot(string path)
		{
			try
			{
				// Same full path as the current repository: the existing instance and its
				// subscribers are kept. Otherwise a new instance replaces it, and readers already
				// holding the old instance stay attached to the old one.
				if ((instance != null) && (Path.GetFullPath(path) == instance.repository.FullPath))
				{
					return;
				}

				CreateInstance(path);
			}
			catch (System.SystemException x)
			{
				throw new CalibLogRepositoryOperationException(x);
			}
		}

		[Conditional("DEBUG")]
		public static void Inactivate()
		{
		}

		internal static CalibLogManager Instance
		{
			get
			{
				if (instance == null)
				{
					// Created on first use, in the process's current directory.
					return CreateInstance(Environment.CurrentDirectory);
				}

				return instance;
			}
		}

		internal event EventHandler CalibLogged
		{
			add
			{
				mutex.WaitOne();

				try
				{
					calibLogged += value;
				}
				finally
				{
					mutex.ReleaseMutex();
				}
			}
			remove
			{
				mutex.WaitOne();

				try
				{
					calibLogged -= value;
				}
				finally
				{
					mutex.ReleaseMutex();
				}
			}
		}


		internal void Write(CalibLogRecord record)
		{
			mutex.WaitOne();

			try
			{
				repository.CalibLogFileDepot.Write(record);
				repository.CalibLogRecordDepot.Write(record);
			}
			finally
			{
				mutex.ReleaseMutex();

				// Runs after the lock is released and from finally, so subscribers are notified
				// even when a depot write threw, and handlers never run while the mutex is held.
				NotifyCalibLogged();
			}
		}

		internal CalibLogRecord[] ReadTo(CalibLogRecord last, CalibLogRecordPattern filterPattern)
		{
			mutex.WaitOne();

			try
			{
				return repository.CalibLogRecordDepot.ReadTo(last, filterPattern);
			}
			finally
			{
				mutex.ReleaseMutex();
			}
		}

		internal CalibLogRecord[] ReadFrom(CalibLogRecord offset, int count, CalibLogRecordPattern filterPattern)
		{
			mutex.WaitOne();

			try
			{
				return repository.CalibLogRecordDepot.ReadFrom(offset, count, filterPattern);
			}
			finally
			{
				mutex.ReleaseMutex();
			}
		}


		private void NotifyCalibLogged()
		{
			try
			{
				// An exception from a handler is swallowed, so a failing subscriber can't make
				// Write fail; it does stop the handlers after it in the invocation list.
				calibLogged(this, new EventArgs());
			}
			catch
			{
			}
		}

		private static CalibLogManager CreateInstance(string path)
		{
			CalibLogManager old = instance;
			singleton.WaitOne();

			try
			{
				return instance = new CalibLogManager(path);
			}
			catch (CalibLogRepositoryOperationException x)
			{
				// On failure, the previous instance, if any, stays current.
				instance = old;
				throw x;
			}
			finally
			{
				singleton.ReleaseMutex();
			}
		}

		private static void Fallback(object sender, EventArgs args)
		{
		}
	}
}
