/*
 * Wraps a failed log file operation, keeping the caught exception as InnerException.
 */
using System;

namespace Agilent.B1500.Logging.ServiceInterface
{
    public class LogFileOperationException : ApplicationException
    {
        public LogFileOperationException(Exception e)
            : base("A log file operation failed.", e)
        {
        }
    }
}
