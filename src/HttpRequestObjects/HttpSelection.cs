namespace NationalInstruments.Skyline.TagIngestion.HttpRequestObjects
{
    using System.Collections.Generic;
    using Newtonsoft.Json;
    using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;

    /// <summary>
    /// Contains all the fields needed to represent a Tag Communicator selection.
    /// </summary>
    public sealed class HttpSelection
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="HttpSelection"/> class.
        /// </summary>
        /// <remarks>
        /// This method is added to keep our routes clean.  We know this constructor will be called but we assign all values and do not want to messup our routes file with
        /// a JsonConstructorAttribute.
        /// </remarks>
        [JsonConstructor]
        private HttpSelection()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="HttpSelection"/> class.
        /// </summary>
        /// <param name="selection">The selection to copy from.</param>
        public HttpSelection(Selection selection)
        {
            // SearchPaths is assigned by reference, so the list is shared with the source
            // selection.
            Id = selection.Id;
            SearchPaths = selection.SearchPaths;
            InactivityTimeout = selection.InactivityTimeout;
            Workspace = selection.Workspace;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="HttpSelection"/> class.
        /// </summary>
        /// <param name="selection">The selection to copy from.</param>
        /// <param name="includeOwner">A value indicating if we should include the values for the owner property.</param>
        public HttpSelection(Selection selection, bool includeOwner)
            : this(selection)
        {
            if (includeOwner)
            {
                // The owner stays null unless requested. NullValueHandling.Ignore then leaves it
                // out of the JSON entirely.
                Owner = selection.Owner;
            }
        }

        /// <summary>
        /// Gets a string that identifies the selection.
        /// </summary>
        /// <remarks>
        /// The value is a random number chose by and returned by the Selection Proxy when a selection was made.
        /// </remarks>
        [JsonProperty("id")]
        public string Id { get; private set; }

        /// <summary>
        /// Gets a list of search paths.
        /// </summary>
        [JsonProperty("searchPaths")]
        public List<string> SearchPaths { get; private set; }

        /// <summary>
        /// Gets how long to wait before removing a selection due to inactivity.
        /// </summary>
        /// <remarks>The value is in seconds.</remarks>
        [JsonProperty("inactivityTimeout")]
        public int InactivityTimeout { get; private set; }

        /// <summary>
        /// Gets or sets the name of the workspace.
        /// </summary>
        [JsonProperty("workspace")]
        public string Workspace { get; set; }

        /// <summary>
        /// Gets the owner of the selection.
        /// </summary>
        [JsonProperty("owner", NullValueHandling = NullValueHandling.Ignore)]
        public string Owner { get; private set; }

        /// <summary>
        /// Converts this <see cref="HttpSelection"/> instance to a <see cref="Selection"/> instance.
        /// </summary>
        /// <param name="realOwner">The value that gets assigned to the owner field.</param>
        /// <remarks>
        /// We pass in the owner of the selection so we can set the real owner of it instead of relaying on the public property.
        /// </remarks>
        /// <returns><see cref="Selection"/> instance.</returns>
        public Selection ToSelection(string realOwner)
        {
            // The owner always comes from the caller and never from the deserialized Owner
            // property, so a client cannot set it through the request body.
            return new Selection
            {
                Id = Id,
                SearchPaths = SearchPaths,
                InactivityTimeout = InactivityTimeout,
                Workspace = Workspace,
                Owner = realOwner
            };
        }
    }
}
