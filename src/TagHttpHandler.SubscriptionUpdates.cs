/*
 * Serves the RPC endpoint that fetches pending subscription updates over HTTP. The request body is
 * parsed into subscription ids, which are sent with the caller's API key to the subscription
 * communicator over the message bus. The reply is reshaped into the nested classes declared here,
 * whose Newtonsoft.Json property attributes fix the camel-case field names on the wire.
 * CreateHttpSubscriptionUpdatesResponseBody is the one step between the communicator's reply and
 * the HTTP body, and it keeps only the first value reported for each tag.
 */
using Newtonsoft.Json;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.SkylineMessageLibrary.HttpMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagSubscriptionCommunicatorMessages;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.SkylineUtilities.Http;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace NationalInstruments.Skyline.TagIngestion
{
    /// <summary>
    /// Contains methods that handle HTTP requests to the tag service
    /// </summary>
    public sealed partial class TagHttpHandler
    {
        /// <summary>
        /// Builds the HTTP body by walking the communicator reply one subscription at a time, then
        /// one tag at a time, copying the fields across. Invalid subscription ids and each
        /// subscription's created, deleted and nonexistent tag lists are assigned straight through.
        /// Only the value lists are rebuilt: each tag contributes at most one entry, taken from the
        /// first element of its update list.
        /// </summary>
        private static HttpSubscriptionUpdatesResponseBody CreateHttpSubscriptionUpdatesResponseBody(TagSubscriptionCommunicatorGetUpdatesResponse valuesResponse)
        {
            // The output list starts empty, so a reply with no updates still serializes as an
            // empty subscriptionUpdates array rather than null.
            var httpSubscriptionUpdatesResponseBody = new HttpSubscriptionUpdatesResponseBody()
            {
                InvalidSubscriptionIds = valuesResponse.InvalidSubscriptionIds,
                SubscriptionUpdates = new List<HttpSubscriptionUpdate>()
            };

            // Every subscription in the reply yields exactly one output entry, because the add
            // after the inner loop is unconditional. A subscription whose tags all have empty
            // update lists still appears, with an empty updates array and its tag lists intact.
            foreach (var subscriptionUpdate in valuesResponse.Updates)
            {
                var httpSubscriptionUpdate = new HttpSubscriptionUpdate()
                {
                    SubscriptionId = subscriptionUpdate.SubscriptionId,
                    Alias = subscriptionUpdate.Alias,
                    Updates = new List<HttpTagValueUpdateWithAggregatesAndMetadata>(),
                    CreatedTags = subscriptionUpdate.CreatedTags,
                    DeletedTags = subscriptionUpdate.DeletedTags,
                    NonexistentTags = subscriptionUpdate.NonexistentTags
                };
                foreach (var updateWithAggregatesAndMetadata in subscriptionUpdate.Updates)
                {
                    var httpTagUpdate = new HttpTagValueUpdateWithAggregatesAndMetadata()
                    {
                        Tag = updateWithAggregatesAndMetadata.Tag
                    };
                    // Only the first update per tag is used. A tag with updates [u1, u2] is
                    // reported with u1's timestamp, type, value and aggregates, and u2 is dropped.
                    // A tag with no updates makes FirstOrDefault return null, so that tag is left
                    // out of the output entirely.
                    var firstUpdate = updateWithAggregatesAndMetadata.Updates.FirstOrDefault();
                    if (firstUpdate != null)
                    {
                        httpTagUpdate.Timestamp = firstUpdate.Timestamp;
                        // The inner tag value is split into two sibling JSON fields, type and
                        // value, instead of being nested as one object.
                        httpTagUpdate.Type = firstUpdate.Value.Type;
                        httpTagUpdate.Value = firstUpdate.Value.Value;
                        httpTagUpdate.Aggregates = firstUpdate.Aggregates;
                        // The entry is only added inside the null check, so tags without a value
                        // never appear with default timestamp or type.
                        httpSubscriptionUpdate.Updates.Add(httpTagUpdate);
                    }
                }
                httpSubscriptionUpdatesResponseBody.SubscriptionUpdates.Add(httpSubscriptionUpdate);
            }

            return httpSubscriptionUpdatesResponseBody;
        }

        /// <summary>
        /// Class made specifically for serializing TagValue to a format that matches the API
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1034:Nested types should not be visible", Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
        public class HttpTagValueUpdateWithAggregatesAndMetadata
        {
            
            /// <summary>
            /// Returns a HttpTagValueUpdateWithAggregatesAndMetadata
            /// </summary>
            [JsonConstructor]
            public HttpTagValueUpdateWithAggregatesAndMetadata()
            {
            }

            /// <summary>
            /// Id and display name of the tag
            /// </summary>
            [JsonProperty("tag")]
            public Tag Tag { get; set; }

            /// <summary>
            /// Timestamp in ISO format, assume UTC timezone
            /// </summary>
            [JsonProperty("timestamp")]
            public DateTime Timestamp { get; set; }

            /// <summary>
            /// The data type
            /// </summary>
            [JsonProperty("type")]
            public DataType Type { get; set; }

            /// <summary>
            /// Value serialized as string
            /// </summary>
            [JsonProperty("value")]
            public string Value { get; set; }

            /// <summary>
            /// AggregateValue
            /// </summary>
            [JsonProperty("aggregates")]
            public AggregateValue Aggregates { get; set; }

        }

        /// <summary>
        /// Represents one subscription in the HTTP reply. It pairs the flattened per-tag values
        /// with the tag change lists passed on from the communicator, and Alias may be null.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1034:Nested types should not be visible", Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
        public class HttpSubscriptionUpdate
        {
            /// <summary>
            /// Returns a HttpSubscriptionUpdate
            /// </summary>
            [JsonConstructor]
            public HttpSubscriptionUpdate()
            {
            }

            /// <summary>
            /// SubscriptionId
            /// </summary>
            [JsonProperty("subscriptionId")]
            public string SubscriptionId { get; set; }

            /// <summary>
            /// Alias for this subscription, or null if this subscription doesn't have an alias
            /// </summary>
            [JsonProperty("alias")]
            public string Alias { get; set; }

            /// <summary>
            /// List of updates with aggregates and metadata
            /// </summary>
            [JsonProperty("updates")]
            public List<HttpTagValueUpdateWithAggregatesAndMetadata> Updates { get; set; }

            /// <summary>
            /// List of names of created tags
            /// </summary>
            [JsonProperty("createdTags")]
            public List<string> CreatedTags { get; set; }

            /// <summary>
            /// List of ids of deleted tags
            /// </summary>
            [JsonProperty("deletedTags")]
            public List<string> DeletedTags { get; set; }

            /// <summary>
            /// List of ids of nonexistent tags
            /// </summary>
            [JsonProperty("nonexistentTags")]
            public List<string> NonexistentTags { get; set; }

        }

        /// <summary>
        /// Top-level JSON body of the subscription-values response, holding one entry per
        /// subscription that had data, plus the ids the communicator reported as invalid.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1034:Nested types should not be visible", Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
        public class HttpSubscriptionUpdatesResponseBody
        {
            
            /// <summary>
            /// Returns a HttpSubscriptionUpdatesResponseBody
            /// </summary>
            [JsonConstructor]
            public HttpSubscriptionUpdatesResponseBody()
            {
            }

            /// <summary>
            /// List of updates with aggregates and metadata
            /// </summary>
            [JsonProperty("subscriptionUpdates")]
            public List<HttpSubscriptionUpdate> SubscriptionUpdates { get; set; }

            /// <summary>
            /// List of invalid subscription Ids
            /// </summary>
            [JsonProperty("invalidSubscriptionIds")]
            public List<string> InvalidSubscriptionIds { get; set; }

        }

        /// <summary>
        /// String constants shared across this partial class. CsvContentType is the standard MIME
        /// type for comma-separated text.
        /// </summary>
        private static class TagHttpConstants
        {
            public const string CsvContentType = "text/csv";
            public const string Path = "path";
            public const string Id = "id";
            public const string UserId = "ws_userId";
            public const string Workspace = "workspace";
        }

        /// <summary>
        /// Parses the request, asks the communicator for updates, and maps the outcome to an HTTP
        /// response. Malformed or null input and a missing reply each return an error response, and
        /// an error reply is forwarded as is. Only a successful reply reaches
        /// CreateHttpSubscriptionUpdatesResponseBody. The route match and auth result arguments are
        /// not read here.
        /// </summary>
        private HttpResponse HandleRpcSubscriptionsValues(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            // The raw body bytes are decoded as UTF-8 before JSON parsing.
            var body = Encoding.UTF8.GetString(request.Body);
            TagSubscriptionCommunicatorGetUpdatesRequestBody tagSubscriptionCommunicatorGetUpdatesRequestBody;
            try
            {
                tagSubscriptionCommunicatorGetUpdatesRequestBody = TagUtility.DeserializeObject<TagSubscriptionCommunicatorGetUpdatesRequestBody>(body);
            }
            catch (JsonException e)
            {
                _logger.Error("Failed to deserialize request: " + e.Message);
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.MalformedJsonRequestBody));
            }

            // A body that parses to null, such as the literal null, gets the same malformed-JSON
            // error as a parse failure, so later steps can read SubscriptionIds without a null
            // check.
            if (tagSubscriptionCommunicatorGetUpdatesRequestBody == null)
            {
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.MalformedJsonRequestBody));
            }

            var getUpdatesRequest = new TagSubscriptionCommunicatorGetUpdatesRequest(tagSubscriptionCommunicatorGetUpdatesRequestBody.SubscriptionIds);
            // The communicator request carries the API key from the incoming HTTP header, so the
            // downstream service sees the caller's key rather than none.
            getUpdatesRequest.Header.ApiKey = request.Header.ApiKey;

            // Increase timeout to ensure http callback comes back
            GenericMessage response = _communicator.PublishRequest(getUpdatesRequest, 9999999);

            // A null reply is reported to the client as the subscription service failing to
            // respond.
            if (response == null)
            {
                return HttpUtility.CreateHttpResponse(request,
                    new Error(TagErrorCodes.TagSubscriptionServiceFailedToRespond));
            }

            // An error from the communicator is passed back unchanged rather than being mapped to
            // a new code.
            if (response.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, response.Error);
            }

            var subscriptionUpdates = response.ToTagSubscriptionCommunicatorGetUpdatesResponse();

            var responseBody = CreateHttpSubscriptionUpdatesResponseBody(subscriptionUpdates);

            return HttpUtility.CreateHttpResponse(request, responseBody);
        }

    }
}
