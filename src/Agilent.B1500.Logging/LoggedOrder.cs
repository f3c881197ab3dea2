/*
 * Declares read-only contracts exposing a timestamp with an unsigned order number, one for logged
 * time and one for calibration logged time.
 */
using System;

namespace Agilent.B1500.Logging
{
    internal interface ILoggedOrder
    {
        DateTime LoggedTime
        {
            get;
        }

        UInt32 LoggedTimeOrder
        {
            get;
        }
    }

    internal interface ICalibLoggedOrder
    {
        DateTime CalibLoggedTime
        {
            get;
        }

        UInt32 CalibLoggedTimeOrder
        {
            get;
        }
    }
}
