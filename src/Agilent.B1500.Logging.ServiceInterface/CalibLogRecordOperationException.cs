/*
 * Wraps a failed calibration log record operation, keeping the caught exception as InnerException
 * under a fixed message.
 */
using System;

namespace Agilent.B1500.Logging.ServiceInterface
{
    public class CalibLogRecordOperationException : ApplicationException
    {
        public CalibLogRecordOperationException(Exception e)
            : base("A calibration log record operation failed.", e)
        {
        }
    }
}
