/*
 * HTTP handlers for tag selections, which are stored sets of search paths tied to one workspace.
 * The four aggregate handlers follow the same path: load the selection from Redis under the
 * caller's auth result, refresh its expiration, query the matching tags through the resource
 * checker, read each tag's current value, drop tags without aggregates and project path, workspace
 * and one statistic. The other handlers list, create and update selections, or load one selection
 * and send request messages through _communicator. Each handler that acts on one selection takes
 * its id from the route's "id" variable and returns the lookup error unchanged when loading fails.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.SkylineMessageLibrary.HttpMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagCurrentValueMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagInfoMessages;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.SkylineUtilities.Auth;
using NationalInstruments.Skyline.SkylineUtilities.Http;
using NationalInstruments.Skyline.TagIngestion.HttpRequestObjects;
using StackExchange.Redis;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace NationalInstruments.Skyline.TagIngestion
{
    public sealed partial class TagHttpHandler
    {
        /// <summary>
        /// Returns the minimum aggregate of every tag the selection matches. The result is a lazy
        /// LINQ sequence, so GetCurrentValues runs for each tag only when the sequence is
        /// enumerated, not when this method builds it.
        /// </summary>
        private HttpResponse HandleGetSelectionValuesAggregatesMin(HttpRequest request, RouteMatch routeMatch, IResourceChecker checker)
        {
            var redisDb = _redis.GetDatabase();
            var selectionId = routeMatch.UriTemplateMatch.BoundVariables["id"];
            var selectionResult = TagUtility.GetSelection(redisDb, selectionId, request.AuthResult);
            if (selectionResult.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, selectionResult.Error);
            }
            // The expiration is updated as soon as the selection loads, before any tag is read, so
            // it happens even when the query matches no tags.
            TagUtility.UpdateExpiration(redisDb, selectionResult.Result);

            // The out value of QueryTags is discarded. The checker decides which matched tags are
            // returned.
            var ret = TagUtility.QueryTags(redisDb, out _, selectionResult.Result.SearchPaths, selectionResult.Result.Workspace, checker).Select(tag =>
               {
                   var cv = TagUtility.GetCurrentValues(redisDb, tag, true);
                   return new { tag, cv };
               }).Where(t => t.cv?.Aggregates != null).Select(t => new { path = t.tag.Path, workspace = t.tag.Workspace, min = ConvertMinMax(t.cv.Aggregates.Min, routeMatch.Version) });
            return HttpUtility.CreateHttpResponse(request, ret);
        }

        /// <summary>
        /// Same flow as the minimum handler, but it projects Aggregates.Max into a "max" field
        /// through ConvertMinMax.
        /// </summary>
        private HttpResponse HandleGetSelectionValuesAggregatesMax(HttpRequest request, RouteMatch routeMatch, IResourceChecker checker)
        {
            var redisDb = _redis.GetDatabase();
            var selectionId = routeMatch.UriTemplateMatch.BoundVariables["id"];
            var selectionResult = TagUtility.GetSelection(redisDb, selectionId, request.AuthResult);
            if (selectionResult.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, selectionResult.Error);
            }
            TagUtility.UpdateExpiration(redisDb, selectionResult.Result);

            var ret = TagUtility.QueryTags(redisDb, out _, selectionResult.Result.SearchPaths, selectionResult.Result.Workspace, checker).Select(tag =>
               {
                   var cv = TagUtility.GetCurrentValues(redisDb, tag, true);
                   return new { tag, cv };
               }).Where(t => t.cv?.Aggregates != null).Select(t => new { path = t.tag.Path, workspace = t.tag.Workspace, max = ConvertMinMax(t.cv.Aggregates.Max, routeMatch.Version) });
            return HttpUtility.CreateHttpResponse(request, ret);
        }

        /// <summary>
        /// Same flow as the minimum handler, but it returns Aggregates.Avg under the name "mean",
        /// with no version conversion.
        /// </summary>
        private HttpResponse HandleGetSelectionValuesAggregatesMean(HttpRequest request, RouteMatch routeMatch, IResourceChecker checker)
        {
            var redisDb = _redis.GetDatabase();
            var selectionId = routeMatch.UriTemplateMatch.BoundVariables["id"];
            var selectionResult = TagUtility.GetSelection(redisDb, selectionId, request.AuthResult);
            if (selectionResult.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, selectionResult.Error);
            }
            TagUtility.UpdateExpiration(redisDb, selectionResult.Result);

            var ret = TagUtility.QueryTags(redisDb, out _, selectionResult.Result.SearchPaths, selectionResult.Result.Workspace, checker).Select(tag =>
               {
                   var cv = TagUtility.GetCurrentValues(redisDb, tag, true);
                   return new { tag, cv };
               }).Where(t => t.cv?.Aggregates != null).Select(t => new { path = t.tag.Path, workspace = t.tag.Workspace, mean = t.cv.Aggregates.Avg });
            return HttpUtility.CreateHttpResponse(request, ret);
        }

        /// <summary>
        /// Same flow as the minimum handler, but it returns Aggregates.Count unchanged under
        /// "count".
        /// </summary>
        private HttpResponse HandleGetSelectionValuesAggregatesCount(HttpRequest request, RouteMatch routeMatch, IResourceChecker checker)
        {
            var redisDb = _redis.GetDatabase();
            var selectionId = routeMatch.UriTemplateMatch.BoundVariables["id"];
            var selectionResult = TagUtility.GetSelection(redisDb, selectionId, request.AuthResult);
            if (selectionResult.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, selectionResult.Error);
            }
            TagUtility.UpdateExpiration(redisDb, selectionResult.Result);

            var ret = TagUtility.QueryTags(redisDb, out _, selectionResult.Result.SearchPaths, selectionResult.Result.Workspace, checker).Select(tag =>
               {
                   var cv = TagUtility.GetCurrentValues(redisDb, tag, true);
                   return new { tag, cv };
               }).Where(t => t.cv?.Aggregates != null).Select(t => new { path = t.tag.Path, workspace = t.tag.Workspace, count = t.cv.Aggregates.Count });
            return HttpUtility.CreateHttpResponse(request, ret);
        }

        private HttpResponse HandleSelectionsGet(HttpRequest request, RouteMatch routeMatch, AuthResult result)
        {
            // A single checker for the "tag-selection:Manage" privilege is built from the caller's
            // policies. It filters the selections, and its AnyAllowed flag is passed to every
            // HttpSelection, so all entries carry the same flag value.
            var manageChecker = new ResourceChecker("tag-selection:Manage", result.Policies);
            var selections = TagUtility.GetSelections(_redis.GetDatabase(), result.User.Id, manageChecker)
                .Select(s => new HttpSelection(s, manageChecker.AnyAllowed));

            return HttpUtility.CreateHttpResponse(request, selections);
        }

        private HttpResponse HandleSelectionCreate(HttpRequest request, RouteMatch routeMatch, AuthResult result)
        {
            var body = Encoding.UTF8.GetString(request.Body);
            HttpSelection selection;
            try
            {
                selection = HttpUtility.DeserializeObject<HttpSelection>(body);
                // A body that deserializes to null, such as the JSON literal null, gets the same
                // MalformedJsonRequestBody error as a JsonException. Only the exception path is
                // logged.
                if (selection == null)
                {
                    return HttpUtility.CreateHttpResponse(request,
                        new Error(WebServicesErrorCodes.MalformedJsonRequestBody));
                }
            }
            catch (JsonException ex)
            {
                _logger.Error($"Failed to deserialize request: {ex.Message}");
                return HttpUtility.CreateHttpResponse(request,
                    new Error(WebServicesErrorCodes.MalformedJsonRequestBody));
            }

            // The id from the body is kept here because CreateSelection returns null on failure,
            // and the duplicate error below still needs the requested name.
            var name = selection.Id;
            // A missing workspace falls back to the caller's default workspace. If neither exists,
            // the request is answered with Unauthorized, not a validation error.
            selection.Workspace = selection.Workspace ?? result.DefaultWorkspace?.Id;
            if (selection.Workspace == null || !PolicyEvaluator.IsAnyAllowed(selection.Workspace, TagPrivileges.CreateSelection, result.Policies))
            {
                return HttpUtility.CreateHttpResponse(request,
                    new Error(WebServicesErrorCodes.Unauthorized));
            }

            // The new selection is owned by the calling user, whatever the body contains.
            var sel = selection.ToSelection(result.User.Id);
            sel = TagUtility.CreateSelection(_redis.GetDatabase(), sel);
            // Any null from CreateSelection is reported as DuplicateSelection with the requested
            // id.
            if (sel != null)
            {
                return HttpUtility.CreateHttpResponse(request, new HttpSelection(sel));
            }
            return HttpUtility.CreateHttpResponse(request,
                new Error(TagErrorCodes.DuplicateSelection, name));
        }

        /// <summary>
        /// The stored selection is loaded under the caller's auth result before the body is parsed,
        /// so an unknown or inaccessible id fails first, even when the body is malformed.
        /// </summary>
        private HttpResponse HandleSelectionUpdate(HttpRequest request, RouteMatch routeMatch, AuthResult result)
        {
            var selectionId = routeMatch.UriTemplateMatch.BoundVariables["id"];
            var redisDb = _redis.GetDatabase();
            var existingResult = TagUtility.GetSelection(redisDb, selectionId, result);
            if (existingResult.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, existingResult.Error);
            }

            var body = Encoding.UTF8.GetString(request.Body);
            HttpSelection newSelection;
            try
            {
                newSelection = HttpUtility.DeserializeObject<HttpSelection>(body);
                if (newSelection == null)
                {
                    return HttpUtility.CreateHttpResponse(request,
                        new Error(WebServicesErrorCodes.MalformedJsonRequestBody));
                }
            }
            catch (JsonException ex)
            {
                _logger.Error($"Failed to deserialize request: {ex.Message}");
                return HttpUtility.CreateHttpResponse(request,
                    new Error(WebServicesErrorCodes.MalformedJsonRequestBody));
            }

            // The workspace falls back to the default the same way as in create, and then it must
            // equal the stored one. Example: stored workspace "ws-a", body omits workspace, caller
            // default "ws-b" gives "ws-b", which differs, so the request gets
            // CannotChangeSelectionWorkspace.
            newSelection.Workspace = newSelection.Workspace ?? result.DefaultWorkspace?.Id;
            if (newSelection.Workspace == null)
            {
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.Unauthorized));
            }

            // Cannot modify selection workspace via update / patch
            if (existingResult.Result.Workspace != newSelection.Workspace)
            {
                return HttpUtility.CreateHttpResponse(request,
                    new Error(TagErrorCodes.CannotChangeSelectionWorkspace));
            }

            // The stored owner is kept. A caller other than the owner can update a selection
            // without taking it over. The route's id names the selection that was checked above,
            // so an id in the body cannot point the update at another one.
            var updatedSelection = newSelection.ToSelection(existingResult.Result.Owner);
            updatedSelection.Id = selectionId;
            // A false return from UpdateSelection becomes UpdateSelectionFailed. On success the
            // response is built from the request alone, with no selection object.
            if (!TagUtility.UpdateSelection(redisDb, updatedSelection))
            {
                return HttpUtility.CreateHttpResponse(request, new Error(TagErrorCodes.UpdateSelectionFailed));
            }

            return HttpUtility.CreateHttpResponse(request);
        }

        /// <summary>
        /// Unlike the aggregate reads, this handler does not call UpdateExpiration. It passes the
        /// selection's search paths and workspace to the current-value service in a request message
        /// that carries the caller's API key.
        /// </summary>
        private HttpResponse HandleSelectionResetAggregates(HttpRequest request, RouteMatch routeMatch, AuthResult result)
        {
            var selectionId = routeMatch.UriTemplateMatch.BoundVariables["id"];
            var selectionResult = TagUtility.GetSelection(_redis.GetDatabase(), selectionId, result);
            if (selectionResult.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, selectionResult.Error);
            }

            var resetMessage = new TagCvResetAggregatesRoutedMessage(selectionResult.Result.SearchPaths, selectionResult.Result.Workspace)
            {
                Header = { ApiKey = request.Header.ApiKey }
            };
            var response = _communicator.PublishRequest(resetMessage);

            // A null reply means the service did not answer and maps to
            // TagCurrentValueServiceFailedToRespond. An error in the reply is logged and returned
            // as the service gave it.
            if (response == null)
            {
                _logger.Error("TagCurrentValue failed to respond successfully to ResetAggregates message");
                return HttpUtility.CreateHttpResponse(request, new Error(TagErrorCodes.TagCurrentValueServiceFailedToRespond));
            }

            if (response.HasError)
            {
                _logger.Error("TagCurrentValue returned error from ResetAggregates message");
                return HttpUtility.CreateHttpResponse(request, response.Error);
            }

            return HttpUtility.CreateHttpResponse(request);
        }

        private HttpResponse HandleSelectionDeleteTags(HttpRequest request, RouteMatch routeMatch, AuthResult result)
        {
            var selectionId = routeMatch.UriTemplateMatch.BoundVariables["id"];
            var selectionResult = TagUtility.GetSelection(_redis.GetDatabase(), selectionId, result);
            if (selectionResult.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, selectionResult.Error);
            }

            // Only a selection whose single search path is exactly "***" is rejected here. A list
            // that has "***" among other paths passes this check.
            if (selectionResult.Result.SearchPaths.Count == 1 && selectionResult.Result.SearchPaths.First() == "***")
            {
                _logger.Error("Standard tags delete route does not support '***' delete all tags syntax.");
                return HttpUtility.CreateHttpResponse(request, new Error(TagErrorCodes.TagPathCannotContainAWildcard));
            }

            // The selection's tags are first queried through the tag info service, limited to the
            // selection's one workspace, so the delete message can list concrete paths. Null
            // replies and error replies are handled as in the reset handler.
            var queryRequest = new TagInfoQueryTagsRequest(selectionResult.Result.SearchPaths, null, null, 0, 0, false, new List<string> { selectionResult.Result.Workspace })
            {
                Header = { ApiKey = request.Header.ApiKey }
            };
            var response = _communicator.PublishRequest(queryRequest);
            if (response == null)
            {
                _logger.Error("TagInfo failed to respond successfully to QueryTags message");
                return HttpUtility.CreateHttpResponse(request, new Error(TagErrorCodes.TagInfoServiceFailedToRespond));
            }
            if (response.HasError)
            {
                _logger.Error("TagInfo returned error from QueryTags message");
                return HttpUtility.CreateHttpResponse(request, response.Error);
            }

            var queryResponse = response.ToTagInfoQueryTagsResponse();
            // When the query matches no tags, no delete message is sent and the handler still
            // reports success.
            if (queryResponse.Tags.Any())
            {
                // The delete message names every path the query returned, in the selection's
                // workspace, and carries the caller's API key.
                var deleteRequest = new TagInfoDeleteTagsRoutedMessage(queryResponse.Tags.Select(t => t.Path).ToList(), selectionResult.Result.Workspace) { Header = { ApiKey = request.Header.ApiKey } };
                var deleteResponse = _communicator.PublishRequest(deleteRequest);
                if (deleteResponse == null)
                {
                    _logger.Error("TagInfo failed to respond successfully to DeleteTags message");
                    return HttpUtility.CreateHttpResponse(request, new Error(TagErrorCodes.TagInfoServiceFailedToRespond));
                }
                if (deleteResponse.HasError)
                {
                    _logger.Error("TagInfo returned error from DeleteTags message");
                    return HttpUtility.CreateHttpResponse(request, deleteResponse.Error);
                }
            }

            // Reached both after a successful delete and when nothing matched, so the response
            // does not tell these cases apart.
            return HttpUtility.CreateHttpResponse(request);
        }
    }
}
