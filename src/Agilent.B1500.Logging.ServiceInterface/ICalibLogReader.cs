/*
 * Reads calibration log records as arrays, four ways, then releases the reader through Close.
 */
using System;

namespace Agilent.B1500.Logging.ServiceInterface
{
    public interface ICalibLogReader
    {
        CalibLogRecord[] Read();

        CalibLogRecord[] Read(TimeSpan timeout);

        CalibLogRecord[] ReadFrom(CalibLogRecord offset, int count);

        CalibLogRecord[] ReadToEnd();

        void Close();
    }
}
