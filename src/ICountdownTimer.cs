namespace NationalInstruments.Skyline.TagIngestion
{
    using System;

    /// <summary>
    /// A timer that counts down a specific time span.
    /// </summary>
    internal interface ICountdownTimer
    {
        /// <summary>
        /// Gets the amount of time left remaining in the countdown.
        /// </summary>
        TimeSpan RemainingTime { get; }

        /// <summary>
        /// Resets the timer back to the original timespan.
        /// </summary>
        void Reset();
    }
}
