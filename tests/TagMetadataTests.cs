/*
 * xUnit tests for tag metadata: creating, replacing, merging, reading, listing, counting and
 * deleting tags through the v1, v2 and RPC HTTP routes, and through request and broadcast messages
 * sent over the host's message broker. xUnit builds a new instance for each test case, so _id
 * gives every case its own path prefix, and P puts each tag under it. Put creates a tag through
 * the workspace route, Get reads it back, and Bus sends a message with an API key and checks the
 * reply type. Several tests check the fixture's database directly or listen for broadcasts to
 * prove that side effects took place, not just that the status codes came back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagInfoMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TagService.Tests
{
    /// <summary>Jobs 3, 4, 5, 6, 12 and 16: tag metadata over HTTP and over the bus.</summary>
    [Collection("host")]
    public sealed class TagMetadataTests
    {
        /// <summary>
        /// Body of a current-value write, used by tests that need a stored value before they delete
        /// a tag or change its aggregates.
        /// </summary>
        private const string Value = "{\"timestamp\":\"2024-01-01T00:00:00Z\",\"value\":{\"type\":\"DOUBLE\",\"value\":\"3.5\"}}";
        /// <summary>
        /// Upper bound for every poll of asynchronous results in this class.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        private readonly HostFixture _fixture;
        /// <summary>
        /// A fresh "t" plus 32 hex digits for each test case, so paths, keywords and wildcard
        /// queries built from it match only that case's tags.
        /// </summary>
        private readonly string _id = "t" + Guid.NewGuid().ToString("N");

        public TagMetadataTests(HostFixture fixture)
        {
            _fixture = fixture;
        }

        private ApiClient Client => _fixture.Client;

        /// <summary>
        /// For example P("merge") gives "t&lt;hex&gt;.merge", the same prefix that the wildcard
        /// queries below use.
        /// </summary>
        private string P(string name) => _id + "." + name;

        private static string J(object body) => JsonConvert.SerializeObject(body);

        /// <summary>
        /// Keywords come back in no order these tests rely on, so they are sorted before being
        /// compared.
        /// </summary>
        private static string[] Sorted(JToken list) => list.Select(t => (string)t).OrderBy(s => s).ToArray();

        /// <summary>
        /// Always expects Created, so it can only make new tags; replacing an existing tag through
        /// this route answers NoContent instead.
        /// </summary>
        private void Put(string path, object body, string workspace = "ws-default") =>
            Client.Json("PUT", $"nitag/v2/tags/{workspace}/{path}", body: J(body), expected: HttpStatusCode.Created);

        private JToken Get(string path, string workspace = "ws-default") => Client.Json("GET", $"nitag/v2/tags/{workspace}/{path}");

        private string[] Paths(JToken list) => list["tags"].Select(t => (string)t["path"]).ToArray();

        /// <summary>
        /// Sets the caller's API key in the header, sends the message through the broker and
        /// returns the reply, typed as T.
        /// </summary>
        private T Bus<T>(GenericMessage message, string apiKey = "admin-key") where T : GenericResponse
        {
            message.Header.ApiKey = apiKey;
            // IsAssignableFrom fails the test when the reply is not a T, for example when an error
            // reply of another type comes back.
            return Assert.IsAssignableFrom<T>(_fixture.Host.Broker.Request(message, 10000));
        }

        [Fact]
        public void PostV2CreatesTheTagThenMergesIntoIt()
        {
            var path = P("merge");
            // The type is given as "double" here and as "DOUBLE" next; both map to "Double", so
            // the type name match ignores case.
            Client.Json("POST", "nitag/v2/tags", body: J(new { path, type = "double", keywords = new[] { "a" }, properties = new { p = "1" }, collectAggregates = true }), expected: HttpStatusCode.Created);
            // Posting to an existing tag merges into it and still answers Created: keywords and
            // properties are joined, and collectAggregates stays true although the second body
            // leaves it out.
            Client.Json("POST", "nitag/v2/tags", body: J(new { path, type = "DOUBLE", keywords = new[] { "b" }, properties = new { q = "2" } }), expected: HttpStatusCode.Created);

            var tag = Get(path);
            Assert.Equal("Double", (string)tag["type"]);
            Assert.Equal(new[] { "a", "b" }, Sorted(tag["keywords"]));
            Assert.Equal(new[] { "p", "q" }, ((JObject)tag["properties"]).Properties().Select(p => p.Name).OrderBy(n => n));
            Assert.True((bool)tag["collectAggregates"]);
        }

        [Theory]
        [InlineData("nitag/v2/tags/{0}", "ws-default")]
        [InlineData("nitag/v2/tags/ws-lab/{0}", "ws-lab")]
        public void PutAnswers201ForANewTagAnd204ForAReplacedOne(string url, string workspace)
        {
            var path = P("put");
            url = url.Replace("{0}", path);
            // The first PUT creates the tag (201), and the second replaces it (204) with no
            // properties, so the stored properties end up empty and the keywords become just "b".
            Client.Json("PUT", url, body: J(new { type = "INT", keywords = new[] { "a" }, properties = new { p = "1" } }), expected: HttpStatusCode.Created);
            Client.Json("PUT", url, body: J(new { path, type = "INT", keywords = new[] { "b" } }), expected: HttpStatusCode.NoContent);

            var tag = Get(path, workspace);
            Assert.Equal(new[] { "b" }, Sorted(tag["keywords"]));
            Assert.Empty((JObject)tag["properties"]);
        }

        [Fact]
        public void V1RoutesTakeATagBodyAndPostRefusesAnExistingTag()
        {
            var path = P("v1");
            Client.Json("POST", "nitag/v1/tags", body: J(new { path, type = "INT" }), expected: HttpStatusCode.Created);
            // Unlike the v2 POST, which merges, the v1 POST refuses a path that already exists.
            var (status, body) = Client.Send("POST", "nitag/v1/tags", body: J(new { path, type = "INT" }));
            Assert.Equal((HttpStatusCode.Conflict, "Tag.TagAlreadyExistsInWorkspace"), (status, ApiClient.ErrorName(body)));

            Client.Json("POST", "nitag/v1/tags/" + P("v1b"), body: J(new { path = P("v1b"), type = "BOOLEAN" }), expected: HttpStatusCode.Created);
            Assert.Equal(HttpStatusCode.Conflict, Client.Send("POST", "nitag/v1/tags/" + P("v1b"), body: J(new { path = P("v1b"), type = "BOOLEAN" })).Status);

            // The v1 PUT replaces an existing tag (NoContent) and creates a missing one (Created).
            Client.Json("PUT", "nitag/v1/tags", body: J(new { path, type = "INT", keywords = new[] { "k" } }), expected: HttpStatusCode.NoContent);
            Client.Json("PUT", "nitag/v1/tags", body: J(new { path = P("v1c"), type = "STRING" }), expected: HttpStatusCode.Created);
            Assert.Equal(new[] { "k" }, Sorted(Get(path)["keywords"]));
            Assert.Equal("String", (string)Get(P("v1c"))["type"]);
        }

        [Theory]
        [InlineData("PUT", "nitag/v2/tags/{0}", "{\"path\":\"other\",\"type\":\"INT\"}", 400, "Tag.TagPathInRequestDoesNotMatchUrl")]
        [InlineData("POST", "nitag/v1/tags/{0}", "{\"path\":\"other\",\"type\":\"INT\"}", 400, "Tag.TagPathInRequestDoesNotMatchUrl")]
        [InlineData("PUT", "nitag/v2/tags/ws-lab/{0}", "{\"type\":\"INT\",\"workspace\":\"ws-default\"}", 400, "Tag.WorkspaceInRequestDoesNotMatchUrl")]
        [InlineData("PUT", "nitag/v2/tags/{0}", "{\"type\":\"STRING\"}", 409, "Tag.ConflictingTagTypes")]
        [InlineData("PUT", "nitag/v1/tags", "{\"path\":\"{0}\",\"type\":\"STRING\"}", 409, "Tag.ConflictingTagTypes")]
        [InlineData("POST", "nitag/v2/tags", "{\"path\":\"{0}\",\"type\":\"STRING\"}", 409, "Tag.ConflictingTagTypes")]
        [InlineData("PUT", "nitag/v2/tags/{0}", "{\"type\":\"INT\"}", 401, "WebServices.Unauthorized", "reader-key")]
        [InlineData("PUT", "nitag/v2/tags/ws-archive/{0}", "{\"type\":\"INT\"}", 409, "Skyline.WorkspaceDisabled")]
        public void CreateOrReplaceAnswersItsErrors(string method, string url, string body, int status, string error, string apiKey = "admin-key")
        {
            var path = P("err");
            // Each case starts from an existing INT tag, so the type conflicts and the refused
            // requests can be checked against it.
            Put(path, new { type = "INT" });

            var (got, text) = Client.Send(method, url.Replace("{0}", path), apiKey, body.Replace("{0}", path));
            Assert.Equal(((HttpStatusCode)status, error), (got, ApiClient.ErrorName(text)));
            // After every refused request the tag is still INT, so a rejected request leaves the
            // stored tag unchanged.
            Assert.Equal("Int", (string)Get(path)["type"]);
        }

        [Fact]
        public void ReplacingATagDropsItsOldIndexEntriesButKeepsReservedProperties()
        {
            var path = P("idx");
            // The keyword includes _id so that no other tag shares it; nitagRetention is a
            // reserved property the replace body leaves out.
            Put(path, new { type = "DOUBLE", keywords = new[] { "old" + _id }, properties = new Dictionary<string, string> { ["p"] = "old", ["nitagRetention"] = "COUNT" } });
            Client.Json("PUT", "nitag/v2/tags/" + path, body: J(new { type = "DOUBLE", collectAggregates = true, keywords = new[] { "new" }, properties = new { p = "new" } }), expected: HttpStatusCode.NoContent);

            // The empty result shows that replacing removed the old keyword's index entry, not
            // just the keyword in the stored tag.
            Assert.Empty(Paths(Client.Json("GET", $"nitag/v2/tags?keywords=old{_id}")));
            Assert.Empty(Paths(Client.Json("GET", $"nitag/v2/tags?path={path}&properties=p=old")));
            // The filter asks for two properties at once; the tag matches only if the replace kept
            // the reserved nitagRetention beside the new p.
            var kept = Client.Json("GET", $"nitag/v2/tags?path={path}&properties=nitagRetention=COUNT,p=new")["tags"].Single();
            Assert.Equal("COUNT", (string)kept["properties"]["nitagRetention"]);
        }

        [Theory]
        [InlineData(true, new[] { "a", "b" }, 2)]
        [InlineData(false, new[] { "b" }, 1)]
        public void UpdateTagsMergesOrReplacesKeywordsAndProperties(bool merge, string[] keywords, int properties)
        {
            var path = P("upd");
            Client.Json("POST", "nitag/v2/update-tags", body: J(new { tags = new[] { new { path, type = "INT", keywords = new[] { "a" }, properties = new { p = "1" } } } }), expected: HttpStatusCode.Created);
            // With merge true the tag ends up with keywords a and b and properties p and q (2);
            // with merge false the second write replaces the tag, which is left with keyword b and
            // property q (1).
            Client.Json("POST", "nitag/v2/update-tags", body: J(new { tags = new[] { new { path, type = "INT", keywords = new[] { "b" }, properties = new { q = "2" } } }, merge }), expected: HttpStatusCode.Created);

            var tag = Get(path);
            Assert.Equal(keywords, Sorted(tag["keywords"]));
            Assert.Equal(properties, ((JObject)tag["properties"]).Count);
            // This query finds the tag by the old keyword a and property p=1 only when merging, so
            // replacing also drops the old index entries.
            Assert.Equal(merge ? 1 : 0, Paths(Client.Json("GET", $"nitag/v2/tags?path={path}&keywords=a&properties=p=1")).Length);
        }

        [Fact]
        public void UpdateTagsWritesTheGoodTagsAndAnswers200WithAnErrorPerBadTag()
        {
            var clash = P("clash");
            Put(clash, new { type = "INT" });

            // The batch holds one good tag, a type clash, a wildcard path and a tag in a disabled
            // workspace.
            var (status, body) = Client.Send("POST", "nitag/v2/update-tags", body: J(new
            {
                tags = new object[]
                {
                    new { path = P("good"), type = "INT" },
                    new { path = clash, type = "DOUBLE" },
                    new { path = P("bad*"), type = "INT" },
                    new { path = P("old"), type = "INT", workspace = "ws-archive" },
                },
            }));

            // A partly failed batch still answers 200; the failures come as innerErrors in the
            // order of the request, each with the failing path as resourceId, and the good tag is
            // written.
            Assert.Equal(HttpStatusCode.OK, status);
            var inner = JObject.Parse(body)["error"]["innerErrors"];
            Assert.Equal(new[] { "Tag.ConflictingTagTypes", "Tag.TagPathCannotContainAWildcard", "Skyline.WorkspaceDisabled" }, inner.Select(e => (string)e["name"]));
            Assert.Equal(new[] { clash, P("bad*"), P("old") }, inner.Select(e => (string)e["resourceId"]));
            Assert.Equal("Int", (string)Get(P("good"))["type"]);
        }

        [Fact]
        public void RpcCreateAddsNewTagsAndRefusesTheBatchWithAnExistingTag()
        {
            var a = P("rpc-a");
            // RPC create answers Accepted and honours a workspace set per tag, here ws-lab for the
            // second tag.
            Client.Json("POST", "nitag/v1/tags-rpc/create", body: J(new { tags = new object[] { new { path = a, type = "INT" }, new { path = P("rpc-b"), type = "DOUBLE", workspace = "ws-lab" } } }), expected: HttpStatusCode.Accepted);
            Assert.Equal("Double", (string)Get(P("rpc-b"), "ws-lab")["type"]);

            var (status, body) = Client.Send("POST", "nitag/v1/tags-rpc/create", body: J(new { tags = new[] { new { path = P("rpc-c"), type = "INT" }, new { path = a, type = "INT" } } }));
            Assert.Equal((HttpStatusCode.Conflict, "Tag.TagAlreadyExistsInWorkspace"), (status, ApiClient.ErrorName(body)));
            // The batch holding an existing tag is refused as a whole: the new tag rpc-c in the
            // same batch is not created.
            Assert.Equal(HttpStatusCode.NotFound, Client.Send("GET", "nitag/v2/tags/" + P("rpc-c")).Status);
        }

        [Fact]
        public void RpcUpdateRewritesExistingTagsAndRefusesAMissingOne()
        {
            var path = P("rpc-u");
            Put(path, new { type = "INT", keywords = new[] { "a" } });
            Client.Json("POST", "nitag/v1/tags-rpc/update", body: J(new { tags = new[] { new { path, type = "INT", keywords = new[] { "b" } } } }), expected: HttpStatusCode.Accepted);
            Assert.Equal(new[] { "b" }, Sorted(Get(path)["keywords"]));

            // RPC update refuses a tag that does not exist instead of creating it.
            var (status, body) = Client.Send("POST", "nitag/v1/tags-rpc/update", body: J(new { tags = new[] { new { path = P("none"), type = "INT" } } }));
            Assert.Equal((HttpStatusCode.NotFound, "Tag.NoSuchTagInWorkspace"), (status, ApiClient.ErrorName(body)));
        }

        [Theory]
        [InlineData("nitag/v2/tags/{0}", "admin-key", 200, null)]
        [InlineData("nitag/v1/tags/ws-default/{0}?_dc=1&responseFormat=json", "reader-key", 200, null)]
        [InlineData("nitag/v2/tags/ws-lab/{0}", "admin-key", 404, "Tag.NoSuchTagInWorkspace")]
        [InlineData("nitag/v2/tags/ws-lab/{0}", "reader-key", 401, "WebServices.Unauthorized")]
        [InlineData("nitag/v2/tags/{0}?bogus=1", "admin-key", 400, "WebServices.UnknownQueryParameter")]
        [InlineData("nitag/v2/tags/{0}?responseFormat=csv&bogus=1", "admin-key", 400, "WebServices.UnknownQueryParameter")]
        [InlineData("nitag/v2/tags/{0}?responseFormat=xml", "admin-key", 400, "WebServices.InvalidValueForQueryParameter")]
        public void GetTagAnswersTheTagOrItsError(string url, string apiKey, int status, string error)
        {
            var path = P("get");
            Put(path, new { type = "UINT64" });

            // The error cases show that a reader key may read ws-default but not ws-lab, that an
            // unknown parameter is refused even alongside a valid responseFormat, and that the v1
            // route accepts _dc and responseFormat=json.
            var (got, body) = Client.Send("GET", url.Replace("{0}", path), apiKey);
            var json = JObject.Parse(body);
            Assert.Equal((HttpStatusCode)status, got);
            // A successful reply has no error property, so the null-conditional chain yields null,
            // which matches the null expected for the 200 cases.
            Assert.Equal(error, (string)json["error"]?["name"]);
            if (error == null)
            {
                // The type is created as "UINT64" and reported as "UInt64".
                Assert.Equal($"{path} ws-default UInt64", $"{json["path"]} {json["workspace"]} {json["type"]}");
            }
        }

        [Fact]
        public void GetTagAsCsvAnswersTheHeaderAndARowWithPropertyColumns()
        {
            var path = P("csv");
            // The two nitag properties are reserved, so they fill the Retention columns and do not
            // get property columns of their own; only unit becomes an extra column.
            Put(path, new { type = "DOUBLE", keywords = new[] { "x", "y" }, properties = new Dictionary<string, string> { ["unit"] = "C", ["nitagRetention"] = "COUNT", ["nitagMaxHistoryCount"] = "5" } });

            var (status, body) = Client.Send("GET", $"nitag/v2/tags/ws-default/{path}?responseFormat=CSV");
            Assert.Equal(HttpStatusCode.OK, status);
            // TrimEnd drops the final newline and each line loses any '\r', so both LF and CRLF
            // output give exactly two lines.
            var lines = body.TrimEnd().Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
            Assert.Equal("Path,Workspace,Type,Last Updated,Current Value,Min,Max,Mean,Count,Retention,Retention Max Count,Retention Days,Keywords,unit", lines[0]);
            // With no stored value, the time, value, aggregate and retention-days columns are
            // empty. The workspace shows as "Default", retention COUNT as "Count", and the
            // keywords x and y are quoted because their joined form holds a comma.
            Assert.Equal($"{path},Default,Double,,,,,,,Count,5,,\"x,y\",C", lines[1]);
            Assert.Equal(2, lines.Length);
        }

        [Fact]
        public void ListFiltersByPathKeywordsPropertiesAndWorkspacesAndPages()
        {
            for (var i = 1; i <= 4; i++)
            {
                // For i = 1 to 4, odd i gets keyword "odd" and property n=1, and even i gets
                // "even" and n=0; l5 goes to ws-lab with neither.
                Put(P("l" + i), new { type = "INT", keywords = new[] { i % 2 == 1 ? "odd" : "even" }, properties = new { n = (i % 2).ToString() } });
            }
            Put(P("l5"), new { type = "INT" }, "ws-lab");

            // Only ws-default is searched, so l1 to l4 give a total of 4; in path order, skipping
            // 1 and taking 2 gives l2 and l3.
            var page = Client.Json("GET", $"nitag/v2/tags?path={_id}.l*&skip=1&take=2");
            Assert.Equal(4, (int)page["totalCount"]);
            Assert.Equal(new[] { P("l2"), P("l3") }, Paths(page));
            // A comma-separated path list combined with keyword and property filters: l1 and l3
            // are the only odd ones among l1 to l3.
            Assert.Equal(new[] { P("l1"), P("l3") }, Paths(Client.Json("GET", $"nitag/v2/tags?path={P("l1")},{P("l2")},{P("l3")}&keywords=odd&properties=n=1")));
            Assert.Equal(5, (int)Client.Json("GET", $"nitag/v2/tags?path={_id}.*&workspace=ws-default,ws-lab")["totalCount"]);
            // With every workspace searched, l1 to l4 come before l5, so skipping 4 leaves only
            // l5; skipping 3 and taking 2 below gives l4 and l5.
            Assert.Equal(new[] { P("l5") }, Paths(Client.Json("GET", $"nitag/v2/tags?path={_id}.*&workspace=*&skip=4")));
            Assert.Equal(new[] { P("l4"), P("l5") }, Paths(Client.Json("GET", $"nitag/v2/tags?path={_id}.*&workspace=ws-default,ws-lab&skip=3&take=2")));
        }

        [Theory]
        [InlineData("skip=-1", "WebServices.SkipMustBePositive")]
        [InlineData("take=x", "WebServices.TakeMustBePositive")]
        [InlineData("properties=a=1,n", "WebServices.MalformedProperty")]
        [InlineData("path=a&bogus=1", "WebServices.UnknownQueryParameter")]
        public void ListRejectsBadParameters(string query, string error)
        {
            // A non-numeric take is reported like a negative one, and the second property entry
            // "n" is refused for having no "=".
            var (status, body) = Client.Send("GET", "nitag/v2/tags?" + query);
            Assert.Equal((HttpStatusCode.BadRequest, error), (status, ApiClient.ErrorName(body)));
        }

        [Fact]
        public void CountAnswersTheTagsVisibleToTheCallerPerWorkspaceList()
        {
            // The count route answers a bare number, which is cast straight to int.
            int Count(string query, string apiKey = "admin-key") => (int)Client.Json("GET", "nitag/v2/tags-count" + query, apiKey);
            var queries = new[] { "", "?workspace=ws-lab", "?workspace=ws-default,ws-lab", "?workspace=*" };
            // Counts are taken before and after, so tags made by other tests in the same
            // workspaces do not affect the differences.
            var before = queries.Select(q => Count(q)).ToArray();

            Put(P("c1"), new { type = "INT" });
            Put(P("c2"), new { type = "INT" }, "ws-lab");
            Put(P("c3"), new { type = "INT" }, "ws-lab");

            // One tag is added to ws-default and two to ws-lab: no workspace parameter counts
            // ws-default only (+1), ws-lab alone gives +2, and both or "*" give +3.
            Assert.Equal(new[] { before[0] + 1, before[1] + 2, before[2] + 3, before[3] + 3 }, queries.Select(q => Count(q)));
            // The reader key sees the same ws-default count as the admin key but none of ws-lab.
            Assert.Equal((before[0] + 1, 0), (Count("", "reader-key"), Count("?workspace=ws-lab", "reader-key")));
        }

        [Theory]
        [InlineData("nitag/v2/tags/{0}", "ws-default")]
        [InlineData("nitag/v1/tags/ws-lab/{0}", "ws-lab")]
        public void DeleteRemovesTheTagItsIndexEntriesAndValues(string url, string workspace)
        {
            var path = P("del");
            url = url.Replace("{0}", path);
            Put(path, new { type = "DOUBLE", keywords = new[] { "dk" }, properties = new { dp = "1" } }, workspace);
            Client.Json("PUT", $"nitag/v2/tags/{workspace}/{path}/values/current", body: Value, expected: HttpStatusCode.Accepted);
            var db = _fixture.Db;
            var values = $"tagInfoCurrentValues:{{{path}}}{workspace}:{path}";
            // The value write is only accepted, so the test waits for its key to appear first;
            // without this wait the false check after the delete would also pass for a value that
            // was never stored.
            HostFixture.WaitFor(() => db.KeyExists(values), Wait);

            Client.Json("DELETE", url);

            Assert.False(db.KeyExists(values));
            // The keyword, property and path index entries are checked in the database directly,
            // so the test shows that the delete removed them from the index and not only from the
            // API's answers.
            Assert.False(db.SetContains($"tagInfoKeywords:{{*tagInfoKeywords}}:{workspace}:dk", path));
            Assert.False(db.SetContains($"tagInfoProperties:{{*tagInfoProperties}}:{workspace}:dp:1", path));
            Assert.False(db.SetContains("tagInfoPaths:" + workspace, path));
            var (status, body) = Client.Send("GET", url);
            Assert.Equal((HttpStatusCode.NotFound, "Tag.NoSuchTagInWorkspace"), (status, ApiClient.ErrorName(body)));
        }

        [Theory]
        [InlineData("reader-key", "", 200, null)]
        [InlineData("admin-key", "ws-archive/", 409, "Skyline.WorkspaceDisabled")]
        [InlineData("admin-key", "ws-none/", 404, "Skyline.UnknownWorkspace")]
        public void DeleteLeavesTheTagWhenTheCallerOrWorkspaceMayNotDelete(string apiKey, string workspace, int status, string error)
        {
            var path = P("keep");
            Put(path, new { type = "INT" });

            var (got, body) = Client.Send("DELETE", $"nitag/v2/tags/{workspace}{path}", apiKey);
            // A 200 comes with an empty body, which is mapped to a null error name; in every case,
            // including the reader key's 200, the tag is still there afterwards.
            Assert.Equal(((HttpStatusCode)status, error), (got, string.IsNullOrEmpty(body) ? null : ApiClient.ErrorName(body)));
            Assert.Equal(path, (string)Get(path)["path"]);
        }

        [Fact]
        public void BusCreateAndDeleteReachTheBroadcastSubscribers()
        {
            // The probe starts before the create and the delete so that neither broadcast can be
            // missed; using disposes it when the test ends.
            using var listener = BroadcastProbe.Start(_fixture.Host.Broker, typeof(TagInfoTagMetadataUpdatedBroadcast), typeof(TagInfoDeletedTagsBroadcast));
            var path = P("bus");

            Assert.Null(Bus<GenericResponse>(new TagInfoCreateTagRoutedMessage(new Tag { Path = path, Type = DataType.Int, Keywords = new List<string> { "k" } })).Error);
            Assert.Equal(new[] { "k" }, Sorted(Get(path)["keywords"]));
            // A null workspace on the bus delete means the default workspace, as the broadcast
            // checks below expect.
            Assert.Null(Bus<GenericResponse>(new TagInfoDeleteTagsRoutedMessage(new List<string> { path }, null)).Error);

            listener.WaitFor<TagInfoDeletedTagsBroadcast>(b => b.Paths.Contains(path) && b.Workspace == "ws-default");
            listener.WaitFor<TagInfoTagMetadataUpdatedBroadcast>(b => b.Tag.Path == path && b.Tag.Workspace == "ws-default");
        }

        [Theory]
        [InlineData("", 0, "Tag.TagPathCannotBeEmpty")]
        [InlineData("x", 1025, "Tag.TagPathLengthLimitExceeded")]
        [InlineData("x", 1024, null)]
        [InlineData("a*", 0, "Tag.TagPathCannotContainAWildcard")]
        [InlineData(" . .", 0, "Tag.TagPathCannotContainOnlyWhiteSpaceAndDots")]
        public void BusCreatesFollowThePathRules(string path, int length, string error)
        {
            // Length cases build _id + "x" and pad it with 'x' to 1024 or 1025 characters, just
            // under and just over the limit; the other cases use the raw invalid path.
            path = length > 0 ? (_id + path).PadRight(length, 'x') : path;

            var created = Bus<GenericResponse>(new TagInfoCreateTagRoutedMessage(new Tag { Path = path, Type = DataType.Int }));
            var batch = Bus<TagInfoCreateOrUpdateTagsResponse>(new TagInfoCreateOrUpdateTagsRequest(new List<PartialTagInfo> { new PartialTagInfo { Tag = new Tag { Path = path, Type = DataType.Int } } }, false));

            Assert.Equal(error, created.Error?.Name);
            // The single create and the batch form must report the same error; on success the
            // batch's Errors is null, so the chain yields null.
            Assert.Equal(error, batch.Errors?.InnerErrors.Single().Name);
        }

        [Fact]
        public void BusCreateOrUpdateChangesOnlyTheFlaggedFields()
        {
            var path = P("flags");
            Put(path, new { type = "DOUBLE", keywords = new[] { "a" }, properties = new { p = "1" }, collectAggregates = true });
            var tag = new Tag { Path = path, Type = DataType.Double, Keywords = new List<string> { "b" }, Properties = new Dictionary<string, string> { ["q"] = "2" } };

            // Changes names only keywords, so the tag's keywords become "b" while the existing
            // property p and collectAggregates stay as stored, even though the sent Tag carries
            // other values.
            var reply = Bus<TagInfoCreateOrUpdateTagsResponse>(new TagInfoCreateOrUpdateTagsRequest(new List<PartialTagInfo> { new PartialTagInfo { Changes = TagFields.UpdateKeywords, Tag = tag } }, false));

            Assert.Null(reply.Errors);
            var stored = Get(path);
            Assert.Equal(new[] { "b" }, Sorted(stored["keywords"]));
            Assert.Equal(("1", true), ((string)stored["properties"]["p"], (bool)stored["collectAggregates"]));
        }

        [Theory]
        [InlineData(false, new[] { "a", "b" }, "1")]
        [InlineData(true, new[] { "b" }, null)]
        public void BusUpdateAddsOrReplacesKeywordsAndProperties(bool replace, string[] keywords, string p)
        {
            var path = P("bus-upd");
            Put(path, new { type = "INT", keywords = new[] { "a" }, properties = new { p = "1" } });

            // Replace false adds b to a and merges q beside p; Replace true leaves only b and q,
            // so p reads as null.
            var reply = Bus<GenericResponse>(new TagInfoUpdateTagRoutedMessage { Path = path, Keywords = new List<string> { "b" }, Properties = new Dictionary<string, string> { ["q"] = "2" }, Replace = replace });

            Assert.Null(reply.Error);
            var tag = Get(path);
            Assert.Equal(keywords, Sorted(tag["keywords"]));
            Assert.Equal((p, "2"), ((string)tag["properties"]["p"], (string)tag["properties"]["q"]));
        }

        [Theory]
        [InlineData("admin-key", null, "none", "Tag.NoSuchTagInWorkspace")]
        [InlineData("reader-key", null, "bus-err", "WebServices.Unauthorized")]
        [InlineData("admin-key", "ws-archive", "bus-err", "Skyline.WorkspaceDisabled")]
        public void BusUpdateAnswersItsErrors(string apiKey, string workspace, string name, string error)
        {
            Put(P("bus-err"), new { type = "INT" });

            // The cases use a tag that does not exist, a reader key on an existing tag, and the
            // disabled ws-archive workspace.
            var reply = Bus<GenericResponse>(new TagInfoUpdateTagRoutedMessage { Path = P(name), Workspace = workspace, Keywords = new List<string> { "b" } }, apiKey);

            Assert.Equal(error, reply.Error?.Name);
        }

        [Theory]
        [InlineData(false, Aggregation.Collect, true)]
        [InlineData(true, Aggregation.Unchanged, true)]
        [InlineData(true, (Aggregation)2, false)]
        public void BusUpdateSetsCollectAggregatesAndResetsThemWhenCollectingStarts(bool before, Aggregation change, bool after)
        {
            var path = P("agg");
            Put(path, new { type = "DOUBLE", collectAggregates = before });
            // A value is stored and the test waits until the values route can read it, so the
            // aggregate change below meets an existing value.
            Client.Json("PUT", $"nitag/v2/tags/{path}/values/current", body: Value, expected: HttpStatusCode.Accepted);
            HostFixture.WaitFor(() => Client.Send("GET", $"nitag/v2/tags/{path}/values").Status == HttpStatusCode.OK, Wait);

            Assert.Null(Bus<GenericResponse>(new TagInfoUpdateTagRoutedMessage { Path = path, CollectAggregates = change }).Error);

            Assert.Equal(after, (bool)Get(path)["collectAggregates"]);
            // Only when collecting is switched on from off does the test wait for a count of 1,
            // taken from the value that was already stored.
            if (!before && after)
            {
                HostFixture.WaitFor(() => (int?)Client.Json("GET", $"nitag/v2/tags/{path}/values")["aggregate"]?["count"] == 1, Wait);
            }
        }

        [Fact]
        public void BusDeleteOfAllTagsEmptiesTheWorkspaceAndBroadcastsEveryPath()
        {
            using var listener = BroadcastProbe.Start(_fixture.Host.Broker, typeof(TagInfoTagMetadataUpdatedBroadcast), typeof(TagInfoDeletedTagsBroadcast));
            Put(P("all1"), new { type = "INT" }, "ws-lab");
            Put(P("all2"), new { type = "INT" }, "ws-lab");

            // "***" with ws-lab deletes every tag in that workspace, so afterwards ws-lab counts 0
            // for every test that shares the host.
            Assert.Null(Bus<GenericResponse>(new TagInfoDeleteTagsRoutedMessage(new List<string> { "***" }, "ws-lab")).Error);

            Assert.Equal(0, (int)Client.Json("GET", "nitag/v2/tags-count?workspace=ws-lab"));
            listener.WaitFor<TagInfoDeletedTagsBroadcast>(b => b.Workspace == "ws-lab" && b.Paths.Contains(P("all1")) && b.Paths.Contains(P("all2")));
        }

        [Theory]
        [InlineData(new[] { "ws-default" }, 1, 1, 3, new[] { "q2" })]
        [InlineData(null, 0, 2, 3, new[] { "q1", "q2" })]
        [InlineData(new[] { "ws-default", "ws-lab" }, 0, 0, 5, new[] { "q1", "q2", "q3", "q4", "q5" })]
        [InlineData(new[] { "ws-default", "ws-lab" }, 3, 0, 5, new[] { "q4", "q5" })]
        public void BusQueryPagesAcrossWorkspaces(string[] workspaces, int skip, int take, int total, string[] expected)
        {
            for (var i = 1; i <= 5; i++)
            {
                // q1 to q3 go to ws-default and q4 and q5 to ws-lab.
                Put(P("q" + i), new { type = "INT" }, i <= 3 ? "ws-default" : "ws-lab");
            }

            // A take of 0 returns every remaining tag, as the cases with take 0 show; a null
            // workspace list searches ws-default only, giving a total of 3 and, with take 2, q1
            // and q2.
            var request = new TagInfoQueryTagsRequest(new List<string> { _id + ".*" }, null, null, skip, take, false, workspaces?.ToList());
            var reply = Bus<TagInfoQueryTagsResponse>(request);

            Assert.Equal(total, reply.TotalCount);
            Assert.Equal(expected.Select(P), reply.Tags.Select(t => t.Path));
        }
    }
}
