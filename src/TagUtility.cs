using Newtonsoft.Json;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.MessageBus.Errors;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.SkylineUtilities.Auth;
using StackExchange.Redis;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using static NationalInstruments.Skyline.SkylineUtilities.TagConstants;
using static NationalInstruments.Skyline.SkylineUtilities.WebServicesErrorCodes;

namespace NationalInstruments.Skyline.TagIngestion
{
    /// <summary>
    /// Defines the <see cref="TagUtility" />.
    /// </summary>
    public static class TagUtility
    {
        /// <summary>
        /// The maximum inactivity duration in seconds for selection ids before they will be removed.
        /// </summary>
        internal static readonly int MaxSelectionExpirationSeconds = 900;

        /// <summary>
        /// The json serialization settings for serializing and deserializing the tag objects to and from the Redis cache.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings()
        {
            DefaultValueHandling = DefaultValueHandling.Include,
            Converters = new JsonConverter[] { new Newtonsoft.Json.Converters.StringEnumConverter() },
        };

        /// <summary>
        /// The object value is serialized into a JSON object using the <see cref="JsonConvert.SerializeObject(object)" />.
        /// The serialization settings of Redis Application is used.
        /// </summary>
        /// <param name="value">The value to be serialized.</param>
        /// <returns>Returns the <see cref="string"/> object.</returns>
        internal static string SerializeObject(object value)
        {
            return JsonConvert.SerializeObject(value, JsonSettings);
        }

        /// <summary>
        /// The json value is deserialized into object of type <typeparamref name="T"/> using the <see cref="JsonConvert.DeserializeObject{T}(string)" />.
        /// The serialization settings of Redis Application is used.
        /// </summary>
        /// <typeparam name="T">The target type to deserialize the value into.</typeparam>
        /// <param name="value">The value to be deserialized.</param>
        /// <returns>Returns type <typeparamref name="T"/>.</returns>
        internal static T DeserializeObject<T>(string value)
        {
            return JsonConvert.DeserializeObject<T>(value, JsonSettings);
        }


        /// <summary>
        /// Gets the redis connection.
        /// </summary>
        /// <param name="tagSection">The Redis section.</param>
        /// <returns>The <see cref="ConnectionMultiplexer"/>.</returns>
        public static IConnectionMultiplexer GetRedisConnection(Dictionary<string, string> tagSection)
        {
            // A missing configuration section gives no connection rather than an exception.
            if (tagSection == null)
                return null;

            string host = ConfigurationManagerService.GetValue(tagSection, "Redis.Host", "localhost");
            int port = ConfigurationManagerService.GetValue(tagSection, "Redis.Port", 6378);
            // A configured port of 0 falls back to the default port 6378.
            port = port == 0 ? 6378 : port;
            string password = ConfigurationManagerService.GetValue(tagSection, "Redis.Password", (string)null);
            var configurationOptions = new ConfigurationOptions
            {
                AllowAdmin = true,
                SyncTimeout = 100000,
            };
            configurationOptions.EndPoints.Add(host, port);
            configurationOptions.ConnectTimeout = 10000;
            configurationOptions.Password = password;
            // Connects synchronously, so it blocks for up to the 10 second connect timeout.
            return ConnectionMultiplexer.Connect(configurationOptions);
        }

        /// <summary>
        /// Given a tag path, it gets the string of its associated tag json object in the Redis cache.
        /// </summary>
        /// <param name="redisDb">The redis db object of Redis cache.</param>
        /// <param name="path">The tag path.</param>
        /// <param name="workspace">The tag workspace.</param>
        /// <returns>The <see cref="Tag"/>.</returns>
        public static Tag GetTag(IDatabase redisDb, string path, string workspace)
        {
            // Reads go to the master so that a tag just written is visible at once.
            var tagJson = redisDb.StringGet(RedisHelpers.GetTagJsonRedisKey(path, workspace), CommandFlags.DemandMaster);

            return GetTagFromJson(tagJson);
        }

        /// <summary>
        /// Given a tag path, it gets the string of its associated tag json object in the Redis cache.
        /// </summary>
        /// <param name="redisDb">The redis db object of Redis cache.</param>
        /// <param name="path">The tag path.</param>
        /// <param name="workspace">The tag workspace.</param>
        /// <returns>The <see cref="Tag"/>.</returns>
        public static async Task<Tag> GetTagAsync(IDatabase redisDb, string path, string workspace)
        {
            var tagJson = await redisDb.StringGetAsync(RedisHelpers.GetTagJsonRedisKey(path, workspace), CommandFlags.DemandMaster).ConfigureAwait(false);

            return GetTagFromJson(tagJson);
        }

