// Stand-in for the tag data objects of the shared message library (namespace
// NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects): tags, values, aggregates,
// selections and updates, with camelCase JSON names and enums as strings.
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects
{
    /// <summary>The type of a tag's values; None is "no type given".</summary>
    public enum DataType
    {
        None,
        Double,
        Int,
        String,
        Boolean,
        UInt64,
        DateTime,
    }

    public enum RetentionType
    {
        None,
        Count,
        Days,
    }

    public class Tag
    {
        private const int DefaultMaxHistoryCount = 10000;
        private const int DefaultRetentionDays = 30;

        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("type")]
        public DataType Type { get; set; }

        [JsonProperty("keywords")]
        public List<string> Keywords { get; set; }

        [JsonProperty("properties")]
        public Dictionary<string, string> Properties { get; set; }

        [JsonProperty("collectAggregates")]
        public bool CollectAggregates { get; set; }

        [JsonProperty("workspace")]
        public string Workspace { get; set; }

        /// <summary>From the reserved property nitagRetention ("Count" or "Days"); None otherwise.</summary>
        [JsonIgnore]
        public RetentionType RetentionType =>
            Enum.TryParse<RetentionType>(Property("nitagRetention"), true, out var retention) ? retention : RetentionType.None;

        /// <summary>From the reserved property nitagMaxHistoryCount, else the default.</summary>
        [JsonIgnore]
        public int MaxHistoryCountOrDefault =>
            int.TryParse(Property("nitagMaxHistoryCount"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var count) ? count : DefaultMaxHistoryCount;

        /// <summary>From the reserved property nitagHistoryTTLDays, else the default.</summary>
        [JsonIgnore]
        public int RetentionDaysOrDefault =>
            int.TryParse(Property("nitagHistoryTTLDays"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var days) ? days : DefaultRetentionDays;

        private string Property(string key) => Properties != null && Properties.TryGetValue(key, out var value) ? value : null;
    }

    /// <summary>A value as text together with its type; <see cref="Object"/> is the parsed value.</summary>
    public class TypedValue
    {
        [JsonProperty("type")]
        public DataType Type { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }

        /// <summary>
        /// The value parsed for its type (the text itself when it does not parse). Setting it
        /// stores the value's text; text that does not parse for the type throws
        /// InvalidOperationException, and a value without a type NotSupportedException.
        /// </summary>
        [JsonIgnore]
        public object Object
        {
            get => TryParse(Type, Value, out var parsed) ? parsed : Value;
            set => Value = Format(Type, value);
        }

        [JsonIgnore]
        public bool Boolean => (bool)Parse(DataType.Boolean);

        [JsonIgnore]
        public DateTime DateTime => (DateTime)Parse(DataType.DateTime);

        [JsonIgnore]
        public double Double => (double)Parse(DataType.Double);

        [JsonIgnore]
        public int Int => (int)Parse(DataType.Int);

        [JsonIgnore]
        public ulong UInt64 => (ulong)Parse(DataType.UInt64);

        [JsonIgnore]
        public string String => Value;

        private object Parse(DataType type)
        {
            return TryParse(type, Value, out var parsed) ? parsed : throw new FormatException($"'{Value}' is not a {type} value.");
        }

        private static bool TryParse(DataType type, string text, out object parsed)
        {
            parsed = null;
            if (text == null)
            {
                return false;
            }
            var culture = CultureInfo.InvariantCulture;
            switch (type)
            {
                case DataType.Double when double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, culture, out var d):
                    parsed = d;
                    break;
                case DataType.Int when int.TryParse(text, NumberStyles.Integer, culture, out var i):
                    parsed = i;
                    break;
                case DataType.UInt64 when ulong.TryParse(text, NumberStyles.Integer, culture, out var u):
                    parsed = u;
                    break;
                case DataType.Boolean when bool.TryParse(text.Trim(), out var b):
                    parsed = b;
                    break;
                case DataType.DateTime when DateTime.TryParse(text, culture, DateTimeStyles.RoundtripKind, out var t):
                    parsed = t;
                    break;
                case DataType.String:
                    parsed = text;
                    break;
            }
            return parsed != null;
        }

        private static string Format(DataType type, object value)
        {
            if (type == DataType.None)
            {
                throw new NotSupportedException("A value needs a type.");
            }
            if (value is string text && type != DataType.String)
            {
                return TryParse(type, text, out var parsed) ? Format(type, parsed) : throw new InvalidOperationException($"'{text}' is not a {type} value.");
            }
            return value switch
            {
                string s when type == DataType.String => s,
                double d when type == DataType.Double => d.ToString("R", CultureInfo.InvariantCulture),
                int i when type == DataType.Int => i.ToString(CultureInfo.InvariantCulture),
                ulong u when type == DataType.UInt64 => u.ToString(CultureInfo.InvariantCulture),
                bool b when type == DataType.Boolean => b ? "true" : "false",
                DateTime t when type == DataType.DateTime => t.ToString("o", CultureInfo.InvariantCulture),
                _ => throw new InvalidOperationException($"'{value}' is not a {type} value."),
            };
        }
    }

    public class TimestampedValue
    {
        [JsonProperty("timestamp")]
        public DateTime Timestamp { get; set; }

        [JsonProperty("value")]
        public TypedValue Value { get; set; }
    }

    public class AggregateValue
    {
        [JsonProperty("count")]
        public int Count { get; set; }

        [JsonProperty("avg")]
        public double Avg { get; set; }

        [JsonProperty("min")]
        public string Min { get; set; }

        [JsonProperty("max")]
        public string Max { get; set; }
    }

    public class TimestampedValueWithAggregate
    {
        [JsonProperty("timestamp")]
        public DateTime Timestamp { get; set; }

        [JsonProperty("value")]
        public TypedValue Value { get; set; }

        [JsonProperty("aggregates")]
        public AggregateValue Aggregates { get; set; }
    }

    public class CurrentValues
    {
        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("workspace")]
        public string Workspace { get; set; }

        [JsonProperty("current")]
        public TimestampedValue Current { get; set; }

        [JsonProperty("aggregates")]
        public AggregateValue Aggregates { get; set; }
    }

    public class TagWithValues
    {
        [JsonProperty("tag")]
        public Tag Tag { get; set; }

        [JsonProperty("current")]
        public TimestampedValue Current { get; set; }

        [JsonProperty("aggregates")]
        public AggregateValue Aggregates { get; set; }
    }

    /// <summary>New values for one tag.</summary>
    public class Update
    {
        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("workspace")]
        public string Workspace { get; set; }

        [JsonProperty("updates")]
        public List<TimestampedValue> Updates { get; set; }
    }

    public class UpdateWithAggregates
    {
        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("workspace")]
        public string Workspace { get; set; }

        [JsonProperty("updates")]
        public List<TimestampedValueWithAggregate> Updates { get; set; }
    }

    public class UpdateWithAggregatesAndMetadata
    {
        [JsonProperty("tag")]
        public Tag Tag { get; set; }

        [JsonProperty("updates")]
        public List<TimestampedValueWithAggregate> Updates { get; set; }
    }

    /// <summary>A saved search for tags, owned by a user and kept alive by use.</summary>
    public class Selection
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("searchPaths")]
        public List<string> SearchPaths { get; set; }

        /// <summary>Seconds without use after which the selection expires.</summary>
        [JsonProperty("inactivityTimeout")]
        public int InactivityTimeout { get; set; }

        [JsonProperty("workspace")]
        public string Workspace { get; set; }

        [JsonProperty("owner")]
        public string Owner { get; set; }
    }
}
