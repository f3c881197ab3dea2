/*
 * Describes a filter over general log records: ranges for logged and issued times, plus regular
 * expressions for host, user, process name and message id. It is given to
 * ILoggingServiceProvider.CreateLogReader.
 */
using System;
using System.Text.RegularExpressions;

namespace Agilent.B1500.Logging.ServiceInterface
{
    public class LogRecordPattern : ICloneable
    {
        private DateTimeRange loggedTimeRange;
        private Regex hostName;
        private Regex userName;
        private Regex processName;
        private DateTimeRange issuedTimeRange;
        private Regex nlsMessageId;

        /// <summary>
        /// Defaults accept everything: both ranges span DateTime.MinValue to DateTime.MaxValue, and
        /// an empty Regex matches any string.
        /// </summary>
        public LogRecordPattern()
        {
            loggedTimeRange = new DateTimeRange();
            hostName = new Regex(String.Empty);
            userName = new Regex(String.Empty);
            processName = new Regex(String.Empty);
            issuedTimeRange = new DateTimeRange();
            nlsMessageId = new Regex(String.Empty);
        }

        public DateTimeRange LoggedTimeRange
        {
            get { return loggedTimeRange; }
            set { loggedTimeRange = value; }
        }

        public Regex HostName
        {
            get { return hostName; }
            set { hostName = value; }
        }

        public Regex UserName
        {
            get { return userName; }
            set { userName = value; }
        }

        public Regex ProcessName
        {
            get { return processName; }
            set { processName = value; }
        }

        public DateTimeRange IssuedTimeRange
        {
            get { return issuedTimeRange; }
            set { issuedTimeRange = value; }
        }

        public Regex NlsMessageId
        {
            get { return nlsMessageId; }
            set { nlsMessageId = value; }
        }

        /// <summary>
        /// Shallow copy that shares the Regex and DateTimeRange instances; neither exposes setters,
        /// so the copies diverge only when a property of one is reassigned.
        /// </summary>
        public Object Clone()
        {
            return MemberwiseClone();
        }
    }
}
