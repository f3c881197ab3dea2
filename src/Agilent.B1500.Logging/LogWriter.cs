/*
 * Remote-callable ILogWriter that forwards each record to the LogManager singleton taken at
 * construction; Close drops that reference, so later writes fail.
 */
using Agilent.B1500.InterOpModels;
using Agilent.B1500.Logging.ServiceInterface;

namespace Agilent.B1500.Logging
{
    public class LogWriter : AutoMarshalByRefObject, ILogWriter
    {
        private LogManager manager;

        public LogWriter()
        {
            manager = LogManager.Instance;
        }

        public void Write(LogRecord record)
        {
            manager.Write(record);
        }

        public void Close()
        {
            manager = null;
        }
    }
}
