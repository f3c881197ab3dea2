/*
 * Lets a client page through log records that match a filter, remembering a pivot record between
 * calls. Read passes the pivot to the manager's ReadTo and, on a non-empty result, takes element 0
 * as the next pivot. When nothing is returned, it blocks on an AutoResetEvent that the manager's
 * Logged notification sets, up to the given timeout. With no pivot yet, the first matching record
 * found becomes the pivot. Close unsubscribes from Logged and releases the event.
 */
using System;
using Agilent.B1500.Logging.ServiceInterface;
using System.Threading;
using Agilent.B1500.InterOpModels;

namespace Agilent.B1500.Logging
{
    public class LogReader
        : AutoMarshalByRefObject, ILogReader
    {
        LogManager manager;
        LogRecordPattern pattern;
        LogRecord pivot;
        AutoResetEvent loggedEvent;
        EventHandler assertLoggedEvent;

        public LogReader()
            : this(new LogRecordPattern())
        {
        }
        public LogReader(LogRecordPattern pattern)
        {
            manager = LogManager.Instance;
            // The pattern is cloned, so later changes to the caller's object do not alter this
            // reader's filter.
            this.pattern = (LogRecordPattern)pattern.Clone();
            pivot = null;
            loggedEvent = new AutoResetEvent(false);
            assertLoggedEvent = new EventHandler(AssertLoggedEvent);
            // The manager's delegate keeps this reader reachable until Close unsubscribes it.
            manager.Logged += assertLoggedEvent;
        }
        ~LogReader()
        {
            if (null != loggedEvent) { loggedEvent.Close(); }
        }

        [Obsolete]
        public LogRecord[] Read()
        {
            return Read(TimeSpan.FromSeconds(5));
        }

        public LogRecord[] Read(TimeSpan timeout)
        {
            return ReadToPivot(timeout);
        }

        public LogRecord[] ReadFrom(LogRecord offset, int count)
        {
            LogRecord[] result = manager.ReadFrom(offset, count, pattern);
            // The pivot only moves forward: it is replaced only when result[0] is later under
            // LoggedOrderComparer, or when there is no pivot yet.
            if ((result.Length > 0) && PivotIsOlderThan(result[0]))
            {
                pivot = result[0];
            }
            return result;
        }

        public LogRecord[] ReadToEnd()
        {
            LogRecord[] result = manager.ReadTo(null, pattern);
            // Unlike ReadFrom, this sets the pivot unconditionally.
            if (result.Length > 0) { pivot = result[0]; }
            return result;
        }

        public void Close()
        {
            if (null == manager) { return; }
            manager.Logged -= assertLoggedEvent;
            loggedEvent.Close();
            manager = null;
        }

        LogRecord[] ReadToPivot(TimeSpan timeout)
        {
            // After Close, Read returns an empty array at once instead of waiting.
            if (null == manager) { return new LogRecord[] { }; }
            
            if (null == pivot)
            {
                if (null == (pivot = ReadLatest(timeout)))
                {
                    return new LogRecord[] { };
                }
            }
            LogRecord[] logs = manager.ReadTo(pivot, pattern);
            while (0 == logs.Length)
            {
                // Each wait restarts the full timeout. With a 5 s timeout, writes of records that
                // do not match the filter keep setting the event, so the call can block well past
                // 5 s in total.
                if (!loggedEvent.WaitOne(timeout, true))
                {
                    return new LogRecord[] { };
                }
                logs = manager.ReadTo(pivot, pattern);
            }
            pivot = logs[0];
            return logs;
        }

        LogRecord ReadLatest(TimeSpan timeout)
        {
            LogRecord[] logs = manager.ReadFrom(null, 1, pattern);
            while (0 == logs.Length)
            {
                if (!loggedEvent.WaitOne(timeout, true))
                {
                    return null;
                }
                logs = manager.ReadFrom(null, 1, pattern);
            }
            return logs[0];
        }

        void AssertLoggedEvent(object sender, EventArgs args)
        {
            loggedEvent.Set();
        }

        bool PivotIsOlderThan(LogRecord record)
        {
            // A missing pivot counts as older than any record.
            if (null == pivot) { return true; }
            return LoggedOrderComparer.Compare(new LogRecordName(pivot), new LogRecordName(record)) < 0;
        }
    }
}
