// Stand-in for the HTTP part of the framework: the HTTP request and response messages the web
// server exchanges with TagHttp, the route table (templates, API versions, authorization), the
// response helpers with the one JSON setting of the whole API, and the error response body.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.HttpMessages;
using NationalInstruments.Skyline.SkylineUtilities.Auth;
using NationalInstruments.Skyline.SkylineUtilities.WebServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.HttpMessages
{
    /// <summary>An HTTP request as the web server hands it to the service.</summary>
    public class HttpRequest : GenericMessage
    {
        public HttpRequest(string method, string url, byte[] body)
        {
            Method = method;
            Url = url;
            Body = body ?? Array.Empty<byte>();
        }

        public string Method { get; }

        /// <summary>The path and query as sent, still percent-encoded.</summary>
        public string Url { get; }

        public byte[] Body { get; }
    }

    public class HttpResponse : GenericResponse
    {
        public HttpResponse(GenericMessage request) : base(request)
        {
        }

        public int StatusCode { get; set; } = 200;

        public string HttpContentType { get; set; }

        public byte[] Body { get; set; } = Array.Empty<byte>();
    }
}

namespace NationalInstruments.Skyline.SkylineUtilities.WebServices
{
    /// <summary>The error of an error response; inner errors name the resource they belong to.</summary>
    public class HttpError
    {
        public HttpError(Error error)
        {
            Name = error.Name;
            Code = error.Code.Code;
            Message = error.Info;
            Args = error.Args;
        }

        [JsonProperty("name")]
        public string Name { get; }

        [JsonProperty("code")]
        public int Code { get; }

        [JsonProperty("message")]
        public string Message { get; }

        [JsonProperty("args")]
        public List<string> Args { get; }

        [JsonProperty("resourceType", NullValueHandling = NullValueHandling.Ignore)]
        public string ResourceType { get; private set; }

        [JsonProperty("resourceId", NullValueHandling = NullValueHandling.Ignore)]
        public string ResourceId { get; private set; }

        [JsonProperty("innerErrors", NullValueHandling = NullValueHandling.Ignore)]
        public List<HttpError> InnerErrors { get; private set; }

        public void AddInnerError(Error error, string resourceType, string resourceId)
        {
            InnerErrors ??= new List<HttpError>();
            InnerErrors.Add(new HttpError(error) { ResourceType = resourceType, ResourceId = resourceId });
        }
    }

    public class ErrorResponse
    {
        public ErrorResponse(Error error)
        {
            Error = new HttpError(error);
        }

        [JsonProperty("error")]
        public HttpError Error { get; }
    }
}

namespace NationalInstruments.Skyline.SkylineUtilities.Http
{
    public enum HttpMethod
    {
        GET,
        POST,
        PUT,
        DELETE,
    }

    /// <summary>The variables a route template bound and the request's query parameters.</summary>
    public sealed class UriTemplateMatch
    {
        public NameValueCollection BoundVariables { get; } = new NameValueCollection();

        public NameValueCollection QueryParameters { get; internal set; } = new NameValueCollection();
    }

    public sealed class RouteMatch
    {
        /// <summary>The API version of the URL, from its v{version} segment (or a fixed v1).</summary>
        public int Version { get; internal set; }

        public UriTemplateMatch UriTemplateMatch { get; } = new UriTemplateMatch();
    }

    public class Operation
    {
        [JsonProperty("version")]
        public int Version { get; set; }
    }

    public abstract class OperationMap
    {
        [JsonProperty("operations")]
        public abstract Dictionary<string, Operation> Operations { get; set; }
    }

