/*
 * Cuts a DateTimeOffset down to whole microseconds; the JSON converter calls it on every read.
 */
using System;

namespace Belrorel.Pos.Infrastructure.Conversions
{
    /// <summary>
    /// Microsecond DateTimeOffset conversion.
    /// </summary>
    public static class Microseconds
    {
        /// <summary>
        /// Truncates the value to microsecond precision.
        /// </summary>
        public static DateTimeOffset Truncate(DateTimeOffset value)
        {
            // A tick is 100 ns, so ten ticks make a microsecond: a tick count ending in 4567 loses
            // 7 and ends in 4560.
            return value.AddTicks(-(value.Ticks % TimeSpan.TicksPerMicrosecond));
        }
    }
}
