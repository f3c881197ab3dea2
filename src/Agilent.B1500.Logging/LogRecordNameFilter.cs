/*
 * Decides whether a record name matches a LogRecordPattern. Both timestamps must lie within the
 * pattern's ranges, and the host, user, process and message id must each match.
 */
using System;
using Agilent.B1500.Logging.ServiceInterface;

namespace Agilent.B1500.Logging
{
    internal class LogRecordNameFilter
    {
        private LogRecordPattern pattern;

        public LogRecordNameFilter(LogRecordPattern pattern)
        {
            this.pattern = pattern;
        }

        public Boolean Passes(LogRecordName name)
        {
            return PatternMatches(name);
        }

        private Boolean PatternMatches(LogRecordName name)
        {
            // The && chain stops at the first failing test. The message id is matched as its
            // decimal text, for example 0 is tested as "0".
            return (pattern.LoggedTimeRange.InRange(name.LoggedTime) &&
                    pattern.HostName.IsMatch(name.HostName) &&
                    pattern.UserName.IsMatch(name.UserName) &&
                    pattern.ProcessName.IsMatch(name.ProcessName) &&
                    pattern.IssuedTimeRange.InRange(name.IssuedTime) &&
                    pattern.NlsMessageId.IsMatch(name.NlsMessageId.ToString()));
        }
    }
}
