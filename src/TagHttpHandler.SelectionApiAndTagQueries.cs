/*
 * Handles tag-selection requests and tag queries against a Redis database, with TagUtility doing
 * the storage work. The selection methods reject a request whose auth result is missing or not
 * Allowed, then call TagUtility and turn its failures into Error values. Update and delete first
 * read the selection with the caller's auth result, so an access or lookup error is returned
 * before anything is written. TagsGetHelper pages through query-string filters across one or more
 * workspaces. QueryTagsHelper filters the caller's tags in memory with a Dynamic LINQ expression,
 * then sorts, projects and pages them using a base64 continuation token that holds the next skip
 * offset.
 */
using Newtonsoft.Json;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.SkylineMessageLibrary.HttpMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagHttpMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagIngestionMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.SkylineUtilities.Auth;
using NationalInstruments.Skyline.SkylineUtilities.Http;
using NationalInstruments.Skyline.TagIngestion.HttpRequestObjects;
using NationalInstruments.Skyline.TagIngestion.HttpResponseObjects;
using StackExchange.Redis;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Linq.Dynamic.Core;
using System.Linq.Dynamic.Core.Exceptions;
using AuthResult = NationalInstruments.Skyline.MessageBus.Auth.AuthResult;

namespace NationalInstruments.Skyline.TagIngestion
{
    public sealed partial class TagHttpHandler
    {
        /// <summary>
        /// Ages selections and removes ones that are expired
        /// </summary>
        public void AgeSelections()
        {
            var db = _redis.GetDatabase();
            // RemoveExpiredSelections returns how many selections it removed, so the trace line is
            // written only when at least one expired.
            var expires = TagUtility.RemoveExpiredSelections(db);
            if (expires > 0)
                _logger.Log(_traceExpirations, "Removed {0} expired selections", expires);
        }

        /// <summary>
        /// Executes the provided HttpRequest
        /// </summary>
        public HttpResponse ExecuteRoute(HttpRequest request)
        {
            return _httpRouter.ExecuteRoute(request);
        }

        public TagHttpGetSelectionsResponse GetSelections(TagHttpGetSelectionsRequest request)
        {
            if (request.AuthResult is null || request.AuthResult.Status != AuthResultStatus.Allowed)
            {
                return new TagHttpGetSelectionsResponse(request, new Error(WebServicesErrorCodes.Unauthorized));
            }
            // The checker pairs the tag-selection:Manage action with the caller's policies;
            // TagUtility.GetSelections uses it together with the user id, which is null when the
            // auth result carries no user.
            var resourceChecker = new ResourceChecker("tag-selection:Manage", request.AuthResult.Policies);
            var selections = TagUtility.GetSelections(_redis.GetDatabase(), request.AuthResult.User?.Id, resourceChecker);
            return new TagHttpGetSelectionsResponse(request, selections);
        }

        public TagHttpGetSelectionResponse GetSelection(TagHttpGetSelectionRequest request)
        {
            if (request.AuthResult is null || request.AuthResult.Status != AuthResultStatus.Allowed)
            {
                return new TagHttpGetSelectionResponse(request, new Error(WebServicesErrorCodes.Unauthorized));
            }
            // Access checks for a single selection happen inside TagUtility.GetSelection, which is
            // given the whole auth result; the returned wrapper holds either the selection or the
            // Error to send back.
            var result = TagUtility.GetSelection(_redis.GetDatabase(), request.Id, request.AuthResult);
            if (!result.HasError)
                return new TagHttpGetSelectionResponse(request, result.Result);
            else
                return new TagHttpGetSelectionResponse(request, result.Error);
        }

