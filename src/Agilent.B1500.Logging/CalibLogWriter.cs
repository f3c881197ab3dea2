/*
 * Forwards calibration records to the process-wide CalibLogManager instance from an object
 * marshaled by reference. Close only clears this writer's reference and does not close the
 * manager; Write must not be called after it.
 */
using Agilent.B1500.Logging.ServiceInterface;
using Agilent.B1500.InterOpModels;

namespace Agilent.B1500.Logging
{
    public class CalibLogWriter
        : AutoMarshalByRefObject, ICalibLogWriter
    {
        CalibLogManager manager;

        public CalibLogWriter()
        {
            manager = CalibLogManager.Instance;
        }
        public void Write(CalibLogRecord record)
        {
            manager.Write(record);
        }
        public void Close()
        {
            manager = null;
        }

    }
}
