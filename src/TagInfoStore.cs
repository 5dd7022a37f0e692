using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagInfoMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.SkylineUtilities.Auth;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagCurrentValueMessages;
using StackExchange.Redis;

namespace NationalInstruments.Skyline.TagIngestion 
{
    /// <summary>
    /// This class provides a service for updating and querying tag metadata. 
    /// </summary>
    public sealed class TagInfoStore
    {
        /// <summary>
        /// Properties with these keys are left in their index sets when an incoming tag simply
        /// omits them. Only a changed value takes them out of the old set.
        /// </summary>
        private static readonly List<string> ReservedProperties = new List<string> { "nitagRetention", "nitagMaxHistoryCount", "nitagHistoryTTLDays" };
        private readonly IAmqpServiceCommunicator _communicator;
        private readonly IConnectionMultiplexer _redis;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="redis"> This is used to query currentValueCache</param>
        /// <param name="communicator"> Used for communication with the policy granter</param>
        public TagInfoStore(IConnectionMultiplexer redis, IAmqpServiceCommunicator communicator)
        {
            _redis = redis ?? throw new ArgumentNullException(nameof(redis));
            _communicator = communicator ?? throw new ArgumentNullException(nameof(communicator));
        }

        /// <summary>
        /// Creates a new tag
        /// </summary>
        public Error CreateTag(TagInfoCreateTagRoutedMessage request)
        {
            if ((request.AuthResult == null) || (request.AuthResult.Status != AuthResultStatus.Allowed))
            {
                return new Error(WebServicesErrorCodes.Unauthorized);
            }
            Tag newTag = request.NewTag;

            if (string.IsNullOrEmpty(newTag.Path))
            {
                return new Error(TagErrorCodes.TagPathCannotBeEmpty);
            }
            if (newTag.Path.Length > 1024)
            {
                return new Error(TagErrorCodes.TagPathLengthLimitExceeded);
            }
            if (newTag.Path.Contains("*"))
            {
                return new Error(TagErrorCodes.TagPathCannotContainAWildcard);
            }
            // This rejects paths made only of spaces and dots, for example "  .." or ".". A path
            // with any other character passes.
            if (newTag.Path.Count(x => x == ' ') + newTag.Path.Count(x => x == '.') == newTag.Path.Length)
            {
                return new Error(TagErrorCodes.TagPathCannotContainOnlyWhiteSpaceAndDots);
            }
            // An explicit workspace on the tag wins. Otherwise the caller's default workspace is
            // used, and having neither is treated as unauthorized.
            newTag.Workspace = newTag.Workspace ?? request.AuthResult.DefaultWorkspace?.Id;
            if (newTag.Workspace == null)
            {
                return new Error(WebServicesErrorCodes.Unauthorized);
            }

            var dbInstance = _redis.GetDatabase();
            Tag oldTag = TagUtility.GetTag(dbInstance, newTag.Path, newTag.Workspace);

            // The permission checked depends on whether the tag already exists. The lookup above
            // must therefore run before this check.
            if (!PolicyEvaluator.IsAllowed(new ResourceId(newTag.Path, newTag.Workspace), 
                oldTag == null ? "tag:CreateTagMetadata" : "tag:UpdateTagMetadata", request.AuthResult.Policies))
            {
                return new Error(WebServicesErrorCodes.Unauthorized);
            }

            // An existing tag goes through the compare-and-update path, so an unchanged tag is not
            // rewritten or broadcast.
            if (oldTag != null)
            {
                return CheckAndUpdateTag(oldTag, newTag, request.AuthResult, request.Header.ApiKey);
            }
            else
            {
                // A new tag is broadcast only when it was validated and written.
                Error error = PersistTag(newTag, request.AuthResult);
                if (error == null)
                {
                    _communicator.PublishBroadcast(new TagInfoTagMetadataUpdatedBroadcast(newTag));
                }

                return error;
            }
        }

