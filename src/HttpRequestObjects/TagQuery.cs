namespace NationalInstruments.Skyline.TagIngestion.HttpRequestObjects
{
    using System.ComponentModel;
    using Newtonsoft.Json;

    /// <summary>
    /// Represents a subset of TagQueryRequest that is used to create a query from the web service HTTP request.
    /// </summary>
    public class TagQuery
    {
        /// <summary>
        /// Gets or sets the query filter criteria.
        /// </summary>
        [JsonProperty("filter")]
        public string Filter { get; set; }

        /// <summary>
        /// Gets or sets the query projection criteria.
        /// </summary>
        [JsonProperty("projection")]
        public string Projection { get; set; }

        /// <summary>
        /// Gets or sets the OrderBy field enum value.
        /// </summary>
        [JsonProperty("orderBy")]
        public TagQueryOrderBy OrderBy { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether or not to order descending.
        /// </summary>
        [DefaultValue(false)]
        [JsonProperty("descending", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool Descending { get; set; }

        /// <summary>
        /// Gets or sets the continuation token.
        /// </summary>
        [JsonProperty("continuationToken")]
        public string ContinuationToken { get; set; }

        /// <summary>
        /// Gets or sets the amount of tags to take for the query.
        /// </summary>
        [DefaultValue(100000)]
        [JsonProperty("take", DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
        public int Take { get; set; }
    }
}
