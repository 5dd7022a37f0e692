// Stand-in for the message types of the shared message library (namespaces
// NationalInstruments.Skyline.SkylineMessageLibrary.*): the configuration section, the timer,
// TagHttp, TagInfo, TagCurrentValue, TagIngestion and tag subscription messages and bodies.
using System.Collections.Generic;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages
{
    /// <summary>The settings of one configuration section.</summary>
    public sealed class SectionKeyValues
    {
        public SectionKeyValues(string name, Dictionary<string, string> keyValues)
        {
            Name = name;
            KeyValues = keyValues;
        }

        public string Name { get; }

        public Dictionary<string, string> KeyValues { get; }
    }
}

namespace NationalInstruments.Skyline.SkylineMessageLibrary.TimerMessages
{
    public enum TimerCallbackType
    {
        Interval,
    }

    /// <summary>Asks the timer service to call the sending instance back after the interval.</summary>
    public class TimerRegisterCallbackRoutedMessage : GenericMessage
    {
        public TimerRegisterCallbackRoutedMessage(TimerCallbackType callbackType, double seconds)
        {
            CallbackType = callbackType;
            Seconds = seconds;
        }

        public TimerCallbackType CallbackType { get; }

        public double Seconds { get; }
    }

    public class TimerCallbackResponseRoutedMessage : GenericMessage
    {
    }
}

namespace NationalInstruments.Skyline.SkylineMessageLibrary.TagHttpMessages
{
    public class TagHttpGetSelectionsRequest : GenericMessage
    {
    }

    public class TagHttpGetSelectionRequest : GenericMessage
    {
        public TagHttpGetSelectionRequest(string id)
        {
            Id = id;
        }

        public string Id { get; }
    }

    public class TagHttpCreateSelectionRequest : GenericMessage
    {
        public TagHttpCreateSelectionRequest(Selection selection)
        {
            Selection = selection;
        }

        public Selection Selection { get; }
    }

    public class TagHttpUpdateSelectionRoutedMessage : GenericMessage
    {
        public TagHttpUpdateSelectionRoutedMessage(Selection selection)
        {
            Selection = selection;
        }

        public Selection Selection { get; }
    }

    public class TagHttpDeleteSelectionRoutedMessage : GenericMessage
    {
        public TagHttpDeleteSelectionRoutedMessage(string id)
        {
            Id = id;
        }

        public string Id { get; }
    }

    public class TagHttpGetSelectionsResponse : GenericResponse
    {
        public TagHttpGetSelectionsResponse(TagHttpGetSelectionsRequest request, Error error) : base(request, error)
        {
        }

        public TagHttpGetSelectionsResponse(TagHttpGetSelectionsRequest request, List<Selection> selections) : base(request)
        {
            Selections = selections;
        }

        public List<Selection> Selections { get; }
    }

    public class TagHttpGetSelectionResponse : GenericResponse
    {
        public TagHttpGetSelectionResponse(TagHttpGetSelectionRequest request, Error error) : base(request, error)
        {
        }

        public TagHttpGetSelectionResponse(TagHttpGetSelectionRequest request, Selection selection) : base(request)
        {
            Selection = selection;
        }

        public Selection Selection { get; }
    }

    public class TagHttpCreateSelectionResponse : GenericResponse
    {
        public TagHttpCreateSelectionResponse(TagHttpCreateSelectionRequest request, Error error) : base(request, error)
        {
        }

        public TagHttpCreateSelectionResponse(TagHttpCreateSelectionRequest request, string selectionId) : base(request)
        {
            SelectionId = selectionId;
        }

        public string SelectionId { get; }
    }
}

namespace NationalInstruments.Skyline.SkylineMessageLibrary.TagInfoMessages
{
    /// <summary>Which fields of a tag an update changes.</summary>
    [System.Flags]
    public enum TagFields
    {
        UpdateKeywords = 1,
        UpdateProperties = 2,
        UpdateCollectAggregates = 4,
    }

    /// <summary>Unchanged keeps the setting; Collect turns collection on; any other value off.</summary>
    public enum Aggregation
    {
        Unchanged,
        Collect,
    }

    public class PartialTagInfo
    {
        public TagFields Changes { get; set; }

        public Tag Tag { get; set; }
    }