        /// <summary>
        /// Create Or Update list of tags.
        /// </summary>
        /// <param name="request">contains the list of tags and whether to merge the tags</param>
        /// <returns>
        /// Returns null if there is no error while processing all the requests, 
        /// if there is an exception while processing tag in the request the tag Path and exception thrown while processing.  
        /// </returns>
        public ErrorEntry CreateOrUpdateTags(TagInfoCreateOrUpdateTagsRequest request)
        {
            // Authorization is resolved once for the whole batch. Each tag is then checked against
            // the resulting checker by path and workspace.
            var checkerResult = LazyResourceChecker.FromAuthResult(request.AuthResult);
            if (checkerResult.HasError)
            {
                return new ErrorEntry
                {
                    Name = checkerResult.Error.Name,
                    Message = checkerResult.Error.Info,
                    Args = checkerResult.Error.Args
                };
            }
            bool merge = request.Merge;
            ErrorEntry ret = null;

            // A failing tag does not stop the batch. Its error is collected under its path and the
            // remaining tags are still processed.
            foreach (PartialTagInfo partialTagInfo in request.Tags)
            {
                Error error = CreateOrUpdateTag(request.AuthResult, partialTagInfo, merge, checkerResult.Result, request.Header.ApiKey);
                string path = partialTagInfo.Tag.Path;

                if (error != null)
                {
                    ret = TagUtility.AddErrorToInnerErrors(ret, error, path);
                }
            }

            // Null means every tag succeeded. Otherwise this holds one inner error per failed
            // path.
            return ret;
        }

        /// <summary>
        /// Updates a tag
        /// </summary>
        public Error UpdateTag(TagInfoUpdateTagRoutedMessage request)
        {
            // The workspace is resolved before validation. A missing AuthResult yields null here
            // and is then rejected below.
            var workspace = request.Workspace ?? request.AuthResult?.DefaultWorkspace?.Id;

            // Validation
            if ((request.AuthResult == null) || (request.AuthResult.Status != AuthResultStatus.Allowed))
            { 
                return new Error(WebServicesErrorCodes.Unauthorized); 
            }

            Error error = TagUtility.ValidateWorkspace(workspace, request.AuthResult);
            if (error != null)
            {
                return error;
            }

            if (!PolicyEvaluator.IsAllowed(new ResourceId(request.Path, workspace), "tag:UpdateTagMetadata", request.AuthResult.Policies))
            {
                return new Error(WebServicesErrorCodes.Unauthorized);
            }

            Tag oldTag = TagUtility.GetTag(_redis.GetDatabase(), request.Path, workspace);

            if (oldTag == null)
            {
                return new Error(TagErrorCodes.NoSuchTagInWorkspace, request.Path, workspace);
            }

            bool persistTag = false;
            bool resetAggregates = false;

            // Unchanged leaves the setting alone. Any real change to the setting also requests a
            // reset of the collected aggregates.
            if (request.CollectAggregates != Aggregation.Unchanged)
            {
                var newCollectAggregatesSetting = request.CollectAggregates == Aggregation.Collect;
                if (newCollectAggregatesSetting != oldTag.CollectAggregates)
                {
                    persistTag = true;
                    resetAggregates = true;
                    oldTag.CollectAggregates = newCollectAggregatesSetting;
                }
            }

            if (request.Keywords != null)
            {
                // With Replace, or when the tag had no keywords, the request list becomes the
                // keyword list. Otherwise only keywords not already present are added.
                if (request.Replace || oldTag.Keywords == null)
                {
                    persistTag = true;
                    oldTag.Keywords = request.Keywords;
                }
                else
                {
                    foreach (var keyword in request.Keywords.Where(keyword => !oldTag.Keywords.Contains(keyword)))
                    {
                        persistTag = true;
                        oldTag.Keywords.Add(keyword);
                    }
                }
            }

            if (request.Properties != null)
            {
                // Properties follow the same rule. Without Replace, entries are upserted and no
                // existing key is removed.
                if (request.Replace || oldTag.Properties == null)
                {
                    persistTag = true;
                    oldTag.Properties = request.Properties;
                }
                else
                {
                    foreach (var entry in request.Properties)
                    {
                        // Only a missing key or a different value marks the tag for writing.
                        // Re-sending identical properties causes no write and no broadcast.
                        if (!oldTag.Properties.TryGetValue(entry.Key, out var oldVal) || entry.Value != oldVal)
                        {
                            persistTag = true;
                            oldTag.Properties[entry.Key] = entry.Value;
                        }
                    }
                }
            }

            // The cache write and the broadcast happen only when something actually changed.
            if (persistTag)
            {
                TagUtility.UpdateRedisTagMetadataCache(_redis.GetDatabase(), oldTag, When.Always);
                
                // Notify all TagInfoStores and performance services listening to the broadcast about the TagMetadata update
                _communicator.PublishBroadcast(new TagInfoTagMetadataUpdatedBroadcast(oldTag));
            }

            // The reset request carries the caller's API key, so it is routed on the caller's
            // behalf. It is sent after the metadata has been written.
            if (resetAggregates)
            {
                var updateMsg = new TagCvResetAggregatesRoutedMessage(new List<string> { oldTag.Path }, oldTag.Workspace)
                {
                    Header =
                    {
                        ApiKey = request.Header.ApiKey
                    }
                };

                _communicator.PublishRouted(updateMsg);
            }

            return null;
        }

