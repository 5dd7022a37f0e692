/*
 * Serves the tag-metadata HTTP endpoints. These list tags, optionally with current values and
 * aggregates read from Redis, create and update tags, run body-driven tag queries, and return a
 * single tag as JSON or CSV. Each handler parses the route or body, calls a helper that returns an
 * Error on failure or null on success, and turns that result into an HttpResponse. A Redis
 * database handle is fetched from _redis at the point of use rather than held in a field.
 */
using Newtonsoft.Json;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.SkylineMessageLibrary.HttpMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagInfoMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.SkylineUtilities.Auth;
using NationalInstruments.Skyline.SkylineUtilities.Http;
using NationalInstruments.Skyline.TagIngestion.HttpRequestObjects;
using StackExchange.Redis;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using ServiceModel = System.ServiceModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Globalization;

namespace NationalInstruments.Skyline.TagIngestion
{
    /// <summary>
    /// Handles requests via HTTP
    /// </summary>
    public sealed partial class TagHttpHandler
    {
        /// <summary>
        /// Pairs each tag with its current value and aggregates from Redis, then orders the list by
        /// the query's OrderBy. Returns null on success, or an InvalidFilter error carrying
        /// query.Filter when building the list throws one of the caught exception types.
        /// </summary>
        private Error SortTagsWithValuesHelper(
            TagQuery query,
            IEnumerable<Tag> tags,
            out IEnumerable<TagWithValues> tagsWithValues,
            out int count)
        {
            // Both out parameters are assigned first so the error return below leaves them
            // defined: tagsWithValues null and count 0.
            tagsWithValues = null;
            count = 0;
            var redisDb = _redis.GetDatabase();
            List<TagWithValues> sortedTagList;
            try
            {

                // ToList runs the whole projection inside the try, so exceptions raised while
                // enumerating tags or reading values are caught here. Without it they would
                // surface later, outside the catch. Current and Aggregates stay null when
                // GetCurrentValues returns null.
                sortedTagList =
                    tags.Select(tag =>
                        //can't have a WithValue() method in the CohesionCore operating in-place on a Tag; TagWithValues is not a subclass of Tag
                        new { tag, values = TagUtility.GetCurrentValues(redisDb, tag, true) }
                    ).Select(t =>
                        new TagWithValues
                        {
                            Tag = t.tag,
                            Current = t.values?.Current,
                            Aggregates = t.values?.Aggregates
                        }
                    ).ToList();
            }
            catch (Exception ex) when (ex is IndexOutOfRangeException || ex is NullReferenceException || ex is KeyNotFoundException || ex is ArgumentException)
            {
                _logger.Log(_traceQueryErrors, "Exception running query: {0}", ex);
                return new Error(TagErrorCodes.InvalidFilter, query.Filter);
            }

            // count is the number of paired tags. Ordering below only reorders them, so it matches
            // the final sequence length.
            count = sortedTagList.Count;

            switch (query.OrderBy)
            {
                // Tags with no current value sort last in both directions: MinValue sinks them
                // when descending, MaxValue when ascending. Example: A at time 5 and B with no
                // value give A, B either way.
                case TagQueryOrderBy.Timestamp:
                    tagsWithValues = query.Descending
                        ? sortedTagList.OrderByDescending(t => t.Current?.Timestamp ?? DateTime.MinValue)
                        : sortedTagList.OrderBy(t => t.Current?.Timestamp ?? DateTime.MaxValue);
                    break;
                case TagQueryOrderBy.Value:
                    // Sorts the list in place through the extension method, so the same list
                    // instance becomes the result.
                    sortedTagList.SortTagsWithValuesByValue(query.Descending);
                    tagsWithValues = sortedTagList;
                    break;
                // Path ordering also covers any OrderBy value not matched above. OrderBy is
                // deferred and only runs when the caller enumerates tagsWithValues.
                case TagQueryOrderBy.Path:
                default:
                    tagsWithValues = query.Descending
                        ? sortedTagList.OrderByDescending(t => t.Tag.Path)
                        : sortedTagList.OrderBy(t => t.Tag.Path);
                    break;
            }
            return null;
        }

