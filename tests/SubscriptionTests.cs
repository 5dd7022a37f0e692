/*
 * xUnit tests that drive the tag service's subscription routes over HTTP against one shared
 * running host, checking lifecycle, per-caller listing, value delivery, tag create/delete
 * reporting and the RPC and error forms. Each test first makes its own tag under a fresh GUID
 * path, so subscriptions in one test never see another test's writes. The private helpers form the
 * usual path: NewTag creates a DOUBLE tag that collects aggregates, Subscribe opens a subscription
 * on it, WriteValue stores a value, and QueryValues or PollUpdate read what the subscription has
 * gathered. Value writes complete after the PUT returns, so tests that need a written value poll
 * for it before they assert.
 */
using System;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TagService.Tests
{
    /// <summary>Job 14: subscriptions, through TagHttp's routes and the subscription stand-in.</summary>
    [Collection("host")]
    public sealed class SubscriptionTests
    {
        /// <summary>
        /// Supplied by xUnit for the "host" collection, so every test class in that collection
        /// talks to the same running host and database.
        /// </summary>
        private readonly HostFixture _fixture;

        public SubscriptionTests(HostFixture fixture)
        {
            _fixture = fixture;
        }

        private ApiClient Client => _fixture.Client;

        [Fact]
        public void CreatedSubscriptionCanBeReadRefreshedAndDeleted()
        {
            var path = NewTag();
            // This path is never created, so the service lists it in nonexistentTags at creation
            // but still keeps it in the subscription's tag list, as the read below shows.
            var missing = path + ".missing";
            var created = Client.Json("POST", "nitag/v2/subscriptions", body: $"{{\"tags\":[\"{path}\",\"{missing}\"],\"alias\":\"line\"}}");
            var id = (string)created["subscriptionId"];
            Assert.Equal("line", (string)created["alias"]);
            Assert.Equal(new[] { missing }, created["nonexistentTags"].Values<string>());

            var read = Client.Json("GET", $"nitag/v2/subscriptions/{id}");
            Assert.Equal(new[] { path, missing }, read["tags"].Values<string>());
            Assert.Equal("ws-default", (string)read["workspace"]);
            Assert.False((bool)read["updatesOnly"]);
            // JToken's indexer gives C# null only when the property is absent; a JSON null would
            // come back as a JValue, so this passes only if no owner field is sent.
            Assert.Null(read["owner"]);

            // A heartbeat needs a body even when it is empty, which is why an empty string is
            // passed rather than null.
            Assert.Equal(HttpStatusCode.OK, Client.Send("PUT", $"nitag/v2/subscriptions/{id}/heartbeat", body: "").Status);
            Assert.Equal(HttpStatusCode.OK, Client.Send("DELETE", $"nitag/v2/subscriptions/{id}").Status);
            // The read after the delete proves that the subscription is gone, not just that the
            // delete was accepted.
            Assert.Equal(HttpStatusCode.NotFound, Client.Send("GET", $"nitag/v2/subscriptions/{id}").Status);
        }

        [Fact]
        public void ListAnswersTheCallersIdsAndNoContentWhenNone()
        {
            // The reader-key list has to be empty here, so this test deletes its own subscription
            // at the end and leaves nothing behind for a later run.
            Assert.Equal(HttpStatusCode.NoContent, Client.Send("GET", "nitag/v2/subscriptions", "reader-key").Status);
            var id = Subscribe(NewTag(), apiKey: "reader-key");

            Assert.Equal(new[] { id }, Client.Json("GET", "nitag/v2/subscriptions", "reader-key")["subscriptionIds"].Values<string>());
            // Listing is per caller: the default admin key's list must not contain the reader's
            // id.
            Assert.DoesNotContain(id, Client.Json("GET", "nitag/v2/subscriptions")["subscriptionIds"].Values<string>());

            Client.Send("DELETE", $"nitag/v2/subscriptions/{id}", "reader-key");
            Assert.Equal(HttpStatusCode.NoContent, Client.Send("GET", "nitag/v2/subscriptions", "reader-key").Status);
        }

        [Theory]
        [InlineData("GET", "")]
        [InlineData("DELETE", "")]
        [InlineData("PUT", "/heartbeat")]
        [InlineData("GET", "/values/current")]
        public void UnknownIdAnswersNotFound(string method, string suffix)
        {
            // Only the heartbeat route is a PUT; it gets an empty body, and the GET and DELETE
            // cases send none.
            var body = method == "PUT" ? "" : null;
            // The "N" format gives 32 hex digits with no hyphens, the same shape as real
            // subscription ids, so only the lookup fails.
            Assert.Equal(HttpStatusCode.NotFound, Client.Send(method, $"nitag/v2/subscriptions/{Guid.NewGuid():N}{suffix}", body: body).Status);
        }

        [Fact]
        public void WrittenValuesAreHandedOutOnceWithTheirAggregates()
        {
            var path = NewTag();
            // updatesOnly keeps the new subscription empty, so the only update it can hold is the
            // value written next.
            var id = Subscribe(path, updatesOnly: true);
            WriteValue(path, "3.5");

            var update = PollUpdate(id, $"nitag/v2/subscriptions/{id}/values/current", "GET");
            Assert.Equal(path, (string)update["tag"]["path"]);
            Assert.Equal("3.5", (string)update["value"]);
            // A single write on a tag that collects aggregates gives a count of 1.
            Assert.Equal(1, (int)update["aggregates"]["count"]);

            var again = QueryValues(id)["subscriptionUpdates"].Single();
            // The second read gets an entry for the subscription with no updates, which shows that
            // each update is handed out only once.
            Assert.Empty(again["updates"]);
        }

        [Theory]
        [InlineData(false, 1)]
        [InlineData(true, 0)]
        public void NewSubscriptionStartsWithTheCurrentValuesUnlessUpdatesOnly(bool updatesOnly, int expected)
        {
            var path = NewTag();
            // The probe subscription only waits until the write has landed, so the value is
            // current before the subscription under test is made.
            var probe = Subscribe(path, updatesOnly: true);
            WriteValue(path, "2.5");
            PollUpdate(probe, "nitag/v2/query-subscription-values", "POST");

            var id = Subscribe(path, updatesOnly);
            var updates = QueryValues(id)["subscriptionUpdates"].Single()["updates"];
            // With updatesOnly false the new subscription starts with the current value 2.5 (one
            // update); with true it starts with none, and the check on every value then holds for
            // an empty list.
            Assert.Equal(expected, updates.Count());
            Assert.All(updates, u => Assert.Equal("2.5", (string)u["value"]));
        }

        [Fact]
        public void CreatedAndDeletedSubscribedTagsAreReported()
        {
            // The tag does not exist yet when the subscription is made; it is created only after
            // subscribing.
            var path = "sub" + Guid.NewGuid().ToString("N") + ".later";
            var id = Subscribe(path);

            Client.Json("POST", "nitag/v2/tags", body: $"{{\"path\":\"{path}\",\"type\":\"INT\"}}", expected: HttpStatusCode.Created);
            var afterCreate = QueryValues(id)["subscriptionUpdates"].Single();
            // Creating the tag moves it from nonexistentTags into createdTags.
            Assert.Equal(new[] { path }, afterCreate["createdTags"].Values<string>());
            Assert.Empty(afterCreate["nonexistentTags"]);

            Client.Json("DELETE", $"nitag/v2/tags/{path}");
            var afterDelete = QueryValues(id)["subscriptionUpdates"].Single();
            // createdTags is empty on the next read, so a creation is reported once; the delete
            // then shows up in deletedTags and puts the path back into nonexistentTags.
            Assert.Empty(afterDelete["createdTags"]);
            Assert.Equal(new[] { path }, afterDelete["deletedTags"].Values<string>());
            Assert.Equal(new[] { path }, afterDelete["nonexistentTags"].Values<string>());
        }

        [Theory]
        [InlineData("nitag/v2/delete-subscriptions", true)]
        [InlineData("nitag/v1/tags-rpc/subscriptions/delete", true)]
        [InlineData("nitag/v2/refresh-subscriptions", false)]
        [InlineData("nitag/v1/tags-rpc/subscriptions/heartbeat", false)]
        [InlineData("nitag/v2/query-subscription-values", false)]
        [InlineData("nitag/v1/tags-rpc/subscriptions/query-values", false)]
        public void RpcFormsAnswerTheInvalidIds(string url, bool deletes)
        {
            var id = Subscribe(NewTag());
            var unknown = Guid.NewGuid().ToString("N");

            // The body mixes one real id with one unknown id; only the unknown id may come back as
            // invalid.
            var answer = Client.Json("POST", url, body: $"{{\"subscriptionIds\":[\"{id}\",\"{unknown}\"]}}");
            Assert.Equal(new[] { unknown }, answer["invalidSubscriptionIds"].Values<string>());
            // Only the two delete forms remove the real subscription, so a later GET answers
            // NotFound for them and OK for the refresh and query forms.
            var expected = deletes ? HttpStatusCode.NotFound : HttpStatusCode.OK;
            Assert.Equal(expected, Client.Send("GET", $"nitag/v2/subscriptions/{id}").Status);
        }

        [Theory]
        [InlineData("nitag/v2/subscriptions", "{\"tags\":[],\"alias\":\"empty\"}")]
        [InlineData("nitag/v2/subscriptions", "null")]
        [InlineData("nitag/v2/subscriptions", "{\"tags\":")]
        [InlineData("nitag/v2/query-subscription-values", "null")]
        [InlineData("nitag/v2/query-subscription-values", "{\"subscriptionIds\":")]
        [InlineData("nitag/v2/delete-subscriptions", "null")]
        [InlineData("nitag/v2/refresh-subscriptions", "null")]
        public void MalformedBodyAnswersMalformedJsonRequestBody(string url, string body)
        {
            // The cases cover an empty tag list, a literal JSON null body and a truncated body;
            // each must produce the same error name.
            var (status, text) = Client.Send("POST", url, body: body);
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal("WebServices.MalformedJsonRequestBody", ApiClient.ErrorName(text));
        }

        private string NewTag()
        {
            var path = "sub" + Guid.NewGuid().ToString("N") + ".value";
            // collectAggregates is set so that written values carry aggregates, which the value
            // tests check.
            Client.Json("POST", "nitag/v2/tags", body: $"{{\"path\":\"{path}\",\"type\":\"DOUBLE\",\"collectAggregates\":true}}", expected: HttpStatusCode.Created);
            return path;
        }

        private string Subscribe(string path, bool updatesOnly = false, string apiKey = "admin-key")
        {
            // bool.ToString gives "True" or "False"; lowercasing turns it into a JSON literal.
            var body = $"{{\"tags\":[\"{path}\"],\"updatesOnly\":{updatesOnly.ToString().ToLowerInvariant()}}}";
            // The API key decides whose subscription this is, and so which caller's list it
            // appears in.
            return (string)Client.Json("POST", "nitag/v2/subscriptions", apiKey, body)["subscriptionId"];
        }

        private void WriteValue(string path, string value)
        {
            var body = $"{{\"timestamp\":\"2024-01-01T00:00:00Z\",\"value\":{{\"type\":\"DOUBLE\",\"value\":\"{value}\"}}}}";
            // The value write is answered with Accepted, not Created or OK.
            Client.Json("PUT", $"nitag/v2/tags/{path}/values/current", body: body, expected: HttpStatusCode.Accepted);
        }

        private JToken QueryValues(string id)
        {
            // The body names only one id, so callers take the single entry of subscriptionUpdates.
            return Client.Json("POST", "nitag/v2/query-subscription-values", body: $"{{\"subscriptionIds\":[\"{id}\"]}}");
        }

        /// <summary>Reads the subscription's values until one arrives (writes are asynchronous); answers it.</summary>
        private JToken PollUpdate(string id, string url, string method)
        {
            JToken update = null;
            // The RPC query form takes the id in a POST body; the per-subscription GET route
            // carries it in the URL and needs no body.
            var body = method == "POST" ? $"{{\"subscriptionIds\":[\"{id}\"]}}" : null;
            // FirstOrDefault gives null until an update arrives. The lambda stores the update as a
            // side effect, so the value that ended the wait is returned without a second read,
            // which would come back empty because updates are handed out once.
            HostFixture.WaitFor(() => (update = Client.Json(method, url, body: body)["subscriptionUpdates"].Single()["updates"].FirstOrDefault()) != null, TimeSpan.FromSeconds(10));
            return update;
        }
    }
}
