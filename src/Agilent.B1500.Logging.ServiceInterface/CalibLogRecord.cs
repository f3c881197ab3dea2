/*
 * Holds one calibration log entry as plain settable properties, with no validation on get or set;
 * the example fills CalibItem and prints CalibItem and CalibLoggedTime after reading back.
 */
using System;

namespace Agilent.B1500.Logging.ServiceInterface
{
    public class CalibLogRecord
    {
        private DateTime calibLoggedTime;
        private uint calibLoggedTimeOrder;
        private string calibItem;
        private string calibResult;
        private DateTime issuedTime;
        private int nlsMessageId;
        private string nlsMessageValue;
        private string tag;

        /// <summary>
        /// String fields start as empty strings, so a fresh record holds no nulls, though the
        /// setters still accept null; CalibLoggedTime and CalibLoggedTimeOrder keep their defaults,
        /// DateTime.MinValue and 0, until assigned.
        /// </summary>
        public CalibLogRecord()
        {
            calibItem = string.Empty;
            calibResult = string.Empty;
            // Local clock time taken at construction, not when the record is written.
            issuedTime = DateTime.Now;
            nlsMessageValue = string.Empty;
            tag = string.Empty;
        }

        public DateTime CalibLoggedTime
        {
            get { return calibLoggedTime; }
            set { calibLoggedTime = value; }
        }

        public uint CalibLoggedTimeOrder
        {
            get { return calibLoggedTimeOrder; }
            set { calibLoggedTimeOrder = value; }
        }

        public string CalibItem
        {
            get { return calibItem; }
            set { calibItem = value; }
        }

        public string CalibResult
        {
            get { return calibResult; }
            set { calibResult = value; }
        }

        public DateTime IssuedTime
        {
            get { return issuedTime; }
            set { issuedTime = value; }
        }

        public int NlsMessageId
        {
            get { return nlsMessageId; }
            set { nlsMessageId = value; }
        }

        public string NlsMessageValue
        {
            get { return nlsMessageValue; }
            set { nlsMessageValue = value; }
        }

        public string Tag
        {
            get { return tag; }
            set { tag = value; }
        }
    }
}
