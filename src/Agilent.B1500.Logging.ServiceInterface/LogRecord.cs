/*
 * Holds one general log entry as settable properties; construction stamps it with the machine,
 * user and process that issued it and when.
 */
using System;
using System.Diagnostics;

namespace Agilent.B1500.Logging.ServiceInterface
{
    public class LogRecord
    {
        private DateTime loggedTime;
        private UInt32 loggedTimeOrder;
        private String hostName;
        private String userName;
        private String processName;
        private DateTime issuedTime;
        private Int32 nlsMessageId;
        private String nlsMessageValue;
        private String tag;

        /// <summary>
        /// Host, user and process name are captured from the current environment when the record is
        /// built, not when it is written; the example prints UserName@HostName straight from these
        /// defaults. LoggedTime, LoggedTimeOrder and NlsMessageId keep DateTime.MinValue, 0 and 0
        /// until assigned.
        /// </summary>
        public LogRecord()
        {
            hostName = Environment.MachineName;
            userName = Environment.UserName;
            processName = Process.GetCurrentProcess().ProcessName;
            // Local clock time at construction.
            issuedTime = DateTime.Now;
            nlsMessageValue = String.Empty;
            // Strings not taken from the environment start empty rather than null; the setters
            // still accept null.
            tag = String.Empty;
        }

        public DateTime LoggedTime
        {
            get { return loggedTime; }
            set { loggedTime = value; }
        }

        public UInt32 LoggedTimeOrder
        {
            get { return loggedTimeOrder; }
            set { loggedTimeOrder = value; }
        }

        public String HostName
        {
            get { return hostName; }
            set { hostName = value; }
        }

        public String UserName
        {
            get { return userName; }
            set { userName = value; }
        }

        public String ProcessName
        {
            get { return processName; }
            set { processName = value; }
        }

        public DateTime IssuedTime
        {
            get { return issuedTime; }
            set { issuedTime = value; }
        }

        public Int32 NlsMessageId
        {
            get { return nlsMessageId; }
            set { nlsMessageId = value; }
        }

        public String NlsMessageValue
        {
            get { return nlsMessageValue; }
            set { nlsMessageValue = value; }
        }

        public String Tag
        {
            get { return tag; }
            set { tag = value; }
        }
    }
}
