/*
 * Writes general log records one at a time until Close.
 */
namespace Agilent.B1500.Logging.ServiceInterface
{
    public interface ILogWriter
    {
        void Write(LogRecord record);

        void Close();
    }
}
