namespace NationalInstruments.Skyline.TagIngestion.HttpRequestObjects
{
    /// <summary>
    /// Specifies the field by which a list of tags is ordered.
    /// </summary>
    public enum TagQueryOrderBy
    {
        /// <summary>
        /// Order the list of of tags by path.
        /// </summary>
        [System.Runtime.Serialization.EnumMember(Value = "PATH")]
        Path,

        /// <summary>
        /// Order the list of of tags by latest value.
        /// </summary>
        [System.Runtime.Serialization.EnumMember(Value = "VALUE")]
        Value,

        /// <summary>
        /// Order the list of of tags by timestamp.
        /// </summary>
        [System.Runtime.Serialization.EnumMember(Value = "TIMESTAMP")]
        Timestamp
    }
}