    /// <summary>The answer of the API root: the version, then one entry per API version.</summary>
    public class RootEndpointResponse
    {
        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonExtensionData]
        public Dictionary<string, object> VersionDictionary { get; set; }
    }

    public delegate HttpResponse RouteHandler(HttpRequest request, RouteMatch routeMatch);

    public delegate HttpResponse CheckedRouteHandler(HttpRequest request, RouteMatch routeMatch, IResourceChecker checker);

    public delegate HttpResponse ResourcesRouteHandler(HttpRequest request, RouteMatch routeMatch, IEnumerable<ResourceId> resourceIds);

    public delegate HttpResponse AuthRouteHandler(HttpRequest request, RouteMatch routeMatch, AuthResult authResult);

    /// <summary>
    /// Matches a request to the most specific route: segment by segment, a literal beats
    /// v{version}, which beats a variable. v{version} takes the versions 1 to the router's version.
    /// Routes with an action are only run for a caller granted that action somewhere; every
    /// AddRouteAuth route needs an authenticated caller. Otherwise 401; no route gives 404.
    /// </summary>
    public sealed class HttpRouter
    {
        private static readonly Regex VersionSegment = new Regex("^v([0-9]+)$");
        private readonly ITraceLogger _logger;
        private readonly int _version;
        private readonly List<Route> _routes = new List<Route>();

        public HttpRouter(ITraceLogger logger, int version)
        {
            _logger = logger;
            _version = version;
        }

        public void AddRoute(HttpMethod method, string template, RouteHandler handler)
        {
            Add(method, template, false, (request, match) => handler(request, match));
        }

        public void AddRouteAuth(HttpMethod method, string template, string action, CheckedRouteHandler handler)
        {
            Add(method, template, true, (request, match) =>
            {
                var checker = new ResourceChecker(action, request.AuthResult.Policies);
                return checker.AnyAllowed ? handler(request, match, checker) : Unauthorized(request);
            });
        }

        public void AddRouteAuth(HttpMethod method, string template, string action, ResourcesRouteHandler handler)
        {
            Add(method, template, true, (request, match) =>
            {
                var resources = PolicyEvaluator.AllowedResources(action, request.AuthResult.Policies).ToList();
                return resources.Any() ? handler(request, match, resources) : Unauthorized(request);
            });
        }

        public void AddRouteAuth(HttpMethod method, string template, AuthRouteHandler handler)
        {
            Add(method, template, true, (request, match) => handler(request, match, request.AuthResult));
        }

        public HttpResponse ExecuteRoute(HttpRequest request)
        {
            var url = request.Url ?? string.Empty;
            var queryStart = url.IndexOf('?');
            var path = queryStart < 0 ? url : url.Substring(0, queryStart);
            var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();

            Route best = null;
            RouteMatch bestMatch = null;
            foreach (var route in _routes)
            {
                if (Enum.TryParse<HttpMethod>(request.Method, true, out var method) && method == route.Method &&
                    route.TryMatch(segments, _version, out var match) && (best == null || route.CompareTo(best) > 0))
                {
                    best = route;
                    bestMatch = match;
                }
            }
            if (best == null)
            {
                return HttpUtility.CreateHttpResponse(request, HttpStatusCode.NotFound);
            }
            if (best.NeedsAuth && request.AuthResult?.Status != AuthResultStatus.Allowed)
            {
                return Unauthorized(request);
            }
            bestMatch.UriTemplateMatch.QueryParameters = global::System.Web.HttpUtility.ParseQueryString(queryStart < 0 ? string.Empty : url.Substring(queryStart + 1));
            try
            {
                return best.Handler(request, bestMatch);
            }
            catch (Exception e)
            {
                _logger.Error("{0} {1} failed: {2}", request.Method, path, e);
                return HttpUtility.CreateHttpResponse(request, new Error(ErrorCode.Unknown, e.Message));
            }
        }

        private static HttpResponse Unauthorized(HttpRequest request)
        {
            return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.Unauthorized));
        }

        private void Add(HttpMethod method, string template, bool needsAuth, Func<HttpRequest, RouteMatch, HttpResponse> handler)
        {
            _routes.Add(new Route(method, template.Split('/', StringSplitOptions.RemoveEmptyEntries), needsAuth, handler));
        }

        private sealed class Route
        {
            private readonly string[] _segments;

            public Route(HttpMethod method, string[] segments, bool needsAuth, Func<HttpRequest, RouteMatch, HttpResponse> handler)
            {
                Method = method;
                _segments = segments;
                NeedsAuth = needsAuth;
                Handler = handler;
            }

            public HttpMethod Method { get; }

            public bool NeedsAuth { get; }

            public Func<HttpRequest, RouteMatch, HttpResponse> Handler { get; }

            public bool TryMatch(string[] segments, int maxVersion, out RouteMatch match)
            {
                match = new RouteMatch();
                if (segments.Length != _segments.Length)
                {
                    return false;
                }
                for (var i = 0; i < segments.Length; i++)
                {
                    var template = _segments[i];
                    var version = VersionSegment.Match(segments[i]);
                    if (template == "v{version}")
                    {
                        if (!version.Success || !int.TryParse(version.Groups[1].Value, out var number) || number < 1 || number > maxVersion)
                        {
                            return false;
                        }
                        match.Version = number;
                    }
                    else if (template.StartsWith('{') && template.EndsWith('}'))
                    {
                        match.UriTemplateMatch.BoundVariables[template.Substring(1, template.Length - 2)] = segments[i];
                    }
                    else if (string.Equals(template, segments[i], StringComparison.OrdinalIgnoreCase))
                    {
                        if (version.Success)
                        {
                            match.Version = int.Parse(version.Groups[1].Value);
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                return true;
            }

            /// <summary>Positive when this route is more specific than the other.</summary>
            public int CompareTo(Route other)
            {
                for (var i = 0; i < _segments.Length; i++)
                {
                    var difference = Rank(_segments[i]) - Rank(other._segments[i]);
                    if (difference != 0)
                    {
                        return difference;
                    }
                }
                return 0;
            }

            private static int Rank(string segment)
            {
                return segment == "v{version}" ? 1 : segment.StartsWith('{') ? 0 : 2;
            }
        }
    }

    /// <summary>Builds HTTP responses; every JSON body of the API goes through <see cref="JsonSettings"/>.</summary>
    public static class HttpUtility
    {
        /// <summary>camelCase member names (dictionary keys as they are), enums as strings.</summary>
        public static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy { ProcessDictionaryKeys = false } },
            Converters = { new StringEnumConverter() },
        };

        public static HttpResponse CreateHttpResponse(HttpRequest request)
        {
            return CreateHttpResponse(request, HttpStatusCode.OK);
        }

        public static HttpResponse CreateHttpResponse(HttpRequest request, HttpStatusCode statusCode)
        {
            return new HttpResponse(request) { StatusCode = (int)statusCode };
        }

        /// <summary>The error's status, with the error as the JSON body.</summary>
        public static HttpResponse CreateHttpResponse(HttpRequest request, Error error)
        {
            return CreateHttpResponse(request, new ErrorResponse(error), error.Code.Status);
        }

        public static HttpResponse CreateHttpResponse(HttpRequest request, object body)
        {
            return CreateHttpResponse(request, body, HttpStatusCode.OK);
        }

        public static HttpResponse CreateHttpResponse(HttpRequest request, object body, HttpStatusCode statusCode)
        {
            return new HttpResponse(request)
            {
                StatusCode = (int)statusCode,
                HttpContentType = "application/json",
                Body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body, JsonSettings)),
            };
        }

        /// <summary>Reads a JSON body; throws a JsonException for text that is not JSON of that shape.</summary>
        public static T DeserializeObject<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json, JsonSettings);
        }
    }
}