        /// <summary>
        /// Lists tags that TagsGetHelper resolves from the URI template and the caller's auth. The
        /// helper's count is sent as TotalCount alongside the materialized tag list.
        /// </summary>
        HttpResponse HandleTagsGet(HttpRequest request, RouteMatch routeMatch, IResourceChecker checker)
        {
            var error = TagsGetHelper(
                routeMatch.UriTemplateMatch,
                request.AuthResult,
                checker,
                out IEnumerable<Tag> tags,
                out int count);
            if (error != null) return HttpUtility.CreateHttpResponse(request, error);

            var body = new TagInfoQueryTagsResponseBody { Tags = tags.ToList(), TotalCount = count };
            return HttpUtility.CreateHttpResponse(request, body);
        }

        /// <summary>
        /// Route version 1 returns aggregate min and max as numbers parsed with the invariant
        /// culture, so "2.5" becomes 2.5 regardless of server locale. Any other version returns the
        /// stored string unchanged.
        /// </summary>
        private object ConvertMinMax(string value, int version)
        {
            if (version == 1)
            {
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            return value;
        }

        /// <summary>
        /// Same lookup as HandleTagsGet, but each tag is returned with its current value and
        /// aggregates. The response shape is an anonymous object: TagValues holds tag, Value and
        /// Aggregates (Count, Avg, Min, Max), plus TotalCount. Aggregates is null when Redis has
        /// none for the tag.
        /// </summary>
        HttpResponse HandleTagsGetWithValues(HttpRequest request, RouteMatch routeMatch, IResourceChecker checker)
        {
            var error = TagsGetHelper(
                routeMatch.UriTemplateMatch,
                request.AuthResult,
                checker,
                out IEnumerable<Tag> tags,
                out int count);
            if (error != null) return HttpUtility.CreateHttpResponse(request, error);

            var redisDb = _redis.GetDatabase();
            var tagValues = new
            {
                TagValues = tags.Select(tag =>
                        new { tag, values = TagUtility.GetCurrentValues(redisDb, tag, true) }
                    ).Select(t =>
                        new
                        {
                            t.tag,
                            Value = t.values?.Current,
                            Aggregates = t.values?.Aggregates == null
                                ? null
                                : new
                                {
                                    t.values.Aggregates.Count,
                                    t.values.Aggregates.Avg,
                                    Min = ConvertMinMax(t.values.Aggregates.Min, routeMatch.Version),
                                    Max = ConvertMinMax(t.values.Aggregates.Max, routeMatch.Version),
                                }
                        }
                    ).ToList(),
                TotalCount = count,
            };

            return HttpUtility.CreateHttpResponse(request, tagValues);
        }