        /// <summary>
        /// Deletes tag(s) at the provided path from the database. Supports passing a wildcard
        /// path. Returns a null error or an error stating why the delete failed
        /// </summary>
        public Error DeleteTags(TagInfoDeleteTagsRoutedMessage request)
        {
            // An empty or missing path list returns success before any authorization or workspace
            // check.
            if (request.Paths == null || !request.Paths.Any())
            {
                return null;
            }

            var checkerResult = ResourceChecker.FromAuthResult(request.AuthResult, "tag:DeleteTagMetadata");
            if (checkerResult.HasError)
            {
                return checkerResult.Error;
            }

            // Authenticate and Validate
            var workspace = request.Workspace ?? request.AuthResult?.DefaultWorkspace?.Id;
            var error = TagUtility.ValidateWorkspace(workspace, request.AuthResult);
            if (error != null)
            {
                return error;
            }

            IDatabase dbInstance = _redis.GetDatabase();

            // Iterate through each path and perform a delete
            if (request.Paths.Count == 1 && request.Paths.First() == "***")
            {
                int count;
                IEnumerable<Tag> tags = TagUtility.QueryTags(dbInstance, out count, new List<string> { "*" }, workspace, checkerResult.Result);
                // The count from the query is only a capacity hint for the list.
                var removed = new List<string>(count);
                foreach (var tag in tags)
                {
                    removed.Add(tag.Path);
                    TagUtility.DeleteTag(dbInstance, tag);
                }
                // One broadcast lists every deleted path, so listeners can drop them together.
                _communicator.PublishBroadcast(new TagInfoDeletedTagsBroadcast(removed, workspace));
                return null;
            }
            else
            {
                var removedTags = new List<string>(request.Paths.Count);
                foreach (var path in request.Paths)
                {
                    // Paths the caller may not delete are skipped silently. They are left out of
                    // the broadcast and no error is returned for them.
                    if (checkerResult.Result.IsAllowed(path, workspace))
                    {
                        Tag tagToBeDeleted = TagUtility.GetTag(dbInstance, path, workspace);
                        TagUtility.DeleteTag(dbInstance, tagToBeDeleted);
                        removedTags.Add(path);
                    }
                }
                _communicator.PublishBroadcast(new TagInfoDeletedTagsBroadcast(removedTags, workspace));
                return null;
            }
        }

