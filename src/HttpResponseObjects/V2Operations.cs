namespace NationalInstruments.Skyline.TagIngestion.HttpResponseObjects
{
    using System.Collections.Generic;
    using NationalInstruments.Skyline.SkylineUtilities.Http;

    /// <summary>
    /// Concrete implementation of an operation map for Tag Ingestion API operations in version 2 namespace.
    /// </summary>
    public sealed class V2Operations : OperationMap
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="V2Operations"/> class.
        /// </summary>
        public V2Operations()
        {
            // Keys are the operation names matched against requests. Every entry maps to version
            // 2.
            Operations = new Dictionary<string, Operation>
            {
                { "createSubscriptions", new Operation { Version = 2 } },
                { "createSelections", new Operation { Version = 2 } },
                { "createTags", new Operation { Version = 2 } },
                { "deleteTags", new Operation { Version = 2 } },
                { "getTagMetadata", new Operation { Version = 2 } },
                { "readTagValues", new Operation { Version = 2 } },
                { "updateTagMetadata", new Operation { Version = 2 } },
                { "writeTagValues", new Operation { Version = 2 } }
            };
        }

        /// <summary>
        /// Gets or sets the dictionary of string to operation that the operation map implements.
        /// </summary>
        public override Dictionary<string, Operation> Operations { get; set; }
    }
}
