/*
 * Turns a LogRecord into one tab-separated text line: logged time, user@host, issued time, process
 * name, message id, message value and, if present, a bracketed tag. Both times use the sortable
 * pattern of a fresh DateTimeFormatInfo, which is culture-independent.
 */
using System;
using System.Globalization;
using System.IO;
using Agilent.B1500.Logging.ServiceInterface;

namespace Agilent.B1500.Logging
{
    internal class LogRecordFormatter
    {
        public class Traits
        {
            public static readonly String DateTimePattern;

            /// <summary>
            /// The pattern is read once here, so every formatted line uses the same time layout
            /// whatever the current culture is.
            /// </summary>
            static Traits()
            {
                DateTimeFormatInfo info = new DateTimeFormatInfo();
                DateTimePattern = info.SortableDateTimePattern;
            }
        }

        public static String Format(LogRecord record)
        {
            StringWriter buffer = new StringWriter();

            buffer.Write(record.LoggedTime.ToString(Traits.DateTimePattern));

            buffer.Write("\t");

            buffer.Write(record.UserName + "@" + record.HostName);

            buffer.Write("\t");

            buffer.Write(record.IssuedTime.ToString(Traits.DateTimePattern));

            buffer.Write("\t");

            buffer.Write(record.ProcessName);

            Int32 nlsMessageId = record.NlsMessageId;
            buffer.Write("\t");
            // A zero id is written as an empty field, so the column stays in place but is blank.
            buffer.Write((nlsMessageId == 0) ? String.Empty : nlsMessageId.ToString());
            buffer.Write("\t");
            buffer.Write(record.NlsMessageValue);

            String tag = record.Tag;
            // The tag column is written only when the tag differs from the empty string, so
            // untagged lines end at the message value.
            if (tag != String.Empty)
            {
                buffer.Write("\t");
                buffer.Write("[" + tag + "]");
            }

            return buffer.ToString();
        }
    }
}