        public TagHttpCreateSelectionResponse CreateSelection(TagHttpCreateSelectionRequest request)
        {
            // The workspace is resolved before the auth check because both are tested in one
            // condition, so a selection with no workspace and a caller with no default workspace
            // is reported as Unauthorized.
            var workspace = request.Selection.Workspace ?? request.AuthResult?.DefaultWorkspace?.Id;
            if (request.AuthResult is null || request.AuthResult.Status != AuthResultStatus.Allowed || workspace is null)
            {
                return new TagHttpCreateSelectionResponse(request, new Error(WebServicesErrorCodes.Unauthorized));
            }
            // A client may leave Owner empty or set it to itself; naming any other user is
            // rejected before anything is stored.
            if (request.Selection.Owner is not null && request.Selection.Owner != request.AuthResult.User?.Id)
            {
                return new TagHttpCreateSelectionResponse(request, new Error(TagErrorCodes.WrongUser));
            }

            // The requested id is kept here because CreateSelection returns null on a duplicate,
            // and the error still needs to name that id.
            var selectionId = request.Selection.Id;

            // Owner is overwritten with the caller's id, so the stored owner is the caller, or
            // null if the auth result has no user.
            request.Selection.Owner = request.AuthResult.User?.Id;
            request.Selection.Workspace = workspace;

            var selection = TagUtility.CreateSelection(_redis.GetDatabase(), request.Selection);
            if (selection is not null)
            {
                return new TagHttpCreateSelectionResponse(request, selection.Id);
            }

            return new TagHttpCreateSelectionResponse(request, new Error(TagErrorCodes.DuplicateSelection, selectionId));
        }

        public Error UpdateSelection(TagHttpUpdateSelectionRoutedMessage request)
        {
            // Resolves the workspace and owner exactly as CreateSelection does; a null return
            // means success.
            var workspace = request.Selection.Workspace ?? request.AuthResult?.DefaultWorkspace?.Id;
            if (request.AuthResult is null || request.AuthResult.Status != AuthResultStatus.Allowed || workspace is null)
            {
                return new Error(WebServicesErrorCodes.Unauthorized);
            }
            if (request.Selection.Owner is not null && request.Selection.Owner != request.AuthResult.User?.Id)
            {
                return new Error(TagErrorCodes.WrongUser);
            }

            var db = _redis.GetDatabase();

            request.Selection.Owner = request.AuthResult.User?.Id;
            request.Selection.Workspace = workspace;


            // Reading first with the caller's auth result means a selection the caller cannot
            // access yields that error instead of being overwritten.
            var selection = TagUtility.GetSelection(db, request.Selection.Id, request.AuthResult);
            if (selection.HasError)
                return selection.Error;

            // A false result from the write is reported as NoSuchSelection, even though the read
            // just above succeeded.
            if (!TagUtility.UpdateSelection(db, request.Selection))
                return new Error(TagErrorCodes.NoSuchSelection, request.Selection.Id);

            return null;
        }

        public Error DeleteSelection(TagHttpDeleteSelectionRoutedMessage request)
        {
            if (request.AuthResult is null || request.AuthResult.Status != AuthResultStatus.Allowed)
                return new Error(WebServicesErrorCodes.Unauthorized);

            // The read runs only for its error: it stops the delete when the selection is missing
            // or not accessible to the caller.
            var selection = TagUtility.GetSelection(_redis.GetDatabase(), request.Id, request.AuthResult);
            if (selection.HasError)
                return selection.Error;

            if (!TagUtility.DeleteSelection(_redis.GetDatabase(), request.Id))
                return new Error(TagErrorCodes.NoSuchSelection, request.Id);

            return null;
        }

        #region Endpoint Handlers
        private HttpResponse HandleRoot(HttpRequest request, RouteMatch routeMatch)
        {
            // The root response gives the assembly file version and lists the v2 operations under
            // the "v2" key.
            var response = new RootEndpointResponse
            {
                Version = Internal.NIAssemblyInfo.FileVersion,
                VersionDictionary = new Dictionary<string, object>
                {
                    ["v2"] = new V2Operations()
                }
            };
            return HttpUtility.CreateHttpResponse(request, response);
        }

        private HttpResponse HandleVersion(HttpRequest request, RouteMatch routeMatch)
        {
            // Only the version this handler serves is answered; any other version segment in the
            // route gets 404.
            if (routeMatch.Version != Version)
                return HttpUtility.CreateHttpResponse(request, HttpStatusCode.NotFound);
            return HttpUtility.CreateHttpResponse(request, new V2Operations());
        }

        private HttpResponse HandleCanWrite(HttpRequest request, RouteMatch routeMatch, IEnumerable<ResourceId> resourceIds)
        {
            return HttpUtility.CreateHttpResponse(request);
        }

