/*
 * Turns a calibration record into one tab-separated text line for the log file: logged time,
 * issued time, item, result, message id and message value, then the tag in square brackets when
 * the tag is not empty.
 */
using System.Globalization;
using System.IO;

namespace Agilent.B1500.Logging
{
	using Agilent.B1500.Logging.ServiceInterface;


	internal class CalibLogRecordFormatter
	{
		public class Traits
		{
			public static readonly string DateTimePattern;

			static Traits()
			{
				DateTimeFormatInfo formatInfo = new DateTimeFormatInfo();
				// The sortable pattern writes times to the second and does not depend on the
				// current culture.
				DateTimePattern = formatInfo.SortableDateTimePattern;
			}
		}


		public static string Format(CalibLogRecord record)
		{
			StringWriter writer = new StringWriter();

			writer.Write(record.CalibLoggedTime.ToString(Traits.DateTimePattern));
			writer.Write("\t");

			writer.Write(record.IssuedTime.ToString(Traits.DateTimePattern));
			writer.Write("\t");

			writer.Write(record.CalibItem);
			writer.Write("\t");

			writer.Write(record.CalibResult);
			writer.Write("\t");

			int id = record.NlsMessageId;
			writer.Write("\t");
			// An id of 0 is written as an empty field.
			writer.Write((id == 0) ? string.Empty : id.ToString());
			writer.Write("\t");
			writer.Write(record.NlsMessageValue);

			string tag = record.Tag;
			if (tag != string.Empty)
			{
				writer.Write("\t");
				writer.Write("[" + tag + "]");
			}

			return writer.ToString();
		}
	}
}