    public class TagInfoCreateTagRoutedMessage : GenericMessage
    {
        public TagInfoCreateTagRoutedMessage(Tag newTag)
        {
            NewTag = newTag;
        }

        public Tag NewTag { get; }
    }

    public class TagInfoCreateOrUpdateTagsRequest : GenericMessage
    {
        public TagInfoCreateOrUpdateTagsRequest(List<PartialTagInfo> tags, bool merge)
        {
            Tags = tags;
            Merge = merge;
        }

        public List<PartialTagInfo> Tags { get; }

        public bool Merge { get; }
    }

    public class TagInfoCreateOrUpdateTagsResponse : GenericResponse
    {
        public TagInfoCreateOrUpdateTagsResponse(TagInfoCreateOrUpdateTagsRequest request, ErrorEntry errors) : base(request)
        {
            Errors = errors;
        }

        /// <summary>Reads a reply received for a create-or-update request.</summary>
        public TagInfoCreateOrUpdateTagsResponse(GenericMessage reply) : base(reply, reply.Error)
        {
            Errors = (reply as TagInfoCreateOrUpdateTagsResponse)?.Errors;
        }

        /// <summary>Null when every tag was written; otherwise one inner error per failed tag.</summary>
        public ErrorEntry Errors { get; }
    }

    /// <summary>Changes the keywords, properties or aggregate collection of a stored tag.</summary>
    public class TagInfoUpdateTagRoutedMessage : GenericMessage
    {
        public string Workspace { get; set; }

        public string Path { get; set; }

        public Aggregation CollectAggregates { get; set; }

        public List<string> Keywords { get; set; }

        public Dictionary<string, string> Properties { get; set; }

        /// <summary>Replace the keywords and properties given instead of adding to them.</summary>
        public bool Replace { get; set; }
    }

    public class TagInfoDeleteTagsRoutedMessage : GenericMessage
    {
        public TagInfoDeleteTagsRoutedMessage(List<string> paths, string workspace)
        {
            Paths = paths;
            Workspace = workspace;
        }

        public List<string> Paths { get; }

        public string Workspace { get; }
    }

    public class TagInfoQueryTagsRequest : GenericMessage
    {
        public TagInfoQueryTagsRequest(List<string> searchPaths, Dictionary<string, string> properties, List<string> keywords, int skip, int take, bool allowStale, List<string> workspaces)
        {
            SearchPaths = searchPaths;
            Properties = properties;
            Keywords = keywords;
            Skip = skip;
            Take = take;
            AllowStale = allowStale;
            Workspaces = workspaces;
        }

        public List<string> SearchPaths { get; }

        public Dictionary<string, string> Properties { get; }

        public List<string> Keywords { get; }

        public int Skip { get; }

        public int Take { get; }

        public bool AllowStale { get; }

        public List<string> Workspaces { get; }
    }

    public class TagInfoQueryTagsResponse : GenericResponse
    {
        public TagInfoQueryTagsResponse(TagInfoQueryTagsRequest request, Error error) : base(request, error)
        {
            Tags = new List<Tag>();
        }

        public TagInfoQueryTagsResponse(TagInfoQueryTagsRequest request, List<Tag> tags, int totalCount) : base(request)
        {
            Tags = tags;
            TotalCount = totalCount;
        }

        public List<Tag> Tags { get; }

        public int TotalCount { get; }
    }

    /// <summary>A page of tags and the number of all matches, as an HTTP body.</summary>
    public class TagInfoQueryTagsResponseBody
    {
        public List<Tag> Tags { get; set; }

        public int TotalCount { get; set; }
    }

    public class TagInfoTagMetadataUpdatedBroadcast : GenericMessage
    {
        public TagInfoTagMetadataUpdatedBroadcast(Tag tag)
        {
            Tag = tag;
        }

        public Tag Tag { get; }
    }

    public class TagInfoDeletedTagsBroadcast : GenericMessage
    {
        public TagInfoDeletedTagsBroadcast(List<string> paths, string workspace)
        {
            Paths = paths;
            Workspace = workspace;
        }

        public List<string> Paths { get; }

        public string Workspace { get; }
    }
}

