/*
 * Wraps a failed log repository operation, keeping the caught exception as InnerException under a
 * fixed message.
 */
using System;

namespace Agilent.B1500.Logging.ServiceInterface
{
    public class LogRepositoryOperationException : ApplicationException
    {
        public LogRepositoryOperationException(Exception e)
            : base("A log repository operation failed.", e)
        {
        }
    }
}
