namespace NationalInstruments.Skyline.TagIngestion
{
    using System;
    using System.Globalization;

    /// <summary>
    /// Provides set of methods for calculating and outputting aggregate values based on an integer data type
    /// </summary>
    internal class IntAggregateValue : NumericAggregateValue
    {
        /// <summary>
        /// This variable holds the local minimum.  This limits global variable locking
        /// </summary>
        private int _min;

        /// <summary>
        /// This variable holds the local maximum.  This limits global variable locking
        /// </summary>
        private int _max;

        /// <summary>
        /// Initializes a new instance of the <see cref="IntAggregateValue"/> class.
        /// </summary>
        /// <param name="value">
        /// The initial incoming value to use to base the aggregate value
        /// </param>
        public IntAggregateValue(string value)
        {
            int intValue;
            // On a failed parse TryParse sets intValue to 0, so the min and max start at 0 while
            // the average is NaN.
            Avg = int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out intValue)
                ? intValue
                : double.NaN;
            _min = intValue;
            _max = intValue;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IntAggregateValue"/> class.
        /// </summary>
        /// <param name="bytes">
        /// The encoded (byte) aggregate value
        /// </param>
        public IntAggregateValue(byte[] bytes)
            : base(bytes)
        {
            int offset = base.Size;
            // A 24-byte input is handled as a layout with four more bytes before the min and max.
            // The current size is 4 + 8 + 4 + 4 = 20.
            if (bytes.Length == 24)
            {
                offset += 4;
            }

            _min = BitConverter.ToInt32(bytes, offset);
            offset += 4;
            _max = BitConverter.ToInt32(bytes, offset);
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
        protected override int Size => base.Size + sizeof(int) + sizeof(int);

        /// <summary>
        /// Gets the bytes corresponding to the aggregate value.
        /// </summary>
        /// <returns>An array of bytes containing the encoded aggregate value.</returns>
        public override byte[] GetBytes()
        {
            var bytes = base.GetBytes();

            int offset = base.Size;
            BitConverter.GetBytes(_min).CopyTo(bytes, offset);
            offset += sizeof(int);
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
            int intValue;
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out intValue))
            {
                // Unparsable values still raise Count but leave the min and max unchanged. They
                // reset the average to NaN, and later valid values keep it NaN.
                Avg = Avg + ((intValue - Avg) / Count);
                _min = Math.Min(_min, intValue);
                _max = Math.Max(_max, intValue);
            }
            else
            {
                Avg = double.NaN;
            }
        }
    }
}
