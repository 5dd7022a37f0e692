/*
 * Validates tag value updates, writes them to Redis and then hands the enriched results to a
 * broadcaster. UpdateValues checks authorization, throttles requests that did not come from
 * TagHttp, and normalizes every timestamp to UTC. PushUpdatesToRedis then runs one async task per
 * tag against a single database and waits for all of them. A tag that is rejected is logged and
 * yields null, and nulls are dropped. As a result, a request can succeed while some of its tags
 * are skipped. UpdateRedisAsync reads the tag's current-values hash, picks the newest value, folds
 * every value into the running aggregates, and writes with a conditional transaction that is
 * retried on conflict.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagIngestionMessages;
using StackExchange.Redis;

namespace NationalInstruments.Skyline.TagIngestion
{
    public sealed class TagIngestionStore
    {
        /// <summary>
        /// Maximum number of values per second handed to TagUtility.ThrottleWrites.
        /// </summary>
        private readonly int _throttlingLimit;
        private readonly TracePoint _traceInfo;
        private readonly IAmqpServiceCommunicator _communicator;
        private readonly ITraceLogger _logger;
        private readonly IConnectionMultiplexer _redis;
        private readonly ITagUpdateBroadcaster _updateBroadcaster;

        public TagIngestionStore(IConnectionMultiplexer redis, IAmqpServiceCommunicator communicator, ITagUpdateBroadcaster updateBroadcaster, ITraceLogger logger, int throttlingLimit)
        {
            _throttlingLimit = throttlingLimit;
            _redis = redis ?? throw new ArgumentNullException(nameof(redis));
            _communicator = communicator ?? throw new ArgumentNullException(nameof(communicator));
            _updateBroadcaster = updateBroadcaster ?? throw new ArgumentNullException(nameof(updateBroadcaster));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _traceInfo = logger.MakeTracePoint("Info");
        }

        public Error UpdateValues(TagUpdateValuesRoutedMessage request)
        {
            // An authorization failure is returned before any throttling or Redis access happens.
            var checkerResult = LazyResourceChecker.FromAuthResult(request.AuthResult);
            if (checkerResult.HasError)
            {
                return checkerResult.Error;
            }
            // Only requests from other origins are throttled. The count is every timestamped value
            // across all tags: two tags carrying 3 and 4 values count as 7.
            if (!request.Origin.Equals("TagHttp", StringComparison.OrdinalIgnoreCase))
            {
                var redisDatabase = _redis.GetDatabase();
                if (TagUtility.ThrottleWrites(redisDatabase, _throttlingLimit, request.Updates.Sum(update => update.Updates.Count)))
                {
                    return new Error(TagErrorCodes.TagValueWriteThrottling);
                }
            }
            try
            {
                // Called before any timestamp is changed. An OperationCanceledException raised
                // here or while broadcasting becomes the shutdown error below.
                _updateBroadcaster.BlockUpdateIfNeeded();
                foreach (var update in request.Updates)
                {
                    foreach (var timestampedValue in update.Updates)
                    {
                        // DateTime.MinValue means the value has no timestamp, so it gets the
                        // current time. An Unspecified kind is relabelled as UTC without shifting.
                        // A Local time is converted; for example, 10:00 local at UTC+2 becomes
                        // 08:00 UTC. The values are changed in place, so the Redis write and the
                        // broadcast both see the normalized times.
                        if (timestampedValue.Timestamp == DateTime.MinValue)
                        {
                            timestampedValue.Timestamp = DateTime.UtcNow;
                        }
                        else if (timestampedValue.Timestamp.Kind == DateTimeKind.Unspecified)
                        {
                            timestampedValue.Timestamp = DateTime.SpecifyKind(timestampedValue.Timestamp, DateTimeKind.Utc);
                        }
                        else if (timestampedValue.Timestamp.Kind == DateTimeKind.Local)
                        {
                            timestampedValue.Timestamp = TimeZoneInfo.ConvertTimeToUtc(timestampedValue.Timestamp);
                        }
                    }
                }
                var start = Environment.TickCount;

                // update redis first. If a failure happens in redis write, we won't say things are fine
                var updates = PushUpdatesToRedis(request.Updates, checkerResult.Result, request.AuthResult);

                var redisTime = Environment.TickCount;
                _logger.Log(_traceInfo, $"Pushing to Redis {request.Updates.Count} tags took {redisTime - start} msecs");

                // Runs only after every Redis write has finished. It receives only the tags that
                // were accepted.
                _updateBroadcaster.BroadcastUpdates(updates);
                return null;
            }
            catch (OperationCanceledException)
            {
                return new Error(ErrorCode.Unknown, "Service shutting down");
            }
        }

        /// <summary>
        /// pushes update values to redis and returns the rich responses to reduce the number of the round trips to redis
        /// </summary>
        /// <param name="updates">Updates to send in updates</param>
        /// <returns>updates as rich objects</returns>
        private List<UpdateWithAggregatesAndMetadata> PushUpdatesToRedis(List<Update> updates, LazyResourceChecker checker, AuthResult authResult)
        {
            // All tasks share one database object and run concurrently. A fault in any task makes
            // Task.WaitAll throw an AggregateException, which is not caught by UpdateValues.
            List<Task<UpdateWithAggregatesAndMetadata>> tasks = new List<Task<UpdateWithAggregatesAndMetadata>>();

            var db = _redis.GetDatabase();
            foreach (var u in updates)
            {
                tasks.Add(PushUpdateToRedisAsync(u, db, checker, authResult));
            }

            Task.WaitAll(tasks.ToArray());

            // Results keep the input order, minus the rejected tags.
            return tasks.Select(t => t.Result).Where(r => r != null).ToList();
        }

        private async Task<UpdateWithAggregatesAndMetadata> PushUpdateToRedisAsync(Update update, IDatabase db,
            LazyResourceChecker checker, AuthResult authResult)
        {
            // Each check below rejects just this tag by logging and returning null, so the other
            // tags in the request still go through.
            if (update.Updates == null || !update.Updates.Any())
            {
                return null;
            }

            if (string.IsNullOrEmpty(update.Path))
            {
                _logger.Error("Update tag path cannot be empty");
                return null;
            }

            // do not allow wild card in Update.path
            if (update.Path.Contains("*"))
            {
                _logger.Error("Update tag path cannot contain a wildcard");
                return null;
            }

            // Writing the default workspace back into the update makes the authorization checks
            // and the Redis hash key all use the same workspace.
            update.Workspace = update.Workspace ?? authResult.DefaultWorkspace?.Id;

            var workspaceError = TagUtility.ValidateWorkspace(update.Workspace, authResult);
            if (workspaceError != null)
            {
                _logger.Error("Update for tag '{0}' in default workspace rejected due to workspace validation", update.Path);
                return null;
            }

            // Write permission is required even when the tag is new. Creating a tag additionally
            // requires the create permission.
            if (!checker.IsAllowed(update.Path, update.Workspace, TagPrivileges.WriteTag))
            {
                _logger.Error("Update for tag '{0}' in workspace '{1}' rejected due to write authorization", update.Path, update.Workspace);
                return null;
            }

            // The tag's type is taken from the first value; every other value must have the same
            // type.
            var type = update.Updates.First().Value.Type;
            if (update.Updates.Any(u => u.Value.Type != type))
            {
                _logger.Error("Update for tag '{0}' in workspace '{1}' contains mismatched types", update.Path, update.Workspace);
                return null;
            }

            if (update.Updates.Any(u => !VerifyValue(u.Value)))
            {
                _logger.Error("Update for tag '{0}' in workspace '{1}' contains an invalid value", update.Path, update.Workspace);
                return null;
            }

            var tag = await TagUtility.GetTagAsync(db, update.Path, update.Workspace).ConfigureAwait(false);
            if (tag == null)
            {
                // Tag didn't exist, so need to make a new one with some default values
                if (!checker.IsAllowed(update.Path, update.Workspace, TagPrivileges.CreateTag))
                {
                    _logger.Error("Update for tag '{0}' in workspace '{1}' rejected due to create authorization", update.Path, update.Workspace);
                    return null;
                }

                tag = new Tag
                {
                    Path = update.Path,
                    Type = type,
                    CollectAggregates = TagUtility.GetCollectAggregates(type),
                    Workspace = update.Workspace
                };
                // With When.NotExists, metadata that another writer has already stored for this
                // tag is not overwritten.
                TagUtility.UpdateRedisTagMetadataCache(db, tag, When.NotExists);
            }
            else if (type != tag.Type)
            {
                // Tag exists, but sent the wrong type
                _logger.Error("Update for tag '{0}' of type {1} with wrong type {2}", update.Path, tag.Type, type);
                return null;
            }

            // A tag that exists with a matching type, or a tag just created here, goes on to the
            // value write.
            return await UpdateRedisAsync(db, tag, update).ConfigureAwait(false);
        }

        private static bool VerifyValue(TypedValue value)
        {
            try
            {
                // Reads Object and assigns it back, so whatever conversion the getter and setter
                // do is exercised. Only those two exception types mark the value invalid; any
                // other exception propagates.
                value.Object = value.Object;
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
            catch (NotSupportedException)
            {
                return false;
            }
        }

        /// <summary>
        /// pushes the update object to redis and returns the updated tag and  updates as objects so no need to query again for  broadcasting
        /// </summary>
        /// <param name="redisDb">redis database object</param>
        /// <param name="tag">tag obeject to put in redis</param>
        /// <param name="update">update object lto push to redis</param>
        /// <returns>an update object including the latest aggregates, needed for broadcasting</returns>
        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
        private static async Task<UpdateWithAggregatesAndMetadata> UpdateRedisAsync(IDatabase redisDb, Tag tag, Update update)
        {
            // Holds one entry per incoming value, in input order. The aggregates are filled in
            // further down.
            var updateWithAggregatesAndMetadata = new UpdateWithAggregatesAndMetadata
            {
                Updates = new List<TimestampedValueWithAggregate>(),
                Tag = tag,
            };
            foreach (var timestampedValue in update.Updates)
            {
                updateWithAggregatesAndMetadata.Updates.Add(new TimestampedValueWithAggregate
                {
                    Timestamp = timestampedValue.Timestamp,
                    Value = timestampedValue.Value
                });
            }
            var key = RedisHelpers.GetCurrentValuesHashKey(update.Path, update.Workspace);
            // An empty result means the hash key does not exist yet.
            var result = await redisDb.HashGetAllAsync(key).ConfigureAwait(false);

            // Check the timestamp before updating anything except the aggregates
            var hashSet = new List<HashEntry>();

            TimestampedValue latest = null;
            // The sort is stable, so among values that share the newest timestamp the last one in
            // input order wins. For A@t2, B@t3, C@t3 the order is B, C, A, and latest ends as C.
            // The caller ensures there is at least one value, so latest is never null.
            foreach (var up in update.Updates.OrderByDescending(u => u.Timestamp))
            {
                if (latest != null && up.Timestamp != latest.Timestamp)
                {
                    break;
                }

                latest = up;
            }
            var badTimestamp = false;

            if (result.Length == 0)
            {
                // First time this tag has been updated with a value.  Note there is no validation of the incoming timestamp.
                hashSet.Add(new HashEntry("Timestamp", latest.Timestamp.Ticks.ToString()));
                hashSet.Add(new HashEntry("Current", latest.Value.Value));
            }
            else
            {
                var pathEntry = result.First(cv => cv.Name == "Path");
                if (pathEntry.Value != update.Path)
                {
                    // Hashkey is path + workspace, so this shouldn't happen.
                    return null;
                }
                var timestampEntry = result.First(cv => cv.Name == "Timestamp");
                if (long.TryParse(timestampEntry.Value, out var resultTimestamp))
                {
                    // An equal or older timestamp only sets badTimestamp: for example, stored
                    // ticks 100 and incoming 100. Current is left alone, but the values are still
                    // folded into the aggregates.
                    if (latest.Timestamp.Ticks > resultTimestamp)
                    {
                        // Repeat timestamps will still succeed, but don't overwrite the values.
                        // That will help protect against misbehaving clients steamrolling aggregates
                        hashSet.Add(new HashEntry("Timestamp", latest.Timestamp.Ticks.ToString()));
                        hashSet.Add(new HashEntry("Current", latest.Value.Value));
                    }
                    else
                    {
                        //ignoring timestamp that is earlier than the last write
                        badTimestamp = true;
                    }
                }
                else
                {
                    // Shouldn't happen since we put the timestamp in there.
                    return null;
                }
            }

            if (tag.CollectAggregates)
            {
                // Restores the stored aggregate state from its bytes. If none is stored, the state
                // is created from the first incoming value.
                var aggregatesValue = result.Where(kvp => kvp.Name == "Aggregates")
                    .Select(kvp => TypedAggregateValue.Create(tag.Type, (byte[])kvp.Value)).FirstOrDefault();


                using (var aggregate = updateWithAggregatesAndMetadata.Updates.GetEnumerator())
                {
                    aggregate.MoveNext();
                    // Values are folded in input order, not timestamp order, and each result entry
                    // gets a snapshot taken right after its own value. For new values 5 then 7,
                    // the first entry reflects 5 alone and the second reflects both.
                    foreach (var u in update.Updates)
                    {
                        if (aggregatesValue == null)
                        {
                            aggregatesValue = TypedAggregateValue.Create(tag.Type, u.Value.Value);
                        }
                        else
                        {
                            aggregatesValue.Update(u.Value.Value);
                        }

                        if (aggregate.Current != null)
                        {
                            aggregate.Current.Aggregates = aggregatesValue.GetAggregateValue();
                        }

                        aggregate.MoveNext();
                    }
                }
                hashSet.Add(new HashEntry("Aggregates", aggregatesValue?.GetBytes()));
            }

            // The set is empty only when the timestamp was stale and the tag collects no
            // aggregates. In that case nothing is written, yet the result is still returned as
            // accepted.
            if (hashSet.Count > 0)
            {
                // Also save off path because data coming back will only be hash names

                hashSet.Insert(0, new HashEntry("Path", update.Path));
                if (badTimestamp)
                {
                    // Rewrites the stored Timestamp and Current unchanged, so a write that carries
                    // only newer aggregates leaves them as they were.
                    var resultTimestamp = result.First(cv => cv.Name == "Timestamp");
                    var resultCurrent = result.First(cv => cv.Name == "Current");
                    hashSet.Add(new HashEntry("Timestamp", resultTimestamp.Value));
                    hashSet.Add(new HashEntry("Current", resultCurrent.Value));
                }
                // The hash is written only if no other writer changed it since it was read (each
                // write changes the timestamp or the aggregates); otherwise the update is worked
                // out again from the newer hash, so no writer's values are lost.
                var transaction = redisDb.CreateTransaction();
                transaction.AddCondition(result.Length == 0 ? Condition.KeyNotExists(key) : Condition.HashEqual(key, "Timestamp", result.First(cv => cv.Name == "Timestamp").Value));
                // If the Aggregates field was missing, FirstOrDefault yields a null value, so the
                // condition requires the field to still be absent.
                transaction.AddCondition(Condition.HashEqual(key, "Aggregates", result.FirstOrDefault(cv => cv.Name == "Aggregates").Value));
                // The task is discarded because HashSetAsync only queues the write; it runs, and
                // is checked, through ExecuteAsync.
                _ = transaction.HashSetAsync(key, hashSet.ToArray());
                if (!await transaction.ExecuteAsync().ConfigureAwait(false))
                {
                    // The retry starts again from the same update and re-reads the hash, so the
                    // returned aggregate snapshots build on the other writer's values.
                    return await UpdateRedisAsync(redisDb, tag, update).ConfigureAwait(false);
                }
            }
            return updateWithAggregatesAndMetadata;
        }
    }
}
