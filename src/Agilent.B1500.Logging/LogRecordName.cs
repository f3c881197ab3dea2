/*
 * Encodes a log record's identifying fields as one '%'-separated string and parses such strings
 * back. Fields are joined in the declaration order of Traits.Field, and Parse reads tokens in that
 * same order, so the two stay symmetric. Timestamps use a fixed-width pattern without colons,
 * whose text sorts in time order. The message value and tag are not part of the name. Parse needs
 * exactly seven tokens, and it wraps any conversion failure in ParsingException.
 */
using System;
using System.Globalization;
using System.IO;
using Agilent.B1500.Logging.ServiceInterface;

namespace Agilent.B1500.Logging
{
    internal class LogRecordName : ILoggedOrder
    {
        public class ParsingException : ApplicationException
        {
            internal ParsingException(String input)
                : base("'" + input + "'" + " is not a valid Log Record Name.")
            {
            }

            internal ParsingException(String input, Exception e)
                : base("'" + input + "'" + " is not a valid Log Record Name.", e)
            {
            }
        }

        public class Traits
        {
            /// <summary>
            /// The declaration order here fixes both the position of each value in the composed
            /// string and the token index Parse assigns it. Reordering these members changes the
            /// format.
            /// </summary>
            public enum Field
            {
                LoggedTime,
                LoggedTimeOrder,
                HostName,
                UserName,
                ProcessName,
                IssuedTime,
                NlsMessageId
            }

            /// <summary>
            /// A host, user or process name containing this character splits into extra tokens, so
            /// Parse rejects the string for having more than seven.
            /// </summary>
            public const Char FieldDelimiter = '%';

            public static readonly DateTimeFormatInfo DateTimeFormatInfo;
            public static readonly String DateTimePattern;

            static Traits()
            {
                DateTimeFormatInfo = new DateTimeFormatInfo();
                // Hyphens replace colons, and seven fraction digits keep every 100-nanosecond
                // tick. The time value therefore survives a compose-and-parse round trip.
                DateTimePattern = "yyyy-MM-ddTHH-mm-ss_fffffff";
            }
        }

        private DateTime loggedTime;
        private UInt32 loggedTimeOrder;
        private String hostName;
        private String userName;
        private String processName;
        private DateTime issuedTime;
        private Int32 nlsMessageId;

        /// <summary>
        /// Only the identifying fields are copied. Records that differ only in message value or tag
        /// give equal names.
        /// </summary>
        public LogRecordName(LogRecord record)
            : this(record.LoggedTime, record.LoggedTimeOrder,
                   record.HostName, record.UserName, record.ProcessName,
                   record.IssuedTime, record.NlsMessageId)
        {
        }

        /// <summary>
        /// Parse starts from this blank instance. On success every field is overwritten, so these
        /// MaxValue and null defaults never escape.
        /// </summary>
        private LogRecordName()
            : this(DateTime.MaxValue, 0u, null, null, null, DateTime.MaxValue, 0)
        {
        }

        private LogRecordName(DateTime loggedTime, UInt32 loggedTimeOrder,
            String hostName, String userName, String processName,
            DateTime issuedTime, Int32 nlsMessageId)
        {
            this.loggedTime = loggedTime;
            this.loggedTimeOrder = loggedTimeOrder;
            this.hostName = hostName;
            this.userName = userName;
            this.processName = processName;
            this.issuedTime = issuedTime;
            this.nlsMessageId = nlsMessageId;
        }

        public DateTime LoggedTime
        {
            get { return loggedTime; }
        }

        /// <summary>
        /// This is the only field that can change after construction; the ILoggedOrder contract
        /// itself asks only for a getter.
        /// </summary>
        public UInt32 LoggedTimeOrder
        {
            get { return loggedTimeOrder; }
            set { loggedTimeOrder = value; }
        }

        public String HostName
        {
            get { return hostName; }
        }

        public String UserName
        {
            get { return userName; }
        }

        public String ProcessName
        {
            get { return processName; }
        }

        public DateTime IssuedTime
        {
            get { return issuedTime; }
        }

        public Int32 NlsMessageId
        {
            get { return nlsMessageId; }
        }

        public override String ToString()
        {
            return ComposeSortableString();
        }

        public static LogRecordName Parse(String name)
        {
            String[] tokens = name.Split(Traits.FieldDelimiter);
            Traits.Field[] fields = (Traits.Field[])Enum.GetValues(typeof(Traits.Field));
            // For example, "a%b" splits into 2 tokens against 7 enum members and fails before any
            // conversion is tried.
            if (tokens.Length != fields.Length)
            {
                throw new ParsingException(name);
            }

            LogRecordName instance = new LogRecordName();
            try
            {
                for (Int32 i = 0; i < fields.Length; i++)
                {
                    // The token at index i goes to the field at index i. This mirrors the loop in
                    // ComposeSortableString.
                    instance.SetFieldValue(fields[i], tokens[i]);
                }
            }
            catch (Exception e)
            {
                // The original format or overflow exception is kept as the inner exception.
                throw new ParsingException(name, e);
            }

            return instance;
        }

        private String ComposeSortableString()
        {
            StringWriter buffer = new StringWriter();

            Traits.Field[] fields = (Traits.Field[])Enum.GetValues(typeof(Traits.Field));
            for (Int32 i = 0; i < fields.Length; i++)
            {
                // The delimiter goes only between values, so seven values give six delimiters. A
                // null text field is written as nothing and later parses back as an empty string.
                if (i > 0)
                {
                    buffer.Write(Traits.FieldDelimiter);
                }
                buffer.Write(GetFieldValue(fields[i]));
            }

            return buffer.ToString();
        }

        private String GetFieldValue(Traits.Field field)
        {
            switch (field)
            {
                case Traits.Field.LoggedTime:
                    return loggedTime.ToString(Traits.DateTimePattern);

                case Traits.Field.LoggedTimeOrder:
                    return loggedTimeOrder.ToString();

                case Traits.Field.ProcessName:
                    return processName;

                case Traits.Field.HostName:
                    return hostName;

                case Traits.Field.UserName:
                    return userName;

                case Traits.Field.IssuedTime:
                    return issuedTime.ToString(Traits.DateTimePattern);

                case Traits.Field.NlsMessageId:
                    return nlsMessageId.ToString();
            }

            // Reached only for a value outside the declared enum members.
            return String.Empty;
        }

        private void SetFieldValue(Traits.Field field, String value)
        {
            switch (field)
            {
                case Traits.Field.LoggedTime:
                    // ParseExact needs the token to match the pattern exactly, including all seven
                    // fraction digits, or it throws.
                    loggedTime =
                        DateTime.ParseExact(value, Traits.DateTimePattern, Traits.DateTimeFormatInfo);
                    break;

                case Traits.Field.LoggedTimeOrder:
                    // A negative or over-range value throws here, and Parse wraps that exception.
                    loggedTimeOrder = UInt32.Parse(value);
                    break;

                case Traits.Field.HostName:
                    hostName = value;
                    break;

                case Traits.Field.UserName:
                    userName = value;
                    break;

                case Traits.Field.ProcessName:
                    processName = value;
                    break;

                case Traits.Field.IssuedTime:
                    issuedTime =
                        DateTime.ParseExact(value, Traits.DateTimePattern, Traits.DateTimeFormatInfo);
                    break;

                case Traits.Field.NlsMessageId:
                    nlsMessageId = Int32.Parse(value);
                    break;
            }
        }
    }
}
