/*
 * Describes a filter over calibration log records: two time ranges and three regular expressions,
 * one per record field, given to ICalibLoggingServiceProvider.CreateCalibLogReader.
 */
using System;
using System.Text.RegularExpressions;

namespace Agilent.B1500.Logging.ServiceInterface
{
    public class CalibLogRecordPattern : ICloneable
    {
        private DateTimeRange calibLoggedTimeRange;
        private Regex calibItem;
        private Regex calibResult;
        private DateTimeRange issuedTimeRange;
        private Regex nlsMessageId;

        /// <summary>
        /// Defaults match everything: each DateTimeRange spans DateTime.MinValue to
        /// DateTime.MaxValue, and an empty Regex matches any input, including the empty string.
        /// </summary>
        public CalibLogRecordPattern()
        {
            calibLoggedTimeRange = new DateTimeRange();
            calibItem = new Regex(string.Empty);
            calibResult = new Regex(string.Empty);
            issuedTimeRange = new DateTimeRange();
            nlsMessageId = new Regex(string.Empty);
        }

        public DateTimeRange CalibLoggedTimeRange
        {
            get { return calibLoggedTimeRange; }
            set { calibLoggedTimeRange = value; }
        }

        public Regex CalibItem
        {
            get { return calibItem; }
            set { calibItem = value; }
        }

        public Regex CalibResult
        {
            get { return calibResult; }
            set { calibResult = value; }
        }

        public DateTimeRange IssuedTimeRange
        {
            get { return issuedTimeRange; }
            set { issuedTimeRange = value; }
        }

        public Regex NlsMessageId
        {
            get { return nlsMessageId; }
            set { nlsMessageId = value; }
        }

        /// <summary>
        /// Shallow copy that shares the same Regex and DateTimeRange instances; neither type
        /// exposes setters, so the copies diverge only when a property of one is reassigned.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
