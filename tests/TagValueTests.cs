/*
 * Tests how tag values are written, stored, read, reset and broadcast. Most tests create tags
 * under fresh random paths on the shared host. They then write values over HTTP or the message
 * broker and poll the read routes until ingestion shows the expected value or aggregate count.
 * Assertions therefore run after WaitForValues returns, not straight after a write. The last group
 * calls TagUtility, TypedAggregateValue, TimedTagUpdateQueue and BulkTagUpdateBroadcaster
 * directly, using a timer whose remaining time never changes and a communicator that only records
 * broadcasts. All timestamps fall in one fixed minute, and the Value and UpdateMessage helpers
 * choose only the second.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagCurrentValueMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagIngestionMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using NationalInstruments.Skyline.TagIngestion;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TagService.Tests
{
    /// <summary>Jobs 7, 8, 9, 11 and 17: writing and reading values and aggregates, resets and the value bus calls.</summary>
    [Collection("host")]
    public sealed class TagValueTests
    {
        /// <summary>
        /// Limit passed to every HostFixture.WaitFor poll in this class, so a value that never
        /// arrives ends the wait instead of blocking the run.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        private readonly HostFixture _fixture;

        /// <summary>
        /// xUnit hands in the fixture shared by the "host" collection, so every test uses one host
        /// and one store; fresh Guid-based paths keep tests from seeing each other's tags and
        /// values.
        /// </summary>
        public TagValueTests(HostFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Send gives back the raw status and body, while Json is given the status it expects and
        /// its result is used as parsed JSON.
        /// </summary>
        private ApiClient Client => _fixture.Client;

        // ---- job 7: write values ----

        [Theory]
        [InlineData("PUT", "nitag/v2/tags/{0}/values/current", "{1}")]
        [InlineData("PUT", "nitag/v2/tags/ws-default/{0}/values/current", "{1}")]
        [InlineData("POST", "nitag/v2/tags/{0}/update-values", "[{1}]")]
        [InlineData("POST", "nitag/v2/update-current-values", "[{{\"path\":\"{0}\",\"updates\":[{1}]}}]")]
        [InlineData("POST", "nitag/v1/tags-rpc/update-current-values", "[{{\"path\":\"{0}\",\"workspace\":\"ws-default\",\"updates\":[{1}]}}]")]
        public void EveryWriteRouteAnswersAcceptedAndTheValueIsThenRead(string method, string url, string body)
        {
            var path = NewTag("DOUBLE");
            // In each row, {0} becomes the path and {1} one value object, and doubled braces turn
            // into literal braces after string.Format. The PUT routes take the bare value,
            // update-values takes an array, and the bulk routes take an array of path objects,
            // with the v1 route also naming the workspace.
            var (status, _) = Client.Send(method, string.Format(url, path), body: string.Format(body, path, Value("DOUBLE", "2.5", 1)));

            // The write answers 202 before the value is readable, so the check below polls instead
            // of reading once.
            Assert.Equal(HttpStatusCode.Accepted, status);
            // The values body nests the string as value.value.value: the current timestamped
            // value, its typed value, then that value's text.
            Assert.Equal("2.5", (string)WaitForValues(path, v => v != null)["value"]["value"]["value"]);
        }

        [Theory]
        [InlineData("INT", "4", true)]
        [InlineData("STRING", "a", false)]
        public void ValueForAPathWithoutATagCreatesTheTagWithTheValuesType(string type, string value, bool collectsAggregates)
        {
            // No tag exists at this path, so the write alone has to create it.
            var path = NewPath();
            Write(path, "ws-default", Value(type, value, 1));

            JToken tag = null;
            // Get answers null until the tag route answers 200, so the poll keeps going and leaves
            // the parsed tag in the captured variable.
            HostFixture.WaitFor(() => (tag = Get($"nitag/v2/tags/{path}")) != null, Timeout);
            // The type is upper-cased before comparing because reads can spell it differently from
            // the write (values come back as "Double").
            Assert.Equal(type, ((string)tag["type"]).ToUpperInvariant());
            // Per the rows, the tag created for an INT value collects aggregates and the one for a
            // STRING value does not.
            Assert.Equal(collectsAggregates, (bool)tag["collectAggregates"]);
        }

        [Fact]
        public void OlderTimestampKeepsTheCurrentValueButCountsInTheAggregates()
        {
            var path = NewTag("DOUBLE");
            // The value at second 10 must be current before the older one is sent, hence the wait.
            Write(path, "ws-default", Value("DOUBLE", "5", 10));
            WaitForValues(path, v => v != null);
            Write(path, "ws-default", Value("DOUBLE", "1", 5));

            // Count 2 proves the second-5 value was ingested; the current value must still be 5 at
            // second 10, while minimum 1 shows the older value entered the aggregates.
            var values = WaitForValues(path, v => (int)v["aggregate"]["count"] == 2);
            Assert.Equal(new DateTime(2024, 1, 1, 0, 0, 10, DateTimeKind.Utc), (DateTime)values["value"]["timestamp"]);
            Assert.Equal("5", (string)values["value"]["value"]["value"]);
            Assert.Equal("1", (string)values["aggregate"]["minimum"]);
        }

        [Fact]
        public void RepeatedPathInOneBatchCountsEveryValue()
        {
            var path = NewTag("DOUBLE");
            // Twenty entries for one path in one request, value i at second i, so entry 20 has the
            // newest timestamp and must become current while all twenty are counted.
            var updates = Enumerable.Range(1, 20).Select(i => $"{{\"path\":\"{path}\",\"updates\":[{Value("DOUBLE", i.ToString(), i)}]}}");
            Client.Json("POST", "nitag/v2/update-current-values", expected: HttpStatusCode.Accepted, body: $"[{string.Join(",", updates)}]");

            var values = WaitForValues(path, v => (int)v["aggregate"]["count"] == 20);
            Assert.Equal("20", (string)values["value"]["value"]["value"]);
        }

        [Theory]
        [InlineData("INT:5")]
        [InlineData("DOUBLE:abc")]
        [InlineData("DOUBLE:1,INT:2")]
        public void ValuesOfAWrongOrMixedTypeOrThatDoNotParseAreDropped(string values)
        {
            var path = NewTag("DOUBLE");
            var marker = NewPath();
            // Each "TYPE:VALUE" pair becomes one value at seconds 0, 1, and so on, sent to a
            // DOUBLE tag: an INT value, a double that does not parse, or a valid double beside an
            // INT.
            var updates = string.Join(",", values.Split(',').Select((v, i) => Value(v.Split(':')[0], v.Split(':')[1], i)));
            // The marker path rides in the same request after the bad one; once its value shows,
            // the request has been handled, so the bad tag's missing values are final rather than
            // late.
            Client.Json("POST", "nitag/v2/update-current-values", expected: HttpStatusCode.Accepted,
                body: $"[{{\"path\":\"{path}\",\"updates\":[{updates}]}},{{\"path\":\"{marker}\",\"updates\":[{Value("DOUBLE", "1", 1)}]}}]");

            WaitForValues(marker, v => v != null);
            // NoContent means nothing was kept, so in the mixed row the valid double is dropped
            // together with the INT.
            Assert.Equal(HttpStatusCode.NoContent, Client.Send("GET", $"nitag/v2/tags/{path}/values").Status);
        }

        [Theory]
        [InlineData("nitag/v2/tags/{0}/update-values", "[{1}]")]
        [InlineData("nitag/v2/update-current-values", "[{{\"path\":\"{0}\",\"updates\":[{1}]}}]")]
        public void MoreValuesThanTheLimitInOneRequestAnswerThrottling(string url, string body)
        {
            var path = NewTag("INT");
            // 1001 values is one more than the 1000 limit used with ThrottleWrites below. All
            // values share second 0 because only the count matters here.
            var values = string.Join(",", Enumerable.Range(0, 1001).Select(i => Value("INT", i.ToString(), 0)));
            var (status, text) = Client.Send("POST", string.Format(url, path), body: string.Format(body, path, values));

            Assert.Equal(HttpStatusCode.TooManyRequests, status);
            Assert.Equal("Tag.TagValueWriteThrottling", ApiClient.ErrorName(text));
        }

        [Fact]
        public void ThrottlingCountsTheValuesOfEachSecond()
        {
            // A single request larger than the limit is throttled by itself, with no store passed
            // in.
            Assert.True(TagUtility.ThrottleWrites(null, 1000, 1001));

            // Sleeps to just past the next whole second (at .700 it sleeps 320 ms), so the three
            // calls below fall into one fresh second.
            Thread.Sleep(1000 - DateTime.UtcNow.Millisecond + 20);
            // Limit 5: three values pass, a further three would make 6 and are throttled, then two
            // pass because 3 + 2 = 5, which shows a refused batch adds nothing to the second's
            // count.
            Assert.False(TagUtility.ThrottleWrites(_fixture.Db, 5, 3));
            Assert.True(TagUtility.ThrottleWrites(_fixture.Db, 5, 3));
            Assert.False(TagUtility.ThrottleWrites(_fixture.Db, 5, 2));
        }

        [Theory]
        [InlineData("PUT", "nitag/v2/tags/{0}/values/current")]
        [InlineData("POST", "nitag/v2/tags/{0}/update-values")]
        [InlineData("POST", "nitag/v2/update-current-values")]
        [InlineData("POST", "nitag/v1/tags-rpc/update-current-values")]
        public void MalformedJsonAnswersMalformedJsonRequestBody(string method, string url)
        {
            // The body stops after a property name. For the bulk routes the url has no {0}, so
            // string.Format leaves it unchanged.
            var (status, body) = Client.Send(method, string.Format(url, NewTag("DOUBLE")), body: "{\"timestamp\":");

            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal("WebServices.MalformedJsonRequestBody", ApiClient.ErrorName(body));
        }

        // ---- job 8: read values and aggregates ----

        [Fact]
        public void ReadRoutesAnswerTheWrittenValueAndAggregates()
        {
            var path = NewTag("DOUBLE");
            // Values 1.5 and 7 at seconds 1 and 2, so 7 is current and the average is (1.5 + 7) /
            // 2 = 4.25.
            Client.Json("POST", $"nitag/v2/tags/{path}/update-values", expected: HttpStatusCode.Accepted,
                body: $"[{Value("DOUBLE", "1.5", 1)},{Value("DOUBLE", "7", 2)}]");
            WaitForValues(path, v => (int)v["aggregate"]["count"] == 2);

            var current = "{\"timestamp\":\"2024-01-01T00:00:02Z\",\"value\":{\"type\":\"Double\",\"value\":\"7\"}}";
            // Each read route maps to its exact body. The v2 routes give minimum and maximum as
            // strings, and the v1 routes as JSON numbers (7.0); mean and avg give the same number.
            var expected = new Dictionary<string, string>
            {
                ["v2/tags/{0}/values"] = "{\"value\":" + current + ",\"aggregate\":{\"count\":2,\"average\":4.25,\"minimum\":\"1.5\",\"maximum\":\"7\"}}",
                ["v2/tags/ws-default/{0}/values"] = "{\"value\":" + current + ",\"aggregate\":{\"count\":2,\"average\":4.25,\"minimum\":\"1.5\",\"maximum\":\"7\"}}",
                ["v2/tags/{0}/values/current"] = current,
                ["v2/tags/{0}/values/current/value"] = "{\"type\":\"Double\",\"value\":\"7\"}",
                ["v2/tags/{0}/values/current/timestamp"] = "\"2024-01-01T00:00:02Z\"",
                ["v2/tags/{0}/values/aggregates"] = "{\"count\":2,\"average\":4.25,\"minimum\":\"1.5\",\"maximum\":\"7\"}",
                ["v1/tags/{0}/values/aggregates"] = "{\"count\":2,\"average\":4.25,\"minimum\":1.5,\"maximum\":7.0}",
                ["v2/tags/{0}/values/aggregates/min"] = "\"1.5\"",
                ["v1/tags/{0}/values/aggregates/min"] = "1.5",
                ["v2/tags/{0}/values/aggregates/max"] = "\"7\"",
                ["v1/tags/{0}/values/aggregates/max"] = "7.0",
                ["v2/tags/{0}/values/aggregates/mean"] = "4.25",
                ["v2/tags/{0}/values/aggregates/avg"] = "4.25",
                ["v2/tags/{0}/values/aggregates/count"] = "2",
            };
            foreach (var (url, body) in expected)
            {
                // Status and body are compared as one tuple so a failure shows both, and the body
                // must match as text, including key order and number format.
                Assert.Equal((HttpStatusCode.OK, body), Client.Send("GET", "nitag/" + string.Format(url, path)));
            }
        }

        [Theory]
        [InlineData("DOUBLE", "1.5,-2,6.5", 2.0, "-2", "6.5")]
        [InlineData("INT", "-3,5,10", 4.0, "-3", "10")]
        [InlineData("UINT64", "10,20,30", 20.0, "10", "30")]
        [InlineData("BOOLEAN", "true,false,true", double.NaN, null, null)]
        [InlineData("STRING", "a,b,c", double.NaN, null, null)]
        [InlineData("DATETIME", "2024-01-01T00:00:00Z,2024-03-01T00:00:00Z,2024-02-01T00:00:00Z", double.NaN, null, null)]
        public void AggregatesPerTypeCountEveryValueAndNumbersGetMeanMinAndMax(string type, string values, double mean, string min, string max)
        {
            var path = NewTag(type);
            // Three values per type at seconds 0 to 2. For DOUBLE, 1.5, -2 and 6.5 give average 6
            // / 3 = 2.0, minimum -2 and maximum 6.5; for INT, -3, 5 and 10 give 12 / 3 = 4.0.
            var updates = values.Split(',').Select((v, i) => Value(type, v, i));
            Client.Json("POST", $"nitag/v2/tags/{path}/update-values", body: $"[{string.Join(",", updates)}]", expected: HttpStatusCode.Accepted);

            var aggregate = WaitForValues(path, v => (int)v["aggregate"]["count"] == 3)["aggregate"];
            // The non-numeric rows expect an average of NaN and no minimum or maximum, so for them
            // only the count carries information.
            Assert.Equal(mean, (double)aggregate["average"]);
            Assert.Equal(min, (string)aggregate["minimum"]);
            Assert.Equal(max, (string)aggregate["maximum"]);
        }

        [Theory]
        [InlineData("values")]
        [InlineData("values/current")]
        [InlineData("values/current/value")]
        [InlineData("values/current/timestamp")]
        [InlineData("values/aggregates")]
        [InlineData("values/aggregates/max")]
        public void TagWithoutValuesAnswersNoContent(string route)
        {
            // The tag has never been written, so every read route must answer 204 instead of a
            // body.
            Assert.Equal(HttpStatusCode.NoContent, Client.Send("GET", $"nitag/v2/tags/{NewTag("DOUBLE")}/{route}").Status);
        }

        // ---- job 9: tags with values ----

        [Fact]
        public void TagsWithValuesListAndGetByPathWithTheirValues()
        {
            // The first path gets a value, the second stays empty, and the third is written only
            // in ws-lab; both writes are awaited before any read.
            var path = NewTag("INT");
            var empty = NewTag("INT");
            var lab = NewPath();
            Write(path, "ws-default", Value("INT", "3", 1));
            Write(lab, "ws-lab", Value("INT", "8", 1));
            WaitForValues(path, v => v != null);
            WaitForValues(lab, v => v != null, "ws-lab");

            // The v1 list takes comma-separated paths and is asked only for the two
            // default-workspace tags.
            var list = Client.Json("GET", $"nitag/v1/tags-with-values?path={path},{empty}");
            Assert.Equal(2, (int)list["totalCount"]);
            // OrderBy on p != empty sorts false before true, putting the empty tag first, so the
            // order of the reply does not affect the check.
            Assert.Equal(new[] { empty, path }, list["tagValues"].Select(t => (string)t["tag"]["path"]).OrderBy(p => p != empty));
            Assert.Equal(JTokenType.Null, list["tagValues"].Single(t => (string)t["tag"]["path"] == empty)["value"].Type);
            // The v1 list names the aggregate "min" and gives it as a number, unlike the v2
            // "minimum" string.
            Assert.Equal(3.0, (double)list["tagValues"].Single(t => (string)t["tag"]["path"] == path)["aggregates"]["min"]);

            var one = Client.Json("GET", $"nitag/v2/tags-with-values/{path}");
            Assert.Equal(("3", "3"), ((string)one["value"]["value"]["value"], (string)one["aggregate"]["minimum"]));
            Assert.Equal("8", (string)Client.Json("GET", $"nitag/v2/tags-with-values/ws-lab/{lab}")["value"]["value"]["value"]);
            // A tag without values answers 200 here with a null value, whereas the values routes
            // answer 204.
            Assert.Equal(JTokenType.Null, Client.Json("GET", $"nitag/v2/tags-with-values/{empty}")["value"].Type);
        }

        // ---- job 11: reset aggregates ----

        [Theory]
        [InlineData("nitag/v2/tags/{0}/reset-aggregates", "ws-default")]
        [InlineData("nitag/v2/tags/ws-lab/{0}/reset-aggregates", "ws-lab")]
        public void ResetAggregatesRestartsThemFromTheCurrentValueAndBroadcasts(string url, string workspace)
        {
            var path = NewPath();
            // Values 1 then 9 in the chosen workspace, leaving 9 as current with count 2.
            Write(path, workspace, Value("DOUBLE", "1", 1) + "," + Value("DOUBLE", "9", 2));
            WaitForValues(path, v => (int)v["aggregate"]["count"] == 2, workspace);
            // The probe starts before the reset so its broadcast cannot be missed, and it is
            // disposed when the test ends.
            using var probe = BroadcastProbe.Start(_fixture.Host.Broker, typeof(TagCvAggregatesResetBroadcast));

            Client.Json("POST", string.Format(url, path));

            // After the reset the count is back to 1, and minimum, maximum and average all equal
            // the current value 9.
            var aggregate = WaitForValues(path, v => (int)v["aggregate"]["count"] == 1, workspace)["aggregate"];
            Assert.Equal(("9", "9", 9.0), ((string)aggregate["minimum"], (string)aggregate["maximum"], (double)aggregate["average"]));
            // The broadcast holds exactly one entry, carrying the workspace and the current value
            // 9.
            var update = probe.WaitFor<TagCvAggregatesResetBroadcast>(b => b.Updates.Any(u => u.Path == path)).Updates.Single();
            Assert.Equal((workspace, "9"), (update.Workspace, update.Updates.Single().Value.Value));
        }

        // ---- job 17: the value bus calls ----

        [Theory]
        [InlineData("TestClient", 1001, "Tag.TagValueWriteThrottling")]
        [InlineData("TagHttp", 1001, null)]
        [InlineData("TestClient", 2, null)]
        public void UpdateValuesFromAnotherServiceIsThrottledUnlessItComesFromTagHttp(string origin, int count, string error)
        {
            var path = NewPath();
            // i % 60 keeps each second within the 0–59 range DateTime accepts; with 1001 values
            // the timestamps repeat, yet the count must still reach 1001.
            var message = UpdateMessage(path, Enumerable.Range(0, count).Select(i => (i % 60, i.ToString())).ToArray());
            // Per the rows, 1001 values are refused from TestClient but accepted when marked
            // TagHttp, and two values pass.
            message.Origin = origin;

            var reply = _fixture.Host.Broker.Request(message, 10000);

            // Error?.Name is null when the reply carries no error, which matches the null rows.
            Assert.Equal(error, reply.Error?.Name);
            if (error == null)
            {
                WaitForValues(path, v => (int)v["aggregate"]["count"] == count);
            }
        }

        [Theory]
        [InlineData("admin-key", null, true, "default")]
        [InlineData("admin-key", "ws-lab", false, "lab")]
        [InlineData("reader-key", null, false, "default")]
        [InlineData("reader-key", "ws-lab", true, "")]
        [InlineData("no-such-key", null, true, "WebServices.Unauthorized")]
        public void QueryCurrentValuesByPathAnswersThePathsTheCallerMayRead(string apiKey, string workspace, bool allowStale, string expected)
        {
            var paths = new Dictionary<string, string> { ["default"] = NewPath(), ["lab"] = NewPath() };
            Write(paths["default"], "ws-default", Value("INT", "1", 1));
            Write(paths["lab"], "ws-lab", Value("INT", "2", 1));
            WaitForValues(paths["default"], v => v != null);
            WaitForValues(paths["lab"], v => v != null, "ws-lab");

            // The API key goes in the header; the workspace may be null, and allowStale is passed
            // as given.
            var request = new TagCvQueryCurrentValuesByPathRequest(paths.Values.ToList(), workspace, allowStale) { Header = { ApiKey = apiKey } };
            var reply = (TagCvQueryCurrentValuesByPathResponse)_fixture.Host.Broker.Request(request, 10000);

            // Each returned path is mapped back to its dictionary key, so a reply compares as
            // "default", "lab" or "" when nothing came back; an error reply compares by its error
            // name instead.
            var answered = reply.HasError ? reply.Error.Name : string.Join(",", reply.CurrentValues.Select(cv => paths.Single(p => p.Value == cv.Path).Key));
            Assert.Equal(expected, answered);
        }

        [Theory]
        [InlineData("admin-key", null, null, 1)]
        [InlineData("reader-key", null, null, 2)]
        [InlineData("admin-key", "ws-archive", "Skyline.WorkspaceDisabled", 2)]
        public void ResetAggregatesMessageResetsThePathsTheCallerMayUpdate(string apiKey, string workspace, string error, int count)
        {
            var path = NewPath();
            // Values 1 and 5 at seconds 1 and 2, sent with the admin key.
            _fixture.Host.Broker.Request(UpdateMessage(path, (1, "1"), (2, "5")), 10000);
            WaitForValues(path, v => (int)v["aggregate"]["count"] == 2);

            var message = new TagCvResetAggregatesRoutedMessage(new List<string> { path }, workspace) { Header = { ApiKey = apiKey } };
            // Rows: the admin key resets with no error, giving count 1; the reader key also gets
            // no error, but the count stays 2; ws-archive answers WorkspaceDisabled and leaves the
            // count at 2.
            Assert.Equal(error, _fixture.Host.Broker.Request(message, 10000).Error?.Name);

            WaitForValues(path, v => (int)v["aggregate"]["count"] == count);
        }

        [Fact]
        public void IngestedValuesAreBroadcastOncePerTagInTimestampOrderWithRunningAggregates()
        {
            var path = NewPath();
            using var probe = BroadcastProbe.Start(_fixture.Host.Broker, typeof(TagNewTagsIngestedBroadcast));

            // Sent out of timestamp order: seconds 3, 1, 2.
            _fixture.Host.Broker.Request(UpdateMessage(path, (3, "30"), (1, "10"), (2, "20")), 10000);

            var update = probe.WaitFor<TagNewTagsIngestedBroadcast>(b => b.Updates.Any(u => u.Tag.Path == path)).Updates.Single(u => u.Tag.Path == path);
            // Entries come back sorted by timestamp, as 10, 20, 30.
            Assert.Equal(new[] { "10", "20", "30" }, update.Updates.Select(u => u.Value.Value));
            // The counts follow arrival order instead: 30 arrived first (count 1), 10 second
            // (count 2) and 20 third (count 3).
            Assert.Equal(new[] { 2, 3, 1 }, update.Updates.Select(u => u.Aggregates.Count));
        }

        // ---- internal rules: aggregate byte layouts and the update queue ----

        [Theory]
        [InlineData(DataType.Double, "-1.5", "4", 28)]
        [InlineData(DataType.Int, "-3", "7", 20)]
        [InlineData(DataType.UInt64, "18446744073709551615", "1", 28)]
        [InlineData(DataType.Boolean, "true", "false", 4)]
        [InlineData(DataType.String, "a", "b", 4)]
        [InlineData(DataType.DateTime, "2024-01-01T00:00:00Z", "2024-01-02T00:00:00Z", 4)]
        public void AggregatesAreReadBackFromTheirStoredBytes(DataType type, string first, string second, int size)
        {
            var aggregate = TypedAggregateValue.Create(type, first);
            aggregate.Update(second);
            // Rows give the serialized size: 28 bytes for Double and UInt64, 20 for Int, and 4 for
            // the non-numeric types. The UInt64 row uses the largest ulong.
            var bytes = aggregate.GetBytes();

            Assert.Equal(size, bytes.Length);
            // strict: true also fails if the read-back object has members the original lacks.
            Assert.Equivalent(aggregate.GetAggregateValue(), TypedAggregateValue.Create(type, bytes).GetAggregateValue(), strict: true);
        }

        [Fact]
        public void OlderDoubleAndIntLayoutsAreReadBack()
        {
            // Both old layouts start with an int count of 3 and a double average of 2.5.
            var head = BitConverter.GetBytes(3).Concat(BitConverter.GetBytes(2.5));
            // The old double layout adds 8 zero bytes, then double minimum and maximum, for 36
            // bytes in total.
            var oldDouble = head.Concat(new byte[8]).Concat(BitConverter.GetBytes(-1.0)).Concat(BitConverter.GetBytes(5.0)).ToArray();
            // The old int layout adds 4 zero bytes, then int minimum and maximum, for 24 bytes in
            // total.
            var oldInt = head.Concat(new byte[4]).Concat(BitConverter.GetBytes(-1)).Concat(BitConverter.GetBytes(5)).ToArray();

            foreach (var (type, bytes) in new[] { (DataType.Double, oldDouble), (DataType.Int, oldInt) })
            {
                var read = TypedAggregateValue.Create(type, bytes).GetAggregateValue();
                // Both layouts must read back with minimum "-1" and maximum "5" as strings.
                Assert.Equal((3, 2.5, "-1", "5"), (read.Count, read.Avg, read.Min, read.Max));
            }
        }

        [Theory]
        [InlineData(0, 1, 1)]
        [InlineData(200, 1, 2)]
        [InlineData(200, TimedTagUpdateQueue.UpdateValueCountThreshold, 1)]
        public void UpdateQueueCollectsUntilTheTimeIsUpOrEnoughValuesAreIn(int remainingMs, int firstBatchValues, int collectedBatches)
        {
            // FixedTimer reports the same remaining time on every read, so the queue sees the time
            // either as already up (0 ms) or never up.
            using var queue = new TimedTagUpdateQueue(new FixedTimer(TimeSpan.FromMilliseconds(remainingMs)));
            queue.Add(Batch("a", firstBatchValues), CancellationToken.None);
            queue.Add(Batch("b", 1), CancellationToken.None);

            var collected = new List<UpdateWithAggregatesAndMetadata>();
            // Rows: at 0 ms only batch "a" is collected; at 200 ms with one value both batches are
            // collected; a first batch holding the threshold count is collected alone.
            queue.CollectUpdates(collected, CancellationToken.None);

            Assert.Equal(collectedBatches, collected.Count);
        }

        [Fact]
        public void BroadcasterCollapsesTheCollectedUpdatesPerTag()
        {
            var communicator = new CapturingCommunicator();
            using var queue = new TimedTagUpdateQueue(new FixedTimer(TimeSpan.FromMilliseconds(300)));
            // The using block disposes the broadcaster before the captured broadcasts are read.
            using (var broadcaster = new BulkTagUpdateBroadcaster(communicator, queue, new ConsoleTraceLogger("test")))
            {
                // Path "a" gets two values here and one in the next call, and "b" gets one; both
                // calls fall inside the 300 ms window.
                broadcaster.BroadcastUpdates(Batch("a", 2).Concat(Batch("b", 1)).ToList());
                broadcaster.BroadcastUpdates(Batch("a", 1));
                HostFixture.WaitFor(() => !communicator.Broadcasts.IsEmpty, Timeout);
            }

            // Single() asserts that both calls ended up in one message.
            var broadcast = (TagNewTagsIngestedBroadcast)communicator.Broadcasts.Single();
            // The two batches for "a" merge into one entry with 3 values.
            Assert.Equal(new[] { ("a", 3), ("b", 1) }, broadcast.Updates.Select(u => (u.Tag.Path, u.Updates.Count)).OrderBy(u => u.Path));
        }

        // ---- helpers ----

        private static string NewPath() => "values." + Guid.NewGuid().ToString("N");

        private string NewTag(string type)
        {
            var path = NewPath();
            // Creates a tag of the given type with aggregates on and requires 201 Created.
            Client.Json("POST", "nitag/v2/tags", body: $"{{\"path\":\"{path}\",\"type\":\"{type}\",\"collectAggregates\":true}}", expected: HttpStatusCode.Created);
            return path;
        }

        /// <summary>
        /// {second:00} pads to two digits (5 becomes "05"), so second must be 0–59 to give a valid
        /// timestamp.
        /// </summary>
        private static string Value(string type, string value, int second) =>
            $"{{\"timestamp\":\"2024-01-01T00:00:{second:00}Z\",\"value\":{{\"type\":\"{type}\",\"value\":\"{value}\"}}}}";

        /// <summary>
        /// Posts to the bulk route with an explicit workspace; values is an already comma-joined
        /// list of value objects.
        /// </summary>
        private void Write(string path, string workspace, string values) =>
            Client.Json("POST", "nitag/v2/update-current-values", expected: HttpStatusCode.Accepted,
                body: $"[{{\"path\":\"{path}\",\"workspace\":\"{workspace}\",\"updates\":[{values}]}}]");

        private JToken Get(string url)
        {
            // Any status other than 200, including 204 NoContent, gives null, so callers that poll
            // keep trying.
            var (status, body) = Client.Send("GET", url);
            return status == HttpStatusCode.OK ? JToken.Parse(body) : null;
        }

        /// <summary>Polls the tag's values (read from the replica) until they satisfy the condition.</summary>
        private JToken WaitForValues(string path, Func<JToken, bool> done, string workspace = "ws-default")
        {
            JToken values = null;
            // Reads through the workspace-qualified route, which defaults to ws-default.
            HostFixture.WaitFor(() => (values = Get($"nitag/v2/tags/{workspace}/{path}/values")) != null && done(values), Timeout);
            return values;
        }

        private static TagUpdateValuesRoutedMessage UpdateMessage(string path, params (int Second, string Value)[] values)
        {
            // Every value is typed Double, whatever the text.
            var updates = values.Select(v => new TimestampedValue
            {
                Timestamp = new DateTime(2024, 1, 1, 0, 0, v.Second, DateTimeKind.Utc),
                Value = new TypedValue { Type = DataType.Double, Value = v.Value },
            });
            var update = new Update { Path = path, Updates = updates.ToList() };
            // Defaults to origin TestClient and the admin key; callers override either field after
            // the call.
            return new TagUpdateValuesRoutedMessage(new List<Update> { update }) { Origin = "TestClient", Header = { ApiKey = "admin-key" } };
        }

        /// <summary>
        /// Value entries are left empty, since only the path and the number of values are checked.
        /// </summary>
        private static List<UpdateWithAggregatesAndMetadata> Batch(string path, int values) => new List<UpdateWithAggregatesAndMetadata>
        {
            new UpdateWithAggregatesAndMetadata
            {
                Tag = new Tag { Path = path },
                Updates = Enumerable.Range(0, values).Select(_ => new TimestampedValueWithAggregate()).ToList(),
            },
        };

        /// <summary>
        /// RemainingTime is fixed at construction and Reset does nothing, so tests choose the
        /// queue's timing outright.
        /// </summary>
        private sealed class FixedTimer : ICountdownTimer
        {
            public FixedTimer(TimeSpan remaining) => RemainingTime = remaining;

            public TimeSpan RemainingTime { get; }

            public void Reset()
            {
            }
        }

        private sealed class CapturingCommunicator : IAmqpServiceCommunicator
        {
            /// <summary>
            /// A thread-safe queue, so the polling test can read it while the broadcaster
            /// publishes.
            /// </summary>
            public ConcurrentQueue<GenericMessage> Broadcasts { get; } = new ConcurrentQueue<GenericMessage>();

            public void PublishBroadcast(GenericMessage message) => Broadcasts.Enqueue(message);

            /// <summary>
            /// Every publish call except PublishBroadcast throws, so a test fails if the
            /// broadcaster uses anything else.
            /// </summary>
            public GenericResponse PublishRequest(GenericMessage message) => throw new NotSupportedException();

            public GenericResponse PublishRequest(GenericMessage message, int timeout) => throw new NotSupportedException();

            public void PublishRouted(GenericMessage message) => throw new NotSupportedException();

            public void PublishRouted(GenericMessage message, bool persistent) => throw new NotSupportedException();
        }
    }
}
