/*
 * Writes calibration log records one at a time until Close.
 */
namespace Agilent.B1500.Logging.ServiceInterface
{
    public interface ICalibLogWriter
    {
        void Write(CalibLogRecord record);

        void Close();
    }
}
