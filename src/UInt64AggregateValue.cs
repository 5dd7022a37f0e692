namespace NationalInstruments.Skyline.TagIngestion
{
    using System;
    using System.Globalization;

    /// <summary>
    /// Provides set of methods for calculating and outputting aggregate values based on an UInt64 data type
    /// </summary>
    internal class UInt64AggregateValue : NumericAggregateValue
    {
        /// <summary>
        /// This variable holds the local minimum.  This limits global variable locking
        /// </summary>
        private ulong _min;

        /// <summary>
        /// This variable holds the local maximum.  This limits global variable locking
        /// </summary>
        private ulong _max;

        /// <summary>
        /// Initializes a new instance of the <see cref="UInt64AggregateValue"/> class.
        /// </summary>
        /// <param name="value">
        /// The initial incoming value to use to base the aggregate value
        /// </param>
        public UInt64AggregateValue(string value)
        {
            ulong uint64Value;
            // No sign is allowed, so "-1" fails to parse and is counted as NaN, not as an error.
            Avg = ulong.TryParse(
                value,
                NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite,
                CultureInfo.InvariantCulture,
                out uint64Value)
                ? uint64Value
                : double.NaN;
            // On a failed parse TryParse sets the value to 0, so the min and max start at 0 while
            // the average is NaN.
            _min = uint64Value;
            _max = uint64Value;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UInt64AggregateValue"/> class.
        /// </summary>
        /// <param name="bytes">
        /// The encoded (byte) aggregate value
        /// </param>
        public UInt64AggregateValue(byte[] bytes)
            : base(bytes)
        {
            // There is no alternate-length branch here. The layout is count, average, min, max,
            // for 28 bytes in total.
            int offset = base.Size;
            _min = BitConverter.ToUInt64(bytes, offset);
            offset += 8;
            _max = BitConverter.ToUInt64(bytes, offset);
        }

        /// <summary>
        /// Gets the minimum.
        /// </summary>
        protected override string Min => _min.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Gets the maximum.
        /// </summary>
        protected override string Max => _max.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Gets the size of the set of aggregate values.
        /// </summary>
        protected override int Size => base.Size + sizeof(ulong) + sizeof(ulong);

        /// <summary>
        /// Gets the bytes corresponding to the aggregate value.
        /// </summary>
        /// <returns>An array of bytes containing the encoded aggregate value.</returns>
        public override byte[] GetBytes()
        {
            var bytes = base.GetBytes();

            int offset = base.Size;
            BitConverter.GetBytes(_min).CopyTo(bytes, offset);
            offset += sizeof(ulong);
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

            ulong ulongValue;
            if (ulong.TryParse(
                value,
                NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite,
                CultureInfo.InvariantCulture,
                out ulongValue))
            {
                // The ulong is converted to double for the average, so values above 2^53 lose
                // precision there. The min and max stay exact.
                Avg = Avg + ((ulongValue - Avg) / Count);
                _min = Math.Min(_min, ulongValue);
                _max = Math.Max(_max, ulongValue);
            }
            else
            {
                Avg = double.NaN;
            }
        }
    }
}
