namespace NationalInstruments.Skyline.TagIngestion
{
    /// <summary>
    /// Provides set of methods for calculating and outputting aggregate values based on a string data type
    /// </summary>
    internal class StringAggregateValue : NonNumericAggregateValue
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StringAggregateValue"/> class.
        /// </summary>
        /// <param name="value">
        /// The initial incoming value to use to base the aggregate value
        /// </param>
        public StringAggregateValue(string value)
            : base(value)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="StringAggregateValue"/> class.
        /// </summary>
        /// <param name="bytes">
        /// The encoded (byte) aggregate value
        /// </param>
        public StringAggregateValue(byte[] bytes)
            : base(bytes)
        {
        }
    }
}