        /// <summary>
        /// Validates every tag in the body before publishing any. The first tag that fails returns
        /// its error, and nothing is published. A tag is rejected if it has no path, has type None,
        /// has no workspace after defaulting, is not allowed by the checker, or already exists. The
        /// accepted list is published with 202 Accepted.
        /// </summary>
        HttpResponse HandleTagsCreate(HttpRequest request, RouteMatch routeMatch, IResourceChecker checker)
        {
            var json = Encoding.UTF8.GetString(request.Body);
            TagInfoQueryTagsResponseBody msg;
            try
            {
                msg = HttpUtility.DeserializeObject<TagInfoQueryTagsResponseBody>(json);
                // A body that deserializes to null, such as the literal null, gets
                // EmptyRequestBody instead of a malformed-body error.
                if (msg == null) return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.EmptyRequestBody));
            }
            catch (JsonException e)
            {
                _logger.Error("Failed to deserialize request: " + e.Message);
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.MalformedJsonRequestBody));
            }
            foreach (var tag in msg.Tags)
            {
                if (tag == null || string.IsNullOrEmpty(tag.Path) || tag.Type == DataType.None)
                {
                    return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.MalformedJsonRequestBody));
                }
                // A missing workspace is filled from the caller's default workspace on the tag
                // object itself, so the published tag carries the resolved workspace.
                tag.Workspace = tag.Workspace ?? request.AuthResult.DefaultWorkspace?.Id;
                if (tag.Workspace == null || !checker.IsAllowed(tag.Path, tag.Workspace))
                {
                    return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.Unauthorized));
                }
                var existingTag = TagUtility.GetTag(_redis.GetDatabase(), tag.Path, tag.Workspace);
                if (existingTag != null)
                {
                    return HttpUtility.CreateHttpResponse(request, new Error(TagErrorCodes.TagAlreadyExistsInWorkspace, tag.Path, tag.Workspace));
                }
            }

            return PublishCreate(request, msg.Tags, HttpStatusCode.Accepted);
        }

        /// <summary>
        /// Mirrors HandleTagsCreate, except each tag must already exist in its workspace. Validated
        /// tags go through the same PublishCreate call with 202 Accepted.
        /// </summary>
        HttpResponse HandleTagsUpdate(HttpRequest request, RouteMatch routeMatch, IResourceChecker checker)
        {
            var json = Encoding.UTF8.GetString(request.Body);
            TagInfoQueryTagsResponseBody msg;
            try
            {
                msg = HttpUtility.DeserializeObject<TagInfoQueryTagsResponseBody>(json);
                if (msg == null) return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.EmptyRequestBody));
            }
            catch (JsonException e)
            {
                _logger.Error("Failed to deserialize request: " + e.Message);
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.MalformedJsonRequestBody));
            }

            foreach (var tag in msg.Tags)
            {
                if (tag == null || string.IsNullOrEmpty(tag.Path) || tag.Type == DataType.None)
                {
                    return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.MalformedJsonRequestBody));
                }
                // The workspace defaults exactly as in create, so a tag sent without one is
                // matched against the caller's default workspace.
                tag.Workspace = tag.Workspace ?? request.AuthResult.DefaultWorkspace?.Id;
                if (tag.Workspace == null || !checker.IsAllowed(tag.Path, tag.Workspace))
                {
                    return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.Unauthorized));
                }
                var existingTag = TagUtility.GetTag(_redis.GetDatabase(), tag.Path, tag.Workspace);
                if (existingTag == null)
                {
                    return HttpUtility.CreateHttpResponse(request, new Error(TagErrorCodes.NoSuchTagInWorkspace, tag.Path, tag.Workspace));
                }
            }

            return PublishCreate(request, msg.Tags, HttpStatusCode.Accepted);
        }

        /// <summary>
        /// Runs a TagQuery taken from the JSON body. QueryTagsHelper returns the matching tags and
        /// a Next value, and both are sent back unchanged in the response object.
        /// </summary>
        HttpResponse HandleQueryTagsWithValues(HttpRequest request, RouteMatch routeMatch, IResourceChecker checker)
        {
            var json = Encoding.UTF8.GetString(request.Body);

            TagQuery query;
            try
            {
                query = HttpUtility.DeserializeObject<TagQuery>(json);
            }
            catch (JsonException e)
            {
                _logger.Error("Failed to deserialize request: " + e.Message);
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.MalformedJsonRequestBody));
            }

            IEnumerable<object> tags;
            string next;
            var error = QueryTagsHelper(query, request.AuthResult, checker, out tags, out next);
            if (error != null) return HttpUtility.CreateHttpResponse(request, error);

            object body = new { Tags = tags, Next = next };
            return HttpUtility.CreateHttpResponse(request, body);
        }

        /// <summary>
        /// Looks up a tag in the caller's default workspace. A caller with no default workspace
        /// gets Unauthorized before any route or Redis access.
        /// </summary>
        HttpResponse HandleTagGet(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            if (authResult.DefaultWorkspace == null) { return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.Unauthorized)); }
            return HandleTagGetInWorkspaceCore(request, routeMatch, authResult.DefaultWorkspace.Id, authResult);
        }

        /// <summary>
        /// The workspace comes from the route's "workspace" variable instead of the auth result.
        /// The shared core does the rest.
        /// </summary>
        HttpResponse HandleTagGetInWorkspace(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {

            var workspace = routeMatch.UriTemplateMatch.BoundVariables["workspace"];
            return HandleTagGetInWorkspaceCore(request, routeMatch, workspace, authResult);
        }
        /// <summary>
        /// Runs its steps in order: validate query parameters, check the "tag:QueryTagValue" policy
        /// for this path and workspace, then read the tag. Because the policy check precedes the
        /// lookup, an unauthorized caller gets Unauthorized whether or not the tag exists.
        /// </summary>
        private HttpResponse HandleTagGetInWorkspaceCore(HttpRequest request, RouteMatch routeMatch, string workspace, AuthResult authResult)
        {
            var redisDb = _redis.GetDatabase();
            var path = routeMatch.UriTemplateMatch.BoundVariables["path"];

            var error = HandleQueryForGetTagDetailsRequest(routeMatch, out ResponseFormat? responseFormat);
            if (error != null) return HttpUtility.CreateHttpResponse(request, error);

            var allowed = PolicyEvaluator.IsAllowed(new ResourceId(path, workspace), "tag:QueryTagValue", authResult.Policies);
            if (!allowed)
            {
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.Unauthorized));
            }

            var tag = TagUtility.GetTag(redisDb, path, workspace);
            if (tag == null)
            {
                return HttpUtility.CreateHttpResponse(request, new Error(TagErrorCodes.NoSuchTagInWorkspace, path, workspace));
            }

            // A responseformat query parameter parsed as CSV switches to the CSV builder, with the
            // single tag wrapped in a one-element list. A null responseFormat falls through to
            // JSON.
            if (responseFormat == ResponseFormat.Csv)
            {
                return BuildCsvResponseForTagDetails(new List<Tag> { tag }, request);
            }

            return HttpUtility.CreateHttpResponse(request, tag);
        }

        /// <summary>
        /// Checks the query string for the tag-detail endpoints. Keys are lowercased, so
        /// "ResponseFormat" and "responseformat" are treated alike. "_dc" is ignored. Any other key
        /// returns UnknownQueryParameter, and an unparsable format returns
        /// InvalidValueForQueryParameter. If responseformat appears twice, the last valid value
        /// wins. Returns null when all keys are accepted.
        /// </summary>
        [SuppressMessage("Globalization", "CA1304:Specify CultureInfo", Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
        private Error HandleQueryForGetTagDetailsRequest(RouteMatch routeMatch, out ResponseFormat? responseFormat)
        {
            responseFormat = null;
            var queryParams = routeMatch.UriTemplateMatch.QueryParameters;
            for (int i = 0; i < queryParams.Count; i++)
            {
                var key = queryParams.GetKey(i).ToLower();
                var value = queryParams.Get(i);
                switch (key)
                {
                    case "_dc":
                        continue;
                    case "responseformat":
                        if (!ResponseFormatHelper.TryParseResponseFormat(value, out responseFormat))
                        {
                            return new Error(WebServicesErrorCodes.InvalidValueForQueryParameter, key);
                        }
                        break;
                    default:
                        return new Error(WebServicesErrorCodes.UnknownQueryParameter, key);
                }
            }
            return null;
        }

        /// <summary>
        /// Builds a 200 response whose body is the CSV from TagDetailsCsvBuilder, using a fresh
        /// Redis handle and the request's auth result. The content type is set to text/csv so the
        /// JSON default does not apply.
        /// </summary>
        private HttpResponse BuildCsvResponseForTagDetails(IEnumerable<Tag> tags, HttpRequest request)
        {
            var response = HttpUtility.CreateHttpResponse(request, HttpStatusCode.OK);
            response.Body = new TagDetailsCsvBuilder(_redis.GetDatabase()).CreateCsv(tags, request.AuthResult);
            response.HttpContentType = "text/csv";

            return response;
        }

        /// <summary>
        /// Uses the caller's default workspace for the settings-and-values lookup. A caller without
        /// one gets Unauthorized before the core handler runs.
        /// </summary>
        HttpResponse HandleTagGetSettingsAndValuesByPath(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            if (authResult.DefaultWorkspace == null) { return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.Unauthorized)); }
            return HandleTagGetSettingsAndValuesByPathCore(request, routeMatch, authResult.DefaultWorkspace.Id, authResult);
        }

        /// <summary>
        /// Takes the workspace from the route's "workspace" variable and hands off to the same core
        /// handler as the default-workspace variant.
        /// </summary>
        HttpResponse HandleTagGetSettingsAndValuesByWorkspaceAndPath(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            var workspace = routeMatch.UriTemplateMatch.BoundVariables["workspace"];
            return HandleTagGetSettingsAndValuesByPathCore(request, routeMatch, workspace, authResult);
        }
    }
}
