namespace NationalInstruments.Skyline.TagIngestion
{
    /// <summary>
    /// Provides set of methods for calculating and outputting aggregate values based on a DateTime data type
    /// </summary>
    /// <remarks>
    /// This aggregate does not currently do any aggregation.  It only retains the count for DateTime
    /// </remarks>
    internal class DateTimeAggregateValue : NonNumericAggregateValue
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DateTimeAggregateValue"/> class.
        /// </summary>
        /// <param name="value">
        /// The initial incoming value to use to base the aggregate value
        /// </param>
        public DateTimeAggregateValue(string value)
            : base(value)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DateTimeAggregateValue"/> class.
        /// </summary>
        /// <param name="bytes">
        /// The encoded (byte) aggregate value
        /// </param>
        public DateTimeAggregateValue(byte[] bytes)
            : base(bytes)
        {
        }
    }
}
