// Stand-in for the tag subscription service: answers the TagSubscriptionCommunicator* requests of
// TagHttp. Subscriptions live in memory per owner and workspace; which subscribed paths exist is
// asked of TagInfo, current values of TagCurrentValue, and the values and tag changes come from the
// broadcasts the services send, kept until GetUpdates hands them out.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagCurrentValueMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagInfoMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagIngestionMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagSubscriptionCommunicatorMessages;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.TagIngestion;

namespace TagServiceHost
{
    /// <summary>
    /// Runs every request and broadcast on its one consumer thread, so the subscriptions need no lock.
    /// </summary>
    public sealed class TagSubscriptionService : ManagedServiceBase
    {
        private const int BusTimeout = 10000;

        private readonly Dictionary<string, Subscription> _subscriptions = new Dictionary<string, Subscription>();
        private readonly AmqpServiceCommunicator _communicator;

        public TagSubscriptionService(ManualResetEvent shutdownEvent)
            : base(new ManagedServiceBuilder("TagSubscription")
            {
                NoConfigurationRequest = true,
                WorkSubscriberBuilder = new MessageSubscriberBuilder("TagSubscription") { CreateAuthHandler = logger => new ApiKeyAuthHandler(logger) },
            }, shutdownEvent)
        {
            _communicator = new AmqpServiceCommunicator(WorkSubscriber, InstanceSubscriber, MessageService);
            RegisterWorkSubscriberCallback(typeof(TagSubscriptionCommunicatorSubscribeRequest), Caller(HandleSubscribe));
            RegisterWorkSubscriberCallback(typeof(TagSubscriptionCommunicatorGetSubscriptionsRequest), Caller(HandleGetSubscriptions));
            RegisterWorkSubscriberCallback(typeof(TagSubscriptionCommunicatorGetSubscriptionRequest), Caller(HandleGetSubscription));
            RegisterWorkSubscriberCallback(typeof(TagSubscriptionCommunicatorUnsubscribeRequest), Caller(HandleUnsubscribe));
            RegisterWorkSubscriberCallback(typeof(TagSubscriptionCommunicatorSubscriptionHeartbeatRequest), Caller(HandleHeartbeat));
            RegisterWorkSubscriberCallback(typeof(TagSubscriptionCommunicatorGetUpdatesRequest), Caller(HandleGetUpdates));
            RegisterBroadcastSubscriberCallback(typeof(TagNewTagsIngestedBroadcast), HandleIngested);
            RegisterBroadcastSubscriberCallback(typeof(TagCvAggregatesResetBroadcast), HandleAggregatesReset);
            RegisterBroadcastSubscriberCallback(typeof(TagInfoTagMetadataUpdatedBroadcast), HandleMetadataUpdated);
            RegisterBroadcastSubscriberCallback(typeof(TagInfoDeletedTagsBroadcast), HandleDeleted);
            Initialize();
        }

        protected override Error TrySetConfiguration(List<SectionKeyValues> sections) => null;

        /// <summary>Answers Unauthorized for a caller without a user, else runs the handler with the caller's id.</summary>
        private Action<GenericMessage> Caller(Func<GenericMessage, string, GenericResponse> handler)
        {
            return message =>
            {
                var owner = message.AuthResult?.User?.Id;
                PublishResponse(owner == null ? new GenericResponse(message, new Error(WebServicesErrorCodes.Unauthorized)) : handler(message, owner));
            };
        }

