/*
 * Turns the identifying fields of a calibration log record into one text name and back. ToString
 * joins six values with '%' in the order of the Traits.Field enum, and Parse splits such a text
 * and converts each piece. Both directions walk Enum.GetValues over Traits.Field, so that enum
 * fixes where each field sits in the string. GetFieldValue and SetFieldValue must therefore format
 * and parse each field the same way. Parse starts from a private placeholder instance and
 * overwrites every field, and after construction only CalibLoggedTimeOrder can be changed.
 */
using System;
using System.IO;
using System.Globalization;
using Agilent.B1500.Logging.ServiceInterface;

namespace Agilent.B1500.Logging
{
    internal class CalibLogRecordName : ICalibLoggedOrder
    {
        DateTime calibLoggedTime;
        uint calibLoggedTimeOrder;
        string calibItem;
        string calibResult;
        DateTime issuedTime;
        int nlsMessageId;
        public CalibLogRecordName(CalibLogRecord record)
            : this(record.CalibLoggedTime, record.CalibLoggedTimeOrder,
                   record.CalibItem, record.CalibResult, record.IssuedTime, record.NlsMessageId)
        {
        }
        /// <summary>
        /// Used only by Parse; the MaxValue, zero and null placeholders are all replaced by
        /// SetFieldValue before the instance is returned.
        /// </summary>
        private CalibLogRecordName()
            : this(DateTime.MaxValue, 0, null, null, DateTime.MaxValue, 0)
        {
        }
        private CalibLogRecordName(DateTime calibLoggedTime, uint calibLoggedTimeOrder,
                                   string calibItem, string calibResult, DateTime issuedTime,
                                   int nlsMessageId)
        {
            this.calibLoggedTime = calibLoggedTime;
            this.calibLoggedTimeOrder = calibLoggedTimeOrder;
            this.calibItem = calibItem;
            this.calibResult = calibResult;
            this.issuedTime = issuedTime;
            this.nlsMessageId = nlsMessageId;
        }

        public DateTime CalibLoggedTime
        {
            get { return this.calibLoggedTime; }
        }
        public uint CalibLoggedTimeOrder
        {
            get { return calibLoggedTimeOrder; }
            set { calibLoggedTimeOrder = value; }
        }
        public string CalibItem
        {
            get { return calibItem; }
        }
        public string CalibResult
        {
            get { return calibResult; }
        }
        public DateTime IssuedTime
        {
            get { return issuedTime; }
        }
        public int NlsMessageId
        {
            get { return nlsMessageId; }
        }

        public override string ToString()
        {
            return ComposeSortableString();
        }
        public static CalibLogRecordName Parse(string name)
        {
            // A CalibItem or CalibResult containing '%' splits into extra pieces, for example
            // seven pieces against six fields, and is then rejected by the length check below with
            // a ParsingException.
            string[] textualFields = name.Split(Traits.FieldDelimiter);
            Traits.Field[] fields
                = (Traits.Field[]) Enum.GetValues(typeof (Traits.Field));
            if (textualFields.Length != fields.Length)
            {
                throw new ParsingException(name);
            }
            try
            {
                CalibLogRecordName result = new CalibLogRecordName();
                for (int i = 0; i < fields.Length; i++)
                {
                    result.SetFieldValue(fields[i], textualFields[i]);
                }
                return result;
            }
            catch (Exception e)
            {
                // Any conversion failure, such as a date that does not fit the pattern or a
                // negative order for uint.Parse, is rethrown as ParsingException with the
                // offending text and the original exception as inner.
                throw new ParsingException(name, e);
            }
        }
        private string ComposeSortableString()
        {
            // Writes the delimiter before every field except the first, so six fields give five
            // '%'. A null CalibItem or CalibResult writes nothing and parses back as an empty
            // string rather than null.
            StringWriter writer = new StringWriter();
            Traits.Field[] fields = (Traits.Field[]) Enum.GetValues(typeof (Traits.Field));
            for (int i = 0; i < fields.Length; i++)
            {
                if (i > 0)
                {
                    writer.Write(Traits.FieldDelimiter);
                }
                writer.Write(GetFieldValue(fields[i]));
            }
            return writer.ToString();
        }
        string GetFieldValue(Traits.Field field)
        {
            switch (field)
            {
                // The pattern has seven fractional-second digits, which is full DateTime tick
                // resolution, so a time survives a ToString and Parse round trip.
                case Traits.Field.CalibLoggedTime: return calibLoggedTime.ToString(Traits.DateTimePattern);
                case Traits.Field.CalibLoggedTimeOrder: return calibLoggedTimeOrder.ToString();
                case Traits.Field.CalibItem: return calibItem;
                case Traits.Field.CalibResult: return calibResult;
                case Traits.Field.IssuedTime: return issuedTime.ToString(Traits.DateTimePattern);
                case Traits.Field.NlsMessageId: return nlsMessageId.ToString();
                // Not reached for any defined Field value; the switch covers all six.
                default: return string.Empty;
            }
        }
        void SetFieldValue(Traits.Field field, string value)
        {
            switch (field)
            {
                case Traits.Field.CalibLoggedTime: calibLoggedTime = DateTime.ParseExact(value, Traits.DateTimePattern, Traits.DateTimeFormatInfo); break;
                case Traits.Field.CalibLoggedTimeOrder: calibLoggedTimeOrder = uint.Parse(value); break;
                case Traits.Field.CalibItem: calibItem = value; break;
                case Traits.Field.CalibResult: calibResult = value; break;
                case Traits.Field.IssuedTime: issuedTime = DateTime.ParseExact(value, Traits.DateTimePattern, Traits.DateTimeFormatInfo); break;
                case Traits.Field.NlsMessageId: nlsMessageId = int.Parse(value); break;
                default: break;
            }
        }

        public class Traits
        {
            public const char FieldDelimiter = '%';
            public enum Field
            {
                CalibLoggedTime,
                CalibLoggedTimeOrder,
                CalibItem,
                CalibResult,
                IssuedTime,
                NlsMessageId,
            }
            /// <summary>
            /// The parameterless DateTimeFormatInfo is culture-independent, so ParseExact reads the
            /// pattern the same way whatever the thread culture is.
            /// </summary>
            public static readonly DateTimeFormatInfo DateTimeFormatInfo;
            public static readonly string DateTimePattern;
            static Traits()
            {
                DateTimeFormatInfo = new DateTimeFormatInfo();
                DateTimePattern = "yyyy-MM-ddTHH-mm-ss_fffffff";
            }
        }

        /// <summary>
        /// The message quotes the rejected text, so the bad name appears in the log or error
        /// report.
        /// </summary>
        public class ParsingException : ApplicationException
        {
            internal ParsingException(string input)
                : base("'" + input + "' is not a valid Calibration Log Record Name.")
            {
            }
            internal ParsingException(string input, Exception e)
                : base("'" + input + "' is not a valid Calibration Log Record Name.", e)
            {
            }
        }
    }
}
