/*
 * Immutable closed interval of DateTime values.
 */
using System;

namespace Agilent.B1500.Logging.ServiceInterface
{
    public class DateTimeRange
    {
        private readonly DateTime from;
        private readonly DateTime to;

        public DateTimeRange()
            : this(DateTime.MinValue, DateTime.MaxValue)
        {
        }

        public DateTimeRange(DateTime from, DateTime to)
        {
            this.from = from;
            this.to = to;
        }

        /// <summary>
        /// Both ends count, so from or to itself is in range; with from later than to, nothing is.
        /// </summary>
        public Boolean InRange(DateTime time)
        {
            return (from <= time) && (time <= to);
        }
    }
}
