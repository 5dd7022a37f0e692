/*
 * Countdown that expires a fixed interval after construction or the latest Reset, measured against
 * the UTC wall clock.
 */
using System;

namespace NationalInstruments.Skyline.TagIngestion
{
    internal sealed class ClockCountdownTimer : ICountdownTimer
    {
        private DateTime _endTime;
        private readonly TimeSpan _interval;

        public ClockCountdownTimer(TimeSpan interval)
        {
            _interval = interval;
            Reset();
        }

        public TimeSpan RemainingTime
        {
            get
            {
                TimeSpan remainingTime = _endTime - DateTime.UtcNow;
                // Clamped at zero, so an expired timer reports no time left instead of a negative
                // span.
                return remainingTime > TimeSpan.Zero ? remainingTime : TimeSpan.Zero;
            }
        }

        public void Reset()
        {
            _endTime = DateTime.UtcNow + _interval;
        }
    }
}
