namespace NationalInstruments.Skyline.TagIngestion.HttpRequestObjects
{
    using System.Collections.Generic;
    using Newtonsoft.Json;
    using NationalInstruments.Skyline.SkylineMessageLibrary.TagSubscriptionCommunicatorMessages;

    /// <summary>
    /// Contains all the fields needed to represent a subscription communicator subscription.
    /// </summary>
    public class HttpSubscription
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="HttpSubscription"/> class.
        /// </summary>
        /// <remarks>
        /// This method is added to keep our routes clean.  We know this constructor will be called but we assign all values and do not want to messup our routes file with
        /// a JsonConstructorAttribute.
        /// </remarks>
        [JsonConstructor]
        internal HttpSubscription()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="HttpSubscription"/> class.
        /// </summary>
        /// <param name="subscription">The subscription to copy from.</param>
        /// <param name="includeOwner">A value indicating if we should include the values for the owner property.</param>
        public HttpSubscription(TagSubscriptionCommunicatorGetSubscriptionResponse subscription, bool includeOwner)
        {
            Alias = subscription.Alias;
            // Options is read without a null check, so a response without options throws
            // NullReferenceException.
            UpdatesOnly = subscription.Options.UpdatesOnly;
            Tags = subscription.Tags;
            Workspace = subscription.Workspace;

            if (includeOwner)
            {
                Owner = subscription.Owner;
            }
        }

        /// <summary>
        /// Gets or sets the alias for the subscription communicator subscription.
        /// </summary>
        /// <remarks>
        /// An alias is a friendly name that identifies  a subscriptions.  After a subscription was created a user can change
        /// the name but it is recommended that they don't.
        /// </remarks>
        [JsonProperty("alias")]
        public string Alias { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the subscription receives only updates.
        /// </summary>
        [JsonProperty("updatesOnly")]
        public bool UpdatesOnly { get; set; }

        /// <summary>
        /// Gets or sets the list of tags that the subscription receives updates for.
        /// </summary>
        [JsonProperty("tags")]
        public List<string> Tags { get; set; }

        /// <summary>
        /// Gets or sets the name of the workspace.
        /// </summary>
        [JsonProperty("workspace")]
        public string Workspace { get; set; }

        /// <summary>
        /// Gets the owner of the subscription.
        /// </summary>
        [JsonProperty("owner", NullValueHandling = NullValueHandling.Ignore)]
        public string Owner { get; private set; }

        /// <summary>
        /// Converts this object to a <see cref="TagSubscriptionCommunicatorSubscribeRequest"/> object.
        /// </summary>
        /// <returns>A TagSubscriptionCommunicatorSubscribeRequest object.</returns>
        public TagSubscriptionCommunicatorSubscribeRequest ToSubscribeRequest()
        {
            // The update mode is always Append. The client controls only UpdatesOnly.
            return new TagSubscriptionCommunicatorSubscribeRequest(
                Alias,
                new SubscriptionOptions
                {
                    UpdateMode = UpdateMode.Append,
                    UpdatesOnly = UpdatesOnly
                },
                Tags,
                Workspace);
        }
    }
}
