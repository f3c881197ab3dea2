/*
 * Lets a client follow the calibration log by returning records newer than the last one it has
 * seen. pivot holds that newest seen record; each successful read moves it, and the manager's
 * ReadTo returns the records after it, newest first. When there are none, the reader blocks on an
 * auto-reset event that the manager's CalibLogged notification sets, then retries. Close
 * unsubscribes the reader, and after that Read returns empty.
 */
using System;
using System.Threading;

namespace Agilent.B1500.Logging
{
	using Agilent.B1500.Logging.ServiceInterface;


	public class CalibLogReader : InterOpModels.AutoMarshalByRefObject, ICalibLogReader
	{
		private CalibLogManager manager;
		private CalibLogRecordPattern pattern;
		private CalibLogRecord pivot;
		private AutoResetEvent calibLoggedEvent;
		private EventHandler assertCalibLoggedEvent;


		public CalibLogReader()
			: this(new CalibLogRecordPattern())
		{
		}

		public CalibLogReader(CalibLogRecordPattern pattern)
		{
			manager = CalibLogManager.Instance;
			// Cloned so that later changes to the caller's pattern do not alter this reader's
			// filter.
			this.pattern = (CalibLogRecordPattern)(pattern.Clone());
			pivot = null;
			calibLoggedEvent = new AutoResetEvent(false);
			assertCalibLoggedEvent = new EventHandler(AssertCalibLoggedEvent);
			manager.CalibLogged += assertCalibLoggedEvent;
		}

		~CalibLogReader()
		{
			calibLoggedEvent.Close();
		}


		[Obsolete] public CalibLogRecord[] Read()
		{
			return Read(TimeSpan.FromSeconds(5.0));
		}
		public CalibLogRecord[] Read(TimeSpan timeout)
		{
			return ReadToPivot(timeout);
		}
		public CalibLogRecord[] ReadFrom(CalibLogRecord offset, int count)
		{
			CalibLogRecord[] records = manager.ReadFrom(offset, count, pattern);
			// Results come newest first, so records[0] is the newest; pivot only moves forward,
			// never back to an older record.
			if ((0 < records.Length) && PivotIsOlderThan(records[0]))
				pivot = records[0];
			return records;
		}

		public CalibLogRecord[] ReadToEnd()
		{
			CalibLogRecord[] records = manager.ReadTo(null, pattern);
			if (records.Length > 0)
				pivot = records[0];
			return records;
		}


		public void Close()
		{
			if (manager == null)
				return;

			manager.CalibLogged -= assertCalibLoggedEvent;
			calibLoggedEvent.Close();

			manager = null;
		}


		private CalibLogRecord[] ReadToPivot(TimeSpan timeout)
		{
			if (manager == null)
			{
				return new CalibLogRecord[]{};
			}

			if (pivot == null)
			{
				// On the first read, the newest matching record becomes the starting point and is
				// not returned; only records logged after it are.
				pivot = ReadLatest(timeout);
				if (pivot == null)
				{
					return new CalibLogRecord[]{};
				}
			}

			CalibLogRecord[] records = manager.ReadTo(pivot, pattern);

			while (records.Length == 0)
			{
				// The timeout applies to each wait: a notification for a record the pattern
				// filters out starts another full wait.
				if (!calibLoggedEvent.WaitOne(timeout, true))
				{
					return new CalibLogRecord[]{};
				}

				records = manager.ReadTo(pivot, pattern);
			}

			// records[0] is the newest record returned.
			pivot = records[0];
			return records;
		}

		private CalibLogRecord ReadLatest(TimeSpan timeout)
		{
			CalibLogRecord[] records = manager.ReadFrom(null, 1, pattern);

			while (records.Length == 0)
			{
				if (!calibLoggedEvent.WaitOne(timeout, true))
					return null;

				records = manager.ReadFrom(null, 1, pattern);
			}

			return records[0];
		}

		private void AssertCalibLoggedEvent(object sender, EventArgs args)
		{
			calibLoggedEvent.Set();
		}

		private bool PivotIsOlderThan(CalibLogRecord record)
		{
			if (pivot == null)
				return true;

			return CalibLoggedOrderComparer.Compare(new CalibLogRecordName(pivot), new CalibLogRecordName(record)) < 0;
		}
	}
}
