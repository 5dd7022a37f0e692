using StackExchange.Redis;
using NationalInstruments.Skyline.Shared.Helper;

namespace NationalInstruments.Skyline.TagIngestion
{
    internal static class RedisHelpers
    {
        internal const string Path = "Path";
        internal const string CurrentValue = "Current";
        internal const string Timestamp = "Timestamp";
        internal const string Aggregates = "Aggregates";

        internal const string Workspace = "Workspace";

        /// <summary>
        /// Values equal to this text are handled as null by IsNullOrEmpty, using an exact ordinal
        /// comparison.
        /// </summary>
        internal const string Null = "nil"; // Official Redis representation of null field

        internal const string Server = "localhost";

        internal static bool IsNullOrEmpty(string s)
        {
            return string.IsNullOrEmpty(s) || s.Equals(Null, System.StringComparison.Ordinal);
        }


        internal static string GetVersionKey()
        {
            return "tagInfoVersion:";
        }

        internal static string GetTagJsonRedisKey(string path, string workspace)
        {
            // The braces form a Redis cluster hash tag, so all tag records share one slot no
            // matter the workspace or path.
            return "tagInfoJson:{*tagInfoJson}:" + workspace + ":" + path;
        }

        internal static string GetPathSetKey(string workspace)
        {
            return "tagInfoPaths:" + workspace;
        }

        internal static string GetKeywordsSetRedisKey(string keyword, string workspace)
        {
            return "tagInfoKeywords:{*tagInfoKeywords}:" + workspace + ":" + keyword;
        }

        internal static string GetPropertiesSetRedisKey(string key, string value, string workspace)
        {
            return "tagInfoProperties:{*tagInfoProperties}:" + workspace + ":" + key + ":" + value;
        }

        internal static string GetCurrentValuesHashKey(string path, string workspace)
        {
            // Hash-tagging on the path puts each tag's current values in a slot of its own, so it
            // does not follow the workspace.
            return "tagInfoCurrentValues:{" + path + "}" + workspace + ":" + path;
        }

        internal static CommandFlags GetCommandFlags(bool allowStale)
        {
            // Stale reads use a replica when one is available and the master otherwise; fresh
            // reads use the master when it can be reached.
            if (allowStale)
            {
                return CommandFlags.PreferReplica;
            }
            else
            {
                return CommandFlags.PreferMaster;
            }
        }

        internal static string GetSelectionHashKey() => "tagSelection:";

        /// <summary>Get the redis key used for the expiration of a given selection id.</summary>
        /// <param name="id">The id of the selection</param>
        /// <returns>The expiration key for the given selection id.</returns>
        internal static string GetSelectionExpirationKey(string id) =>
            "tagSelectionExpiration:" + id;

        internal static string GetWriteThrottlingKey()
        {
            // The key changes every second because the timestamp is cut to whole seconds, giving
            // one throttling counter per second.
            return $"tagWriteThrottling.{System.DateTime.UtcNow.Trim(System.TimeSpan.TicksPerSecond)}";
        }
    }
}
