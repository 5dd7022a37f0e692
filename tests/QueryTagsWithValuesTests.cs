/*
 * Creates seven tags under a random prefix once per process, then exercises the query endpoint's
 * filter, order, projection and paging against them. The Lazy seed reads the fixture that the
 * constructor stores in a static, so it can only be forced after an instance exists; each test
 * forces it by reading P. Names strips the prefix from the answered paths, so expectations are
 * written as short lists of suffixes. Most queries add a prefix clause, because the shared host
 * also holds tags from other tests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TagService.Tests
{
    /// <summary>Job 10: POST nitag/v2/query-tags-with-values (filter, order, projection, paging).</summary>
    [Collection("host")]
    public sealed class QueryTagsWithValuesTests
    {
        private const string Url = "nitag/v2/query-tags-with-values";

        /// <summary>Seven tags under one prefix, written once for the class; b.empty has no value.</summary>
        private static readonly Lazy<string> Seeded = new Lazy<string>(Seed);
        /// <summary>
        /// Static so that the static Seed can reach a client; each constructor overwrites it.
        /// </summary>
        private static HostFixture _seedFixture;

        private readonly HostFixture _fixture;

        public QueryTagsWithValuesTests(HostFixture fixture)
        {
            _fixture = fixture;
            _seedFixture = fixture;
        }

        private static string P => Seeded.Value;

        private static string Seed()
        {
            var client = _seedFixture.Client;
            // A random prefix isolates these tags, and Names relies on its length to cut the
            // suffixes.
            var prefix = "q" + Guid.NewGuid().ToString("N");
            // Time is the hour of each value's timestamp and fixes the TIMESTAMP order, from b.big
            // at 07 up to b.when at 12; b.empty has neither a time nor a value.
            var tags = new (string Path, string Type, string Extra, string Time, string Value)[]
            {
                ("a.temp", "DOUBLE", "\"keywords\":[\"k\"],\"properties\":{\"site\":\"a\"},\"collectAggregates\":true", "10", "21.5"),
                ("a.count", "INT", "\"keywords\":[\"k\"],\"properties\":{\"site\":\"b\"}", "09", "3"),
                ("a.name", "STRING", null, "11", "abc"),
                ("b.ok", "BOOLEAN", "\"properties\":{\"site\":\"a\"}", "08", "true"),
                ("b.when", "DATETIME", "\"keywords\":[\"k\"]", "12", "2024-01-01T00:00:00Z"),
                ("b.big", "UINT64", null, "07", "100"),
                ("b.empty", "DOUBLE", null, null, null),
            };
            foreach (var t in tags)
            {
                // Extra is spliced in after the type with a leading comma, so a null adds nothing.
                var extra = t.Extra == null ? "" : "," + t.Extra;
                client.Json("POST", "nitag/v2/tags", body: $"{{\"path\":\"{prefix}.{t.Path}\",\"type\":\"{t.Type}\"{extra}}}", expected: HttpStatusCode.Created);
            }
            // b.empty is skipped here, leaving it the only tag without a current value.
            foreach (var t in tags.Where(t => t.Value != null))
            {
                var value = $"{{\"timestamp\":\"2024-05-01T{t.Time}:00:00Z\",\"value\":{{\"type\":\"{t.Type}\",\"value\":\"{t.Value}\"}}}}";
                client.Json("PUT", $"nitag/v2/tags/{prefix}.{t.Path}/values/current", body: value, expected: HttpStatusCode.Accepted);
            }
            var all = JsonConvert.SerializeObject(new { filter = $"path == \"{prefix}.*\"" });
            // Writes answer 202 and are applied later, so seeding polls for up to 10 seconds until
            // six tags carry a current value.
            HostFixture.WaitFor(() => client.Json("POST", Url, body: all)["tags"].Count(t => t["current"].HasValues) == 6, TimeSpan.FromSeconds(10));
            return prefix;
        }

        private JToken Query(object body) => _fixture.Client.Json("POST", Url, body: JsonConvert.SerializeObject(body));

        /// <summary>The path suffixes (after the prefix) of the answered tags, space-separated.</summary>
        private static string Names(JToken answer) =>
            string.Join(" ", answer["tags"].Select(t => ((string)t["tag"]["path"]).Substring(P.Length + 1)));

        [Fact]
        public void QueryAnswersMatchingTagsWithCurrentValuesAndAggregates()
        {
            // An empty body applies no filter and answers every tag in the store in one page,
            // other tests' tags included.
            var everything = Query(new { });
            var mine = everything["tags"].Where(t => ((string)t["tag"]["path"]).StartsWith(P + ".")).ToList();
            Assert.Equal(7, mine.Count);
            Assert.Null((string)everything["next"]);

            // Only a.temp lies under .a., has keyword k and has site a.
            var answer = Query(new { filter = $"path == \"{P}.a.*\" && keywords.Contains(\"k\") && properties[\"site\"] == \"a\"" });
            var temp = Assert.Single(answer["tags"]);
            Assert.Equal(P + ".a.temp", (string)temp["tag"]["path"]);
            Assert.Equal("21.5", (string)temp["current"]["value"]["value"]);
            // a.temp alone collects aggregates and received a single value, so the count is 1 and
            // the average equals 21.5.
            Assert.Equal(1, (int)temp["aggregates"]["count"]);
            Assert.Equal(21.5, (double)temp["aggregates"]["avg"]);
        }

        /// <summary>
        /// The negated and != cases include tags with no keywords or no site property, so a missing
        /// entry counts as not matching; the wildcard path works on either side of ==.
        /// </summary>
        [Theory]
        [InlineData("keywords.Contains(\"k\")", "a.count a.temp b.when")]
        [InlineData("!keywords.Contains(\"k\")", "a.name b.big b.empty b.ok")]
        [InlineData("keywords.Contains(\"k\") == true", "a.count a.temp b.when")]
        [InlineData("keywords.Where(it == \"k\").Any()", "a.count a.temp b.when")]
        [InlineData("properties[\"site\"] == \"a\"", "a.temp b.ok")]
        [InlineData("properties[\"site\"] != \"a\"", "a.count a.name b.big b.empty b.when")]
        [InlineData("\"b\" == properties[\"site\"]", "a.count")]
        [InlineData("properties[\"site\"].StartsWith(\"b\")", "a.count")]
        [InlineData("path == \"{P}.b.*\"", "b.big b.empty b.ok b.when")]
        [InlineData("\"{P}.*.t*\" == path", "a.temp")]
        [InlineData("path != \"{P}.b.*\"", "a.count a.name a.temp")]
        [InlineData("path == \"{P}.a.name\" || properties[\"site\"] == \"a\"", "a.name a.temp b.ok")]
        public void FilterGuardsMissingKeywordsAndPropertiesAndMatchesWildcards(string filter, string expected)
        {
            // The prefix clause limits each case to the seeded tags; the {P} placeholders in the
            // inline data become the real prefix, which is known only at run time.
            var answer = Query(new { filter = $"path == \"{P}.*\" && ({filter.Replace("{P}", P)})" });
            Assert.Equal(expected, Names(answer));
        }

        /// <summary>
        /// PATH descending reverses the path order; VALUE puts the numbers first in numeric order
        /// (3, 21.5, 100), and b.empty, having no value, comes last in both directions; TIMESTAMP
        /// follows the hours 07 to 12, reversed when descending, with b.empty still last.
        /// </summary>
        [Theory]
        [InlineData("PATH", true, "b.when b.ok b.empty b.big a.temp a.name a.count")]
        [InlineData("VALUE", false, "a.count a.temp b.big a.name b.ok b.when b.empty")]
        [InlineData("VALUE", true, "b.big a.temp a.count a.name b.ok b.when b.empty")]
        [InlineData("TIMESTAMP", false, "b.big b.ok a.count a.temp a.name b.when b.empty")]
        [InlineData("TIMESTAMP", true, "b.when a.name a.temp a.count b.ok b.big b.empty")]
        public void OrderBySortsByPathValueOrTimestamp(string orderBy, bool descending, string expected)
        {
            var answer = Query(new { filter = $"path == \"{P}.*\"", orderBy, descending });
            Assert.Equal(expected, Names(answer));
        }

        [Fact]
        public void ProjectionAnswersOnlyItsFieldsWithNullWhereNoValue()
        {
            // Under b.* in path order, take 2 yields b.big and b.empty; b.empty has no current
            // value, so its projected value is null rather than missing.
            var answer = Query(new { filter = $"path == \"{P}.b.*\"", projection = "new(tag.path as path, current.value.value as value)", take = 2 });
            var expected = JArray.Parse($"[{{\"path\":\"{P}.b.big\",\"value\":\"100\"}},{{\"path\":\"{P}.b.empty\",\"value\":null}}]");
            Assert.True(JToken.DeepEquals(expected, answer["tags"]), answer.ToString());

            // A projection may also hold a constant such as DateTime.MinValue, which must
            // round-trip.
            answer = Query(new { filter = $"path == \"{P}.b.big\"", projection = "new(tag.path as path, DateTime.MinValue as since)" });
            Assert.Equal(DateTime.MinValue, (DateTime)answer["tags"][0]["since"]);
        }

        [Fact]
        public void ValueOrderComparesMixedNumbersWhateverTheServersCulture()
        {
            var culture = CultureInfo.DefaultThreadCurrentCulture;
            // de-DE writes decimals with a comma, so culture-bound parsing of 21.5 would misplace
            // it; the finally restores the process-wide default for later tests.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal("a.count a.temp b.big", Names(Query(new { filter = $"path == \"{P}.a.temp\" || path == \"{P}.a.count\" || path == \"{P}.b.big\"", orderBy = "VALUE" })));
            }
            finally
            {
                CultureInfo.DefaultThreadCurrentCulture = culture;
            }
        }

        /// <summary>
        /// Seven tags: take 3 gives pages of 3, 3 and 1, and take 7 fits them in one; -1 also
        /// answers all of them in one page, while -2 is rejected in BadQueryAnswersItsError.
        /// </summary>
        [Theory]
        [InlineData(3, 3)]
        [InlineData(7, 1)]
        [InlineData(-1, 1)]
        public void TakeAndContinuationTokenPageThroughAllTags(int take, int pages)
        {
            var names = new List<string>();
            string next = null;
            var count = 0;
            // The loop follows next until it is null; the cap of ten requests keeps an endless
            // chain of tokens from hanging the test.
            do
            {
                var answer = Query(new { filter = $"path == \"{P}.*\"", take, continuationToken = next });
                names.Add(Names(answer));
                next = (string)answer["next"];
                count++;
            }
            while (next != null && count < 10);
            Assert.Equal(pages, count);
            // The joined pages must equal the full path-ordered list, so pages neither overlap nor
            // skip tags.
            Assert.Equal("a.count a.name a.temp b.big b.empty b.ok b.when", string.Join(" ", names));
        }

        [Theory]
        [InlineData("{\"take\":-2}", "Tag.TakeOutsideOfRange")]
        [InlineData("{\"filter\":\"path ==\"}", "Tag.InvalidFilter")]
        [InlineData("{\"filter\":\"nosuch == 1\"}", "Tag.InvalidFilter")]
        [InlineData("{\"projection\":\"new(tag.nosuch as x)\"}", "Tag.InvalidProjection")]
        [InlineData("{\"projection\":\"new(tag.properties[\\\"site\\\"] as site)\"}", "Tag.InvalidProjection")]
        [InlineData("{\"continuationToken\":\"not base64!\"}", "Tag.InvalidContinuationToken")]
        public void BadQueryAnswersItsError(string body, string error)
        {
            // Reading P forces the one-time seed, although these request bodies never use the
            // prefix.
            _ = P;
            var (status, text) = _fixture.Client.Send("POST", Url, body: body);
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal(error, ApiClient.ErrorName(text));
        }
    }
}
