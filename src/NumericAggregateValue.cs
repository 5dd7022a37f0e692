namespace NationalInstruments.Skyline.TagIngestion
{
    using System;

    /// <summary>
    /// Provides set of methods for calculating and outputting aggregate values based on a numeric data type
    /// </summary>
    internal abstract class NumericAggregateValue : TypedAggregateValue
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NumericAggregateValue"/> class.
        /// </summary>
        /// <param name="bytes">
        /// The encoded (byte) aggregate value
        /// </param>
        protected NumericAggregateValue(byte[] bytes)
            : base(bytes)
        {
            // The average follows the four-byte count: bytes 0 to 3 hold the count and bytes 4 to
            // 11 hold the average.
            int offset = base.Size;
            Avg = BitConverter.ToDouble(bytes, offset);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NumericAggregateValue"/> class.
        /// </summary>
        protected NumericAggregateValue()
        {
            // NaN is set here only as a starting value. Derived string constructors overwrite it
            // with the first parsed value.
            Avg = double.NaN;
        }

        /// <summary>
        /// Gets the size of the set of aggregate values.
        /// </summary>
        protected override int Size => base.Size + sizeof(double);

        /// <summary>
        /// Gets the average.
        /// </summary>
        protected sealed override double Avg { get; set; }

        /// <summary>
        /// Gets the bytes corresponding to the aggregate value.
        /// </summary>
        /// <returns>An array of bytes containing the encoded aggregate value.</returns>
        public override byte[] GetBytes()
        {
            var bytes = base.GetBytes();

            int offset = base.Size;
            // The average is written at the same offset the byte constructor reads from, so both
            // must change together.
            BitConverter.GetBytes(Avg).CopyTo(bytes, offset);

            return bytes;
        }
    }
}
