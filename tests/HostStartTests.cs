/*
 * Checks that the shared host runs its four services with no configuration error, and that a host
 * pointed at port 1 answers Tag.InvalidConfiguration. One test starts its own redis-server with no
 * replica and round-trips a value through it. Others cover the discovery documents, unknown routes
 * giving 404, and which API keys can-write accepts.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TagService.Tests
{
    /// <summary>Jobs 1 and 2: starting the services, API discovery and the write check.</summary>
    [Collection("host")]
    public sealed class HostStartTests
    {
        private readonly HostFixture _fixture;

        public HostStartTests(HostFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void HostStartsEveryPickedServiceConfiguredAndConnected()
        {
            var names = _fixture.Host.Services.Where(s => s.ConfigurationError == null).Select(s => s.ServiceName);
            // The names of the configured services must include all four; any other configured
            // service is allowed.
            Assert.Superset(new[] { "TagHttp", "TagInfo", "TagIngestion", "TagCurrentValue" }.ToHashSet(), names.ToHashSet());
        }

        [Fact]
        public void ServiceWithoutRedisAnswersInvalidConfiguration()
        {
            // Port 1 is where this test expects no Redis to answer, so the service starts but
            // reports a configuration error.
            using var host = HostFixture.StartHost(1, "-th");
            Assert.NotNull(host.Services.Single(s => s.ServiceName == "TagHttp").ConfigurationError);

            // The request carries the default admin key, so the 500 comes from the configuration
            // error and not from authentication.
            var (status, body) = new ApiClient(host.Port).Send("GET", "nitag");
            Assert.Equal(HttpStatusCode.InternalServerError, status);
            Assert.Equal("Tag.InvalidConfiguration", ApiClient.ErrorName(body));
        }

        [Fact]
        public void ValuesAreReadFromTheMasterWhenRedisHasNoReplica()
        {
            var port = HostFixture.FreePort();
            // The server listens on its own free port with snapshots and the append-only file
            // turned off. It needs redis-server on the PATH.
            var start = new ProcessStartInfo("redis-server") { ArgumentList = { "--port", port.ToString(), "--bind", "127.0.0.1", "--save", "", "--appendonly", "no" } };
            using var redis = Process.Start(start);
            try
            {
                // Polls until the new server accepts a TCP connection; until then each connect
                // throws SocketException, which counts as not ready.
                HostFixture.WaitFor(() =>
                {
                    try
                    {
                        new TcpClient("127.0.0.1", port).Dispose();
                        return true;
                    }
                    catch (SocketException)
                    {
                        return false;
                    }
                }, TimeSpan.FromSeconds(10));
                using var host = HostFixture.StartHost(port, "-th", "-tinf", "-ti", "-tcv");
                var client = new ApiClient(host.Port);
                client.Json("POST", "nitag/v2/tags", body: "{\"path\":\"single\",\"type\":\"INT\"}", expected: HttpStatusCode.Created);
                // The PUT answers 202 Accepted, so the value is read back by polling rather than
                // right away.
                client.Json("PUT", "nitag/v2/tags/single/values/current", body: "{\"value\":{\"type\":\"INT\",\"value\":\"7\"}}", expected: HttpStatusCode.Accepted);
                // The comparison is on the exact body text, and the read-back type is "Int" though
                // the write used "INT".
                HostFixture.WaitFor(() => client.Send("GET", "nitag/v2/tags/single/values/current/value").Body == "{\"type\":\"Int\",\"value\":\"7\"}", TimeSpan.FromSeconds(10));
            }
            finally
            {
                // The host declared inside the try block is disposed when that block ends, before
                // this Kill runs, so the services stop before their Redis does.
                redis.Kill();
            }
        }

        [Fact]
        public void RootListsVersionAndV2Operations()
        {
            // A null key sends no header, so the root must answer without authentication.
            var root = _fixture.Client.Json("GET", "nitag", apiKey: null);
            Assert.Equal("23.5.1.49187", (string)root["version"]);
            Assert.Equal(2, (int)root["v2"]["operations"]["writeTagValues"]["version"]);

            var v2 = _fixture.Client.Json("GET", "nitag/v2", apiKey: null);
            // The v2 document must list exactly 8 operations.
            Assert.Equal(8, ((JObject)v2["operations"]).Count);
        }

        [Theory]
        [InlineData("nitag/v1")]
        [InlineData("nitag/v3")]
        [InlineData("nitag/v2/no-such-route")]
        public void UnknownVersionOrRouteAnswersNotFound(string url)
        {
            // The default admin key is sent, so a 404 here comes from routing and not from
            // authentication.
            Assert.Equal(HttpStatusCode.NotFound, _fixture.Client.Send("GET", url).Status);
        }

        [Theory]
        [InlineData("admin-key", HttpStatusCode.OK)]
        [InlineData("operator-key", HttpStatusCode.OK)]
        [InlineData("reader-key", HttpStatusCode.Unauthorized)]
        [InlineData("no-such-key", HttpStatusCode.Unauthorized)]
        [InlineData(null, HttpStatusCode.Unauthorized)]
        public void CanWriteNeedsTheUpdateTagValueAction(string apiKey, HttpStatusCode expected)
        {
            // Null sends no key header, so this case has the same expected result as an unknown
            // key.
            Assert.Equal(expected, _fixture.Client.Send("GET", "nitag/v2/can-write", apiKey).Status);
        }
    }
}