namespace NationalInstruments.Skyline.SkylineMessageLibrary.TagCurrentValueMessages
{
    public class TagCvQueryCurrentValuesByPathRequest : GenericMessage
    {
        public TagCvQueryCurrentValuesByPathRequest(List<string> paths, string workspace, bool allowStale)
        {
            Paths = paths;
            Workspace = workspace;
            AllowStale = allowStale;
        }

        public IEnumerable<string> Paths { get; }

        /// <summary>Null means the caller's default workspace.</summary>
        public string Workspace { get; }

        public bool AllowStale { get; }
    }

    public class TagCvQueryCurrentValuesByPathResponse : GenericResponse
    {
        public TagCvQueryCurrentValuesByPathResponse(TagCvQueryCurrentValuesByPathRequest request, Error error) : base(request, error)
        {
        }

        public TagCvQueryCurrentValuesByPathResponse(TagCvQueryCurrentValuesByPathRequest request, List<CurrentValues> currentValues) : base(request)
        {
            CurrentValues = currentValues;
        }

        public List<CurrentValues> CurrentValues { get; }
    }

    public class TagCvResetAggregatesRoutedMessage : GenericMessage
    {
        public TagCvResetAggregatesRoutedMessage(List<string> paths, string workspace)
        {
            Paths = paths;
            Workspace = workspace;
        }

        public IEnumerable<string> Paths { get; }

        public string Workspace { get; }
    }

    public class TagCvAggregatesResetBroadcast : GenericMessage
    {
        public TagCvAggregatesResetBroadcast(List<UpdateWithAggregates> updates)
        {
            Updates = updates;
        }

        public List<UpdateWithAggregates> Updates { get; }
    }
}

namespace NationalInstruments.Skyline.SkylineMessageLibrary.TagIngestionMessages
{
    public class TagUpdateValuesRoutedMessage : GenericMessage
    {
        public TagUpdateValuesRoutedMessage(List<Update> updates)
        {
            Updates = updates;
        }

        public List<Update> Updates { get; }
    }

    /// <summary>The values ingested lately, one entry per tag.</summary>
    public class TagNewTagsIngestedBroadcast : GenericMessage
    {
        public TagNewTagsIngestedBroadcast(List<UpdateWithAggregatesAndMetadata> updates)
        {
            Updates = updates;
        }

        public List<UpdateWithAggregatesAndMetadata> Updates { get; }
    }
}

namespace NationalInstruments.Skyline.SkylineMessageLibrary.TagSubscriptionCommunicatorMessages
{
    public enum UpdateMode
    {
        Append,
    }

    public class SubscriptionOptions
    {
        public UpdateMode UpdateMode { get; set; }

        /// <summary>False: a new subscription starts with the tags' current values.</summary>
        public bool UpdatesOnly { get; set; }
    }

    public class TagSubscriptionCommunicatorSubscribeRequest : GenericMessage
    {
        public TagSubscriptionCommunicatorSubscribeRequest(string alias, SubscriptionOptions options, List<string> tags, string workspace)
        {
            Alias = alias;
            Options = options;
            Tags = tags;
            Workspace = workspace;
        }

        public string Alias { get; }

        public SubscriptionOptions Options { get; }

        public List<string> Tags { get; }

        public string Workspace { get; }
    }

    public class TagSubscriptionCommunicatorSubscribeResponse : GenericResponse
    {
        public TagSubscriptionCommunicatorSubscribeResponse(GenericMessage request, string subscriptionId, string alias, List<string> nonexistentTags) : base(request)
        {
            SubscriptionId = subscriptionId;
            Alias = alias;
            NonexistentTags = nonexistentTags;
        }

        public string SubscriptionId { get; }

        public string Alias { get; }

        public List<string> NonexistentTags { get; }
    }

    public class TagSubscriptionCommunicatorSubscribeResponseBody
    {
        public string SubscriptionId { get; set; }

        public string Alias { get; set; }

        public List<string> NonexistentTags { get; set; }
    }

    public class TagSubscriptionCommunicatorGetSubscriptionsRequest : GenericMessage
    {
    }

    public class TagSubscriptionCommunicatorGetSubscriptionsResponse : GenericResponse
    {
        public TagSubscriptionCommunicatorGetSubscriptionsResponse(GenericMessage request, List<string> subscriptionIds) : base(request)
        {
            SubscriptionIds = subscriptionIds;
        }

        public List<string> SubscriptionIds { get; }
    }