        /// <summary>
        /// Queries tags in the tag database with the given search paths. A null response means no query results were 
        /// found or there was an error. Any results are sent to the responding service
        /// </summary>
        public TagInfoQueryTagsResponse QueryTags(TagInfoQueryTagsRequest request)
        {
            int tagCount;
            IEnumerable<Tag> tags;

            var checkerResult = ResourceChecker.FromAuthResult(request.AuthResult, "tag:QueryTagValue");
            if (checkerResult.HasError)
            {
                return new TagInfoQueryTagsResponse(request, new Error(WebServicesErrorCodes.Unauthorized));
            }


            // Across several workspaces, results from each one are concatenated in order. Skip and
            // take are carried from one workspace to the next.
            if (request.Workspaces?.Count > 1)
            {
                tagCount = 0;
                tags = Enumerable.Empty<Tag>();
                var totalSkip = request.Skip;
                var currentTake = request.Take;
                // A take of zero means no limit was given, so the maximum metadata take is used.
                if (currentTake == 0)
                {
                    currentTake = SkylineUtilities.TagConstants.MetadataQueryMaxTake;
                }

                foreach (var workspace in request.Workspaces)
                {
                    tags = tags.Concat(TagUtility.QueryTags(_redis.GetDatabase(), out var count, request.SearchPaths, request.Properties, request.Keywords, totalSkip, currentTake, request.AllowStale, workspace, checkerResult.Result));
                    tagCount += count;

                    // If this was the first iteration, we are skipping from the total number of skips. Otherwise we are skipping from where we left off from the previous iteration. 
                    totalSkip = totalSkip > count ? totalSkip - count : 0;

                    // The take is reduced by the workspace's total match count, not by the number
                    // of tags returned. For example, take 50 with 30 matches leaves 20, and
                    // iteration stops once it reaches 0 or below.
                    currentTake -= count;    
                    if(currentTake <= 0)
                    {
                        break;
                    }
                }
            }
            else
            {
                // With zero or one workspace requested, the single workspace or the caller's
                // default is used. Having neither is rejected as unauthorized.
                var workspace = request.Workspaces?.FirstOrDefault() ?? request.AuthResult.DefaultWorkspace?.Id;
                if (workspace == null)
                {
                    return new TagInfoQueryTagsResponse(request, new Error(WebServicesErrorCodes.Unauthorized));
                }

                tags = TagUtility.QueryTags(_redis.GetDatabase(), out tagCount, request.SearchPaths, request.Properties, request.Keywords, request.Skip, request.Take, request.AllowStale, workspace, checkerResult.Result);
            }
            
            // The tags are materialized here, so the concatenated per-workspace queries run before
            // the response is built.
            return new TagInfoQueryTagsResponse(request, tags.ToList(), tagCount);
        }

        /// <summary>
        /// Checks if an update is necessary and carries it out if it is. Otherwise does nothing (error)
        /// </summary>
        Error CheckAndUpdateTag(Tag oldTag, Tag newTag, AuthResult authResult, string apiKey)
        {
            bool persistTag = false;
            bool resetAggregates = false;

            // A tag's type can never change through this path. A mismatch is reported along with
            // both type names.
            if (oldTag.Type != newTag.Type)
            {
                return new Error(TagErrorCodes.ConflictingTagTypes, oldTag.Path, oldTag.Type.ToString(), newTag.Type.ToString());
            }

            if(newTag.Type == DataType.None) {
                return new Error(TagErrorCodes.InvalidTagType);
            }

            // A change in the aggregates setting forces a full write of newTag and an aggregate
            // reset.
            if (oldTag.CollectAggregates != newTag.CollectAggregates)
            {
                persistTag = true;
                resetAggregates = true;
            }

            List<KeyValuePair<string, string>> removedProperties = null;

            // newTag is written as a whole, so the comparison only decides whether to write and
            // which index entries go stale.
            if (newTag.Properties != null)
            {
                if (oldTag.Properties == null)
                {
                    // We're just checking if there's anything new
                    if (newTag.Properties.Any())
                    {
                        persistTag = true;
                    }
                }
                else if (!oldTag.Properties.DictionaryEqual(newTag.Properties))
                {
                    persistTag = true;
                    removedProperties = new List<KeyValuePair<string, string>>();

                    // Old entries whose value changed, or whose key is gone, are collected so
                    // their property index sets no longer list this path. Reserved keys that are
                    // simply absent are copied into newTag, so they survive the full write.
                    foreach (var entry in oldTag.Properties)
                    {
                        if (newTag.Properties.TryGetValue(entry.Key, out var newValue))
                        {
                            if (newValue != entry.Value)
                            {
                                removedProperties.Add(entry);
                            }
                        }
                        else
                        {
                            if (!ReservedProperties.Contains(entry.Key)) {
                                removedProperties.Add(entry);
                            } else {
                                newTag.Properties.Add(entry.Key, entry.Value);
                            }
                        }
                    }
                }
            }

            List<string> removedKeywords = null;

            if (newTag.Keywords != null)
            {
                if (oldTag.Keywords == null)
                {
                    // New and old keywords are different if there is anything new
                    if (newTag.Keywords.Any())
                    {
                        persistTag = true;
                    }
                }
                else if (oldTag.Keywords.Count != newTag.Keywords.Count || oldTag.Keywords.Any(keyword => !newTag.Keywords.Contains(keyword)))
                {
                    persistTag = true;
                    removedKeywords = oldTag.Keywords.Where(keyword => !newTag.Keywords.Contains(keyword)).ToList();
                }
            }

            // The tag is written before stale index entries are removed. If the write fails, the
            // old index entries stay and nothing is broadcast.
            if (persistTag)
            {
                Error error = PersistTag(newTag, authResult);
                if (error != null)
                {
                    return error;
                }

                if (removedKeywords != null)
                {
                    var dbInstance = _redis.GetDatabase();
                    foreach (var keyword in removedKeywords)
                    {
                        // Fire-and-forget: the removal is not awaited, and any failure is not
                        // reported to the caller.
                        dbInstance.SetRemove(RedisHelpers.GetKeywordsSetRedisKey(keyword, oldTag.Workspace), oldTag.Path, CommandFlags.FireAndForget);
                    }
                }

                if (removedProperties != null)
                {
                    var dbInstance = _redis.GetDatabase();
                    foreach (var entry in removedProperties)
                    {
                        dbInstance.SetRemove(RedisHelpers.GetPropertiesSetRedisKey(entry.Key, entry.Value, oldTag.Workspace), oldTag.Path, CommandFlags.FireAndForget);
                    }
                }

                // Aggregates are reset only when the collect setting actually changed.
                if (resetAggregates)
                {
                    var updateMsg = new TagCvResetAggregatesRoutedMessage(new List<string> { newTag.Path }, newTag.Workspace)
                    {
                        Header =
                        {
                            ApiKey = apiKey
                        }
                    };

                    _communicator.PublishRouted(updateMsg);
                }

                _communicator.PublishBroadcast(new TagInfoTagMetadataUpdatedBroadcast(newTag));
            }
            return null;
        }

