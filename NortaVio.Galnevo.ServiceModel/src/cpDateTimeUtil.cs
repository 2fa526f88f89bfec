/*
 * Adds a TimeSpan to a DateTime and clamps the result to DateTime.MaxValue or MinValue instead of
 * overflowing, keeping the input's Kind.
 */
using System;

namespace NortaVio.Galnevo.ServiceModel
{
    internal class cpDateTimeUtil
    {
        public static DateTime Add(DateTime time, TimeSpan timespan)
        {
            // Example: time is one minute before MaxValue and timespan is five minutes; 1 min ≤ 5
            // min, so MaxValue is returned with the input's Kind.
            if (timespan >= TimeSpan.Zero && DateTime.MaxValue - time <= timespan)
            {
                return GetMaxValue(time.Kind);
            }
            if (timespan <= TimeSpan.Zero && DateTime.MinValue - time >= timespan)
            {
                return GetMinValue(time.Kind);
            }
            return time + timespan;
        }

        public static DateTime GetMaxValue(DateTimeKind kind)
        {
            DateTime maxValue = DateTime.MaxValue;
            return new DateTime(maxValue.Ticks, kind);
        }

        public static DateTime GetMinValue(DateTimeKind kind)
        {
            DateTime minValue = DateTime.MinValue;
            return new DateTime(minValue.Ticks, kind);
        }
    }
}
