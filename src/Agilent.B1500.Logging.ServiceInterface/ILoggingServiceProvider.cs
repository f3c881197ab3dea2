/*
 * Creates general log writers and readers, a reader optionally filtered by a LogRecordPattern.
 */
namespace Agilent.B1500.Logging.ServiceInterface
{
    public interface ILoggingServiceProvider
    {
        ILogWriter CreateLogWriter();

        ILogReader CreateLogReader();

        ILogReader CreateLogReader(LogRecordPattern filterPattern);
    }
}
