/*
 * Wraps a failed log record operation, keeping the caught exception as InnerException under a
 * fixed message.
 */
using System;

namespace Agilent.B1500.Logging.ServiceInterface
{
    public class LogRecordOperationException : ApplicationException
    {
        public LogRecordOperationException(Exception e)
            : base("A log record operation failed.", e)
        {
        }
    }
}