        private GenericResponse HandleSubscribe(GenericMessage message, string owner)
        {
            var request = (TagSubscriptionCommunicatorSubscribeRequest)message;
            if (request.Tags == null || request.Tags.Count == 0)
            {
                return new GenericResponse(request, new Error(TagErrorCodes.TagsListCannotBeEmptyOrNull));
            }

            var query = new TagInfoQueryTagsRequest(request.Tags, null, null, 0, request.Tags.Count, false, new List<string> { request.Workspace });
            query.Header.ApiKey = request.Header.ApiKey;
            var reply = _communicator.PublishRequest(query, BusTimeout);
            if (reply == null || reply.HasError)
            {
                return new GenericResponse(request, reply?.Error ?? new Error(ErrorCode.Unknown, "TagInfo did not answer."));
            }

            var subscription = new Subscription
            {
                Id = Guid.NewGuid().ToString("N"),
                Owner = owner,
                Alias = request.Alias,
                Options = request.Options ?? new SubscriptionOptions(),
                Tags = request.Tags.Distinct().ToList(),
                Workspace = request.Workspace,
            };
            foreach (var tag in reply.ToTagInfoQueryTagsResponse().Tags.Where(t => subscription.Tags.Contains(t.Path)))
            {
                subscription.Existing[tag.Path] = tag;
            }

            if (!subscription.Options.UpdatesOnly && subscription.Existing.Count > 0)
            {
                var values = new TagCvQueryCurrentValuesByPathRequest(subscription.Existing.Keys.ToList(), request.Workspace, false);
                values.Header.ApiKey = request.Header.ApiKey;
                var current = _communicator.PublishRequest(values, BusTimeout) as TagCvQueryCurrentValuesByPathResponse;
                foreach (var value in current?.CurrentValues ?? new List<CurrentValues>())
                {
                    subscription.AddValues(value.Path, new[] { new TimestampedValueWithAggregate { Timestamp = value.Current.Timestamp, Value = value.Current.Value, Aggregates = value.Aggregates } });
                }
            }

            _subscriptions[subscription.Id] = subscription;
            return new TagSubscriptionCommunicatorSubscribeResponse(request, subscription.Id, subscription.Alias, subscription.Nonexistent);
        }

        private GenericResponse HandleGetSubscriptions(GenericMessage message, string owner)
        {
            return new TagSubscriptionCommunicatorGetSubscriptionsResponse(message, _subscriptions.Values.Where(s => s.Owner == owner).Select(s => s.Id).ToList());
        }

        private GenericResponse HandleGetSubscription(GenericMessage message, string owner)
        {
            var subscription = Find(((TagSubscriptionCommunicatorGetSubscriptionRequest)message).SubscriptionId, owner);
            var response = new TagSubscriptionCommunicatorGetSubscriptionResponse(message) { ValidSubscription = subscription != null };
            if (subscription != null)
            {
                response.Alias = subscription.Alias;
                response.Options = subscription.Options;
                response.Tags = subscription.Tags;
                response.Workspace = subscription.Workspace;
                response.Owner = subscription.Owner;
            }
            return response;
        }

        private GenericResponse HandleUnsubscribe(GenericMessage message, string owner)
        {
            var ids = ((TagSubscriptionCommunicatorUnsubscribeRequest)message).SubscriptionIds ?? new List<string>();
            var invalid = ids.Where(id => Find(id, owner) == null).ToList();
            foreach (var id in ids.Except(invalid))
            {
                _subscriptions.Remove(id);
            }
            return new TagSubscriptionCommunicatorUnsubscribeResponse(message, invalid);
        }

        /// <summary>Subscriptions here do not expire, so a heartbeat only tells which ids are unknown.</summary>
        private GenericResponse HandleHeartbeat(GenericMessage message, string owner)
        {
            var ids = ((TagSubscriptionCommunicatorSubscriptionHeartbeatRequest)message).SubscriptionIds ?? new List<string>();
            return new TagSubscriptionCommunicatorSubscriptionHeartbeatResponse(message, ids.Where(id => Find(id, owner) == null).ToList());
        }

        /// <summary>Hands out and clears what each subscription collected since it was last read.</summary>
        private GenericResponse HandleGetUpdates(GenericMessage message, string owner)
        {
            var ids = ((TagSubscriptionCommunicatorGetUpdatesRequest)message).SubscriptionIds ?? new List<string>();
            var invalid = new List<string>();
            var updates = new List<SubscriptionUpdate>();
            foreach (var id in ids)
            {
                var subscription = Find(id, owner);
                if (subscription == null)
                {
                    invalid.Add(id);
                    continue;
                }
                updates.Add(new SubscriptionUpdate
                {
                    SubscriptionId = subscription.Id,
                    Alias = subscription.Alias,
                    CreatedTags = subscription.Created,
                    DeletedTags = subscription.Deleted,
                    NonexistentTags = subscription.Nonexistent,
                    Updates = subscription.Values,
                });
                subscription.Created = new List<string>();
                subscription.Deleted = new List<string>();
                subscription.Values = new List<UpdateWithAggregatesAndMetadata>();
            }
            return new TagSubscriptionCommunicatorGetUpdatesResponse(message, invalid, updates);
        }

