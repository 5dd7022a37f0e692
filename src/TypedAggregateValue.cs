namespace NationalInstruments.Skyline.TagIngestion
{
    using System;
    using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;

    /// <summary>
    /// Provides set of methods for calculating and outputting aggregate values based on data type
    /// </summary>
    internal abstract class TypedAggregateValue
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TypedAggregateValue"/> class.
        /// </summary>
        /// <param name="bytes">
        /// The encoded (byte) aggregate value
        /// </param>
        protected TypedAggregateValue(byte[] bytes)
        {
            // The first four bytes always hold the count. Subclasses append their own fields after
            // base.Size, so this layout must stay first.
            Count = BitConverter.ToInt32(bytes, 0);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TypedAggregateValue"/> class.
        /// </summary>
        protected TypedAggregateValue()
        {
            // A value built from a string has already seen one sample, so the count starts at 1
            // and not 0.
            Count = 1;
        }

        /// <summary>
        /// Gets the average.
        /// </summary>
        protected abstract double Avg { get; set; }

        /// <summary>
        /// Gets the minimum.
        /// </summary>
        protected abstract string Min { get; }

        /// <summary>
        /// Gets the maximum.
        /// </summary>
        protected abstract string Max { get; }

        /// <summary>
        /// Gets the size of the set of aggregate values.
        /// </summary>
        protected virtual int Size => sizeof(int);

        /// <summary>
        /// Gets the count of the set of aggregate values.
        /// </summary>
        protected int Count { get; private set; }

        /// <summary>
        /// Creates the specified typed (using the ingestion Types)
        /// </summary>
        /// <param name="type">
        /// The type of the string
        /// </param>
        /// <param name="value">
        /// The data value of the string
        /// </param>
        /// <returns>
        /// An instance of the typed aggregate value
        /// </returns>
        internal static TypedAggregateValue Create(DataType type, string value)
        {
            // Only these six types are supported. Any other DataType throws
            // NotImplementedException, and the byte overload below must stay in step with this
            // list.
            switch (type)
            {
                case DataType.Double:
                    return new DoubleAggregateValue(value);
                case DataType.Int:
                    return new IntAggregateValue(value);
                case DataType.String:
                    return new StringAggregateValue(value);
                case DataType.Boolean:
                    return new BooleanAggregateValue(value);
                case DataType.UInt64:
                    return new UInt64AggregateValue(value);
                case DataType.DateTime:
                    return new DateTimeAggregateValue(value);
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Creates the specified typed (using the ingestion Types)
        /// </summary>
        /// <param name="type">
        /// The type of the string
        /// </param>
        /// <param name="bytes">
        /// The data value of the string (as bytes)
        /// </param>
        /// <returns>
        /// An instance of the typed aggregate value
        /// </returns>
        internal static TypedAggregateValue Create(DataType type, byte[] bytes)
        {
            switch (type)
            {
                case DataType.Double:
                    return new DoubleAggregateValue(bytes);
                case DataType.Int:
                    return new IntAggregateValue(bytes);
                case DataType.String:
                    return new StringAggregateValue(bytes);
                case DataType.Boolean:
                    return new BooleanAggregateValue(bytes);
                case DataType.UInt64:
                    return new UInt64AggregateValue(bytes);
                case DataType.DateTime:
                    return new DateTimeAggregateValue(bytes);
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Gets the bytes corresponding to the aggregate value.
        /// </summary>
        /// <returns>An array of bytes containing the encoded aggregate value.</returns>
        public virtual byte[] GetBytes()
        {
            // The buffer is sized by the most derived Size, so each override of GetBytes writes
            // its fields into one shared array at base.Size offsets.
            var bytes = new byte[Size];
            BitConverter.GetBytes(Count).CopyTo(bytes, 0);
            return bytes;
        }

        /// <summary>
        /// Updates the aggregate value using the provided value
        /// </summary>
        /// <param name="value">
        /// The value used to aggregate
        /// </param>
        public virtual void Update(string value)
        {
            // Overrides must call this before using Count, because the running average divides by
            // the new count.
            Count++;
        }

        /// <summary>
        /// Gets the aggregate value (count, avg, min, max)
        /// </summary>
        /// <returns>
        /// The set of aggregate values
        /// </returns>
        public AggregateValue GetAggregateValue()
        {
            return new AggregateValue { Count = Count, Avg = Avg, Min = Min, Max = Max };
        }
    }
}
