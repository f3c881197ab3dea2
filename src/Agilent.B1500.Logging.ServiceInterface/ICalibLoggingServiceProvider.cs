/*
 * Creates calibration log writers and readers, a reader optionally limited by a
 * CalibLogRecordPattern filter.
 */
namespace Agilent.B1500.Logging.ServiceInterface
{
    public interface ICalibLoggingServiceProvider
    {
        ICalibLogWriter CreateCalibLogWriter();

        ICalibLogReader CreateCalibLogReader();

        ICalibLogReader CreateCalibLogReader(CalibLogRecordPattern filterPattern);
    }
}