        private HttpResponse HandleTagsCountEndpoint(HttpRequest request, RouteMatch routeMatch, IResourceChecker checker)
        {
            var db = _redis.GetDatabase();

            // A missing workspace parameter counts the default workspace, "*" counts every
            // workspace in the auth result, and anything else is read as a comma list. For
            // example, "a,b" adds the totals of a and b, and "a,a" counts a twice.
            var workspace = routeMatch.UriTemplateMatch.QueryParameters["workspace"];
            int tagCount;
            if (string.IsNullOrEmpty(workspace))
            {
                // If the caller has no default workspace, the default cannot be resolved, and the
                // request is refused as Unauthorized.
                if (request.AuthResult.DefaultWorkspace is null)
                    return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.Unauthorized));
                tagCount = TagUtility.GetTagsTotalCount(db, request.AuthResult.DefaultWorkspace.Id, checker);
            }
            else
            {
                tagCount = 0;
                var workspaces = workspace == "*" ? request.AuthResult.Workspaces.Select(w => w.Id) : workspace.Split(',');
                foreach (var w in workspaces)
                {
                    tagCount += TagUtility.GetTagsTotalCount(db, w, checker);
                }
            }
            return HttpUtility.CreateHttpResponse(request, tagCount);
        }

        private HttpResponse HandleUpdateValuesEndpoint(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            // The body must be a UTF-8 JSON array of Update objects. A null result or any null
            // element, as in "[null]", counts as malformed, just like a parse failure.
            var requestBody = Encoding.UTF8.GetString(request.Body);
            var updates = new List<Update>();
            try
            {
                updates = HttpUtility.DeserializeObject<List<Update>>(requestBody);
                if (updates == null || updates.Contains(null))
                {
                    return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.MalformedJsonRequestBody));
                }
            }
            catch (JsonException ex)
            {
                _logger.Error($"Failed to deserialize request: {ex.Message}");
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.MalformedJsonRequestBody));
            }

            // The throttle is charged with the total number of individual values, not the number
            // of Update entries. For example, two entries with 3 and 2 values charge 5; an entry
            // with null Updates charges 0.
            if (TagUtility.ThrottleWrites(_redis.GetDatabase(), _throttlingLimit, updates.Sum(update => update.Updates?.Count ?? 0)))
            {
                return HttpUtility.CreateHttpResponse(request, new Error(TagErrorCodes.TagValueWriteThrottling));
            }

            // The caller's API key is copied onto the routed message header so the key travels
            // with the updates when they are published.
            TagUpdateValuesRoutedMessage message = new TagUpdateValuesRoutedMessage(updates)
            {
                Header =
                {
                    ApiKey = request.Header.ApiKey
                }
            };

            // The updates are published and the handler does not wait for them to be written,
            // which is why the reply is 202 Accepted rather than a result.
            _communicator.PublishRouted(message);

            return HttpUtility.CreateHttpResponse(request, HttpStatusCode.Accepted);
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Returns null on success with tags and totalCount filled in, or an Error with tags left
        /// null. Every query key must be recognised, so one unknown key rejects the whole request.
        /// </summary>
        private Error TagsGetHelper(UriTemplateMatch uriTemplateMatch, AuthResult authResult, IResourceChecker checker, out IEnumerable<Tag> tags, out int totalCount)
        {
            tags = null;
            totalCount = 0;

            List<string> searchPaths = null;
            Dictionary<string, string> properties = null;
            List<string> keywords = null;
            IEnumerable<string> workspaces = null;
            var skip = 0;
            var take = 0;

            var query = uriTemplateMatch.QueryParameters;
            var queryKeys = query.AllKeys;
            foreach (var queryKey in queryKeys)
            {
                var queryDecoded = query[queryKey];
                switch (queryKey)
                {
                    case "skip":
                        // A non-integer or negative skip is rejected; take is validated the same
                        // way below, and 0 is allowed for both.
                        if (!int.TryParse(queryDecoded, out skip) || skip < 0)
                        {
                            return new Error(WebServicesErrorCodes.SkipMustBePositive);
                        }
                        break;
                    case "take":
                        if (!int.TryParse(queryDecoded, out take) || take < 0)
                        {
                            return new Error(WebServicesErrorCodes.TakeMustBePositive);
                        }
                        break;
                    case "path":
                        searchPaths = queryDecoded.Split(',').ToList();
                        break;
                    case "keywords":
                        keywords = queryDecoded.Split(',').ToList();
                        break;
                    // Parses "a=1,b=2" into {a:1, b:2}. An item such as "a" or "a=1=2" does not
                    // split into exactly two parts and returns MalformedProperty. If a name
                    // repeats, the last value wins.
                    case "properties":
                        properties = new Dictionary<string, string>();
                        var nameVals = queryDecoded.Split(',');
                        foreach (var nameVal in nameVals)
                        {
                            var nameValSplit = nameVal.Split('=');
                            if (nameValSplit.Length != 2)
                            {
                                return new Error(WebServicesErrorCodes.MalformedProperty, nameVal);
                            }
                            var name = nameValSplit[0];
                            var val = nameValSplit[1];
                            properties[name] = val;
                        }
                        break;
                    case "workspace":
                        // "*" expands to every workspace in the caller's auth result; otherwise
                        // the value is split on commas.
                        workspaces = queryDecoded == "*" ? authResult.Workspaces.Select(w => w.Id) : queryDecoded.Split(',');
                        break;
                    case "fields":
                        _logger.Error($"Query: {queryKey}, NotImplemented");
                        throw new NotImplementedException();
                    // The _dc key is accepted and ignored.
                    case "_dc":
                        break;
                    // A query entry without a key is rejected rather than skipped.
                    case null:
                        return new Error(WebServicesErrorCodes.NoQueryParameterSpecified);
                    default:
                        return new Error(WebServicesErrorCodes.UnknownQueryParameter, queryKey);
                }
            }

            // With no path given, the search defaults to a single "*" path.
            searchPaths = searchPaths ?? new List<string> { "*" };

            var db = _redis.GetDatabase();

            // Without a workspace parameter, a single query runs in the default workspace, and
            // skip and take are passed through unchanged, 0 included.
            if (workspaces is null)
            {
                if (authResult.DefaultWorkspace is null)
                    return new Error(WebServicesErrorCodes.Unauthorized);
                tags = TagUtility.QueryTags(db, out totalCount, searchPaths, properties, keywords, skip, take, false, authResult.DefaultWorkspace.Id, checker);
            }
            else
            {
                // Across several workspaces, take 0 becomes TagConstants.MetadataQueryMaxTake so
                // the loop below has a finite budget to use up.
                if (take == 0)
                    take = TagConstants.MetadataQueryMaxTake;

                tags = Enumerable.Empty<Tag>();
                foreach (var w in workspaces)
                {
                    tags = tags.Concat(TagUtility.QueryTags(db, out var count, searchPaths, properties, keywords, skip, take, false, w, checker));
                    // totalCount adds up the match counts of the workspaces visited; once take is
                    // used up the loop stops, and later workspaces are not counted.
                    totalCount = totalCount + count;
                    // Take is reduced by the tags this workspace returned, not by its total matches.
                    take -= Math.Max(0, Math.Min(take, count - skip));
                    // Worked example with skip 5 and take 10. Workspace A has count 3: it supplies
                    // max(0, min(10, -2)) = 0 tags, take stays 10, and skip becomes 2. Workspace B
                    // has count 8: it supplies 6 tags, so take becomes 4 and skip becomes 0.
                    skip = skip > count ? skip - count : 0;
                    if (take <= 0) break;
                }
            }
            return null;
        }

        /// <summary>
        /// Loads every tag from every workspace in the auth result and filters, sorts, projects and
        /// pages them in memory. On success it returns null with the page and an optional
        /// continuation token; otherwise it returns an Error.
        /// </summary>
        private Error QueryTagsHelper(TagQuery query, AuthResult authResult, IResourceChecker checker, out IEnumerable<object> tagsSelection, out string continuationToken)
        {
            continuationToken = null;
            tagsSelection = null;
            var redisDb = _redis.GetDatabase();

            var searchPaths = new List<string> { "*" };

            // SelectMany is deferred, so the per-workspace queries run only when the sort helper
            // enumerates the results.
            IEnumerable<Tag> tagsResults = authResult.Workspaces
                .SelectMany(w => TagUtility.QueryTags(redisDb, out _, searchPaths, w.Id, checker));
            // A null query means no filter, no projection, no token and a page size of 100000.
            if (query is null)
                query = new TagQuery() { Take = 100000 }; //increased take

            // if filter expression exists
            if (!string.IsNullOrEmpty(query.Filter))
            {
                System.Linq.Expressions.Expression<Func<Tag, bool>> parsedQuery;
                try
                {
                    // The filter string is compiled as a Tag-to-bool lambda. Any of the listed
                    // parse-time exceptions becomes InvalidFilter, echoing the filter text back.
                    parsedQuery = System.Linq.Dynamic.Core.DynamicExpressionParser.ParseLambda<Tag, bool>(new ParsingConfig(), false, query.Filter);
                }
                catch (Exception exception) when (exception is ParseException || exception is FormatException || exception is ArgumentNullException || exception is NotSupportedException || exception is InvalidOperationException)
                {
                    _logger.Log(_traceQueryErrors, "Failed to parse Dynamic Linq filter: {0}", exception);
                    return new Error(TagErrorCodes.InvalidFilter, query.Filter);
                }
                var keywordsVisitor = new KeywordsExpressionVisitor();
                var propertiesVisitor = new PropertiesExpressionVisitor();
                var pathMatchesVisitor = new PathMatchesExpressionVisitor();
                try
                {
                    // The keywords rewrite runs first, and its InvalidOperationException is
                    // reported as InvalidFilter, the same as a parse error.
                    parsedQuery = (System.Linq.Expressions.Expression<Func<Tag, bool>>)keywordsVisitor.Modify(parsedQuery);
                }
                catch (InvalidOperationException e)
                {
                    _logger.Log(_traceQueryErrors, "Failed to insert null check for Keywords: {0}", e);
                    return new Error(TagErrorCodes.InvalidFilter, query.Filter);
                }
                // The properties and path-matching rewrites then apply in turn to the already
                // rewritten expression before it is used as a Where clause.
                parsedQuery = (System.Linq.Expressions.Expression<Func<Tag, bool>>)propertiesVisitor.Modify(parsedQuery);
                parsedQuery = (System.Linq.Expressions.Expression<Func<Tag, bool>>)pathMatchesVisitor.Modify(parsedQuery);
                tagsResults = tagsResults.AsQueryable().Where(parsedQuery);
            }
            // The count returned by the sort helper is the size of the filtered set. It bounds the
            // skip taken from the token and decides whether another token is issued.
            var error = SortTagsWithValuesHelper(query, tagsResults, out var sortedTagsWithValues, out var count);
            if (error is not null)
            {
                return error;
            }

            IQueryable modifiedTags;
            try
            {
                // The projection is optional. A projection that fails to parse returns
                // InvalidProjection with the parser message.
                modifiedTags = string.IsNullOrEmpty(query.Projection) ?
                    sortedTagsWithValues.AsQueryable() :
                    sortedTagsWithValues.AsQueryable().ApplyProjection(query.Projection);
            }
            catch (ParseException e)
            {
                _logger.Log(_traceQueryErrors, "Exception running projection: {0}", e);
                return new Error(TagErrorCodes.InvalidProjection, e.Message);
            }

            var skip = 0; //defaults to zero
            if (!string.IsNullOrEmpty(query.ContinuationToken))
            {
                try
                {
                    // The token is the base64 of a 4-byte integer in machine byte order; on
                    // little-endian hardware, skip 100 is "ZAAAAA==". Bad base64 or fewer than 4
                    // bytes ends in InvalidContinuationToken, and decoded values are clamped into
                    // 0..count.
                    skip = BitConverter.ToInt32(
                        Convert.FromBase64String(query.ContinuationToken), 0);
                    if (skip < 0)
                    {
                        skip = 0;
                    }
                    else if (skip > count)
                    {
                        skip = count; //if too high, skip as far as possible in computing a response
                    }
                }
                catch (Exception ex) when (ex is FormatException || ex is ArgumentException)
                {
                    _logger.Log(_traceQueryErrors, "Failed to parse continuation token: {0}", ex);
                    return new Error(TagErrorCodes.InvalidContinuationToken, ex.Message);
                }
            }

            // Take -1 means the 100000 default, any lower value is rejected, and 0 is allowed and
            // returns an empty page.
            if (query.Take < -1)
            {
                return new Error(TagErrorCodes.TakeOutsideOfRange);
            }

            var take = query.Take == -1 ? 100000 : query.Take;

            try
            {
                // Some projection errors surface only when rows are materialised here, so
                // null-reference and missing-key failures are also reported as InvalidProjection.
                tagsSelection = modifiedTags.Skip(skip).Take(take).ToDynamicList();
            }
            catch (Exception ex) when (ex is NullReferenceException || ex is KeyNotFoundException)
            {
                _logger.Log(_traceQueryErrors, "Exception running projection: {0}", ex);
                return new Error(TagErrorCodes.InvalidProjection, ex.Message);
            }
            // Generate continuation token
            var remaining = count - (skip + take);
            continuationToken = take == 0 || remaining <= 0 ? null : Convert.ToBase64String(BitConverter.GetBytes(skip + take));
            return null;
        }
        #endregion
    }
}
