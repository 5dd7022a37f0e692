namespace NationalInstruments.Skyline.TagIngestion
{
    using System;
    using System.Globalization;

    /// <summary>
    /// Provides set of methods for calculating and outputting aggregate values based on a double data type
    /// </summary>
    internal class DoubleAggregateValue : NumericAggregateValue
    {
        /// <summary>
        /// This variable holds the local minimum.  This limits global variable locking
        /// </summary>
        private double _min;

        /// <summary>
        /// This variable holds the local maximum.  This limits global variable locking
        /// </summary>
        private double _max;

        /// <summary>
        /// Initializes a new instance of the <see cref="DoubleAggregateValue"/> class.
        /// </summary>
        /// <param name="value">
        /// The initial incoming value to use to base the aggregate value
        /// </param>
        public DoubleAggregateValue(string value)
        {
            double doubleValue;
            // Invariant culture with thousands separators allowed, so "1,234.5" parses as 1234.5
            // on any machine locale.
            var success = double.TryParse(
                value,
                NumberStyles.AllowLeadingWhite |
                NumberStyles.AllowTrailingWhite |
                NumberStyles.AllowLeadingSign |
                NumberStyles.AllowDecimalPoint |
                NumberStyles.AllowThousands |
                NumberStyles.AllowExponent,
                CultureInfo.InvariantCulture,
                out doubleValue);

            if (!success)
            {
                // An unparsable first value makes the average NaN. Math.Min and Math.Max then
                // propagate NaN, so the min and max stay NaN for good.
                doubleValue = double.NaN;
            }

            Avg = doubleValue;
            _min = doubleValue;
            _max = doubleValue;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DoubleAggregateValue"/> class.
        /// </summary>
        /// <param name="bytes">
        /// The encoded (byte) aggregate value
        /// </param>
        public DoubleAggregateValue(byte[] bytes)
            : base(bytes)
        {
            int offset = base.Size;
            // A 36-byte input is handled as a layout with eight more bytes before the min and max.
            // The current size is 4 + 8 + 8 + 8 = 28.
            if (bytes.Length == 36)
            {
                offset += 8;
            }

            _min = BitConverter.ToDouble(bytes, offset);
            offset += 8;
            _max = BitConverter.ToDouble(bytes, offset);
        }

        /// <summary>
        /// Gets the minimum.
        /// </summary>
        protected override string Min => _min.ToString("G17", CultureInfo.InvariantCulture);

        /// <summary>
        /// Gets the maximum.
        /// </summary>
        protected override string Max => _max.ToString("G17", CultureInfo.InvariantCulture);

        /// <summary>
        /// Gets the size of the set of aggregate values.
        /// </summary>
        protected override int Size => base.Size + sizeof(double) + sizeof(double);

        /// <summary>
        /// Gets the bytes corresponding to the aggregate value.
        /// </summary>
        /// <returns>An array of bytes containing the encoded aggregate value.</returns>
        public override byte[] GetBytes()
        {
            var bytes = base.GetBytes();

            int offset = base.Size;
            BitConverter.GetBytes(_min).CopyTo(bytes, offset);
            offset += sizeof(double);
            BitConverter.GetBytes(_max).CopyTo(bytes, offset);

            return bytes;
        }

        /// <summary>
        /// Updates the aggregate value using the provided value
        /// </summary>
        /// <param name="value">
        /// The value used to update the aggregate value
        /// </param>
        public override void Update(string value)
        {
            base.Update(value);

            double doubleValue;
            var success = double.TryParse(
                value,
                NumberStyles.AllowLeadingWhite |
                NumberStyles.AllowTrailingWhite |
                NumberStyles.AllowLeadingSign |
                NumberStyles.AllowDecimalPoint |
                NumberStyles.AllowThousands |
                NumberStyles.AllowExponent,
                CultureInfo.InvariantCulture,
                out doubleValue);

            if (!success)
            {
                doubleValue = double.NaN;
            }

            // This is an incremental mean: with an average of 2 after one value and a new value of
            // 4, the count is 2, so 2 + (4 - 2) / 2 = 3. Any NaN input makes the average NaN from
            // then on.
            Avg = Avg + ((doubleValue - Avg) / Count);
            _min = Math.Min(_min, doubleValue);
            _max = Math.Max(_max, doubleValue);
        }
    }
}
