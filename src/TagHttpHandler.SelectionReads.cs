/*
 * Serves read requests for a stored tag selection, identified by the "id" route variable: the
 * selection itself, the tags its search paths match, and those tags' current values, timestamps
 * and aggregates. Every handler follows the same order. It looks up the selection for the caller's
 * auth result and returns the lookup's error response if there is one. It then passes the
 * selection to TagUtility.UpdateExpiration and queries tags by the selection's search paths and
 * workspace through the resource checker. The value handlers read each tag's current values from
 * Redis and build anonymous objects that differ only in which fields they keep and which tags they
 * drop.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Dynamic;
using System.Linq;
using CsvHelper;
using Newtonsoft.Json;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.SkylineMessageLibrary.HttpMessages;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.SkylineUtilities.Auth;
using NationalInstruments.Skyline.SkylineUtilities.Http;
using NationalInstruments.Skyline.TagIngestion.HttpRequestObjects;
using StackExchange.Redis;

// ReSharper disable UnusedMember.Local because we invoke these functions via reflection
namespace NationalInstruments.Skyline.TagIngestion
{
    // ReSharper disable once InconsistentNaming
    public sealed partial class TagHttpHandler
    {
        /// <summary>
        /// Returns the selection object rather than its tags; the auth result arrives as a
        /// parameter here, while the other handlers read it from request.AuthResult.
        /// </summary>
        private HttpResponse HandleSelectionGetById(HttpRequest request, RouteMatch routeMatch,
            AuthResult authResult)
        {
            var redisDb = _redis.GetDatabase();
            var id = routeMatch.UriTemplateMatch.BoundVariables["id"];
            var selectionResult = TagUtility.GetSelection(redisDb, id, authResult);
            if (selectionResult.HasError)
                return HttpUtility.CreateHttpResponse(request, selectionResult.Error);
            // Runs only after a successful lookup; an error return exits before the selection is
            // passed on.
            TagUtility.UpdateExpiration(redisDb, selectionResult.Result);
            // Marks a selection the caller can read but does not own: owner "a" requested by user
            // "b" gives true, and the owner requesting it gives false.
            var sharedWithMe = selectionResult.Result.Owner != authResult.User.Id;
            return HttpUtility.CreateHttpResponse(request, new HttpSelection(selectionResult.Result, sharedWithMe));
        }

        private HttpResponse HandleGetSelectionTags(HttpRequest request, RouteMatch routeMatch,
            IResourceChecker checker)
        {
            var redisDb = _redis.GetDatabase();
            var id = routeMatch.UriTemplateMatch.BoundVariables["id"];

            // The format query is checked before any Redis read, so an invalid format returns its
            // error without looking up the selection or passing it to UpdateExpiration.
            var error = HandleQueryForGetTagDetailsRequest(routeMatch, out var queryFormat);
            if (error != null)
                return HttpUtility.CreateHttpResponse(request, error);

            var selectionResult = TagUtility.GetSelection(redisDb, id, request.AuthResult);
            if (selectionResult.HasError)
                return HttpUtility.CreateHttpResponse(request, selectionResult.Error);
            TagUtility.UpdateExpiration(redisDb, selectionResult.Result);
            // The count reported through the out parameter is discarded here; only the matched
            // tags are returned.
            var tags = TagUtility.QueryTags(redisDb, out _, selectionResult.Result.SearchPaths, selectionResult.Result.Workspace,
                checker);

            // CSV goes through the tag-details CSV builder; any other accepted format returns the
            // tags as a JSON list.
            if (queryFormat == ResponseFormat.Csv)
            {
                return BuildCsvResponseForTagDetails(tags, request);
            }
            return HttpUtility.CreateHttpResponse(request, tags.ToList());
        }

        private HttpResponse HandleGetSelectionTagsWithValues(HttpRequest request, RouteMatch routeMatch,
            IResourceChecker checker)
        {
            var redisDb = _redis.GetDatabase();
            var id = routeMatch.UriTemplateMatch.BoundVariables["id"];
            var selectionResult = TagUtility.GetSelection(redisDb, id, request.AuthResult);
            if (selectionResult.HasError)
                return HttpUtility.CreateHttpResponse(request, selectionResult.Error);
            TagUtility.UpdateExpiration(redisDb, selectionResult.Result);

            // Out parameters are not allowed in iterator methods, so count is assigned as soon as
            // QueryTags returns, even though the per-tag value lookups below are deferred.
            int count;
            // Unlike the Values handlers, no tag is filtered out: a tag with no stored values
            // stays in the list with current and aggregates set to null. For three matched tags
            // where one has no values, this returns three entries, while HandleGetSelectionValues
            // returns two.
            var values = TagUtility.QueryTags(redisDb, out count, selectionResult.Result.SearchPaths, selectionResult.Result.Workspace,
                    checker)
                .Select(tag => new
                    {
                        tag,
                        values = TagUtility.GetCurrentValues(redisDb, tag, true)
                    })
                .Select(t => new
                {
                    t.tag,
                    current = t.values?.Current,
                    aggregates = t.values?.Aggregates == null
                        ? null
                        : new
                        {
                            count = t.values.Aggregates.Count,
                            avg = t.values.Aggregates.Avg,
                            min = ConvertMinMax(t.values.Aggregates.Min, routeMatch.Version),
                            max = ConvertMinMax(t.values.Aggregates.Max, routeMatch.Version)
                        }
                });
            // ToList forces every GetCurrentValues call before the response object is built, so
            // the tags list is complete when it is paired with count.
            return HttpUtility.CreateHttpResponse(request, new {tags = values.ToList(), count});
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1505:AvoidUnmaintainableCode",
            Justification = "Tech debt, will refactor post EAR")]
        private HttpResponse HandleGetSelectionValues(HttpRequest request, RouteMatch routeMatch, IResourceChecker checker)
        {
            var redisDb = _redis.GetDatabase();
            var id = routeMatch.UriTemplateMatch.BoundVariables["id"];
            var selectionResult = TagUtility.GetSelection(redisDb, id, request.AuthResult);
            if (selectionResult.HasError)
                return HttpUtility.CreateHttpResponse(request, selectionResult.Error);
            TagUtility.UpdateExpiration(redisDb, selectionResult.Result);
            // Tags whose value lookup returns null or has no current value are dropped; a kept tag
            // can still have null aggregates.
            var values = TagUtility.QueryTags(redisDb, out _, selectionResult.Result.SearchPaths, selectionResult.Result.Workspace, checker)
                .Select(tag => new { tag, cv = TagUtility.GetCurrentValues(redisDb, tag, true) })
                .Where(t => t.cv?.Current != null)
                .Select(t => new { t.tag.Path, t.tag.Workspace,
                    t.cv.Current,
                    aggregates = t.cv.Aggregates == null ? null : new {
                        count = t.cv.Aggregates.Count,
                        avg = t.cv.Aggregates.Avg,
                        min = ConvertMinMax(t.cv.Aggregates.Min, routeMatch.Version),
                        max = ConvertMinMax(t.cv.Aggregates.Max, routeMatch.Version),
                    }
                });
            // The query is passed unmaterialized, so the GetCurrentValues reads run only when the
            // response builder enumerates it, and again on any further enumeration.
            return HttpUtility.CreateHttpResponse(request, values);
        }

        private HttpResponse HandleGetSelectionValuesCurrentValue(HttpRequest request,
            RouteMatch routeMatch, IResourceChecker checker)
        {
            var redisDb = _redis.GetDatabase();
            var id = routeMatch.UriTemplateMatch.BoundVariables["id"];
            var selectionResult = TagUtility.GetSelection(redisDb, id, request.AuthResult);
            if (selectionResult.HasError)
                return HttpUtility.CreateHttpResponse(request, selectionResult.Error);
            TagUtility.UpdateExpiration(redisDb, selectionResult.Result);
            // Applies the same filter as HandleGetSelectionValues, but each entry keeps only the
            // current value's Value, without its timestamp or aggregates.
            var values = TagUtility.QueryTags(redisDb, out _, selectionResult.Result.SearchPaths, selectionResult.Result.Workspace, checker)
                .Select(tag => new { tag, cv = TagUtility.GetCurrentValues(redisDb, tag, true) })
                .Where(t => t.cv?.Current != null)
                .Select(t => new { t.tag.Path, t.tag.Workspace, t.cv.Current.Value });
            return HttpUtility.CreateHttpResponse(request, values);
        }

        private HttpResponse HandleGetSelectionValuesCurrent(HttpRequest request,
            RouteMatch routeMatch, IResourceChecker checker)
        {
            var redisDb = _redis.GetDatabase();
            var id = routeMatch.UriTemplateMatch.BoundVariables["id"];
            var selectionResult = TagUtility.GetSelection(redisDb, id, request.AuthResult);
            if (selectionResult.HasError)
                return HttpUtility.CreateHttpResponse(request, selectionResult.Error);
            TagUtility.UpdateExpiration(redisDb, selectionResult.Result);
            // Each entry carries the whole current value object together with the tag's path and
            // workspace, and no aggregates.
            var values = TagUtility.QueryTags(redisDb, out _, selectionResult.Result.SearchPaths, selectionResult.Result.Workspace, checker)
                .Select(tag => new {tag, cv = TagUtility.GetCurrentValues(redisDb, tag, true)})
                .Where(t => t.cv?.Current != null)
                .Select(t => new { t.tag.Path, t.tag.Workspace, t.cv.Current});
            return HttpUtility.CreateHttpResponse(request, values);
        }

        private HttpResponse HandleGetSelectionValuesCurrentTimestamp(HttpRequest request,
            RouteMatch routeMatch, IResourceChecker checker)
        {
            var redisDb = _redis.GetDatabase();
            var id = routeMatch.UriTemplateMatch.BoundVariables["id"];
            var selectionResult = TagUtility.GetSelection(redisDb, id, request.AuthResult);
            if (selectionResult.HasError)
                return HttpUtility.CreateHttpResponse(request, selectionResult.Error);
            TagUtility.UpdateExpiration(redisDb, selectionResult.Result);
            // Each entry keeps only the current value's Timestamp; tags without a current value
            // are removed before Current is dereferenced.
            var values = TagUtility.QueryTags(redisDb, out _, selectionResult.Result.SearchPaths, selectionResult.Result.Workspace, checker)
                .Select(tag => new {tag, cv = TagUtility.GetCurrentValues(redisDb, tag, true)})
                .Where(t => t.cv?.Current != null)
                .Select(t => new { t.tag.Path, t.tag.Workspace, t.cv.Current.Timestamp});
            return HttpUtility.CreateHttpResponse(request, values);
        }

        private HttpResponse HandleGetSelectionValuesAggregates(HttpRequest request,
            RouteMatch routeMatch, IResourceChecker checker)
        {
            var redisDb = _redis.GetDatabase();
            var id = routeMatch.UriTemplateMatch.BoundVariables["id"];
            var selectionResult = TagUtility.GetSelection(redisDb, id, request.AuthResult);
            if (selectionResult.HasError)
                return HttpUtility.CreateHttpResponse(request, selectionResult.Error);
            TagUtility.UpdateExpiration(redisDb, selectionResult.Result);
            // Filters on aggregates instead of the current value. A tag with aggregates but no
            // current value is kept here, yet the current-value endpoints drop it. A tag with a
            // current value but no aggregates is dropped here.
            var values = TagUtility.QueryTags(redisDb, out _, selectionResult.Result.SearchPaths, selectionResult.Result.Workspace, checker)
                .Select(tag => new { tag, cv = TagUtility.GetCurrentValues(redisDb, tag, true) })
                .Where(t => t.cv?.Aggregates != null)
                .Select(t => new {t.tag.Path, t.tag.Workspace,
                    aggregates = new {
                        count = t.cv.Aggregates.Count,
                        avg = t.cv.Aggregates.Avg,
                        min = ConvertMinMax(t.cv.Aggregates.Min, routeMatch.Version),
                        max = ConvertMinMax(t.cv.Aggregates.Max, routeMatch.Version),
                    }
                });
            return HttpUtility.CreateHttpResponse(request, values);
        }
    }
}
