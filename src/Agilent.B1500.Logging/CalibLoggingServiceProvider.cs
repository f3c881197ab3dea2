/*
 * Factory that returns a new calibration-log writer or reader on each call; a reader can be given
 * a filter pattern, which it copies.
 */
using Agilent.B1500.Logging.ServiceInterface;


namespace Agilent.B1500.Logging
{
	public class CalibLoggingServiceProvider : InterOpModels.AutoMarshalByRefObject, ICalibLoggingServiceProvider
	{
		public ICalibLogWriter CreateCalibLogWriter()
		{
			return new CalibLogWriter();
		}
		public ICalibLogReader CreateCalibLogReader()
		{
			return new CalibLogReader();
		}
		public ICalibLogReader CreateCalibLogReader(CalibLogRecordPattern filterPattern)
		{
			return new CalibLogReader(filterPattern);
		}
	}
}
