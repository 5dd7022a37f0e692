using System;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;

namespace NationalInstruments.Skyline.TagIngestion
{
    public static class DataTypeExtensions
    {
        /// <summary>
        /// Check if this datatype is a numeric datatype.
        /// </summary>
        /// <param name="type">The <see cref="DataType"/> to check.</param>
        /// <returns><see langword="true"/> if the type represents a numeric data type.</returns>
        public static bool IsNumericType(this DataType type)
        {
            // Only these three types count as numeric; any other DataType returns false.
            return type == DataType.Int ||
                   type == DataType.Double ||
                   type == DataType.UInt64;
        }
    }
}
