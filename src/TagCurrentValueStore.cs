/*
 * Serves tag current-value requests against Redis: it queries values by path, and it resets
 * collected aggregates and then broadcasts the reset values on the service bus. Both requests
 * resolve the workspace from the request or the caller's default, build a ResourceChecker for the
 * needed permission from the auth result, and return an error before touching the database if
 * either step fails. Bulk reads go through TagUtility, which is handed the checker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagCurrentValueMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.SkylineUtilities.Auth;
using StackExchange.Redis;

namespace NationalInstruments.Skyline.TagIngestion
{
    /// <summary>
    /// Implements a tag current value key/value store
    /// </summary>
    public sealed class TagCurrentValueStore
    {
        private readonly IAmqpServiceCommunicator _communicator;
        private readonly IConnectionMultiplexer _redis; 
        private readonly ITraceLogger _logger;

        /// <summary>
        /// Create a datastore
        /// </summary>
        /// <param name="redis">Interface to Redis</param>
        /// <param name="communicator">Interface to the communicator</param>
        /// <param name="logger">Logger interface</param>
        public TagCurrentValueStore(IConnectionMultiplexer redis, IAmqpServiceCommunicator communicator, ITraceLogger logger)
        {
            _redis = redis ?? throw new ArgumentNullException(nameof(redis));
            _communicator = communicator ?? throw new ArgumentNullException(nameof(communicator));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Query current values from the datastore
        /// </summary>
        /// <param name="request">Message with the path to the current value</param>
        /// <returns>Response message</returns>
        public TagCvQueryCurrentValuesByPathResponse QueryCurrentValuesByPath(TagCvQueryCurrentValuesByPathRequest request)
        {
            // An explicit workspace wins; otherwise the caller's default workspace is used, and a
            // missing auth result or default leaves it null.
            string workspace = request.Workspace ?? request.AuthResult?.DefaultWorkspace?.Id;
            // Unlike ResetAggregates, this path does not call ValidateWorkspace; it only rejects a
            // missing workspace, as Unauthorized.
            if (workspace == null)
            {
                return new TagCvQueryCurrentValuesByPathResponse(request, new Error(WebServicesErrorCodes.Unauthorized));
            }

            // Building the checker before reading lets a rejected auth result return its error
            // without a database round trip.
            ResultTuple<ResourceChecker> checkerResult =
                ResourceChecker.FromAuthResult(request.AuthResult, "tag:QueryTagValue");
            if (checkerResult.HasError)
            {
                return new TagCvQueryCurrentValuesByPathResponse(request, checkerResult.Error);
            }

            // Get all the datapoints in a bulk operation
            ResultTuple<List<CurrentValues>> response = TagUtility.GetCurrentValuesList(_redis.GetDatabase(), request.Paths,
                request.AllowStale, workspace, checkerResult.Result);
            // The bulk read carries either the list of values or an error, and each becomes the
            // matching response.
            if (!response.HasError)
            {
                return new TagCvQueryCurrentValuesByPathResponse(request, response.Result);
            }
            return new TagCvQueryCurrentValuesByPathResponse(request, response.Error);
        }

        public Error ResetAggregates(TagCvResetAggregatesRoutedMessage request)
        {
            string workspace = request.Workspace ?? request.AuthResult?.DefaultWorkspace?.Id;
            // A non-null Error means the workspace was rejected, and it is returned as is.
            var error = TagUtility.ValidateWorkspace(workspace, request.AuthResult);
            if (error != null)
            {
                return error;
            }

            ResultTuple<ResourceChecker> checkerResult =
                ResourceChecker.FromAuthResult(request.AuthResult, "tag:UpdateTagValue");
            if (checkerResult.HasError)
            {
                return checkerResult.Error;
            }

            var database = _redis.GetDatabase();
            var resetPaths = new List<string>();
            // Paths the caller may not update, paths with no stored tag and tags without
            // CollectAggregates are skipped silently; none of them makes the request fail.
            foreach (var path in request.Paths)
            {
                if (checkerResult.Result.IsAllowed(path, workspace))
                {
                    var tagConfig = TagUtility.GetTag(database, path, workspace);
                    if (tagConfig != null && tagConfig.CollectAggregates)
                    {
                        TagUtility.ResetAggregates(database, tagConfig);
                        // Records the stored tag's path, not the requested string, for the
                        // broadcast.
                        resetPaths.Add(tagConfig.Path);
                    }                    
                }
            }
            // No broadcast is sent when nothing was reset.
            if (resetPaths.Any())
            {
                BroadcastAggregatesReset(resetPaths, workspace);
            }

            // A null Error signals success, including when no path was reset.
            return null;
        }

        private void BroadcastAggregatesReset(List<string> tagPaths, string workspace)
        {
            // Need to grab full current value (with new aggregates), then broadcast to subscribers
            var updates = new List<UpdateWithAggregates>();

            // Reads with allowStale set to true and the grant-all checker, because permissions
            // were already checked per path before the reset.
            ResultTuple<List<CurrentValues>> response = TagUtility.GetCurrentValuesList(_redis.GetDatabase(), tagPaths,
                true, workspace, ResourceChecker.GrantAllChecker);
            if (response.HasError)
            {
                // The aggregates are already reset at this point; only the broadcast is skipped,
                // and the caller still gets success.
                _logger.Error("Error retrieving tags after resetting aggregates: {0}", response.Error.ToString());
                return;
            }
            foreach (var cv in response.Result)
            {
                // One update per tag, carrying a single timestamped value built from the tag's
                // current value and its new aggregates.
                var update = new UpdateWithAggregates
                {
                    Updates = new List<TimestampedValueWithAggregate>(),
                    Path = cv.Path,
                    Workspace = workspace
                };
                var updateValue = new TimestampedValueWithAggregate()
                {
                    Timestamp = cv.Current.Timestamp,
                    Value = cv.Current.Value,
                    Aggregates = cv.Aggregates
                };
                update.Updates.Add(updateValue);
                updates.Add(update);
            }
            // All reset tags go out in one broadcast.
            _communicator.PublishBroadcast(new TagCvAggregatesResetBroadcast(updates));
        }
    }
}