        /// <summary>
        /// Updates the Redis Db with the provided tag and tag metadata.
        /// </summary>
        /// <param name="redisDb">The Redis database state.</param>
        /// <param name="tag">The tag.</param>
        /// <param name="when">When.</param>
        internal static void UpdateRedisTagMetadataCache(IDatabase redisDb, Tag tag, When when = When.Always)
        {
            if (tag != null)
            {
                var tagJson = SerializeObject(tag);

                // Set the tag json
                redisDb.StringSet(RedisHelpers.GetTagJsonRedisKey(tag.Path, tag.Workspace), tagJson, when: when, flags: CommandFlags.FireAndForget);

                // Add tag path to path set
                redisDb.SetAdd(RedisHelpers.GetPathSetKey(tag.Workspace), tag.Path, CommandFlags.FireAndForget);

                // Update keyword sets
                if (tag.Keywords != null)
                {
                    // Keywords or properties the tag no longer has are not removed from their
                    // index sets by this method.
                    foreach (var keyword in tag.Keywords)
                    {
                        redisDb.SetAdd(RedisHelpers.GetKeywordsSetRedisKey(keyword, tag.Workspace), tag.Path, CommandFlags.FireAndForget);
                    }
                }

                // Update properties sets
                if (tag.Properties != null)
                {
                    foreach (var prop in tag.Properties)
                    {
                        redisDb.SetAdd(RedisHelpers.GetPropertiesSetRedisKey(prop.Key, prop.Value, tag.Workspace), tag.Path, CommandFlags.FireAndForget);
                    }
                }
            }
        }

        private static Tag GetTagFromJson(string json)
        {
            try
            {
                // Empty JSON and JSON that fails to parse both become null, so callers cannot tell
                // a missing tag from an unreadable one.
                if (!string.IsNullOrEmpty(json))
                {
                    return DeserializeObject<Tag>(json);
                }
            }
            catch (JsonException)
            {
            }

            return null;
        }

        /// <summary>
        /// Validates the tag values.
        /// </summary>
        /// <param name="tag">The tag.</param>
        /// <param name="authResult">Auth result.</param>
        /// <returns>An error if any.</returns>
        public static Error Validate(Tag tag, AuthResult authResult)
        {
            if (string.IsNullOrEmpty(tag.Path))
            {
                return new Error(TagErrorCodes.TagPathCannotBeEmpty);
            }

            // Paths may not contain "*" because queries treat it as a wildcard.
            if (tag.Path.Contains("*"))
            {
                return new Error(TagErrorCodes.TagPathCannotContainAWildcard);
            }

            if (tag.Type == DataType.None)
            {
                return new Error(TagErrorCodes.InvalidTagType);
            }

            return ValidateWorkspace(tag.Workspace, authResult);
        }

        /// <summary>
        /// Verifies the workspace name is valid and enabled on the tag service.
        /// </summary>
        /// <param name="workspace">The workspace.</param>
        /// <param name="authResult">Auth result.</param>
        /// <returns>An error if any.</returns>
        public static Error ValidateWorkspace(string workspace, AuthResult authResult)
        {
            // A null workspace is reported as Unauthorized, not as an unknown workspace.
            if (workspace == null)
            {
                return new Error(Unauthorized);
            }

            var workspaceEntry = authResult.GetWorkspace(workspace);

            if (workspaceEntry == null)
            {
                return new Error(SkylineErrorCodes.UnknownWorkspace, workspace);
            }

            if (!workspaceEntry.Enabled)
            {
                return new Error(SkylineErrorCodes.WorkspaceDisabled, workspace);
            }

            return null;
        }