    public class TagSubscriptionCommunicatorGetSubscriptionsResponseBody
    {
        public List<string> SubscriptionIds { get; set; }
    }

    public class TagSubscriptionCommunicatorGetSubscriptionRequest : GenericMessage
    {
        public TagSubscriptionCommunicatorGetSubscriptionRequest(string subscriptionId)
        {
            SubscriptionId = subscriptionId;
        }

        public string SubscriptionId { get; }
    }

    public class TagSubscriptionCommunicatorGetSubscriptionResponse : GenericResponse
    {
        public TagSubscriptionCommunicatorGetSubscriptionResponse(GenericMessage request) : base(request)
        {
        }

        public bool ValidSubscription { get; set; }

        public string Alias { get; set; }

        public SubscriptionOptions Options { get; set; }

        public List<string> Tags { get; set; }

        public string Workspace { get; set; }

        public string Owner { get; set; }
    }

    public class TagSubscriptionCommunicatorUnsubscribeRequest : GenericMessage
    {
        public TagSubscriptionCommunicatorUnsubscribeRequest(List<string> subscriptionIds)
        {
            SubscriptionIds = subscriptionIds;
        }

        public List<string> SubscriptionIds { get; }
    }

    public class TagSubscriptionCommunicatorUnsubscribeResponse : GenericResponse
    {
        public TagSubscriptionCommunicatorUnsubscribeResponse(GenericMessage request, List<string> invalidSubscriptionIds) : base(request)
        {
            InvalidSubscriptionIds = invalidSubscriptionIds;
        }

        public List<string> InvalidSubscriptionIds { get; }
    }

    public class TagSubscriptionCommunicatorUnsubscribeRequestBody
    {
        public List<string> SubscriptionIds { get; set; }
    }

    public class TagSubscriptionCommunicatorUnsubscribeResponseBody
    {
        public List<string> InvalidSubscriptionIds { get; set; }
    }

    public class TagSubscriptionCommunicatorSubscriptionHeartbeatRequest : GenericMessage
    {
        public TagSubscriptionCommunicatorSubscriptionHeartbeatRequest(List<string> subscriptionIds)
        {
            SubscriptionIds = subscriptionIds;
        }

        public List<string> SubscriptionIds { get; }
    }

    public class TagSubscriptionCommunicatorSubscriptionHeartbeatResponse : GenericResponse
    {
        public TagSubscriptionCommunicatorSubscriptionHeartbeatResponse(GenericMessage request, List<string> invalidSubscriptionIds) : base(request)
        {
            InvalidSubscriptionIds = invalidSubscriptionIds;
        }

        public List<string> InvalidSubscriptionIds { get; }
    }

    public class TagSubscriptionCommunicatorSubscriptionHeartbeatRequestBody
    {
        public List<string> SubscriptionIds { get; set; }
    }

    public class TagSubscriptionCommunicatorGetUpdatesRequest : GenericMessage
    {
        public TagSubscriptionCommunicatorGetUpdatesRequest(List<string> subscriptionIds)
        {
            SubscriptionIds = subscriptionIds;
        }

        public List<string> SubscriptionIds { get; }
    }

    public class TagSubscriptionCommunicatorGetUpdatesRequestBody
    {
        public List<string> SubscriptionIds { get; set; }
    }

    public class TagSubscriptionCommunicatorGetUpdatesResponse : GenericResponse
    {
        public TagSubscriptionCommunicatorGetUpdatesResponse(GenericMessage request, List<string> invalidSubscriptionIds, List<SubscriptionUpdate> updates) : base(request)
        {
            InvalidSubscriptionIds = invalidSubscriptionIds;
            Updates = updates;
        }

        public List<string> InvalidSubscriptionIds { get; }

        public List<SubscriptionUpdate> Updates { get; }
    }

    /// <summary>What changed for one subscription since its updates were last read.</summary>
    public class SubscriptionUpdate
    {
        public string SubscriptionId { get; set; }

        public string Alias { get; set; }

        public List<string> CreatedTags { get; set; } = new List<string>();

        public List<string> DeletedTags { get; set; } = new List<string>();

        public List<string> NonexistentTags { get; set; } = new List<string>();

        public List<UpdateWithAggregatesAndMetadata> Updates { get; set; } = new List<UpdateWithAggregatesAndMetadata>();
    }
}
