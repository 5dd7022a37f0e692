namespace NationalInstruments.Skyline.TagIngestion
{
    /// <summary>
    /// Provides set of methods for calculating and outputting aggregate values based on a boolean data type
    /// </summary>
    internal class BooleanAggregateValue : NonNumericAggregateValue
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BooleanAggregateValue"/> class.
        /// </summary>
        /// <param name="value">
        /// The initial incoming value to use to base the aggregate value
        /// </param>
        public BooleanAggregateValue(string value)
            : base(value)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BooleanAggregateValue"/> class.
        /// </summary>
        /// <param name="bytes">
        /// The encoded (byte) aggregate value
        /// </param>
        public BooleanAggregateValue(byte[] bytes)
            : base(bytes)
        {
        }
    }
}
