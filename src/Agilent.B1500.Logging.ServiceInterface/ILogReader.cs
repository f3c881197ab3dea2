/*
 * Reads general log records as arrays, four ways, then releases the reader through Close.
 */
using System;

namespace Agilent.B1500.Logging.ServiceInterface
{
    public interface ILogReader
    {
        LogRecord[] Read();

        LogRecord[] Read(TimeSpan timeout);

        LogRecord[] ReadFrom(LogRecord offset, Int32 count);

        LogRecord[] ReadToEnd();

        void Close();
    }
}
