namespace NationalInstruments.Skyline.TagIngestion
{
    using System;

    /// <summary>
    /// Provides set of methods for calculating and outputting aggregate values based on a non-numeric data type
    /// </summary>
    internal abstract class NonNumericAggregateValue : TypedAggregateValue
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NonNumericAggregateValue"/> class.
        /// </summary>
        /// <param name="value">
        /// The initial incoming value to use to base the aggregate value
        /// </param>
        protected NonNumericAggregateValue(string value)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NonNumericAggregateValue"/> class.
        /// </summary>
        /// <param name="bytes">
        /// The encoded (byte) aggregate value
        /// </param>
        protected NonNumericAggregateValue(byte[] bytes)
            : base(bytes)
        {
        }

        /// <summary>
        /// Gets the average.
        /// </summary>
        /// <remarks>Always returns a NaN</remarks>
        protected sealed override double Avg
        {
            // Non-numeric types report NaN because an average has no meaning for them.
            get { return double.NaN; }

            // The setter throws, so nothing may assign Avg on non-numeric aggregates.
            set { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Gets the minimum.
        /// </summary>
        /// <remarks>Always returns a null</remarks>
        protected override string Min => null;

        /// <summary>
        /// Gets the maximum.
        /// </summary>
        /// <remarks>Always returns a null</remarks>
        protected override string Max => null;
    }
}