        /// <summary>
        /// Gets a value indicating whether to collect aggregates.
        /// </summary>
        /// <param name="type">The data type of the tag.</param>
        /// <returns>True if aggegates are collected.</returns>
        public static bool GetCollectAggregates(DataType type)
        {
            // String tags never collect aggregates; every other type does.
            if (type == DataType.String)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the total count of the tags in the database.
        /// </summary>
        /// <param name="redisDb">The redis database state.</param>
        /// <param name="workspace">The workspace.</param>
        /// <param name="checker">The checker.</param>
        /// <returns>The count of all tags.</returns>
        public static int GetTagsTotalCount(IDatabase redisDb, string workspace, IResourceChecker checker)
        {
            // The total is a wildcard scan of every path the checker allows, so it counts only the
            // tags visible to the caller.
            return QuerySearchPaths(redisDb, new List<string> { "*" }, false, workspace, checker).Count;
        }

        private static Selection GetSelectionFromJson(string json)
        {
            try
            {
                if (!string.IsNullOrEmpty(json))
                {
                    return DeserializeObject<Selection>(json);
                }
            }
            catch (JsonException)
            {
            }

            return null;
        }

        /// <summary>
        /// Determines whether the specified selection id is expired.
        /// </summary>
        /// <param name="redisDb">The redis database state.</param>
        /// <param name="id">The selection id.</param>
        /// <returns>
        ///   <c>True</c> if expired; otherwise, <c>false</c>.
        /// </returns>
        private static bool IsExpired(IDatabase redisDb, string id)
        {
            // A missing expiration key counts as expired, including for ids that were never
            // created.
            return !redisDb.KeyExists(RedisHelpers.GetSelectionExpirationKey(id));
        }

        /// <summary>
        /// Updates the selection's expiration.
        /// </summary>
        /// <param name="redisDb">The redis database state.</param>
        /// <param name="selection">The selection.</param>
        public static void UpdateExpiration(IDatabase redisDb, Selection selection)
        {
            var expirationTimeSpan = TimeSpan.FromSeconds(selection.InactivityTimeout);
            // The stored value is only a marker. The key's time to live carries the inactivity
            // window, and IsExpired tests only whether the key exists.
            redisDb.StringSet(RedisHelpers.GetSelectionExpirationKey(selection.Id), 0, expirationTimeSpan);
        }

        /// <summary>
        /// Gets the tag selections.
        /// </summary>
        /// <param name="redisDb">The redis database state.</param>
        /// <param name="owner">The user id of the owner.</param>
        /// <param name="checker">The resource checker.</param>
        /// <returns>A list of tag selections.</returns>
        public static List<Selection> GetSelections(IDatabase redisDb, string owner, IResourceChecker checker)
        {
            var result = new List<Selection>();
            var expiredSelections = new List<RedisValue>();

            var hash = redisDb.HashGetAll(RedisHelpers.GetSelectionHashKey());
            foreach (var entry in hash)
            {
                // The selection hash and its per-id expiration key are separate. Redis expires
                // only the expiration key, so a hash entry whose key has gone is treated as
                // expired and removed here.
                if (IsExpired(redisDb, entry.Name))
                {
                    expiredSelections.Add(entry.Name);
                    continue;
                }

                // A null selection from unreadable JSON would throw on the owner check below.
                var selection = GetSelectionFromJson(entry.Value);
                // The owner always sees their own selections; anyone else needs the checker to
                // allow the selection id in its workspace.
                if (owner == selection.Owner || checker.IsAllowed(selection.Id, selection.Workspace))
                {
                    result.Add(selection);
                }
            }

            // Deletion waits until enumeration of the fetched entries has finished.
            foreach (var eSelection in expiredSelections)
            {
                redisDb.HashDelete(RedisHelpers.GetSelectionHashKey(), eSelection);
            }

            return result;
        }

        /// <summary>
        /// Removes the expired selections from the database.
        /// </summary>
        /// <param name="redisDb">The redis database state.</param>
        /// <returns>The total count of selections removed if any.</returns>
        [SuppressMessage("NationalInstruments", "NI1017:ChainOfMethodsWithLambdas", Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
        public static int RemoveExpiredSelections(IDatabase redisDb)
        {
            // Performs one KeyExists round trip per selection in the hash.
            var expiredSelections = redisDb.HashGetAll(RedisHelpers.GetSelectionHashKey()).Where(h => IsExpired(redisDb, h.Name)).Select(h => h.Name).ToList();
            foreach (var eSelection in expiredSelections)
            {
                redisDb.HashDelete(RedisHelpers.GetSelectionHashKey(), eSelection);
            }

            return expiredSelections.Count;
        }

        /// <summary>
        /// Gets the tag selection with the specified selection id if found.
        /// </summary>
        /// <param name="redisDb">The redis database state.</param>
        /// <param name="id">The selection id.</param>
        /// <param name="authResult">The auth result.</param>
        /// <returns>A selection or an error.</returns>
        public static ResultTuple<Selection> GetSelection(IDatabase redisDb, string id, AuthResult authResult)
        {
            // When the expiration key is gone, the stale hash entry is removed now, so later reads
            // see the selection as missing.
            if (!redisDb.KeyExists(RedisHelpers.GetSelectionExpirationKey(id)))
            {
                redisDb.HashDelete(RedisHelpers.GetSelectionHashKey(), id);
                return new ResultTuple<Selection>(new Error(TagErrorCodes.NoSuchSelection, id));
            }

            var val = redisDb.HashGet(RedisHelpers.GetSelectionHashKey(), id);
            // The expiration key can still exist after the hash entry is gone, for example after a
            // partial delete.
            if (!val.HasValue)
            {
                return new ResultTuple<Selection>(new Error(TagErrorCodes.NoSuchSelection, id));
            }

            var selection = GetSelectionFromJson(val);

            // A caller with no user never matches the owner and must pass the tag-selection:Manage
            // policy.
            if (selection.Owner != authResult.User?.Id && !PolicyEvaluator.IsAllowed(new ResourceId(id, selection.Workspace), "tag-selection:Manage", authResult.Policies))
            {
                return new ResultTuple<Selection>(new Error(TagErrorCodes.WrongUser));
            }

            return new ResultTuple<Selection>(selection);
        }

        /// <summary>
        /// Creates a tag selection.
        /// </summary>
        /// <param name="redisDb">The redis database state.</param>
        /// <param name="selection">The selection to create.</param>
        /// <returns>The created selection.</returns>
        internal static Selection CreateSelection(IDatabase redisDb, Selection selection)
        {
            if (string.IsNullOrEmpty(selection.Id))
            {
                selection.Id = Guid.NewGuid().ToString();
            }

            // Timeouts of zero, negative or above 900 seconds become 900. For example, 0 becomes
            // 900, 1200 becomes 900 and 300 stays 300.
            selection.InactivityTimeout = selection.InactivityTimeout <= 0 || selection.InactivityTimeout > TagUtility.MaxSelectionExpirationSeconds ? TagUtility.MaxSelectionExpirationSeconds : selection.InactivityTimeout;

            string tagHashKey = RedisHelpers.GetSelectionHashKey();
            string tagField = selection.Id;
            string tagJson = SerializeObject(selection);

            // When.NotExists keeps an existing selection with the same id from being overwritten.
            // In that case null is returned and no expiration is set.
            if (!redisDb.HashSet(tagHashKey, tagField, tagJson, When.NotExists))
            {
                return null;
            }

            // The expiration key is written after the hash entry, so an entry is never reported as
            // live before it is stored.
            UpdateExpiration(redisDb, selection);

            return selection;
        }

        /// <summary>
        /// Updates an existing tag selection.
        /// </summary>
        /// <param name="redisDb">The redis database state.</param>
        /// <param name="selection">The selection to update.</param>
        /// <returns>A bool indicating whether the selection exists and therefore was updated.</returns>
        internal static bool UpdateSelection(IDatabase redisDb, Selection selection)
        {
            // Uses the same clamp as CreateSelection, so updates cannot lengthen the inactivity
            // window past 900 seconds.
            selection.InactivityTimeout = selection.InactivityTimeout <= 0 || selection.InactivityTimeout > TagUtility.MaxSelectionExpirationSeconds ? TagUtility.MaxSelectionExpirationSeconds : selection.InactivityTimeout;

            string tagHashKey = RedisHelpers.GetSelectionHashKey();
            string tagField = selection.Id;
            string tagJson = SerializeObject(selection);

            // Only existing selections are updated; the existence check comes before the write so
            // that an unknown id is never created here.
            if (!redisDb.HashExists(tagHashKey, tagField))
            {
                return false;
            }

            redisDb.HashSet(tagHashKey, tagField, tagJson);

            // Each update restarts the inactivity timer.
            UpdateExpiration(redisDb, selection);

            return true;
        }

        /// <summary>
        /// Deletes a tag selection.
        /// </summary>
        /// <param name="redisDb">The redis database state.</param>
        /// <param name="id">The selection id.</param>
        /// <returns>A bool indicating whether the selection existed and was removed.</returns>
        internal static bool DeleteSelection(IDatabase redisDb, string id)
        {
            // The expiration key is removed first, so the selection reads as expired even if the
            // hash delete does not run.
            redisDb.KeyDelete(RedisHelpers.GetSelectionExpirationKey(id));
            return redisDb.HashDelete(RedisHelpers.GetSelectionHashKey(), id);
        }

        /// <summary>
        /// Queries tags given multiple constraints. If no constraints are provided all tags are retrieved.
        /// </summary>
        /// <param name="redisDb">The redis database.</param>
        /// <param name="totalCount">Total count of query matches.</param>
        /// <param name="searchPaths">List of tag paths to query.</param>
        /// <param name="workspace">The workspace.</param>
        /// <param name="checker">The checker.</param>
        /// <returns>Returns the query result.</returns>
        public static IEnumerable<Tag> QueryTags(IDatabase redisDb, out int totalCount, List<string> searchPaths, string workspace, IResourceChecker checker)
        {
            return QueryTags(redisDb, out totalCount, searchPaths, null, null, 0, 0, false, workspace, checker);
        }

        /// <summary>
        /// Queries tags given multiple constraints. If no constraints are provided all tags are retrieved.
        /// </summary>
        /// <param name="redisDb">The redis database.</param>
        /// <param name="totalCount">Total count of query matches.</param>
        /// <param name="searchPaths">List of tag paths to query.</param>
        /// <param name="properties">List of properties to query.</param>
        /// <param name="keywords">List of keywords to query.</param>
        /// <param name="skip">The number of tags to skip.</param>
        /// <param name="take">The number of tags to take.</param>
        /// <param name="allowStale">Indicates stale data is allowed.</param>
        /// <param name="workspace">The workspace.</param>
        /// <param name="checker">The checker.</param>
        /// <returns>Returns the query result.</returns>
        public static IEnumerable<Tag> QueryTags(IDatabase redisDb, out int totalCount, List<string> searchPaths, Dictionary<string, string> properties, List<string> keywords, int skip, int take, bool allowStale, string workspace, IResourceChecker checker)
        {
            // A null set means no constraint has been given yet. Each constraint kind that is
            // given is intersected with the earlier ones, so all given constraints must match.
            HashSet<string> pathsSet = null;

            if (searchPaths != null && searchPaths.Any())
            {
                pathsSet = QuerySearchPaths(redisDb, searchPaths, allowStale, workspace, checker);
            }

            if (properties != null && properties.Any())
            {
                var matchingPropertyPaths = QueryProperties(redisDb, properties, allowStale, workspace, checker);
                if (pathsSet == null)
                {
                    pathsSet = matchingPropertyPaths;
                }
                else
                {
                    pathsSet.IntersectWith(matchingPropertyPaths);
                }
            }

            if (keywords != null && keywords.Any())
            {
                var matchingKeywords = QueryKeywords(redisDb, keywords, allowStale, workspace, checker);
                if (pathsSet == null)
                {
                    pathsSet = matchingKeywords;
                }
                else
                {
                    pathsSet.IntersectWith(matchingKeywords);
                }
            }

            // When no constraint is given, nothing is returned and the total count is zero,
            // despite the summary saying all tags are retrieved.
            if (pathsSet == null)
            {
                totalCount = 0;
                return Enumerable.Empty<Tag>();
            }

            // The total count is taken before paging, so it reports every match and not just the
            // returned page.
            totalCount = pathsSet.Count;

            if (skip >= totalCount)
            {
                return Enumerable.Empty<Tag>();
            }

            // A take of zero means use the default page size.
            if (take == 0)
            {
                take = MetadataQueryMaxTake;
            }

            // Paths are sorted before paging so that skip and take give stable pages across calls.
            return GetTagsFromPaths(redisDb, pathsSet.OrderBy(s => s).Skip(skip).Take(take), allowStale, workspace);
        }

        /// <summary>
        /// Searches with searchpaths to get paths set.
        /// </summary>
        /// <param name="redisDb">The redis database.</param>
        /// <param name="searchPaths">List of tag paths to query.</param>
        /// <param name="allowStale">True if a stale instance of redis is acceptable.</param>
        /// <param name="workspace">The workspace.</param>
        /// <param name="checker">The checker.</param>
        /// <returns>Returns the search result in a hash set of strings.</returns>
        private static HashSet<string> QuerySearchPaths(IDatabase redisDb, IEnumerable<string> searchPaths, bool allowStale, string workspace, IResourceChecker checker)
        {
            var pathsSet = new HashSet<string>();
            var commandFlags = RedisHelpers.GetCommandFlags(allowStale);

            foreach (var path in searchPaths)
            {
                // Wildcard paths are expanded by scanning the workspace path set and checking each
                // match. Exact paths are checked first and then tested for membership.
                if (path.Contains("*"))
                {
                    // The scan uses a page size of 1000 but iterates the whole set. It runs
                    // without the stale-read flags used by the exact lookup.
                    var values = redisDb.SetScan(RedisHelpers.GetPathSetKey(workspace), path, 1000);
                    foreach (var value in values)
                    {
                        var s = (string)value;
                        if (checker.IsAllowed(s, workspace))
                        {
                            pathsSet.Add(s);
                        }
                    }
                }
                else if (checker.IsAllowed(path, workspace))
                {
                    if (redisDb.SetContains(RedisHelpers.GetPathSetKey(workspace), path, commandFlags))
                    {
                        pathsSet.Add(path);
                    }
                }
            }

            return pathsSet;
        }

        /// <summary>
        /// Searches with properties to get paths set.
        /// </summary>
        /// <param name="redisDb">The redis database.</param>
        /// <param name="properties">List of properties to query.</param>
        /// <param name="allowStale">True if a stale instance of redis is acceptable.</param>
        /// <param name="workspace">The workspace.</param>
        /// <param name="checker">The checker.</param>
        /// <returns>Returns the search result in a hash set of strings.</returns>
        private static HashSet<string> QueryProperties(IDatabase redisDb, Dictionary<string, string> properties, bool allowStale, string workspace, IResourceChecker checker)
        {
            var commandFlags = RedisHelpers.GetCommandFlags(allowStale);
            var propertySetKeys = new List<RedisKey>();

            foreach (var prop in properties)
            {
                propertySetKeys.Add(RedisHelpers.GetPropertiesSetRedisKey(prop.Key, prop.Value, workspace));
            }

            // Intersecting the per-property sets means a tag must match every requested key and
            // value pair.
            var propertyPaths = redisDb.SetCombine(SetOperation.Intersect, propertySetKeys.ToArray(), flags: commandFlags);

            var result = new HashSet<string>();
            foreach (var propPath in propertyPaths)
            {
                var s = (string)propPath;
                if (checker.IsAllowed(s, workspace))
                {
                    result.Add(s);
                }
            }
            return result;
        }

        /// <summary>
        /// Searches with keywords to get paths set.
        /// </summary>
        /// <param name="redisDb">The redis database.</param>
        /// <param name="keywords">List of keywords to query.</param>
        /// <param name="allowStale">True if a stale instance of redis is acceptable.</param>
        /// <param name="workspace">The workspace.</param>
        /// <param name="checker">The checker.</param>
        /// <returns>Returns the search result in a hash set of strings.</returns>
        private static HashSet<string> QueryKeywords(IDatabase redisDb, List<string> keywords, bool allowStale, string workspace, IResourceChecker checker)
        {
            var commandFlags = RedisHelpers.GetCommandFlags(allowStale);
            var keywordSetKeys = new List<RedisKey>();

            keywords.ForEach(t =>
            {
                keywordSetKeys.Add(RedisHelpers.GetKeywordsSetRedisKey(t, workspace));
            });

            // A tag must carry every requested keyword.
            var keywordsPaths = redisDb.SetCombine(SetOperation.Intersect, keywordSetKeys.ToArray(), commandFlags);

            var result = new HashSet<string>();
            foreach (var redisValue in keywordsPaths)
            {
                var s = (string)redisValue;
                if (checker.IsAllowed(s, workspace))
                {
                    result.Add(s);
                }
            }
            return result;
        }

        /// <summary>
        /// Gets tags from tag paths.
        /// </summary>
        /// <param name="redisDb">The redis database.</param>
        /// <param name="tagPaths">List of tag paths.</param>
        /// <param name="allowStale">True if a stale instance of redis is acceptable.</param>
        /// <param name="workspace">The workspace.</param>
        /// <returns>An enumeration of tags.</returns>
        public static IEnumerable<Tag> GetTagsFromPaths(IDatabase redisDb, IEnumerable<string> tagPaths, bool allowStale, string workspace)
        {
            var redisKeys = tagPaths.Select(t => (RedisKey)RedisHelpers.GetTagJsonRedisKey(t, workspace));
            // All tag JSON is fetched in one multi-key GET. Missing or unreadable entries become
            // null elements in the same order, not skipped ones.
            var values = redisDb.StringGet(redisKeys.ToArray(), RedisHelpers.GetCommandFlags(allowStale)).ToList();
            return values.Select((RedisValue tagJson) =>
            {
                return GetTagFromJson(tagJson);
            })
            .ToList();
        }

        /// <summary>
        /// Gets list of tag current values with multiple tag paths.
        /// Upon any errors, an empty list and an error is returned.
        /// </summary>
        /// <param name="redisDb">The redis database.</param>
        /// <param name="paths">Paths of the tags.</param>
        /// <param name="allowStale">Indicates stale data is allowed.</param>
        /// <param name="workspace">The workspace.</param>
        /// <param name="checker">The checker.</param>
        /// <returns>A result containing the current values.</returns>
        public static ResultTuple<List<CurrentValues>> GetCurrentValuesList(IDatabase redisDb, IEnumerable<string> paths, bool allowStale, string workspace, IResourceChecker checker)
        {
            var results = new List<CurrentValues>();

            foreach (string path in paths)
            {
                if (checker.IsAllowed(path, workspace))
                {
                    // Paths with no stored tag or no current-values hash are skipped silently, so
                    // the result can be shorter than the input.
                    Tag tag = GetTag(redisDb, path, workspace);
                    if (tag == null)
                    {
                        continue;
                    }

                    var currentValues = GetCurrentValues(redisDb, tag, allowStale);
                    if (currentValues != null)
                    {
                        results.Add(currentValues);
                    }
                }
            }

            return new ResultTuple<List<CurrentValues>>(results);
        }

        /// <summary>
        /// Gets the current values.
        /// </summary>
        /// <param name="redisDb">The redis database.</param>
        /// <param name="tag">The tag.</param>
        /// <param name="allowStale">Indicates stale data is allowed.</param>
        /// <returns>CurrentValues.</returns>
        public static CurrentValues GetCurrentValues(IDatabase redisDb, Tag tag, bool allowStale)
        {
            string key = RedisHelpers.GetCurrentValuesHashKey(tag.Path, tag.Workspace);
            var commandFlags = RedisHelpers.GetCommandFlags(allowStale);
            var hashEntries = redisDb.HashGetAll(key, commandFlags);
            // A tag that has never had a value written has no hash and yields null.
            if (hashEntries.Length == 0)
            {
                return null;
            }

            var currentValues = new CurrentValues
            {
                Path = tag.Path,
                Workspace = tag.Workspace,
                Aggregates = tag.CollectAggregates ? new AggregateValue() : null,
            };
            foreach (var entry in hashEntries)
            {
                switch ((string)entry.Name)
                {
                    case "Timestamp":
                        // Timestamps are stored as DateTime ticks and read back as UTC. An
                        // unparsable value leaves the timestamp unset.
                        if (!long.TryParse(entry.Value, out var tick))
                        {
                            continue;
                        }

                        currentValues.Current = currentValues.Current ?? new TimestampedValue();
                        currentValues.Current.Timestamp = new DateTime(tick, DateTimeKind.Utc);
                        break;
                    case "Current":

                        currentValues.Current = currentValues.Current ?? new TimestampedValue();
                        currentValues.Current.Value = new TypedValue { Type = tag.Type, Value = entry.Value };
                        break;
                    case "Aggregates":
                        if (tag.CollectAggregates)
                        {
                            // Aggregates are stored as raw bytes and decoded using the tag's
                            // declared type.
                            currentValues.Aggregates = TypedAggregateValue.Create(tag.Type, (byte[])entry.Value).GetAggregateValue();
                        }

                        break;
                    default:
                        break;
                }
            }

            return currentValues;
        }

        /// <summary>
        /// Deletes the tag from cache.
        /// </summary>
        /// <param name="redisDb">The redis database state.</param>
        /// <param name="tag">The tag.</param>
        internal static void DeleteTag(IDatabase redisDb, Tag tag)
        {
            if (tag == null)
            {
                return;
            }

            string path = tag.Path;
            string workspace = tag.Workspace;

            if (tag.Keywords != null)
            {
                foreach (string keyword in tag.Keywords)
                {
                    redisDb.SetRemove(RedisHelpers.GetKeywordsSetRedisKey(keyword, workspace), path, CommandFlags.FireAndForget);
                }
            }

            if (tag.Properties != null)
            {
                foreach (var prop in tag.Properties)
                {
                    redisDb.SetRemove(RedisHelpers.GetPropertiesSetRedisKey(prop.Key, prop.Value, workspace), path, CommandFlags.FireAndForget);
                }
            }

            // The keyword and property index entries are removed first, while the tag's own lists
            // still name them. The tag JSON, path set entry and current values go after.
            redisDb.KeyDelete(RedisHelpers.GetTagJsonRedisKey(path, workspace), CommandFlags.FireAndForget);

            redisDb.SetRemove(RedisHelpers.GetPathSetKey(workspace), path, CommandFlags.FireAndForget);

            redisDb.KeyDelete(RedisHelpers.GetCurrentValuesHashKey(path, workspace), CommandFlags.FireAndForget);
        }

        /// <summary>
        /// Resets the aggregates.
        /// </summary>
        /// <param name="redisDb">The redis database state.</param>
        /// <param name="tag">The tag whose aggregates should be reset.</param>
        internal static void ResetAggregates(IDatabase redisDb, Tag tag)
        {
            if (tag == null)
            {
                return;
            }

            string hashKey = RedisHelpers.GetCurrentValuesHashKey(tag.Path, tag.Workspace);

            var hash = redisDb.HashGetAll(hashKey);
            if (hash.Length == 0)
            {
                return;
            }

            // First throws when the hash lacks a "Current" or "Timestamp" field, so a hash holding
            // only aggregates makes this call fail.
            var currentValue = hash.First(cv => cv.Name == "Current");
            var timestamp = hash.First(cv => cv.Name == "Timestamp");

            var toSet = new List<HashEntry> {
                new HashEntry("Path", tag.Path),
                currentValue,
                timestamp
            };

            if (tag.CollectAggregates)
            {
                // The aggregates restart from the current value alone, so after a reset min, max
                // and mean all start from the latest sample.
                var reset = TypedAggregateValue.Create(tag.Type, (string)currentValue.Value);
                toSet.Add(new HashEntry("Aggregates", reset.GetBytes()));
            }
            else
            {
                // Tags that do not collect aggregates drop any stale aggregate field, so
                // GetCurrentValues never reads one for them.
                redisDb.HashDelete(hashKey, "Aggregates");
            }

            // Path, Current and Timestamp are written back together with the new aggregates in a
            // single HashSet.
            redisDb.HashSet(hashKey, toSet.ToArray());
        }

        /// <summary>
        /// Throttles tag value writes.
        /// </summary>
        /// <param name="redisDb">The redis database state.</param>
        /// <param name="throttlingLimit">Throttling limit.</param>
        /// <param name="numValuesToWrite">The number of values to write.</param>
        /// <returns>True if the write must be throttled.</returns>
        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
        [SuppressMessage("Usage", "VSTHRD110:Observe result of async calls", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        internal static bool ThrottleWrites(IDatabase redisDb, int throttlingLimit, int numValuesToWrite)
        {
            // A single batch larger than the whole limit can never fit, so it is throttled without
            // touching Redis.
            if (numValuesToWrite > throttlingLimit)
            {
                return true;
            }

            var result = false;

            while (!result)
            {
                string key = RedisHelpers.GetWriteThrottlingKey();
                // Optimistic check-and-increment on a shared counter: the transaction only commits
                // if the key still holds the value read here, so a concurrent writer makes Execute
                // return false and the loop re-reads. The key expires two seconds after each
                // successful increment, so the limit applies to a burst window that restarts on
                // every accepted write.
                var current = redisDb.StringGet(key);

                // A missing key reads as Null and counts as zero. With a limit of 100, a stored 95
                // and 10 new values, 95 + 10 = 105 exceeds the limit and the call returns true,
                // meaning the write must be throttled.
                if (current != RedisValue.Null && (int.Parse(current) + numValuesToWrite) > throttlingLimit)
                {
                    return true;
                }

                var transaction = redisDb.CreateTransaction();
                // StringEqual against Null also matches a missing key, so the first writer in a
                // window can create the counter.
                transaction.AddCondition(Condition.StringEqual(key, current));
                transaction.StringIncrementAsync(key, numValuesToWrite);
                transaction.KeyExpireAsync(key, TimeSpan.FromSeconds(2));
                result = transaction.Execute();
            }

            return false;
        }

        /// <summary>
        /// Adds an error to a provided error entry.
        /// </summary>
        /// <param name="errorEntry">Error entry.</param>
        /// <param name="error">Error.</param>
        /// <param name="tagPath">Tag path.</param>
        /// <returns>The updated error entry.</returns>
        public static ErrorEntry AddErrorToInnerErrors(ErrorEntry errorEntry, Error error, string tagPath)
        {
            // The outer error is created on the first call. Later calls append to the same entry,
            // giving one inner error per tag path.
            errorEntry = errorEntry ?? new ErrorEntry
            {
                Name = SkylineErrorCodes.OneOrMoreErrorsOccurred.ToString(),
                Message = SkylineErrorCodes.OneOrMoreErrorsOccurred.Message,
                InnerErrors = new List<ErrorEntry>(),
                Args = new List<string>(),
            };

            errorEntry.InnerErrors.Add(new ErrorEntry
            {
                Name = error.Name,
                Message = error.Info,
                InnerErrors = new List<ErrorEntry>(),
                Args = error.Args ?? new List<string>(),
                ResourceId = tagPath,
                ResourceType = TagConstants.ResourceType,
            });

            return errorEntry;
        }
    }
}