        private void HandleIngested(GenericMessage message)
        {
            foreach (var update in ((TagNewTagsIngestedBroadcast)message).Updates)
            {
                foreach (var subscription in Subscribed(update.Tag.Path, update.Tag.Workspace))
                {
                    subscription.SetExisting(update.Tag);
                    subscription.AddValues(update.Tag.Path, update.Updates);
                }
            }
        }

        private void HandleAggregatesReset(GenericMessage message)
        {
            foreach (var update in ((TagCvAggregatesResetBroadcast)message).Updates)
            {
                foreach (var subscription in Subscribed(update.Path, update.Workspace))
                {
                    subscription.AddValues(update.Path, update.Updates);
                }
            }
        }

        private void HandleMetadataUpdated(GenericMessage message)
        {
            var tag = ((TagInfoTagMetadataUpdatedBroadcast)message).Tag;
            foreach (var subscription in Subscribed(tag.Path, tag.Workspace))
            {
                subscription.SetExisting(tag);
            }
        }

        private void HandleDeleted(GenericMessage message)
        {
            var deleted = (TagInfoDeletedTagsBroadcast)message;
            foreach (var path in deleted.Paths)
            {
                foreach (var subscription in Subscribed(path, deleted.Workspace).Where(s => s.Existing.Remove(path)))
                {
                    subscription.Deleted.Add(path);
                }
            }
        }

        private Subscription Find(string id, string owner)
        {
            return id != null && _subscriptions.TryGetValue(id, out var subscription) && subscription.Owner == owner ? subscription : null;
        }

        private IEnumerable<Subscription> Subscribed(string path, string workspace)
        {
            return _subscriptions.Values.Where(s => s.Workspace == workspace && s.Tags.Contains(path));
        }

        private sealed class Subscription
        {
            public string Id { get; set; }

            public string Owner { get; set; }

            public string Alias { get; set; }

            public SubscriptionOptions Options { get; set; }

            public List<string> Tags { get; set; }

            public string Workspace { get; set; }

            /// <summary>The subscribed tags known to exist, by path.</summary>
            public Dictionary<string, Tag> Existing { get; } = new Dictionary<string, Tag>();

            public List<string> Nonexistent => Tags.Where(t => !Existing.ContainsKey(t)).ToList();

            public List<string> Created { get; set; } = new List<string>();

            public List<string> Deleted { get; set; } = new List<string>();

            /// <summary>One entry per tag; its values newest first, so the first is the tag's current value.</summary>
            public List<UpdateWithAggregatesAndMetadata> Values { get; set; } = new List<UpdateWithAggregatesAndMetadata>();

            /// <summary>Keeps the tag's latest metadata; a tag not known to exist until now counts as created.</summary>
            public void SetExisting(Tag tag)
            {
                if (!Existing.ContainsKey(tag.Path))
                {
                    Created.Add(tag.Path);
                }
                Existing[tag.Path] = tag;
            }

            public void AddValues(string path, IEnumerable<TimestampedValueWithAggregate> values)
            {
                var entry = Values.FirstOrDefault(v => v.Tag.Path == path);
                if (entry == null)
                {
                    entry = new UpdateWithAggregatesAndMetadata { Tag = Existing.TryGetValue(path, out var tag) ? tag : new Tag { Path = path, Workspace = Workspace }, Updates = new List<TimestampedValueWithAggregate>() };
                    Values.Add(entry);
                }
                entry.Updates.InsertRange(0, values.Reverse());
            }
        }
    }
}
