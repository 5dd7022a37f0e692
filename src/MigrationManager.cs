/*
 * Migrates tag data kept in Redis through two schema versions, supplying the
 * AsyncDataMigrationManager base class with the stored version, the target version and one step
 * per starting version. The stored version is a single Redis key that is read and overwritten.
 * Each step returns the version it reaches. Step 0 rewrites each tag's JSON in place in the
 * current Tag format and remaps its type enum. Step 1 re-registers each readable tag under the
 * global default workspace, renames its current-values hash, deletes its old JSON key and path
 * entry, and clears stale keyword, property and selection keys. Both steps read paths from the
 * unscoped version-0 path set, log progress every 1000 tags, and stop with an exception when the
 * token is cancelled.
 */
using Newtonsoft.Json;
using StackExchange.Redis;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.Shared.Helper;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using NationalInstruments.Skyline.SkylineUtilities;




namespace NationalInstruments.Skyline.TagIngestion
{
    // Because this is run as part of a static call, it shouldn't need to inherit from IDisposable
#pragma warning disable S3881

    internal sealed class MigrationManager : AsyncDataMigrationManager
        #pragma warning restore S3881
    {
        /// <summary>
        /// API key passed to the user services facade when step 1 fetches the global default
        /// workspace.
        /// </summary>
        private readonly string _whitelistedApiKey;
        private readonly IConnectionMultiplexer _redis;
        private readonly IUserServicesFacadeFactory _userServicesFacadeFactory;
        private readonly ITraceLogger _logger;
        /// <summary>
        /// Trace point under which every progress, skip and cancellation message of both steps is
        /// logged.
        /// </summary>
        private readonly TracePoint _migrationInfo;

        public MigrationManager(IConnectionMultiplexer redis, IUserServicesFacadeFactory userServicesFacadeFactory,
            string whitelistedApiKey,
            ITraceLogger logger,
            TracePoint migrationInfo)
        {
            _redis = redis;
            _userServicesFacadeFactory = userServicesFacadeFactory;
            _whitelistedApiKey = whitelistedApiKey;
            _logger = logger;
            _migrationInfo = migrationInfo;
        }

        /// <summary>
        /// Steps 0 and 1 together bring data from version 0 to 2; GetAsyncMigration has no step for
        /// version 2 or higher.
        /// </summary>
        public override int LatestVersion => 2;

        protected override int GetCurrentVersion()
        {
            // PreferMaster reads from the master when it can be reached, so the version reflects
            // the latest write rather than a replica that may lag.
            return (int)_redis.GetDatabase().StringGet(RedisHelpers.GetVersionKey(), CommandFlags.PreferMaster);
        }

        protected override Func<CancellationToken, Task<int>> GetAsyncMigration(int version)
        {
            // Keyed by the version the data is at now: step 0 returns 1 and step 1 returns 2, so a
            // store at version 0 needs both steps in that order; any other version gets null.
            switch (version)
            {
                case 0:
                    return PerformMigration0Async;
                case 1:
                    return PerformMigration1Async;
                default:
                    return null;
            }
        }

        protected override void UpdateVersion(int version)
        {
            // When.Always overwrites any existing value, so the stored version ends up as whatever
            // is passed here.
            _redis.GetDatabase().StringSet(RedisHelpers.GetVersionKey(), version, when: When.Always, flags: CommandFlags.PreferMaster);
        }

        #region VERSION 0

        private enum DataTypeVersion0
        {
            // The order of these enum members is important, since they line up with the ValueType enum.  DO NOT CHANGE.
            [EnumMember(Value = "DOUBLE")]
            Double,

            [EnumMember(Value = "INT")]
            Int,

            [EnumMember(Value = "STRING")]
            String
        }

        /// <summary>
        /// Shape of a tag's JSON before step 0, used only to read old records, whose type numbering
        /// differs from DataType.
        /// </summary>
        private class TagVersion0
        {
            [JsonConstructor]
            public TagVersion0()
            {

            }

            [JsonProperty("path")]
            public string Path { get; set; }

            [JsonProperty("type")]
            public DataTypeVersion0 Type { get; set; }

            [JsonProperty("properties")]
            public Dictionary<string, string> Properties { get; set; }

            [JsonProperty("keywords")]
            public List<string> Keywords { get; set; }

            [JsonProperty("collectAggregates")]
            public bool CollectAggregates { get; set; }
        }

        /// <summary>
        /// Version-0 keys have no workspace segment, and the path follows the hash tag with no
        /// separator; for example, path a.b gives tagInfoJson:{*tagInfoJson}a.b. The {*tagInfoJson}
        /// hash tag puts every such key in one Redis Cluster slot.
        /// </summary>
        private static string GetTagJsonRedisKey0(string path)
        {
            return "tagInfoJson:{*tagInfoJson}" + path;
        }

        private static string GetPathSetKey0()
        {
            return "tagInfoPaths:";
        }

        private static string GetKeywordsSetRedisKey0(string keyword)
        {
            return "tagInfoKeywords:{*tagInfoKeywords}" + keyword;
        }

        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
        private static string GetPropertiesSetRedisKey0(string key, string value)
        {
            return string.Format("tagInfoProperties:{0}:{1}:{2}", "{*tagInfoProperties}", key, value);
        }

        private static string GetCurrentValuesHashKey0(string path)
        {
            // The path is the hash tag here and in the workspace-scoped key from RedisHelpers, so
            // both keys fall in the same cluster slot and step 1 is allowed to RENAME one into the
            // other.
            return "tagInfoCurrentValues:{" + path + "}" + path;
        }

        /// <summary>
        /// Reads the whole version-0 path set up front in SSCAN pages of 1000. The HashSet drops
        /// any path that SSCAN returns more than once, and having the full list first lets step 1
        /// remove entries from the set without disturbing a scan in progress.
        /// </summary>
        private static HashSet<string> GetAllTags0(IDatabase redisDb)
        {
            HashSet<string> paths = new HashSet<string>();

            string path_set_key = GetPathSetKey0();


            foreach (var value in redisDb.SetScan(path_set_key, pageSize: 1000, flags: CommandFlags.PreferMaster))
            {
                string path = (string) value;
                paths.Add(path);
            }

            return paths;
        }

        /// <summary>
        /// Runs synchronously and wraps the outcome in a task: success yields version 1, and any
        /// exception, including the one raised on cancellation, comes back as a faulted task
        /// instead of being thrown.
        /// </summary>
        private Task<int> PerformMigration0Async(CancellationToken token)
        {
            try
            {
                var redisDb = _redis.GetDatabase();

                int completedMigrations = 0;
                HashSet<string> set = GetAllTags0(redisDb);

                foreach (string path in set)
                {
                    // Cancellation is checked only between tags, so a cancelled run leaves earlier
                    // tags rewritten and later ones still in version-0 form.
                    if (token.IsCancellationRequested)
                    {
                        _logger.Log(_migrationInfo, "Canceling migration after completing {0} tags", completedMigrations);
                        token.ThrowIfCancellationRequested();
                    }
                    // Logs at 0, 1000, 2000 and so on; skipped tags count toward the total too.
                    if (completedMigrations % 1000 == 0)
                    {
                        _logger.Log(_migrationInfo, "Migrating tag {0} of {1} to version 1", completedMigrations, set.Count);
                    }
                    string tag_json_key = GetTagJsonRedisKey0(path);

                    var tag_json = redisDb.StringGet(tag_json_key, CommandFlags.PreferMaster);
                    TagVersion0 old_tag;
                    try
                    {
                        old_tag = JsonConvert.DeserializeObject<TagVersion0>(tag_json);
                    }
                    catch (JsonException)
                    {
                        // A record that fails to parse stays unchanged under its key but is still
                        // counted as done.
                        _logger.Log(_migrationInfo, "Error deserializing tag {0} as version 0; skipping", path);
                        completedMigrations++;
                        continue;
                    }
                    // new tag
                    Tag tag = new Tag()
                    {
                        Path = old_tag.Path,
                        // can't cast directly between these two enums because we're changing the int values
                        Type = (old_tag.Type == DataTypeVersion0.Double) ? DataType.Double : ((old_tag.Type == DataTypeVersion0.Int) ? DataType.Int : DataType.String),
                        Properties = old_tag.Properties,
                        Keywords = old_tag.Keywords,
                        CollectAggregates = old_tag.CollectAggregates,
                    };

                    // The type above was mapped by member, not by number: a stored INT becomes
                    // DataType.Int although its integer value changes, and any value other than
                    // Double or Int becomes String.
                    string serialized_tag = TagUtility.SerializeObject(tag);

                    // Writes over the same key in place; FireAndForget means the loop does not
                    // wait for the write and no write failure is reported here.
                    redisDb.StringSet(tag_json_key, serialized_tag, flags: CommandFlags.FireAndForget);

                    completedMigrations++;
                }

                return Task.FromResult(1);
            }
            catch (Exception e)
            {
                return Task.FromException<int>(e);
            }
        }


        #endregion VERSION 0

        #region VERSION 1

        /// <summary>
        /// The workspace is fetched with a long-wait retry policy before anything in Redis is
        /// touched, so a failure here leaves the data unchanged.
        /// </summary>
        private async Task<int> PerformMigration1Async(CancellationToken token)
        {
            // get the global default workspace
            var workspaceId = (await _userServicesFacadeFactory.CreateWithLongWaitAndRetryPolicy().GetGlobalDefaultWorkspaceAsync(_whitelistedApiKey).ConfigureAwait(false)).Id;


            // this isn't atomic, so there's a small window of time in which a user could's see new tags
            var database = _redis.GetDatabase();
            // The workspace-scoped path set existing is taken as a sign that new-format data is
            // already present, for example from an earlier run that was cancelled partway.
            bool haveChanges = database.KeyExists(RedisHelpers.GetPathSetKey(workspaceId), CommandFlags.PreferMaster);

            if (!haveChanges)
            {
                // In this case, we never migrated to version 2, which means that we might have tags and tag keywords with old formats that would be corrupted by our subsequent changes;
                // we must delete all keywords and properties first if we have no migrated tags. 
                var server = _redis.GetServer(_redis.GetEndPoints()[0]);


                // These globs end in *, so they also match workspace-scoped keys such as
                // tagInfoKeywords:{*tagInfoKeywords}:ws:kw; running them only when no new-format
                // path set exists keeps them from deleting new data. Only the server at the first
                // endpoint is scanned.
                DeleteKeys(server, database, GetKeywordsSetRedisKey0("*"), "keywords", token);
                DeleteKeys(server, database, GetPropertiesSetRedisKey0("*", "*"), "properties", token);
            }

            // Runs after the deletions, since the metadata it writes would match the same
            // patterns.
            MigrateTagsIntoWorkspace(database, workspaceId, token);

            _logger.Log(_migrationInfo, "Cleaning up left over selections");
            // The whole selection hash is removed in one call once all tags have been handled.
            database.KeyDelete(RedisHelpers.GetSelectionHashKey(), CommandFlags.PreferMaster);

            return 2;
        }

        private void DeleteKeys(IServer server, IDatabase redisDb, string pattern, string typeOfKeys, CancellationToken token)
        {
            _logger.Log(_migrationInfo, "Deleting version 1 {0}", typeOfKeys);
            int completedDeletions = 0;
            // Lists matching keys in database 0 with a page size of 1000 and groups them into
            // arrays, so each KeyDelete removes many keys in one command.
            foreach (var keys in server.Keys(0, pattern, 1000, flags: CommandFlags.PreferMaster).Paginate(1000))
            {
                if (token.IsCancellationRequested)
                {
                    _logger.Log(_migrationInfo, "Canceling migration after deleting {0} {1}", completedDeletions, typeOfKeys);
                    token.ThrowIfCancellationRequested();
                }
                redisDb.KeyDelete(keys.ToArray(), CommandFlags.PreferMaster);
                // Running count used only in the cancellation log message.
                completedDeletions += keys.Length;
            }
        }
        private void MigrateTagsIntoWorkspace(IDatabase redisDb, string defaultWorkspace, CancellationToken token)
        {
            int completedMigrations = 0;
            // Each migrated path is removed from this version-0 set below, so a rerun after
            // cancellation only revisits tags not yet moved and tags that failed to parse.
            HashSet<string> set = GetAllTags0(redisDb);
            string path_set_key = GetPathSetKey0();
            foreach (string path in set)
            {
                if (token.IsCancellationRequested)
                {
                    _logger.Log(_migrationInfo, "Canceling migration after completing {0} tags", completedMigrations);
                    token.ThrowIfCancellationRequested();
                }
                if (completedMigrations % 1000 == 0)
                {
                    _logger.Log(_migrationInfo, "Migrating tag {0} of {1} to version 2", completedMigrations, set.Count);
                }

                string tag_json_key = GetTagJsonRedisKey0(path);
                var tag_json = redisDb.StringGet(tag_json_key, CommandFlags.PreferMaster);
                Tag tag;
                try
                {
                    // Parses as the current Tag type, so this step relies on step 0 having
                    // rewritten the JSON already.
                    tag = JsonConvert.DeserializeObject<Tag>(tag_json);
                }
                catch (JsonException)
                {
                    _logger.Log(_migrationInfo, "Error deserializing tag {0} as version 1; skipping", path);
                    completedMigrations++;
                    continue;
                }

                tag.Workspace = defaultWorkspace;
                // Update (Add) the keywords and properties keys
                TagUtility.UpdateRedisTagMetadataCache(redisDb, tag, When.Always);



                // Rename the data, if there
                string old_data_key = GetCurrentValuesHashKey0(path);
                // A tag that never received a value has no hash, so the rename is skipped;
                // When.Always lets the rename replace a hash already at the new key.
                if (redisDb.KeyExists(old_data_key, CommandFlags.PreferMaster))
                {
                    var new_data_key = RedisHelpers.GetCurrentValuesHashKey(path, defaultWorkspace);
                    redisDb.KeyRename(old_data_key, new_data_key, when: When.Always, flags: CommandFlags.PreferMaster);
                }

                // Delete the old path
                redisDb.KeyDelete(tag_json_key, CommandFlags.FireAndForget | CommandFlags.PreferMaster);
                // The old entries are removed last, after the metadata and values are in place;
                // with FireAndForget, neither removal is confirmed.
                redisDb.SetRemove(path_set_key, path, CommandFlags.FireAndForget | CommandFlags.PreferMaster);

                completedMigrations++;
            }
        }
        #endregion
    }
}