        /// <summary>
        /// Attempts to create or update a tag, based on the partialTagInfo, in the tag database.
        /// The Changes leaf of partialTagInfo dictates the behavior of the create or update operation. Flags in the Changes property determine
        /// what fields are updated, and is the main factor for determining an update operation.
        /// If there is no tag on the database with the same path, the TagFields flags are ignored, and the entire contents of partialTagInfo will be
        /// applied to the new Tag. This means a tag can only be created with a full list of values, as the changes to tag, include all changes made
        /// to tag.
        /// If a tag exists with the same path, the Changes property determines the values to update in the existing tag. A partialTagInfo object may
        /// only have once of each TagFields flags set at a time. If Changes contains flags, then the tag is an update operation, if Changes does not
        /// contain any flags, it is a noop.
        /// 
        /// A full list of tag fields, (the Changes property of a TagInfoMessage.PartialTagInfo)
        /// * EmptyTagFields: Specifies no changes, make no updates to the database.
        /// * UpdateKeywords: Removed fields must be explicitly provided in the tag's keyword list; set union nature.
        /// * UpdateProperties: Removed fields must be explicitly provided in the tag's property list; set union nature.
        /// * UpdateCollectAggregates: No union nature, results in a replace value.
        /// * UpdateAllTagFields: This flag results in a replace operation.
        /// * DeleteTag: This field is ignored in this context.
        /// </summary>
        /// <param name="result">AuthResult object from the TagInfoCreateOrUpdateTagsMessage object.</param>
        /// <param name="partialTagInfo">The tag to update, and the Changes property to dictate what is to change in the current database.</param>
        /// <param name="merge">determines whether to merge the tags</param>
        /// <param name="checker">Lazy Resource Checker object to check if the caller is authorized to edit theses request tags</param>
        /// <returns>
        /// Null if the action is successfull, or an Error object if the action was not successful.
        /// </returns>
        private Error CreateOrUpdateTag(AuthResult result, PartialTagInfo partialTagInfo, bool merge, LazyResourceChecker checker, string apiKey)
        {
            Error retError;
            Tag newTag = partialTagInfo.Tag;

            // These path rules match CreateTag: non-empty, at most 1024 characters, no "*", and
            // not only spaces and dots.
            if (string.IsNullOrEmpty(newTag.Path))
            {
                return new Error(TagErrorCodes.TagPathCannotBeEmpty);
            }
            if (newTag.Path.Length > 1024)
            {
                return new Error(TagErrorCodes.TagPathLengthLimitExceeded);
            }
            if (newTag.Path.Contains("*"))
            {
                return new Error(TagErrorCodes.TagPathCannotContainAWildcard);
            }
            if (newTag.Path.Count(x => x == ' ') + newTag.Path.Count(x => x == '.') == newTag.Path.Length)
            {
                return new Error(TagErrorCodes.TagPathCannotContainOnlyWhiteSpaceAndDots);
            }
            newTag.Workspace = newTag.Workspace ?? result.DefaultWorkspace?.Id;
            if (newTag.Workspace == null)
            {
                return new Error(WebServicesErrorCodes.Unauthorized);
            }
            var dbInstance = _redis.GetDatabase();
            Tag oldTag = TagUtility.GetTag(dbInstance, newTag.Path, newTag.Workspace);

            // We have to do our own authentication because the secret crawler has to be able to update built in tags, which non-admins are not allowed to do normally
            if (!checker.IsAllowed(newTag.Path, newTag.Workspace, oldTag == null ? "tag:CreateTagMetadata" : "tag:UpdateTagMetadata"))
            {
                return new Error(WebServicesErrorCodes.Unauthorized);
            }

            // A tag can be created only with a defined type. All fields of the incoming tag are
            // used and the Changes flags are ignored.
            if (oldTag == null)
            {
                if (newTag.Type == DataType.None)
                {
                    return new Error(TagErrorCodes.InvalidTagType);
                }
                retError = PersistTag(newTag, result);
                if (retError != null) { return retError; }
                _communicator.PublishBroadcast(new TagInfoTagMetadataUpdatedBroadcast(newTag));
            }
            else
            {
                // For an existing tag, the Changes flags and merge decide which fields are taken
                // from the request and which from the stored tag. ApplyUpdateOrReplace broadcasts
                // only when it persisted a change.
                retError = ApplyUpdateOrReplace(oldTag, partialTagInfo, merge, result, apiKey);
                if (retError != null) { return retError; }
            }

            return null;
        }

