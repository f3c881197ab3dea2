/*
 * Wraps a failed calibration log file operation, keeping the caught exception as InnerException.
 */
using System;

namespace Agilent.B1500.Logging.ServiceInterface
{
    public class CalibLogFileOperationException : ApplicationException
    {
        public CalibLogFileOperationException(Exception e)
            : base("A calibration log file operation failed.", e)
        {
        }
    }
}
