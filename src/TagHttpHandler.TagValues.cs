/*
 * Serves the read side of tag values and the create/update entry points over HTTP. Most read
 * handlers follow one sequence: open a Redis database, take the tag path from the URI, check the
 * "tag:QueryTagValue" policy for that path and workspace, load the tag, and load its current
 * values and aggregates. Each then returns one slice of that data, answering 204 No Content when
 * the slice is missing. Minimum and maximum always pass through ConvertMinMax with the route's API
 * version, so their shape can differ between versions. The two write handlers only parse the JSON
 * body and pass a create-or-update request to PublishCreateOrUpdateTags.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NationalInstruments.Skyline.SkylineMessageLibrary.HttpMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using NationalInstruments.Skyline.SkylineUtilities.Http;
using StackExchange.Redis;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.TagIngestion.HttpRequestObjects;
using System.ServiceModel;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.SkylineUtilities.Auth;

namespace NationalInstruments.Skyline.TagIngestion
{
    public sealed partial class TagHttpHandler
    {
        /// <summary>
        /// Returns the tag together with its current value and aggregates. The workspace comes from
        /// the caller and is not checked for null here. When no current values exist, this handler
        /// still answers with a body holding the tag and null value and aggregate; every other read
        /// handler in this file answers 204 No Content instead.
        /// </summary>
        private HttpResponse HandleTagGetSettingsAndValuesByPathCore(HttpRequest request, RouteMatch routeMatch, string workspace, AuthResult authResult)
        {
            var db = _redis.GetDatabase();
            string path = routeMatch.UriTemplateMatch.BoundVariables["path"];

            // The policy check runs before the tag lookup. An unauthorized caller therefore gets
            // Unauthorized whether or not the tag exists, and never learns if the path is in use.
            if (!PolicyEvaluator.IsAllowed(new ResourceId(path, workspace), "tag:QueryTagValue", authResult.Policies))
            {
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.Unauthorized));
            }

            var tag = TagUtility.GetTag(db, path, workspace);
            if (tag == null)
            {
                return HttpUtility.CreateHttpResponse(request, new Error(TagErrorCodes.NoSuchTagInWorkspace, path, workspace));
            }

            // Every read handler in this file requests values with allowStale set to true, so all
            // of them read the same data.
            var currentValues = TagUtility.GetCurrentValues(db, tag, allowStale: true);
            if (currentValues != null)
            {
                // The aggregate stays null when the tag has no aggregates. Count and average go
                // out as stored. Minimum and maximum are converted for the route version, so
                // clients on different versions can receive different shapes.
                var result = new
                {
                    tag,
                    value = currentValues.Current,
                    aggregate = currentValues.Aggregates == null ? null : new
                    {
                        count = currentValues.Aggregates.Count,
                        average = currentValues.Aggregates.Avg,
                        minimum = ConvertMinMax(currentValues.Aggregates.Min, routeMatch.Version),
                        maximum = ConvertMinMax(currentValues.Aggregates.Max, routeMatch.Version)
                    }
                };
                return HttpUtility.CreateHttpResponse(request, result);
            }

            // The casts are needed because a bare null literal has no type and cannot initialize
            // an anonymous-type property. This empty shape must keep the same property names as
            // the populated result so clients see one schema.
            var emptyResult = new
            {
                tag,
                value = (TimestampedValue)null,
                aggregate = (object)null
            };
            return HttpUtility.CreateHttpResponse(request, emptyResult);
        }

        /// <summary>
        /// Uses only the caller's default workspace. Returns the bare Value from the current
        /// timestamped value, with no timestamp.
        /// </summary>
        private HttpResponse HandleTagGetValuesCurrentValue(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            var db = _redis.GetDatabase();
            string path = routeMatch.UriTemplateMatch.BoundVariables["path"];

            // The null check is evaluated first, so DefaultWorkspace.Id is never read when there
            // is no default workspace. Both a missing workspace and a denied policy produce the
            // same Unauthorized error.
            if (authResult.DefaultWorkspace == null ||
                !PolicyEvaluator.IsAllowed(new ResourceId(path, authResult.DefaultWorkspace.Id), "tag:QueryTagValue", authResult.Policies))
            {
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.Unauthorized));
            }

            var tag = TagUtility.GetTag(db, path, authResult.DefaultWorkspace.Id);
            if (tag == null)
            {
                return HttpUtility.CreateHttpResponse(request, new Error(TagErrorCodes.NoSuchTagInWorkspace, path, authResult.DefaultWorkspace.Id));
            }

            var currentValues = TagUtility.GetCurrentValues(db, tag, allowStale: true);
            // The response is 204 when there are no values at all, or when there is no current
            // value. This holds even if aggregates exist.
            if (currentValues?.Current != null)
            {
                return HttpUtility.CreateHttpResponse(request, currentValues.Current.Value);
            }

            return HttpUtility.CreateHttpResponse(request, HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Handles the default-workspace route. A caller without a default workspace gets
        /// Unauthorized here, before the shared core runs its policy check.
        /// </summary>
        private HttpResponse HandleTagGetValues(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            if (authResult.DefaultWorkspace == null)
            {
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.Unauthorized));
            }
            return HandleTagGetValuesCore(request, routeMatch, authResult.DefaultWorkspace.Id, authResult);
        }

        /// <summary>
        /// The workspace is taken directly from the URI and is not validated here. Whether the
        /// caller may read it is decided only by the policy check in HandleTagGetValuesCore.
        /// </summary>
        private HttpResponse HandleTagGetValuesInWorkspace(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            string workspace = routeMatch.UriTemplateMatch.BoundVariables["workspace"];
            return HandleTagGetValuesCore(request, routeMatch, workspace, authResult);
        }

        /// <summary>
        /// Shared by the default-workspace route and the explicit-workspace route. Builds the same
        /// value and aggregate body as the settings-and-values handler but without the tag. Unlike
        /// that handler, it answers 204 when no current values exist.
        /// </summary>
        private HttpResponse HandleTagGetValuesCore(HttpRequest request, RouteMatch routeMatch, string workspace, AuthResult authResult)
        {
            var db = _redis.GetDatabase();
            string path = routeMatch.UriTemplateMatch.BoundVariables["path"];

            if (!PolicyEvaluator.IsAllowed(new ResourceId(path, workspace), "tag:QueryTagValue", authResult.Policies))
            {
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.Unauthorized));
            }

            var tag = TagUtility.GetTag(db, path, workspace);
            if (tag == null)
            {
                return HttpUtility.CreateHttpResponse(request, new Error(TagErrorCodes.NoSuchTagInWorkspace, path, workspace));
            }
            var currentValues = TagUtility.GetCurrentValues(db, tag, allowStale: true);

            // Only the container is null-checked. A record with aggregates but no current value
            // still yields a body, with value set to null.
            if (currentValues != null)
            {
                var result = new
                {
                    value = currentValues.Current,
                    aggregate = currentValues.Aggregates == null ? null : new
                    {
                        count = currentValues.Aggregates.Count,
                        average = currentValues.Aggregates.Avg,
                        minimum = ConvertMinMax(currentValues.Aggregates.Min, routeMatch.Version),
                        maximum = ConvertMinMax(currentValues.Aggregates.Max, routeMatch.Version)
                    }
                };
                return HttpUtility.CreateHttpResponse(request, result);
            }

            return HttpUtility.CreateHttpResponse(request, HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Returns the whole current timestamped value, so the client gets both the value and its
        /// timestamp. This differs from HandleTagGetValuesCurrentValue, which returns only Value,
        /// and HandleTagGetValuesCurrentTimestamp, which returns only Timestamp.
        /// </summary>
        private HttpResponse HandleTagGetValuesCurrent(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            var db = _redis.GetDatabase();
            string path = routeMatch.UriTemplateMatch.BoundVariables["path"];

            if (authResult.DefaultWorkspace == null ||
                !PolicyEvaluator.IsAllowed(new ResourceId(path, authResult.DefaultWorkspace.Id), "tag:QueryTagValue", authResult.Policies))
            {
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.Unauthorized));
            }

            var tag = TagUtility.GetTag(db, path, authResult.DefaultWorkspace.Id);
            if (tag == null)
            {
                return HttpUtility.CreateHttpResponse(request, new Error(TagErrorCodes.NoSuchTagInWorkspace, path, authResult.DefaultWorkspace.Id));
            }
            var currentValues = TagUtility.GetCurrentValues(db, tag, allowStale: true);

            if (currentValues?.Current != null)
            {
                return HttpUtility.CreateHttpResponse(request, currentValues.Current);
            }

            return HttpUtility.CreateHttpResponse(request, HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Returns only the timestamp of the current value. The check on Current protects the
        /// Timestamp access from a null reference.
        /// </summary>
        private HttpResponse HandleTagGetValuesCurrentTimestamp(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            var db = _redis.GetDatabase();
            string path = routeMatch.UriTemplateMatch.BoundVariables["path"];

            if (authResult.DefaultWorkspace == null ||
                !PolicyEvaluator.IsAllowed(new ResourceId(path, authResult.DefaultWorkspace.Id), "tag:QueryTagValue", authResult.Policies))
            {
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.Unauthorized));
            }

            var tag = TagUtility.GetTag(db, path, authResult.DefaultWorkspace.Id);
            if (tag == null)
            {
                return HttpUtility.CreateHttpResponse(request, new Error(TagErrorCodes.NoSuchTagInWorkspace, path, authResult.DefaultWorkspace.Id));
            }
            var currentValues = TagUtility.GetCurrentValues(db, tag, allowStale: true);

            if (currentValues?.Current != null)
            {
                return HttpUtility.CreateHttpResponse(request, currentValues.Current.Timestamp);
            }

            return HttpUtility.CreateHttpResponse(request, HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Returns the aggregates object alone, without the value. The response is 204 whenever
        /// Aggregates is null, even if a current value exists.
        /// </summary>
        private HttpResponse HandleTagGetValuesAggregates(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            var db = _redis.GetDatabase();
            string path = routeMatch.UriTemplateMatch.BoundVariables["path"];

            if (authResult.DefaultWorkspace == null ||
                !PolicyEvaluator.IsAllowed(new ResourceId(path, authResult.DefaultWorkspace.Id), "tag:QueryTagValue", authResult.Policies))
            {
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.Unauthorized));
            }

            var tag = TagUtility.GetTag(db, path, authResult.DefaultWorkspace.Id);
            if (tag == null)
            {
                return HttpUtility.CreateHttpResponse(request, new Error(TagErrorCodes.NoSuchTagInWorkspace, path, authResult.DefaultWorkspace.Id));
            }
            var currentValues = TagUtility.GetCurrentValues(db, tag, allowStale: true);

            if (currentValues?.Aggregates != null)
            {
                var result = new
                {
                    count = currentValues.Aggregates.Count,
                    average = currentValues.Aggregates.Avg,
                    minimum = ConvertMinMax(currentValues.Aggregates.Min, routeMatch.Version),
                    maximum = ConvertMinMax(currentValues.Aggregates.Max, routeMatch.Version)
                };
                return HttpUtility.CreateHttpResponse(request, result);
            }

            return HttpUtility.CreateHttpResponse(request, HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Returns only the minimum, converted for the route version exactly as in the combined
        /// responses, so both routes agree.
        /// </summary>
        private HttpResponse HandleTagGetValuesAggregatesMin(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            var db = _redis.GetDatabase();
            string path = routeMatch.UriTemplateMatch.BoundVariables["path"];

            if (authResult.DefaultWorkspace == null ||
                !PolicyEvaluator.IsAllowed(new ResourceId(path, authResult.DefaultWorkspace.Id), "tag:QueryTagValue", authResult.Policies))
            {
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.Unauthorized));
            }

            var tag = TagUtility.GetTag(db, path, authResult.DefaultWorkspace.Id);
            if (tag == null)
            {
                return HttpUtility.CreateHttpResponse(request, new Error(TagErrorCodes.NoSuchTagInWorkspace, path, authResult.DefaultWorkspace.Id));
            }
            var currentValues = TagUtility.GetCurrentValues(db, tag, allowStale: true);

            if (currentValues?.Aggregates != null)
            {
                return HttpUtility.CreateHttpResponse(request, ConvertMinMax(currentValues.Aggregates.Min, routeMatch.Version));
            }

            return HttpUtility.CreateHttpResponse(request, HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Returns only the maximum, converted for the route version like the minimum.
        /// </summary>
        private HttpResponse HandleTagGetValuesAggregatesMax(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            var db = _redis.GetDatabase();
            string path = routeMatch.UriTemplateMatch.BoundVariables["path"];

            if (authResult.DefaultWorkspace == null ||
                !PolicyEvaluator.IsAllowed(new ResourceId(path, authResult.DefaultWorkspace.Id), "tag:QueryTagValue", authResult.Policies))
            {
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.Unauthorized));
            }

            var tag = TagUtility.GetTag(db, path, authResult.DefaultWorkspace.Id);
            if (tag == null)
            {
                return HttpUtility.CreateHttpResponse(request, new Error(TagErrorCodes.NoSuchTagInWorkspace, path, authResult.DefaultWorkspace.Id));
            }
            var currentValues = TagUtility.GetCurrentValues(db, tag, allowStale: true);

            if (currentValues?.Aggregates != null)
            {
                return HttpUtility.CreateHttpResponse(request, ConvertMinMax(currentValues.Aggregates.Max, routeMatch.Version));
            }

            return HttpUtility.CreateHttpResponse(request, HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Returns the stored Avg. Unlike minimum and maximum, it is passed through unconverted for
        /// every version.
        /// </summary>
        private HttpResponse HandleTagGetValuesAggregatesMean(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            var db = _redis.GetDatabase();
            string path = routeMatch.UriTemplateMatch.BoundVariables["path"];

            if (authResult.DefaultWorkspace == null ||
                !PolicyEvaluator.IsAllowed(new ResourceId(path, authResult.DefaultWorkspace.Id), "tag:QueryTagValue", authResult.Policies))
            {
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.Unauthorized));
            }

            var tag = TagUtility.GetTag(db, path, authResult.DefaultWorkspace.Id);
            if (tag == null)
            {
                return HttpUtility.CreateHttpResponse(request, new Error(TagErrorCodes.NoSuchTagInWorkspace, path, authResult.DefaultWorkspace.Id));
            }
            var currentValues = TagUtility.GetCurrentValues(db, tag, allowStale: true);

            if (currentValues?.Aggregates != null)
            {
                return HttpUtility.CreateHttpResponse(request, currentValues.Aggregates.Avg);
            }

            return HttpUtility.CreateHttpResponse(request, HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Returns only the aggregate count, with the same 204 rule as the other aggregate
        /// handlers.
        /// </summary>
        private HttpResponse HandleTagGetValuesAggregatesCount(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            var db = _redis.GetDatabase();
            string path = routeMatch.UriTemplateMatch.BoundVariables["path"];

            if (authResult.DefaultWorkspace == null ||
                !PolicyEvaluator.IsAllowed(new ResourceId(path, authResult.DefaultWorkspace.Id), "tag:QueryTagValue", authResult.Policies))
            {
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.Unauthorized));
            }

            var tag = TagUtility.GetTag(db, path, authResult.DefaultWorkspace.Id);
            if (tag == null)
            {
                return HttpUtility.CreateHttpResponse(request, new Error(TagErrorCodes.NoSuchTagInWorkspace, path, authResult.DefaultWorkspace.Id));
            }
            var currentValues = TagUtility.GetCurrentValues(db, tag, allowStale: true);

            if (currentValues?.Aggregates != null)
            {
                return HttpUtility.CreateHttpResponse(request, currentValues.Aggregates.Count);
            }

            return HttpUtility.CreateHttpResponse(request, HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Version 1 routes go straight to HandleTagCreateV1, which receives only the request and
        /// auth result. The body is parsed here only for later versions.
        /// </summary>
        private HttpResponse HandleTagUpdateOrCreate(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            if (routeMatch.Version == 1)
            {
                return HandleTagCreateV1(request, authResult);
            }

            HttpTag httpTag;
            try
            {
                // The body is decoded as UTF-8 before deserializing. Only JsonException is caught
                // and turned into a malformed-body error. Any other exception from decoding or
                // deserializing propagates to the caller.
                httpTag = HttpUtility.DeserializeObject<HttpTag>(Encoding.UTF8.GetString(request.Body));
            }
            catch (JsonException ex)
            {
                _logger.Error($"Failed to deserialize request: {ex.Message}");
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.MalformedJsonRequestBody));
            }

            // A body that is the JSON literal null deserializes without an exception but yields
            // null. It gets the same malformed-body error as unparsable JSON.
            if (httpTag == null)
            {
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.MalformedJsonRequestBody));
            }

            // Wraps the one tag in the same request type the bulk route uses, so both routes share
            // PublishCreateOrUpdateTags. Merge is always set to true here, whereas the bulk route
            // uses whatever Merge value the client sent.
            HttpCreateOrUpdateRequest httpCreateRequest = new HttpCreateOrUpdateRequest
            {
                Tags = new List<HttpTag> { httpTag },
                Merge = true
            };

            // single distinguishes this path from the bulk update: a lone per-tag error becomes the
            // response itself. Both paths report 201 Created
            // on success.
            return PublishCreateOrUpdateTags(request, httpCreateRequest, HttpStatusCode.Created, single: true);
        }

        /// <summary>
        /// Deserializes the whole body as a create-or-update request. There is no version branch,
        /// and the tag list is not inspected here. Any validation of individual tags happens in
        /// PublishCreateOrUpdateTags.
        /// </summary>
        private HttpResponse HandleUpdateTags(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            HttpCreateOrUpdateRequest updateRequest;
            try
            {
                updateRequest = HttpUtility.DeserializeObject<HttpCreateOrUpdateRequest>(Encoding.UTF8.GetString(request.Body));
            }
            catch (JsonException ex)
            {
                _logger.Error($"Failed to deserialize request: {ex.Message}");
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.MalformedJsonRequestBody));
            }

            // Rejects a literal null body the same way as the single-tag route does.
            if (updateRequest == null)
            {
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.MalformedJsonRequestBody));
            }

            // Bulk updates also answer 201 Created. Only single differs from the single-tag
            // path.
            return PublishCreateOrUpdateTags(request, updateRequest, HttpStatusCode.Created, single: false);
        }
    }
}
