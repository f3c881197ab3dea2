/*
 * Decides whether a calibration record name satisfies a CalibLogRecordPattern. Both time ranges
 * must contain the name's times, and the item, result and message-id matchers must accept the
 * name's text, with the id compared as its decimal string. The checks short-circuit in the order
 * written, so later matchers are skipped once one fails.
 */
using Agilent.B1500.Logging.ServiceInterface;

namespace Agilent.B1500.Logging
{
    internal class CalibLogRecordNameFilter
    {
        CalibLogRecordPattern pattern;
        public CalibLogRecordNameFilter(CalibLogRecordPattern pattern)
        {
            this.pattern = pattern;
        }
        public bool Passes(CalibLogRecordName name)
        {
            return PatternMatches(name);
        }

        bool PatternMatches(CalibLogRecordName name)
        {
            return pattern.CalibLoggedTimeRange.InRange(name.CalibLoggedTime)
                && pattern.CalibItem.IsMatch(name.CalibItem)
                && pattern.CalibResult.IsMatch(name.CalibResult)
                && pattern.IssuedTimeRange.InRange(name.IssuedTime)
                && pattern.NlsMessageId.IsMatch(name.NlsMessageId.ToString());
        }
    }
}
