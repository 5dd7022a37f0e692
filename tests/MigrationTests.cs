/*
 * Restarts the shared host on a flushed Redis seeded with records in the old key layout, then
 * checks through HTTP and direct Redis reads where those records end up. RestartOn passes a
 * seeding action to the fixture's restart, so seeding runs after the flush and before the host
 * starts again, and the version key is written after the records. The migration runs by itself
 * once the host starts, so tests call WaitForVersion2 before reading, and Get also retries until
 * the route answers OK. The version-2 case instead pauses and checks that nothing moved.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Newtonsoft.Json.Linq;
using StackExchange.Redis;
using Xunit;

namespace TagService.Tests
{
    /// <summary>
    /// Job 18: TagInfo migrates stored version 0 and 1 tags into the global default workspace at
    /// start. Each test restarts the shared host on a flushed Redis seeded with old records.
    /// </summary>
    [Collection("host")]
    public sealed class MigrationTests
    {
        /// <summary>
        /// Key holding the stored schema version; tests wait for it to read 2 once the migration
        /// has finished.
        /// </summary>
        private const string Version = "tagInfoVersion:";
        /// <summary>
        /// Old-layout set of tag paths; after migration it should hold only records that failed to
        /// parse.
        /// </summary>
        private const string OldPaths = "tagInfoPaths:";
        private readonly HostFixture _fixture;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own id, and its paths
        /// and keywords cannot collide with other tests sharing the host.
        /// </summary>
        private readonly string _id = Guid.NewGuid().ToString("N");

        public MigrationTests(HostFixture fixture)
        {
            _fixture = fixture;
        }

        private IDatabase Db => _fixture.Db;

        /// <summary>
        /// The braced text is a Redis cluster hash tag, so every old JSON record hashes to one
        /// slot, while OldValues braces the path itself so each tag's value hash is placed by its
        /// path.
        /// </summary>
        private static string OldJson(string path) => "tagInfoJson:{*tagInfoJson}" + path;

        private static string OldValues(string path) => "tagInfoCurrentValues:{" + path + "}" + path;

        private static string OldKeyword(string keyword) => "tagInfoKeywords:{*tagInfoKeywords}" + keyword;

        /// <summary>
        /// Doubled braces in the interpolated string emit literal braces, giving
        /// tagInfoProperties:{*tagInfoProperties}:key:value.
        /// </summary>
        private static string OldProperty(string key, string value) => $"tagInfoProperties:{{*tagInfoProperties}}:{key}:{value}";

        /// <summary>Flushes Redis, lets the action seed old records at the given version, starts the host again.</summary>
        private void RestartOn(int? version, Action seed)
        {
            _fixture.Restart(() =>
            {
                // The flush goes to the one non-replica server, and Single throws if there is not
                // exactly one.
                _fixture.Redis.GetServers().Single(s => !s.IsReplica).FlushAllDatabases();
                seed();
                // Null leaves the version key unset, which is the case the first test calls
                // version 0.
                if (version != null)
                {
                    Db.StringSet(Version, version.Value);
                }
            });
        }

        /// <summary>
        /// Writes the path into the old path set and the JSON under the old JSON key; with a
        /// keyword it also adds the path to that keyword's old set, which the migration is expected
        /// to move.
        /// </summary>
        private void SeedTag(string path, string json, string keyword = null)
        {
            Db.SetAdd(OldPaths, path);
            Db.StringSet(OldJson(path), json);
            if (keyword != null)
            {
                Db.SetAdd(OldKeyword(keyword), path);
            }
        }

        /// <summary>
        /// Polls for up to 30 seconds until version 2 is stored; every test except the version-2
        /// one calls it before reading.
        /// </summary>
        private void WaitForVersion2() => HostFixture.WaitFor(() => (int)Db.StringGet(Version) == 2, TimeSpan.FromSeconds(30));

        /// <summary>GET that waits out replica lag after the restart.</summary>
        private JToken Get(string url)
        {
            // Retries for up to 5 seconds until the route answers OK, then reads the body once
            // more; tags expected to be absent are therefore read with Send instead.
            HostFixture.WaitFor(() => _fixture.Client.Send("GET", url).Status == HttpStatusCode.OK, TimeSpan.FromSeconds(5));
            return _fixture.Client.Json("GET", url);
        }

        [Fact]
        public void SeededVersion0TagIsServedFromDefaultWorkspaceWithValuesAndKeywords()
        {
            var path = _id + ".temp";
            RestartOn(null, () =>
            {
                // The old record spells the type in capitals, DOUBLE, which must be served as
                // Double.
                SeedTag(path, $"{{\"path\":\"{path}\",\"type\":\"DOUBLE\",\"properties\":{{\"units\":\"C\"}},\"keywords\":[\"{_id}\"],\"collectAggregates\":true}}", _id);
                var aggregates = new MemoryStream();
                using (var writer = new BinaryWriter(aggregates))
                {
                    // Aggregates blob: an int count of 3 followed by three doubles; the assertions
                    // below expect count 3 and minimum 1 read back from it.
                    writer.Write(3);
                    writer.Write(2.0);
                    writer.Write(1.0);
                    writer.Write(3.0);
                }
                // Old values hash: the timestamp is stored as DateTime ticks in text and the
                // current value as text.
                Db.HashSet(OldValues(path), new[]
                {
                    new HashEntry("Path", path),
                    new HashEntry("Timestamp", new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks.ToString()),
                    new HashEntry("Current", "3"),
                    new HashEntry("Aggregates", aggregates.ToArray()),
                });
            });
            WaitForVersion2();

            var tag = Get("nitag/v2/tags/" + path);
            Assert.Equal("Double", (string)tag["type"]);
            Assert.Equal("ws-default", (string)tag["workspace"]);
            Assert.Equal(_id, (string)tag["keywords"].Single());
            Assert.Equal("C", (string)tag["properties"]["units"]);

            var values = Get($"nitag/v2/tags/{path}/values");
            Assert.Equal("3", (string)values["value"]["value"]["value"]);
            // DateTime equality compares ticks only, so the unspecified-kind expected value
            // matches the UTC-converted read when both denote the same instant.
            Assert.Equal(new DateTime(2024, 1, 1), ((DateTime)values["value"]["timestamp"]).ToUniversalTime());
            Assert.Equal(3, (int)values["aggregate"]["count"]);
            Assert.Equal("1", (string)values["aggregate"]["minimum"]);

            // The keyword query shows that the keyword set moved as well as the JSON.
            var found = Get("nitag/v2/tags?keywords=" + _id);
            Assert.Equal(path, (string)found["tags"].Single()["path"]);
        }

        /// <summary>
        /// Version 0 rewrites the old type names, version 1 moves the record, its keyword, property
        /// and value keys; old-format keyword and property keys and selections are dropped, and a
        /// record that does not parse is skipped by each step and stays where it was.
        /// </summary>
        [Theory]
        [InlineData(0, "INT", "Int")]
        [InlineData(0, "STRING", "String")]
        [InlineData(1, "Int", "Int")]
        public void StepsFromStoredVersionMoveTagsAndSkipUnparsableRecords(int version, string storedType, string type)
        {
            var path = _id + ".a";
            var bad = _id + ".bad";
            RestartOn(version, () =>
            {
                SeedTag(path, $"{{\"path\":\"{path}\",\"type\":\"{storedType}\",\"properties\":{{\"site\":\"B\"}},\"keywords\":[\"{_id}\"],\"collectAggregates\":false}}", _id);
                Db.SetAdd(OldProperty("site", "B"), path);
                // A keyword set whose member has no record; the migration must still drop this old
                // key.
                Db.SetAdd(OldKeyword("orphan"), "gone");
                Db.HashSet(OldValues(path), new[] { new HashEntry("Path", path), new HashEntry("Current", "42") });
                // Truncated JSON that cannot parse: each step skips it, so it keeps its old
                // path-set entry and JSON key.
                SeedTag(bad, "{\"path\":\"" + bad + "\",\"type\":");
                // An old-format selection hash, which the migration is expected to delete.
                Db.HashSet("tagSelection:", "old", "{}");
            });
            WaitForVersion2();

            var tag = Get("nitag/v2/tags/" + path);
            Assert.Equal(type, (string)tag["type"]);
            Assert.Equal("B", (string)tag["properties"]["site"]);
            Assert.Equal("42", (string)Get($"nitag/v2/tags/{path}/values")["value"]["value"]["value"]);
            // In the new layout the path, keyword and property sets are keyed by workspace.
            Assert.True(Db.SetContains("tagInfoPaths:ws-default", path));
            Assert.True(Db.SetContains($"tagInfoKeywords:{{*tagInfoKeywords}}:ws-default:{_id}", path));
            Assert.True(Db.SetContains("tagInfoProperties:{*tagInfoProperties}:ws-default:site:B", path));
            // DoesNotContain(true, …) passes only when KeyExists is false for all six old keys.
            Assert.DoesNotContain(true, new RedisKey[] { OldJson(path), OldValues(path), OldKeyword(_id), OldKeyword("orphan"), OldProperty("site", "B"), "tagSelection:" }.Select(k => Db.KeyExists(k)));

            // The unparsable record is the only path left in the old set.
            Assert.Equal(new RedisValue[] { bad }, Db.SetMembers(OldPaths));
            Assert.True(Db.KeyExists(OldJson(bad)));
            // Send rather than Get, because Get would keep waiting for an OK that never comes.
            Assert.Equal(HttpStatusCode.NotFound, _fixture.Client.Send("GET", "nitag/v2/tags/" + bad).Status);
        }

        [Fact]
        public void AtVersion2TheStoredRecordsAreLeftAlone()
        {
            var path = _id + ".old";
            RestartOn(2, () => SeedTag(path, $"{{\"path\":\"{path}\",\"type\":\"DOUBLE\",\"keywords\":[\"{_id}\"]}}", _id));

            // At version 2 there is no version change to wait on, so a fixed pause gives the host
            // time in which a migration would have run.
            Thread.Sleep(1000);
            Assert.Equal(HttpStatusCode.NotFound, _fixture.Client.Send("GET", "nitag/v2/tags/" + path).Status);
            Assert.Contains("DOUBLE", (string)Db.StringGet(OldJson(path)));
            Assert.True(Db.KeyExists(OldKeyword(_id)));
            Assert.Equal(2, (int)Db.StringGet(Version));
        }
    }
}