        /// <summary>
        /// Applies the changes in parial taginfo to the old tag. If merge is not specified previously applied metadataa is removed in keywords and properties. 
        /// If the tag is new then it is created.
        /// </summary>
        Error ApplyUpdateOrReplace(Tag oldTag, PartialTagInfo tagInfo, bool merge, AuthResult authResult, string apiKey)
        {
            var newTag = tagInfo.Tag;
            var updateFields = tagInfo.Changes;
            bool persistTag = false;
            bool resetAggregates = false;

            // The type check comes before any flag handling, so an undefined type fails even when
            // the type is not being changed.
            if(newTag.Type == DataType.None) {
                return new Error(TagErrorCodes.InvalidTagType);
            }

            if (oldTag.Type != newTag.Type)
            {
                return new Error(TagErrorCodes.ConflictingTagTypes, oldTag.Path, oldTag.Type.ToString(), newTag.Type.ToString());
            }

            if (updateFields.HasFlag(TagFields.UpdateCollectAggregates))
            {
                if (oldTag.CollectAggregates != newTag.CollectAggregates)
                {
                    persistTag = true;
                    resetAggregates = true;
                }
            }
            else
            {
                // Without the flag, the stored setting is copied into newTag, because PersistTag
                // writes newTag as a whole.
                newTag.CollectAggregates = oldTag.CollectAggregates;
            }

            List<KeyValuePair<string, string>> removedProperties = null;

            if (updateFields.HasFlag(TagFields.UpdateProperties))
            {
                if (newTag.Properties == null)
                {
                    // A null property set under the update flag counts as empty. Without merge,
                    // that clears every non-reserved property.
                    newTag.Properties = new Dictionary<string, string>();
                }

                if (oldTag.Properties == null)
                {
                    // We're just checking if there's anything new
                    if (newTag.Properties.Any())
                    {
                        persistTag = true;
                    }
                }
                else if (!oldTag.Properties.DictionaryEqual(newTag.Properties))
                {
                    persistTag = true;
                    removedProperties = new List<KeyValuePair<string, string>>();

                    foreach (var entry in oldTag.Properties)
                    {
                        if (newTag.Properties.TryGetValue(entry.Key, out var newValue))
                        {
                            if (newValue != entry.Value)
                            {
                                removedProperties.Add(entry);
                            }
                        }
                        else
                        {
                            // With merge, or for a reserved key, an old property missing from the
                            // request is copied into newTag, so it survives the full write.
                            if (!merge && !ReservedProperties.Contains(entry.Key))
                            {
                                removedProperties.Add(entry);
                            }
                            else
                            {
                                newTag.Properties.Add(entry.Key, entry.Value);
                            }
                        }
                    }
                }
            }
            else
            {
                // Without the flag, the stored properties are carried over unchanged and their
                // index entries are left alone.
                newTag.Properties = oldTag.Properties;
            }

            List<string> removedKeywords = null;

            if (updateFields.HasFlag(TagFields.UpdateKeywords))
            {
                if (newTag.Keywords == null)
                {
                    // A null keyword list under the update flag counts as empty. Without merge,
                    // that removes every old keyword.
                    newTag.Keywords = new List<string>();
                }

                if (oldTag.Keywords == null)
                {
                    // New and old keywords are different if there is anything new
                    if (newTag.Keywords.Any())
                    {
                        persistTag = true;
                    }
                }
                else if (oldTag.Keywords.Count != newTag.Keywords.Count || oldTag.Keywords.Any(keyword => !newTag.Keywords.Contains(keyword)))
                {
                    persistTag = true;

                    if(!merge)
                    {
                        // Without merge, old keywords absent from the request are collected for
                        // removal from their index sets.
                        removedKeywords = oldTag.Keywords.Where(keyword => !newTag.Keywords.Contains(keyword)).ToList();
                    }
                    else
                    {
                        // With merge, the result is the union: the request's keywords first,
                        // followed by old keywords not already present.
                        newTag.Keywords.AddRange(oldTag.Keywords.Where(keyword => !newTag.Keywords.Contains(keyword)).ToList());
                    }
                }
            }
            else
            {
                // Without the flag, the stored keywords are carried over unchanged.
                newTag.Keywords = oldTag.Keywords;
            }

            if (persistTag)
            {
                Error error = PersistTag(newTag, authResult);
                if (error != null)
                {
                    return error;
                }
    
                if (removedKeywords != null)
                {
                    var dbInstance = _redis.GetDatabase();
                    foreach(var keyword in removedKeywords)
                    {
                        dbInstance.SetRemove(RedisHelpers.GetKeywordsSetRedisKey(keyword, oldTag.Workspace), oldTag.Path, CommandFlags.FireAndForget);
                    }
                }
    
                if (removedProperties != null)
                {
                    var dbInstance = _redis.GetDatabase();
                    foreach(var entry in removedProperties)
                    {
                        dbInstance.SetRemove(RedisHelpers.GetPropertiesSetRedisKey(entry.Key, entry.Value, oldTag.Workspace), oldTag.Path, CommandFlags.FireAndForget);
                    }
                }
    
                if (resetAggregates)
                {
                    var updateMsg = new TagCvResetAggregatesRoutedMessage(new List<string> { newTag.Path }, newTag.Workspace)
                    {
                        Header =
                        {
                            ApiKey = apiKey
                        }
                    };
    
                    _communicator.PublishRouted(updateMsg);
                }
    
                _communicator.PublishBroadcast(new TagInfoTagMetadataUpdatedBroadcast(newTag));
            }

            return null;
        }

        /// <summary>
        /// Utility function to persist a tag in the tag database.
        /// </summary>
        /// <param name="tag">the tag to be updated</param>
        /// <param name="authResult"> Used for auth checks on workspace.</param>
        /// <returns>
        /// Null Error if the action was successful, Error object otherwise.
        /// </returns>
        private Error PersistTag(Tag tag, AuthResult authResult)
        {
            // Validation uses the caller's AuthResult and runs before the cache write. On failure,
            // nothing is written.
            Error error = TagUtility.Validate(tag, authResult);
            if (error != null)
            {
                return error;
            }

            // When.Always overwrites any existing entry, so the stored tag becomes exactly this
            // object.
            TagUtility.UpdateRedisTagMetadataCache(_redis.GetDatabase(), tag, When.Always);
            return null;
        }
    }
}
