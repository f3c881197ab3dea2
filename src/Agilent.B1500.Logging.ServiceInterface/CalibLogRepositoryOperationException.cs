/*
 * Wraps a failed calibration log repository operation, keeping the caught exception as
 * InnerException under a fixed message.
 */
using System;

namespace Agilent.B1500.Logging.ServiceInterface
{
    public class CalibLogRepositoryOperationException : ApplicationException
    {
        public CalibLogRepositoryOperationException(Exception e)
            : base("A calibration log repository operation failed.", e)
        {
        }
    }
}
