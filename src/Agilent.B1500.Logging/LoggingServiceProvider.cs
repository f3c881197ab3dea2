/*
 * Factory marshaled by reference that returns a new LogWriter or LogReader on each call. Each
 * reader has its own pivot and Logged subscription, and the pattern overload gives the reader a
 * clone of the filter.
 */
using Agilent.B1500.InterOpModels;
using Agilent.B1500.Logging.ServiceInterface;

namespace Agilent.B1500.Logging
{
    public class LoggingServiceProvider
        : AutoMarshalByRefObject, ILoggingServiceProvider
    {
        public ILogWriter CreateLogWriter()
        {
            return new LogWriter();
        }

        public ILogReader CreateLogReader()
        {
            return new LogReader();
        }

        public ILogReader CreateLogReader(LogRecordPattern filterPattern)
        {
            return new LogReader(filterPattern);
        }
    }
}
