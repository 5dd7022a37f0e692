using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Net;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.SkylineUtilities.Auth;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.SkylineUtilities.Http;
using NationalInstruments.Skyline.SkylineMessageLibrary.HttpMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagCurrentValueMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagIngestionMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagInfoMessages;
using System.Linq;
using System.Text;
using StackExchange.Redis;

namespace NationalInstruments.Skyline.TagIngestion
{
    /// <summary>
    /// This class will respond to http messages that the tag ingestion microservice is supposed to respond to
    /// </summary>
    public sealed partial class TagHttpHandler
    {
        #region Tag Controller

        /// <summary>
        /// Handles POST api/v1/tag
        /// </summary>
        /// <param name="request">Request</param>
        /// <param name="authResult">Authorization results</param>
        /// <returns>Response</returns>
        private HttpResponse HandleTagCreateV1(HttpRequest request, AuthResult authResult)
        {
            Tag requestedTag;
            try
            {
                requestedTag = HttpUtility.DeserializeObject<Tag>(Encoding.UTF8.GetString(request.Body));
            }
            catch (JsonException ex)
            {
                _logger.Error($"Failed to deserialize request: {ex.Message}");
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.MalformedJsonRequestBody));
            }

            if (requestedTag == null || string.IsNullOrEmpty(requestedTag.Path) || requestedTag.Type == DataType.None)
            {
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.MalformedJsonRequestBody));
            }

            // A null workspace in the request body will take the value from the auth result default workspace
            requestedTag.Workspace = requestedTag.Workspace ?? authResult.DefaultWorkspace?.Id;

            if (requestedTag.Workspace == null ||
                !PolicyEvaluator.IsAllowed(new ResourceId(requestedTag.Path, requestedTag.Workspace), "tag:CreateTagMetadata", authResult.Policies))
            {
                return HttpUtility.CreateHttpResponse(request,
                    new Error(WebServicesErrorCodes.Unauthorized));
            }

            if (TagUtility.GetTag(_redis.GetDatabase(), requestedTag.Path, requestedTag.Workspace) != null)
            {
                return HttpUtility.CreateHttpResponse(
                    request,
                    new Error(TagErrorCodes.TagAlreadyExistsInWorkspace,
                        requestedTag.Path,
                        requestedTag.Workspace));
            }

            return PublishCreate(request, requestedTag, HttpStatusCode.Created);
        }

        /// <summary>
        /// Handles PUT api/v2/tags
        /// </summary>
        /// <param name="request">Request</param>
        /// <param name="routeMatch">Route</param>
        /// <param name="authResult">Authorization results</param>
        /// <returns>Response</returns>
        private HttpResponse HandleTagUpdate(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            Tag requestedTag;
            try
            {
                requestedTag = HttpUtility.DeserializeObject<Tag>(Encoding.UTF8.GetString(request.Body));
            }
            catch (JsonException ex)
            {
                _logger.Error($"Failed to deserialize request: {ex.Message}");
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.MalformedJsonRequestBody));
            }

            if (requestedTag == null || string.IsNullOrEmpty(requestedTag.Path) || requestedTag.Type == DataType.None)
            {
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.MalformedJsonRequestBody));
            }

            // A null workspace in the request body will take the value from the auth result default workspace
            requestedTag.Workspace = requestedTag.Workspace ?? authResult.DefaultWorkspace?.Id;

            var tagAlreadyExists =
                requestedTag.Workspace != null && TagUtility.GetTag(_redis.GetDatabase(), requestedTag.Path, requestedTag.Workspace) != null;
            var requiredPolicy = tagAlreadyExists ? "tag:UpdateTagMetadata" : "tag:CreateTagMetadata";
            if (requestedTag.Workspace == null  || !PolicyEvaluator.IsAllowed(new ResourceId(requestedTag.Path, requestedTag.Workspace),  requiredPolicy, authResult.Policies))
            {
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.Unauthorized));
            }

            return PublishCreate(request, requestedTag, tagAlreadyExists ? HttpStatusCode.NoContent : HttpStatusCode.Created);
        }

        /// <summary>
        /// Handles PUT api/v2/tags/{path}
        /// </summary>
        /// <param name="request">Request</param>
        /// <param name="routeMatch">Route</param>
        /// <param name="authResult">Authorization results</param>
        /// <returns>Response</returns>
        private HttpResponse HandleTagCreateByPath(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            //Check to see if the user has a default workspace
            if (authResult.DefaultWorkspace == null)
            {
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.Unauthorized));
            }

            Tag requestedTag;
            try
            {
                requestedTag = HttpUtility.DeserializeObject<Tag>(Encoding.UTF8.GetString(request.Body));
            }
            catch (JsonException ex)
            {
                _logger.Error($"Failed to deserialize request: {ex.Message}");
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.MalformedJsonRequestBody));
            }

            if (requestedTag == null ||
                string.IsNullOrEmpty(requestedTag.Path) ||
                requestedTag.Type == DataType.None)
            {
                return
                    HttpUtility.CreateHttpResponse(request,
                        new Error(WebServicesErrorCodes.MalformedJsonRequestBody));
            }

            var tagPath = routeMatch.UriTemplateMatch.BoundVariables["path"];

            // The path in the request matters because the server will respond to tags/{path}.
            // It is inconsistent if the body of a request sent to tags/{path} contains a path which is different.
            if (requestedTag.Path != null && !requestedTag.Path.Equals(tagPath, StringComparison.Ordinal))
            {
                return HttpUtility.CreateHttpResponse(request, new Error(TagErrorCodes.TagPathInRequestDoesNotMatchUrl));
            }

            if (requestedTag.Workspace != null && 
                !requestedTag.Workspace.Equals(authResult.DefaultWorkspace.Id, StringComparison.Ordinal))
            {
                return HttpUtility.CreateHttpResponse(
                    request,
                    new Error(TagErrorCodes.WorkspaceInRequestDoesNotMatchUrl));
            }

            requestedTag.Path = requestedTag.Path ?? tagPath;
            requestedTag.Workspace = requestedTag.Workspace ?? authResult.DefaultWorkspace.Id;

            if (!PolicyEvaluator.IsAllowed(new ResourceId(requestedTag.Path, requestedTag.Workspace),
                    "tag:CreateTagMetadata", authResult.Policies))
            {
                return HttpUtility.CreateHttpResponse(request,
                    new Error(WebServicesErrorCodes.Unauthorized));
            }

            if (TagUtility.GetTag(_redis.GetDatabase(), requestedTag.Path, requestedTag.Workspace) != null)
            {
                return HttpUtility.CreateHttpResponse(
                    request,
                    new Error(TagErrorCodes.TagAlreadyExistsInWorkspace,
                        requestedTag.Path,
                        requestedTag.Workspace));
            }

            return PublishCreate(request, requestedTag, HttpStatusCode.Created);
        }

        /// <summary>
        /// Handles PUT api/v2/tags/{path} in the default workspace
        /// </summary>
        /// <param name="request">Request</param>
        /// <param name="routeMatch">Route</param>
        /// <param name="authResult">Authorization results</param>
        /// <returns>Response</returns>
        private HttpResponse HandleTagCreateOrReplaceByPath(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            //Check to see if the user has a default workspace
            if (authResult.DefaultWorkspace == null)
            {
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.Unauthorized));
            }
            if (!IsCreateOrReplaceAllowed(routeMatch, authResult, authResult.DefaultWorkspace.Id))
            {
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.Unauthorized));
            }
            return HandleTagCreateOrReplaceByPathCore(request, routeMatch, authResult.DefaultWorkspace.Id);
        }

        /// <summary>
        /// Handles PUT api/v2/tags/{workspace}/{path}
        /// </summary>
        /// <param name="request">Request</param>
        /// <param name="routeMatch">Route</param>
        /// <param name="authResult">Authorization results</param>
        /// <returns>Response</returns>
        private HttpResponse HandleTagCreateOrReplaceByWorkspaceAndPath(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            var workspace = routeMatch.UriTemplateMatch.BoundVariables["workspace"];
            if (!IsCreateOrReplaceAllowed(routeMatch, authResult, workspace))
            {
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.Unauthorized));
            }
            return HandleTagCreateOrReplaceByPathCore(request, routeMatch, workspace);
        }

        /// <summary>
        /// Checks whether the caller may create or replace the tag at the route path in the given workspace
        /// </summary>
        /// <param name="routeMatch">Route</param>
        /// <param name="authResult">Authorization results</param>
        /// <param name="workspace">Workspace</param>
        /// <returns>True if the operation is permitted</returns>
        private bool IsCreateOrReplaceAllowed(RouteMatch routeMatch, AuthResult authResult, string workspace)
        {
            if (workspace == null)
            {
                return false;
            }
            var tagPath = routeMatch.UriTemplateMatch.BoundVariables["path"];
            var tagAlreadyExists = TagUtility.GetTag(_redis.GetDatabase(), tagPath, workspace) != null;
            var requiredPolicy = tagAlreadyExists ? "tag:UpdateTagMetadata" : "tag:CreateTagMetadata";
            return PolicyEvaluator.IsAllowed(new ResourceId(tagPath, workspace), requiredPolicy, authResult.Policies);
        }

        /// <summary>
        /// Core implementation for PUT api/v2/tags/*
        /// The workspace is inferred from the authResult.DefaultWorkspace unless the workspace is
        /// explicity specified by the caller
        /// </summary>
        /// <param name="request">Request</param>
        /// <param name="routeMatch">Route</param>
        /// <param name="workspace">Workspace</param>
        /// <returns>Response</returns>
        private HttpResponse HandleTagCreateOrReplaceByPathCore(HttpRequest request, RouteMatch routeMatch, string workspace)
        {
            Tag requestedTag;
            try
            {
                requestedTag = HttpUtility.DeserializeObject<Tag>(Encoding.UTF8.GetString(request.Body));
            }
            catch (JsonException ex)
            {
                _logger.Error($"Failed to deserialize request: {ex.Message}");
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.MalformedJsonRequestBody));
            }

            if (requestedTag == null)
            {
                return
                    HttpUtility.CreateHttpResponse(request,
                        new Error(WebServicesErrorCodes.MalformedJsonRequestBody));
            }

            var tagPath = routeMatch.UriTemplateMatch.BoundVariables["path"];

            // The path in the request matters because the server will respond to tags/{path}.
            // It is inconsistent if the body of a request sent to tags/{path} contains a path which is different.
            if (requestedTag.Path != null && !requestedTag.Path.Equals(tagPath, StringComparison.Ordinal))
            {
                return HttpUtility.CreateHttpResponse(request, new Error(TagErrorCodes.TagPathInRequestDoesNotMatchUrl));
            }

            if (requestedTag.Workspace != null && 
                !requestedTag.Workspace.Equals(workspace, StringComparison.Ordinal))
            {
                return HttpUtility.CreateHttpResponse(
                    request,
                    new Error(TagErrorCodes.WorkspaceInRequestDoesNotMatchUrl));
            }

            requestedTag.Path = requestedTag.Path ?? tagPath;
            requestedTag.Workspace = requestedTag.Workspace ?? workspace;

            bool tagAlreadyExists = TagUtility.GetTag(_redis.GetDatabase(), requestedTag.Path, requestedTag.Workspace) != null;

            return PublishCreate(request, requestedTag, tagAlreadyExists ? HttpStatusCode.NoContent : HttpStatusCode.Created);
        }

        /// <summary>
        /// Handles POST api/v1/tags/reset
        /// </summary>
        /// <param name="request">Request</param>
        /// <param name="routeMatch">Route</param>
        /// <param name="authResult">Authorization results</param>
        /// <returns>Response</returns>
        private HttpResponse HandleTagResetAggregates(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            //Check to see if the user has a default workspace
            if (authResult.DefaultWorkspace == null)
            {
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.Unauthorized));
            }
            return HandleTagResetAggregatesCore(request, routeMatch, authResult.DefaultWorkspace.Id);
        }

        /// <summary>
        /// Handles POST api/v2/{workspace}/tags/reset
        /// </summary>
        /// <param name="request">Request</param>
        /// <param name="routeMatch">Route</param>
        /// <param name="authResult">Authorization results</param>
        /// <returns></returns>
        private HttpResponse HandleTagResetAggregatesInWorkspace(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            var workspace = routeMatch.UriTemplateMatch.BoundVariables["workspace"];
            return HandleTagResetAggregatesCore(request, routeMatch, workspace);
        }

        /// <summary>
        /// Core implementation for POST api/v1/tags/reset and api/v2/{workspace}/tags/reset
        /// The workspace is inferred from the authResult.DefaultWorkspace unless the workspace is
        /// explicity specified by the caller (V2 API)
        /// </summary>
        /// <param name="request">Request</param>
        /// <param name="routeMatch">Route</param>
        /// <param name="workspace">Workspace</param>
        /// <returns>Response</returns>
        private HttpResponse HandleTagResetAggregatesCore(HttpRequest request, RouteMatch routeMatch, string workspace)
        {
            var tagPath = routeMatch.UriTemplateMatch.BoundVariables["path"];

            TagCvResetAggregatesRoutedMessage message = new TagCvResetAggregatesRoutedMessage(new List<string> { tagPath }, workspace)
            {
                Header =
                {
                    ApiKey = request.Header.ApiKey
                }
            };

            //Make the request and wait for a response.
            GenericResponse publishRequestResponse = _communicator.PublishRequest(message);

            //If we didn't get a response, error
            if (publishRequestResponse == null)
            {
                _logger.Error("TagCurrentValue failed to respond successfully to ResetAggregates message");
                return HttpUtility.CreateHttpResponse(request, new Error(TagErrorCodes.TagCurrentValueServiceFailedToRespond));
            }

            //If we got an error back, return the error.
            if (publishRequestResponse.HasError)
            {
                _logger.Error("TagCurrentValue returned error from ResetAggregates message");
                return HttpUtility.CreateHttpResponse(request, publishRequestResponse.Error);
            }

            //Got a successful response, return the success.
            return HttpUtility.CreateHttpResponse(request);
        }

        #endregion

        #region Tag Values Controller

        /// <summary>
        /// Handles POST to api/v2/tags/{path}/values
        /// </summary>
        /// <param name="request">Request</param>
        /// <param name="routeMatch">Route information</param>
        /// <param name="authResult">Authorization results</param>
        /// <returns>Response</returns>
        private HttpResponse HandleTagValuesCurrent(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            //Check to see if the user has a default workspace
            if (authResult.DefaultWorkspace == null)
            {
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.Unauthorized));
            }
            return HandleTagValuesCurrentCore(request, routeMatch, authResult, authResult.DefaultWorkspace.Id);
        }

        /// <summary>
        /// Handles POST to api/v2/tags/{workspace}/{path}/values
        /// </summary>
        /// <param name="request">Request</param>
        /// <param name="routeMatch">Route information</param>
        /// <param name="authResult">Authorization results</param>
        /// <returns>Response</returns>
        private HttpResponse HandleTagValuesCurrentInWorkspace(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            var workspace = routeMatch.UriTemplateMatch.BoundVariables["workspace"];
            return HandleTagValuesCurrentCore(request, routeMatch, authResult, workspace);
        }

        /// <summary>
        /// Core implementation for POST api/v2/tags/{path}/values and
        /// POST api/v2/tags/{workspace}/{path}/values.
        /// The workspace is inferred from the authResult.DefaultWorkspace unless the workspace is
        /// explicity specified by the caller (V2 API)
        /// </summary>
        /// <param name="request">Request</param>
        /// <param name="routeMatch">Route information</param>
        /// <param name="authResult">Authorization results</param>
        /// <param name="workspace">Workspace</param>
        /// <returns>Response</returns>
        private HttpResponse HandleTagValuesCurrentCore(HttpRequest request, RouteMatch routeMatch, AuthResult authResult, string workspace)
        {
            var tagPath = routeMatch.UriTemplateMatch.BoundVariables["path"];

            if (string.IsNullOrEmpty(tagPath))
            {
                return HttpUtility.CreateHttpResponse(request, new Error(TagErrorCodes.TagPathCannotBeEmpty));
            }

            if (!PolicyEvaluator.IsAllowed(new ResourceId(tagPath, workspace),
                    "tag:UpdateTagValue", authResult.Policies))
            {
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.Unauthorized));
            }

            Tag tag = TagUtility.GetTag(_redis.GetDatabase(), tagPath, workspace);
            if (tag == null)
            {
                return HttpUtility.CreateHttpResponse(request, new Error(TagErrorCodes.NoSuchTagInWorkspace, tagPath, workspace));
            }

            // This is a Tag Value object because the Request body should look like
            // {
            //   "timestamp": "2014-12-04T05:00:00",
            //   "value": 1
            // }
            var body = Encoding.UTF8.GetString(request.Body);
            List<TimestampedValue> timestampedValues;
            try
            {
                timestampedValues = new List<TimestampedValue>
                    {
                        HttpUtility.DeserializeObject<TimestampedValue>(body)
                    };
                if (timestampedValues.Contains(null))
                {
                    return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.MalformedJsonRequestBody));
                }
            }
            catch (JsonException ex)
            {
                _logger.Error($"Failed to deserialize request: {ex.Message}");
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.MalformedJsonRequestBody));
            }

            foreach (TimestampedValue value in timestampedValues)
            {
                if (value.Timestamp == DateTime.MinValue)
                {
                    value.Timestamp = DateTime.UtcNow;
                }
            }

            // If throttling is enabled, first attempt to increment by n for the tag. This value will be compared against the limit
            // to determine whether write throttling should occur. If not throttled, the value will be saved. If the request fails
            // after this, the temp tags are saved, but this is okay and these values will age out of the log in ~60 seconds
            if (TagUtility.ThrottleWrites(_redis.GetDatabase(), _throttlingLimit, timestampedValues.Count))
            {
                return HttpUtility.CreateHttpResponse(request, new Error(TagErrorCodes.TagValueWriteThrottling));
            }

            var updateValuesMessage = new TagUpdateValuesRoutedMessage(new List<Update>
            {
                new Update
                {
                    Path = tag.Path,
                    Workspace = tag.Workspace,
                    Updates = timestampedValues,
                }
            })
            {
                Header =
                {
                    ApiKey = request.Header.ApiKey
                }
            };

            _communicator.PublishRouted(updateValuesMessage, true);

            return HttpUtility.CreateHttpResponse(request, HttpStatusCode.Accepted);
        }


        /// <summary>
        /// Handles PUT to api/v2/tags/{path}/values
        /// </summary>
        /// <param name="request">Request</param>
        /// <param name="routeMatch">Route information</param>
        /// <param name="authResult">Authorization results</param>
        /// <returns>Response</returns>
        private HttpResponse HandleTagUpdateValues(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            var tagPath = routeMatch.UriTemplateMatch.BoundVariables["path"];

            if (authResult.DefaultWorkspace == null ||
                    !PolicyEvaluator.IsAllowed(new ResourceId(tagPath, authResult.DefaultWorkspace.Id),
                    "tag:UpdateTagValue", authResult.Policies))
            {
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.Unauthorized));
            }

            Tag tag = TagUtility.GetTag(_redis.GetDatabase(), tagPath, authResult.DefaultWorkspace.Id);
            if (tag == null)
            {
                return HttpUtility.CreateHttpResponse(request, new Error(TagErrorCodes.NoSuchTagInWorkspace, tagPath, authResult.DefaultWorkspace.Id));
            }

            var body = Encoding.UTF8.GetString(request.Body);
            List<TimestampedValue> timestampedValues;
            try
            {
                timestampedValues = HttpUtility.DeserializeObject<List<TimestampedValue>>(body);
                if (timestampedValues == null || timestampedValues.Contains(null))
                {
                    return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.MalformedJsonRequestBody));
                }
            }
            catch (JsonException ex)
            {
                _logger.Error($"Failed to deserialize request: {ex.Message}");
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.MalformedJsonRequestBody));
            }

            foreach (TimestampedValue value in timestampedValues)
            {
                if (value.Timestamp == DateTime.MinValue)
                {
                    value.Timestamp = DateTime.UtcNow;
                }
            }

            // If throttling is enabled, first attempt to increment by n for the tag. This value will be compared against the limit
            // to determine whether write throttling should occur. If not throttled, the value will be saved. If the request fails
            // after this, the temp tags are saved, but this is okay and these values will age out of the log in ~60 seconds
            if (TagUtility.ThrottleWrites(_redis.GetDatabase(), _throttlingLimit, timestampedValues.Count))
            {
                return HttpUtility.CreateHttpResponse(request, new Error(TagErrorCodes.TagValueWriteThrottling));
            }

            var updateValuesMessage = new TagUpdateValuesRoutedMessage(new List<Update>
            {
                new Update
                {
                    Path = tag.Path,
                    Workspace = tag.Workspace,
                    Updates = timestampedValues,
                }
            })
            {
                Header =
                {
                    ApiKey = request.Header.ApiKey
                }
            };

            _communicator.PublishRouted(updateValuesMessage, true);

            return HttpUtility.CreateHttpResponse(request, HttpStatusCode.Accepted);
        }

        #endregion 
        #region Tag Delete Controller

        /// <summary>
        /// Handles Delete api/v2/tags/{path}
        /// </summary>
        /// <param name="request">Request</param>
        /// <param name="routeMatch">Route</param>
        /// <param name="authResult">Authorization results</param>
        /// <returns>Response</returns>
        private HttpResponse HandleTagDelete(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            //Check to see if the user has a default workspace
            if (authResult.DefaultWorkspace == null)
            {
                return HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.Unauthorized));
            }
            return HandleTagDeleteCore(request, routeMatch, authResult.DefaultWorkspace.Id);
        }

        /// <summary>
        /// Handles Delete api/v2/tags/{workspace}/{path}
        /// </summary>
        /// <param name="request">Request</param>
        /// <param name="routeMatch">Route</param>
        /// <param name="authResult">Authorization results</param>
        /// <returns>Response</returns>
        private HttpResponse HandleTagDeleteInWorkspace(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            var workspace = routeMatch.UriTemplateMatch.BoundVariables["workspace"];
            return HandleTagDeleteCore(request, routeMatch, workspace);
        }

        /// <summary>
        /// Core implementation for Delete api/v2/tags/{workspace}/{path} and
        /// Delete api/v2/tags/{path}
        /// The workspace is inferred from the authResult.DefaultWorkspace unless the workspace is
        /// explicity specified by the caller (V2 API)
        /// </summary>
        /// <param name="request">Request</param>
        /// <param name="routeMatch">Route</param>
        /// <param name="workspace">Workspace</param>
        /// <returns>Response</returns>
        private HttpResponse HandleTagDeleteCore(HttpRequest request, RouteMatch routeMatch, string workspace)
        {
            var tagPath = routeMatch.UriTemplateMatch.BoundVariables["path"];

            TagInfoDeleteTagsRoutedMessage message = new TagInfoDeleteTagsRoutedMessage(
                new List<string> { tagPath }, workspace)
            {
                Header =
                {
                    ApiKey = request.Header.ApiKey
                }
            };

            //Make the request and wait for a response.
            GenericResponse publishRequestResponse = _communicator.PublishRequest(message);

            //If we didn't get a response, error
            if (publishRequestResponse == null)
            {
                _logger.Error("TagInfo failed to respond successfully to DeleteTags message");
                return HttpUtility.CreateHttpResponse(request, new Error(TagErrorCodes.TagInfoServiceFailedToRespond));
            }

            //If we got an error back, return the error.
            if (publishRequestResponse.HasError)
            {
                _logger.Error("TagInfo returned error from DeleteTags message");
                return HttpUtility.CreateHttpResponse(request, publishRequestResponse.Error);
            }

            //Got a successful response, return the success.
            return HttpUtility.CreateHttpResponse(request);
        }

        #endregion
    }
}
