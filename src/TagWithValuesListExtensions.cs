namespace NationalInstruments.Skyline.TagIngestion
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;

    /// <summary>
    /// Contains helper methods for performing things related to tag messages.
    /// </summary>
    public static class TagWithValuesListExtensions
    {
        /// <summary>
        /// Sorts the tags with values by value.
        /// </summary>
        /// <param name="values">The tags with values to sort.</param>
        /// <param name="descending">if set to <c>true</c> sorting would be in descending order.</param>
        [
            System.Diagnostics.CodeAnalysis.SuppressMessage(
                "Globalization",
                "CA1305:Specify IFormatProvider",
                Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
        public static void SortTagsWithValuesByValue(this List<TagWithValues> values, bool descending)
        {
            values.Sort(
                (tag1, tag2) =>
                {
                    // Tags without a current value always sort after those with one, whatever the
                    // sort direction, because sortDirection is applied only at the end and these
                    // return early.
                    if (tag1.Current == null)
                    {
                        return tag2.Current == null ? 0 : 1;
                    }

                    var currentValue1 = tag1.Current.Value;
                    var type1 = tag1.Current.Value.Type;

                    if (tag2.Current == null)
                    {
                        return -1;
                    }

                    var currentValue2 = tag2.Current.Value;
                    var type2 = tag2.Current.Value.Type;

                    int returnValue;
                    int sortDirection = descending ? -1 : 1;

                    if (type1 == type2)
                    {
                        switch (type1)
                        {
                            case DataType.Boolean:
                                returnValue = currentValue1.Boolean.CompareTo(currentValue2.Boolean);
                                break;
                            case DataType.DateTime:
                                returnValue = currentValue1.DateTime.CompareTo(currentValue2.DateTime);
                                break;
                            case DataType.Double:
                                returnValue = currentValue1.Double.CompareTo(currentValue2.Double);
                                break;
                            case DataType.Int:
                                returnValue = currentValue1.Int.CompareTo(currentValue2.Int);
                                break;
                            case DataType.UInt64:
                                returnValue = currentValue1.UInt64.CompareTo(currentValue2.UInt64);
                                break;
                            default:
                                // String and any other type fall back to ordinal comparison, which
                                // is culture-independent.
                                returnValue = string.Compare(currentValue1.String, currentValue2.String, StringComparison.Ordinal);
                                break;
                        }
                    }
                    else if (type1.IsNumericType() && type2.IsNumericType())
                    {
                        // A mixed Int, Double or UInt64 pair is compared as doubles, parsed with the
                        // invariant culture in which values are stored.
                        returnValue = double.Parse(currentValue1.Value, CultureInfo.InvariantCulture).CompareTo(double.Parse(currentValue2.Value, CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        // If the types don't match, then we are going to order in the following ascending rule:
                        // Numeric should always be before string, boolean, and DateTime.
                        // String should always be before boolean and DateTime.
                        // Bool should always be before DateTime.
                        // We could also optimize this for the descending inversion by setting the overall sort order to 1 and flip the logic below
                        // but that makes it harder and magic to read the code.
                        sortDirection = 1;

                        if (type1.IsNumericType())
                        {
                            returnValue = -1;
                        }
                        else if (type2.IsNumericType())
                        {
                            returnValue = 1;
                        }
                        else if (type1 == DataType.String)
                        {
                            returnValue = -1;
                        }
                        else if (type2 == DataType.String)
                        {
                            returnValue = 1;
                        }
                        else if (type1 == DataType.Boolean)
                        {
                            returnValue = -1;
                        }
                        else if (type2 == DataType.Boolean)
                        {
                            returnValue = 1;
                        }
                        else if (type1 == DataType.DateTime)
                        {
                            returnValue = -1;
                        }
                        else
                        {
                            returnValue = 1;
                        }
                    }

                    return returnValue * sortDirection;
                });
        }
    }
}
