/*
 * Drives selections through the HTTP routes and through the message broker under different API
 * keys, checking ownership, workspace rules, timeout clamping and expiry. Each test builds fresh
 * ids and tag prefixes from new GUIDs, so it can run beside other tests on the shared host. Create
 * posts a selection under a chosen key, and Write stores a value and polls until it reads back, so
 * later reads see it. AssertError compares only the error name. Bus sets the API key on a message
 * header and sends the message through the host's broker, casting the reply to the expected
 * response type.
 */
using System;
using System.Linq;
using System.Net;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagHttpMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TagService.Tests
{
    /// <summary>Jobs 13 and 15: selections over HTTP and over the bus, ownership and expiry.</summary>
    [Collection("host")]
    public sealed class SelectionTests
    {
        private const string Selections = "nitag/v2/selections";
        private readonly HostFixture _fixture;

        public SelectionTests(HostFixture fixture)
        {
            _fixture = fixture;
        }

        private ApiClient Client => _fixture.Client;

        private static string NewId() => "sel" + Guid.NewGuid().ToString("N");

        /// <summary>
        /// Defaults to the admin key and a 300-second timeout; paths is spliced into the JSON array
        /// as written, and workspace is left out unless given, so the server picks it (ws-default
        /// in the first test).
        /// </summary>
        private JToken Create(string id, string paths, int timeout = 300, string apiKey = "admin-key", string workspace = null)
        {
            var ws = workspace == null ? "" : $",\"workspace\":\"{workspace}\"";
            return Client.Json("POST", Selections, apiKey, $"{{\"id\":\"{id}\",\"searchPaths\":[{paths}],\"inactivityTimeout\":{timeout}{ws}}}");
        }

        private void CreateTag(string path, string type)
        {
            Client.Json("POST", "nitag/v2/tags", body: $"{{\"path\":\"{path}\",\"type\":\"{type}\",\"collectAggregates\":true}}", expected: HttpStatusCode.Created);
        }

        /// <summary>Writes a value over HTTP (202, asynchronous) and waits until it reads back.</summary>
        private void Write(string path, string type, string value, string timestamp)
        {
            Client.Json("PUT", $"nitag/v2/tags/{path}/values/current", body: $"{{\"timestamp\":\"{timestamp}\",\"value\":{{\"type\":\"{type}\",\"value\":\"{value}\"}}}}", expected: HttpStatusCode.Accepted);
            HostFixture.WaitFor(() =>
            {
                var (status, body) = Client.Send("GET", $"nitag/v2/tags/{path}/values/current");
                // The read-back is matched on its timestamp: parsing the Z string yields local
                // time, so it is converted back to UTC before the ticks are compared with the
                // server's value.
                return status == HttpStatusCode.OK && JToken.Parse(body)["timestamp"].ToObject<DateTime>() == DateTime.Parse(timestamp).ToUniversalTime();
            }, TimeSpan.FromSeconds(10));
        }

        private static void AssertError(string expectedName, (HttpStatusCode Status, string Body) response)
        {
            // Assert.True with a message reports the status and body when the name differs.
            Assert.True(expectedName == ApiClient.ErrorName(response.Body), $"{response.Status} {response.Body}");
        }

        private T Bus<T>(GenericMessage message, string apiKey = "admin-key") where T : GenericResponse
        {
            message.Header.ApiKey = apiKey;
            // IsAssignableFrom fails the test unless the reply is a T, and returns it typed.
            return Assert.IsAssignableFrom<T>(_fixture.Host.Broker.Request(message, 10000));
        }

        [Fact]
        public void SelectionIsCreatedListedReadUpdatedAndDeleted()
        {
            var id = NewId();
            var created = Create(id, "\"a.*\"");
            Assert.Equal(id, (string)created["id"]);
            Assert.Equal("ws-default", (string)created["workspace"]);

            var listed = Client.Json("GET", Selections).Single(s => (string)s["id"] == id);
            // Listing with the admin key shows the creating user's name as the owner.
            Assert.Equal("alice", (string)listed["owner"]);
            Assert.Equal("a.*", (string)Client.Json("GET", $"{Selections}/{id}")["searchPaths"][0]);

            // The PUT body carries the whole selection: id, new search paths and a new timeout.
            Client.Json("PUT", $"{Selections}/{id}", body: $"{{\"id\":\"{id}\",\"searchPaths\":[\"b.*\"],\"inactivityTimeout\":60}}");
            var updated = Client.Json("GET", $"{Selections}/{id}");
            Assert.Equal("b.*", (string)updated["searchPaths"][0]);
            Assert.Equal(60, (int)updated["inactivityTimeout"]);

            Client.Json("DELETE", $"{Selections}/{id}");
            AssertError("Tag.NoSuchSelection", Client.Send("GET", $"{Selections}/{id}"));
            // A second delete is not idempotent and answers NoSuchSelection.
            AssertError("Tag.NoSuchSelection", Client.Send("DELETE", $"{Selections}/{id}"));
        }

        [Fact]
        public void TagAndValueRoutesAnswerForTheTagsTheSelectionMatches()
        {
            var prefix = "s" + Guid.NewGuid().ToString("N");
            CreateTag($"{prefix}.a.temp", "DOUBLE");
            CreateTag($"{prefix}.b.temp", "DOUBLE");
            // a.temp gets 3.5 and then 5.5 a second later, and b.temp gets 9, so the a.* selection
            // covers two values of one tag: count 2, average (3.5+5.5)/2 = 4.5, min 3.5, max 5.5,
            // current 5.5.
            Write($"{prefix}.a.temp", "DOUBLE", "3.5", "2024-01-01T00:00:00Z");
            Write($"{prefix}.a.temp", "DOUBLE", "5.5", "2024-01-01T00:00:01Z");
            Write($"{prefix}.b.temp", "DOUBLE", "9", "2024-01-01T00:00:00Z");
            var id = NewId();
            Create(id, $"\"{prefix}.a.*\"");
            var url = $"{Selections}/{id}/";

            var tags = Client.Json("GET", url + "tags");
            Assert.Equal($"{prefix}.a.temp", (string)tags.Single()["path"]);
            // The CSV body is split into lines; the header starts with Path, Workspace and Type,
            // and the row gives the workspace as Default and the type as Double.
            var csv = Client.Send("GET", url + "tags?responseFormat=csv").Body.Trim().Split('\n');
            Assert.StartsWith("Path,Workspace,Type", csv[0]);
            Assert.StartsWith($"{prefix}.a.temp,Default,Double,", csv.Single(l => l.Contains(prefix)));

            var withValues = Client.Json("GET", url + "tags-with-values");
            Assert.Equal(1, (int)withValues["count"]);
            Assert.Equal("5.5", (string)withValues["tags"][0]["current"]["value"]["value"]);
            Assert.Equal(2, (int)Client.Json("GET", url + "values").Single()["aggregates"]["count"]);
            Assert.Equal("5.5", (string)Client.Json("GET", url + "values/current").Single()["current"]["value"]["value"]);
            Assert.Equal("5.5", (string)Client.Json("GET", url + "values/current/value").Single()["value"]["value"]);
            Assert.Equal(new DateTime(2024, 1, 1, 0, 0, 1, DateTimeKind.Utc), Client.Json("GET", url + "values/current/timestamp").Single()["timestamp"].ToObject<DateTime>().ToUniversalTime());
            Assert.Equal(4.5, (double)Client.Json("GET", url + "values/aggregates").Single()["aggregates"]["avg"]);
            Assert.Equal("3.5", (string)Client.Json("GET", url + "values/aggregates/min").Single()["min"]);
            Assert.Equal("5.5", (string)Client.Json("GET", url + "values/aggregates/max").Single()["max"]);
            Assert.Equal(4.5, (double)Client.Json("GET", url + "values/aggregates/mean").Single()["mean"]);
            // The avg route answers under the field mean, like the mean route.
            Assert.Equal(4.5, (double)Client.Json("GET", url + "values/aggregates/avg").Single()["mean"]);
            Assert.Equal(2, (int)Client.Json("GET", url + "values/aggregates/count").Single()["count"]);
        }

        [Fact]
        public void ResetAggregatesAndDeleteTagsActOnlyOnTheSelectionsTags()
        {
            var prefix = "s" + Guid.NewGuid().ToString("N");
            CreateTag($"{prefix}.a", "INT");
            CreateTag($"{prefix}.b", "INT");
            Write($"{prefix}.a", "INT", "1", "2024-01-01T00:00:00Z");
            Write($"{prefix}.a", "INT", "3", "2024-01-01T00:00:01Z");
            var id = NewId();
            Create(id, $"\"{prefix}.a\"");

            // After the values 1 and 3, a reset leaves count 1 and min 3, so resetting restarts
            // the aggregates from the current value.
            Client.Json("POST", $"{Selections}/{id}/reset-aggregates", body: "");
            var aggregates = Client.Json("GET", $"{Selections}/{id}/values/aggregates").Single()["aggregates"];
            Assert.Equal(1, (int)aggregates["count"]);
            Assert.Equal("3", (string)aggregates["min"]);

            // Deleting the selection's tags removes only a; b lies outside the search path and
            // still reads.
            Client.Json("DELETE", $"{Selections}/{id}/tags");
            AssertError("Tag.NoSuchTagInWorkspace", Client.Send("GET", $"nitag/v2/tags/{prefix}.a"));
            Client.Json("GET", $"nitag/v2/tags/{prefix}.b");
        }

        [Fact]
        public void DeleteTagsRefusesALoneTripleStar()
        {
            var id = NewId();
            // A lone *** search path matches any tag, and deleting through it is refused.
            Create(id, "\"***\"");
            AssertError("Tag.TagPathCannotContainAWildcard", Client.Send("DELETE", $"{Selections}/{id}/tags"));
        }

        [Theory]
        [InlineData("GET", "")]
        [InlineData("PUT", "")]
        [InlineData("DELETE", "")]
        [InlineData("GET", "/tags")]
        [InlineData("GET", "/values/aggregates/count")]
        [InlineData("DELETE", "/tags")]
        [InlineData("POST", "/reset-aggregates")]
        public void AnotherUserWithoutManageGetsWrongUser(string method, string route)
        {
            var id = NewId();
            Create(id, "\"x.*\"");
            // Only PUT and POST carry a body.
            var body = method == "GET" || method == "DELETE" ? null : $"{{\"id\":\"{id}\",\"searchPaths\":[\"y\"]}}";
            // operator-key acts as a different user without the manage right, and every route
            // answers WrongUser, reads included.
            AssertError("Tag.WrongUser", Client.Send(method, $"{Selections}/{id}{route}", "operator-key", body));
            // That user's listing leaves the selection out as well.
            Assert.DoesNotContain(Client.Json("GET", Selections, "operator-key"), s => (string)s["id"] == id);
        }

        [Fact]
        public void ManagerReachesAnotherUsersSelectionAndSeesItsOwner()
        {
            var id = NewId();
            Create(id, "\"x.*\"", apiKey: "operator-key");

            // The owner field is null on the owner's own reads and filled in for the admin key.
            Assert.Null(Client.Json("GET", $"{Selections}/{id}", "operator-key")["owner"]);
            Assert.Null(Client.Json("GET", Selections, "operator-key").Single(s => (string)s["id"] == id)["owner"]);
            Assert.Equal("bob", (string)Client.Json("GET", $"{Selections}/{id}")["owner"]);
            Assert.Equal("bob", (string)Client.Json("GET", Selections).Single(s => (string)s["id"] == id)["owner"]);

            // The admin key can update a selection it does not own, and the owner sees the change.
            Client.Json("PUT", $"{Selections}/{id}", body: $"{{\"id\":\"{id}\",\"searchPaths\":[\"y\"]}}");
            Assert.Equal("y", (string)Client.Json("GET", $"{Selections}/{id}", "operator-key")["searchPaths"][0]);
        }

        [Fact]
        public void UpdateActsOnTheSelectionOfTheRouteWhateverIdTheBodyCarries()
        {
            var own = NewId();
            var other = NewId();
            Create(own, "\"x\"", apiKey: "operator-key");
            Create(other, "\"x\"");

            // The body names the other selection's id, but the route id decides which selection
            // changes.
            Client.Json("PUT", $"{Selections}/{own}", "operator-key", $"{{\"id\":\"{other}\",\"searchPaths\":[\"y\"]}}");
            Assert.Equal("y", (string)Client.Json("GET", $"{Selections}/{own}", "operator-key")["searchPaths"][0]);
            // The owner is shown only to callers other than the owner, so null means alice kept it.
            var untouched = Client.Json("GET", $"{Selections}/{other}");
            Assert.Equal(("x", (string)null), ((string)untouched["searchPaths"][0], (string)untouched["owner"]));
        }

        [Theory]
        [InlineData("ws-default", HttpStatusCode.OK)]
        [InlineData("ws-lab", HttpStatusCode.Unauthorized)]
        public void CreatingNeedsAnyTagRightInTheWorkspace(string workspace, HttpStatusCode expected)
        {
            // reader-key has some tag right in ws-default and none in ws-lab; no id is sent here.
            var (status, body) = Client.Send("POST", Selections, "reader-key", $"{{\"searchPaths\":[\"x\"],\"workspace\":\"{workspace}\"}}");
            Assert.True(expected == status, body);
        }

        [Fact]
        public void DuplicateIdAnswersDuplicateSelection()
        {
            var id = NewId();
            Create(id, "\"x\"");
            var (status, body) = Client.Send("POST", Selections, body: $"{{\"id\":\"{id}\",\"searchPaths\":[\"y\"]}}");
            Assert.Equal(HttpStatusCode.Conflict, status);
            AssertError("Tag.DuplicateSelection", (status, body));
            // The refused create leaves the first selection's paths untouched.
            Assert.Equal("x", (string)Client.Json("GET", $"{Selections}/{id}")["searchPaths"][0]);
        }

        [Theory]
        [InlineData("\"workspace\":\"ws-lab\",")]
        [InlineData("")]
        public void UpdateCannotChangeTheWorkspace(string workspace)
        {
            var id = NewId();
            // Two cases: a default-workspace selection updated with ws-lab in the body, and a
            // ws-lab selection updated with no workspace in the body; both conflict, so leaving
            // out the workspace does not keep the stored one.
            Create(id, "\"x\"", workspace: workspace == "" ? "ws-lab" : null);
            var (status, body) = Client.Send("PUT", $"{Selections}/{id}", body: $"{{{workspace}\"id\":\"{id}\",\"searchPaths\":[\"y\"]}}");
            Assert.Equal(HttpStatusCode.Conflict, status);
            AssertError("Tag.CannotChangeSelectionWorkspace", (status, body));
        }

        /// <summary>
        /// Zero, negative and over-900 requests store 900; 300 and 900 are kept as given.
        /// </summary>
        [Theory]
        [InlineData(0, 900)]
        [InlineData(-5, 900)]
        [InlineData(901, 900)]
        [InlineData(900, 900)]
        [InlineData(300, 300)]
        public void InactivityTimeoutIsClampedOnCreateAndUpdate(int requested, int stored)
        {
            var id = NewId();
            Assert.Equal(stored, (int)Create(id, "\"x\"", requested)["inactivityTimeout"]);
            // The expiration key's TTL starts at the stored timeout; the ten-second band allows
            // for the time spent since the create.
            Assert.InRange(_fixture.Db.KeyTimeToLive("tagSelectionExpiration:" + id).Value.TotalSeconds, stored - 10, stored);

            // The update clamps the requested timeout the same way as the create.
            Client.Json("PUT", $"{Selections}/{id}", body: $"{{\"id\":\"{id}\",\"searchPaths\":[\"x\"],\"inactivityTimeout\":{requested}}}");
            Assert.Equal(stored, (int)Client.Json("GET", $"{Selections}/{id}")["inactivityTimeout"]);
        }

        [Fact]
        public void UnusedSelectionExpiresAndTheTimersAgingRemovesIt()
        {
            var (used, aged, kept) = (NewId(), NewId(), NewId());
            Create(used, "\"x\"", 1);
            Create(aged, "\"x\"", 1);
            Create(kept, "\"x\"", 60);
            // Sleeps past the one-second timeouts of used and aged while kept's 60 seconds are
            // still running.
            System.Threading.Thread.Sleep(1500);

            // Reading an expired selection answers NoSuchSelection.
            AssertError("Tag.NoSuchSelection", Client.Send("GET", $"{Selections}/{used}"));
            // aged is never read, so its entry in the tagSelection: hash goes only when the host's
            // timer sweeps it; the test allows 15 seconds for that.
            HostFixture.WaitFor(() => !_fixture.Db.HashExists("tagSelection:", aged), TimeSpan.FromSeconds(15));
            Assert.True(_fixture.Db.HashExists("tagSelection:", kept));
        }

        [Fact]
        public void SelectionBusCallsAnswerOverTheBus()
        {
            var id = NewId();
            // An InactivityTimeout of 0 is clamped to 900 over the bus as over HTTP, and the
            // omitted workspace again becomes ws-default, as the read below shows.
            var created = Bus<TagHttpCreateSelectionResponse>(new TagHttpCreateSelectionRequest(new Selection { Id = id, SearchPaths = new() { "x" }, InactivityTimeout = 0 }));
            Assert.False(created.HasError);
            Assert.Equal(id, created.SelectionId);
            Assert.Contains(Bus<TagHttpGetSelectionsResponse>(new TagHttpGetSelectionsRequest()).Selections, s => s.Id == id);
            var read = Bus<TagHttpGetSelectionResponse>(new TagHttpGetSelectionRequest(id)).Selection;
            Assert.Equal(("alice", "ws-default", 900), (read.Owner, read.Workspace, read.InactivityTimeout));

            var update = new TagHttpUpdateSelectionRoutedMessage(new Selection { Id = id, SearchPaths = new() { "z" }, InactivityTimeout = 30 });
            Assert.False(Bus<GenericResponse>(update).HasError);
            Assert.Equal("z", Bus<TagHttpGetSelectionResponse>(new TagHttpGetSelectionRequest(id)).Selection.SearchPaths.Single());

            // A second create with the same id answers DuplicateSelection; Error?.Name yields null
            // when no error comes back, which fails the comparison.
            Assert.Equal("Tag.DuplicateSelection", Bus<TagHttpCreateSelectionResponse>(new TagHttpCreateSelectionRequest(new Selection { Id = id })).Error?.Name);
            // Over the bus as over HTTP, the other user's key is refused with WrongUser.
            Assert.Equal("Tag.WrongUser", Bus<TagHttpGetSelectionResponse>(new TagHttpGetSelectionRequest(id), "operator-key").Error?.Name);
            Assert.False(Bus<GenericResponse>(new TagHttpDeleteSelectionRoutedMessage(id)).HasError);
            Assert.Equal("Tag.NoSuchSelection", Bus<TagHttpGetSelectionResponse>(new TagHttpGetSelectionRequest(id)).Error?.Name);
        }

        [Theory]
        [InlineData("list")]
        [InlineData("get")]
        [InlineData("create")]
        [InlineData("update")]
        [InlineData("delete")]
        public void SelectionBusCallWithUnknownKeyAnswersUnauthorized(string call)
        {
            var id = NewId();
            Create(id, "\"x\"");
            // Each call kind is sent with an unknown key; list and create need no existing
            // selection, while get, update and delete target the one created over HTTP.
            GenericMessage message = call switch
            {
                "list" => new TagHttpGetSelectionsRequest(),
                "get" => new TagHttpGetSelectionRequest(id),
                "create" => new TagHttpCreateSelectionRequest(new Selection()),
                "update" => new TagHttpUpdateSelectionRoutedMessage(new Selection { Id = id }),
                _ => new TagHttpDeleteSelectionRoutedMessage(id),
            };
            Assert.Equal("WebServices.Unauthorized", Bus<GenericResponse>(message, "no-such-key").Error?.Name);
            // The selection still exists, so neither update nor delete acted before the key was
            // refused.
            Assert.True(_fixture.Db.HashExists("tagSelection:", id));
        }
    }
}
