using System;

namespace NationalInstruments.Skyline.Shared.Helper
{
    /// <summary>
    /// Extension methods for time shifting and trimming DateTimes
    /// </summary>
    public static class DateTimeExtensions
    {
        /// <summary>
        /// Rounds the time down to a multiple of the round duration represented by 100s of nanoseconds.
        /// </summary>
        /// <param name="date">The DateTime of the DataPoint to be rounded down.</param>
        /// <param name="roundTicks">The round duration to round down to.</param>
        /// <returns>The rounded down DateTime date.</returns>
        public static DateTime Trim(this DateTime date, long roundTicks)
        {
            // Example: 1,234 ticks with roundTicks 100 gives 1,200. roundTicks of 0 throws
            // DivideByZeroException. Kind is preserved.
            return new DateTime(date.Ticks - date.Ticks % roundTicks, date.Kind);
        }
    }
}
