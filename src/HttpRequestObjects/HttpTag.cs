namespace NationalInstruments.Skyline.TagIngestion.HttpRequestObjects
{
    using System.Collections.Generic;
    using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;

    /// <summary>
    /// A class that represents an http Tag.
    /// </summary>
    public class HttpTag
    {
        /// <summary>
        /// Gets or sets the path.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        public DataType Type { get; set; }

        /// <summary>
        /// Gets or sets the keywords.
        /// </summary>
        public List<string> Keywords { get; set; }

        /// <summary>
        /// Gets or sets the properties.
        /// </summary>
        public Dictionary<string, string> Properties { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether or not to collect aggregates.
        /// </summary>
        public bool? CollectAggregates { get; set; }

        /// <summary>
        /// Gets or sets the workspace.
        /// </summary>
        public string Workspace { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="HttpTag"/> class.
        /// </summary>
        public HttpTag()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="HttpTag"/> class.
        /// </summary>
        /// <param name="tag">The tag to copy from.</param>
        public HttpTag(Tag tag)
        {
            // Keywords and Properties are assigned by reference, so edits to them affect the
            // source tag.
            Path = tag.Path;
            Type = tag.Type;
            Keywords = tag.Keywords;
            Properties = tag.Properties;
            CollectAggregates = tag.CollectAggregates;
            Workspace = tag.Workspace;
        }
    }
}
