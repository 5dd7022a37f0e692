/*
 * Serves the selection-delete, tag-create and tag-subscription endpoints of TagHttpHandler.
 * Selection deletes call Redis through TagUtility. Every other handler turns the HTTP request into
 * a message published through _communicator, then maps the reply back onto an HTTP response. The
 * message handlers share one order: read the route id or deserialize the UTF-8 JSON body, copy the
 * caller's API key onto the outgoing message header, publish, then check for a null reply, then a
 * reply error, and only then read the typed payload. A null reply becomes a
 * service-failed-to-respond error, and a reply error is passed to the client unchanged.
 */
namespace NationalInstruments.Skyline.TagIngestion
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using MessageBus.Auth;
    using SkylineMessageLibrary.HttpMessages;
    using SkylineMessageLibrary.TagMessageObjects;
    using SkylineMessageLibrary.TagInfoMessages;
    using SkylineMessageLibrary.TagSubscriptionCommunicatorMessages;
    using SkylineUtilities;
    using SkylineUtilities.Http;
    using StackExchange.Redis;
    using MessageBus;
    using System.Text;
    using Newtonsoft.Json;
    using System.Collections.Concurrent;
    using HttpRequestObjects;
    using System.Net.Http;
    using System.Linq;

    public sealed partial class TagHttpHandler 
    {
        /// <summary>
        /// Deletes the selection named by the route's id, but only after TagUtility.GetSelection
        /// has loaded it with the caller's AuthResult. Any error from that lookup is returned
        /// before a delete is attempted, so GetSelection decides which callers and ids reach
        /// DeleteSelection.
        /// </summary>
        private HttpResponse HandleSelectionDelete(HttpRequest request, RouteMatch routeMatch, AuthResult result)
        {
            string selectionId = routeMatch.UriTemplateMatch.BoundVariables["id"];

            IDatabase redisDatabase = _redis.GetDatabase();

            ResultTuple<Selection> selectionResult = TagUtility.GetSelection(redisDatabase, selectionId, result);
            if (selectionResult.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, selectionResult.Error);
            }

            // A false result from the delete is reported as NoSuchSelection carrying the id, even
            // though the lookup just above succeeded.
            bool wasDeleted = TagUtility.DeleteSelection(redisDatabase, selectionId);
            if (!wasDeleted)
            {
                return HttpUtility.CreateHttpResponse(request, new Error(TagErrorCodes.NoSuchSelection, selectionId));
            }

            return HttpUtility.CreateHttpResponse(request);
        }

        /// <summary>
        /// Wraps the single tag in a one-element array so both overloads share the publish loop
        /// below and return the same responses.
        /// </summary>
        private HttpResponse PublishCreate(HttpRequest request, Tag tag, HttpStatusCode successCode)
        {
            return PublishCreate(request, new[] { tag }, successCode);
        }

        /// <summary>
        /// Publishes one create message per tag, in sequence order, and stops at the first tag that
        /// gets no reply or an error reply. Tags earlier in the sequence have already been sent by
        /// then: a failure on the third of five tags leaves the first two published and the last
        /// two never sent. successCode is returned only after every tag succeeds, and an empty
        /// sequence returns it at once without publishing anything.
        /// </summary>
        private HttpResponse PublishCreate(HttpRequest request, IEnumerable<Tag> tags, HttpStatusCode successCode)
        {
            foreach (Tag tag in tags)
            {
                // The Keywords and Properties properties of a Tag are
                // nullable. However, the tag info service assumes these
                // collections will never be null so this creates empty
                // versions if the request does not have them.
                if (tag.Keywords == null)
                {
                    tag.Keywords = new List<string>();
                }

                if (tag.Properties == null)
                {
                    tag.Properties = new Dictionary<string, string>();
                }

                // The API key is copied onto each message separately, so every create in the loop
                // carries the caller's key.
                TagInfoCreateTagRoutedMessage requestMessage = new TagInfoCreateTagRoutedMessage(tag);
                requestMessage.Header.ApiKey = request.Header.ApiKey;

                // A null reply means no response arrived; it is reported as
                // TagInfoServiceFailedToRespond rather than as an error about the tag itself.
                GenericResponse response = _communicator.PublishRequest(requestMessage);

                if (response == null)
                {
                    return HttpUtility.CreateHttpResponse(request, new Error(TagErrorCodes.TagInfoServiceFailedToRespond));
                }
                
                if (response.HasError)
                {
                    return HttpUtility.CreateHttpResponse(request, response.Error);
                }
            }

            return HttpUtility.CreateHttpResponse(request, successCode);
        }

        /// <summary>
        /// Sends all tags in one create-or-update message and separates a whole-request error from
        /// per-tag errors. The single flag marks a call made for one tag, which lets a lone per-tag
        /// error come back as an ordinary error response instead of a list.
        /// </summary>
        private HttpResponse PublishCreateOrUpdateTags(HttpRequest request,
                                                       HttpCreateOrUpdateRequest httpCreateOrUpdateRequest,
                                                       HttpStatusCode successCode,
                                                       bool single = false)
        {
            // Conversion errors from the HTTP request object are returned before anything is
            // published, so a bad request never reaches the tag info service.
            ResultTuple<TagInfoCreateOrUpdateTagsRequest> createOrUpdateResult = httpCreateOrUpdateRequest.ToTagInfoCreateOrUpdateTagsRequest();
            if (createOrUpdateResult.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, createOrUpdateResult.Error);
            }

            createOrUpdateResult.Result.Header.ApiKey = request.Header.ApiKey;

            GenericMessage genericResponse = _communicator.PublishRequest(createOrUpdateResult.Result);
            if (genericResponse == null)
            {
                return HttpUtility.CreateHttpResponse(request, new Error(TagErrorCodes.TagInfoServiceFailedToRespond));
            }

            // The generic reply is wrapped in the typed response so both its overall Error and its
            // per-tag Errors entry can be read.
            TagInfoCreateOrUpdateTagsResponse response = new TagInfoCreateOrUpdateTagsResponse(genericResponse);

            if (response.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, response.Error);
            }

            // Errors is checked only after the overall error, so a request-level failure always
            // wins. Example: with single true and exactly one inner error, that error is returned
            // as is. With single false, or with two inner errors, the client gets an ErrorResponse
            // listing every inner error, sent with status 200 OK rather than an error status.
            if (response.Errors != null)
            {
                if (single && response.Errors.InnerErrors.Count == 1)
                {
                    Error singleError = response.Errors.InnerErrors[0].ToError();
                    return HttpUtility.CreateHttpResponse(request, singleError);
                }
                else
                {
                    return HttpUtility.CreateHttpResponse(request, ErrorEntryToErrorResponse(response.Errors), HttpStatusCode.OK);
                }
            }

            // Reached only when there is neither an overall error nor a per-tag Errors entry.
            return HttpUtility.CreateHttpResponse(request, successCode);
        }

        /// <summary>
        /// Builds an ErrorResponse whose top-level error comes from the entry itself. Each inner
        /// entry is appended as an inner error labelled with its ResourceType and ResourceId, and a
        /// null InnerErrors list yields only the top-level error.
        /// </summary>
        private SkylineUtilities.WebServices.ErrorResponse ErrorEntryToErrorResponse(ErrorEntry entry)
        {
            SkylineUtilities.WebServices.ErrorResponse response = new SkylineUtilities.WebServices.ErrorResponse(entry.ToError());
            SkylineUtilities.WebServices.HttpError error = response.Error;
            if (entry.InnerErrors != null)
            {
                foreach (ErrorEntry innerEntry in entry.InnerErrors)
                {
                    error.AddInnerError(innerEntry.ToError(), innerEntry.ResourceType, innerEntry.ResourceId);
                }
            }
            return response;
        }

        /// <summary>
        /// Handles a create subscription request.
        /// </summary>
        /// <returns>An HTTP response containing the subscription ID.</returns>
        private HttpResponse HandleCreateSubscription(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            // Parse request.
            string requestString = Encoding.UTF8.GetString(request.Body);
            // A JsonException and a null deserialization result both produce
            // MalformedJsonRequestBody; only the exception case is logged.
            HttpSubscription httpSubscription;
            try
            {
                httpSubscription = TagUtility.DeserializeObject<HttpSubscription>(requestString);
            }
            catch (JsonException exception)
            {
                _logger.Error("Failed to deserialize request: " + exception.Message);
                return HttpUtility.CreateHttpResponse(request, new Error(SkylineUtilities.WebServicesErrorCodes.MalformedJsonRequestBody));
            }

            if (httpSubscription == null)
            {
                return HttpUtility.CreateHttpResponse(request, new Error(SkylineUtilities.WebServicesErrorCodes.MalformedJsonRequestBody));
            }

            // Check for workspace.
            httpSubscription.Workspace = httpSubscription.Workspace ?? authResult.DefaultWorkspace?.Id;
            // A subscription without its own Workspace takes the caller's default workspace, and
            // the request is refused as Unauthorized only when neither exists. Example: a body
            // with no workspace from a user whose default workspace id is ws1 is subscribed in
            // ws1.
            if (httpSubscription.Workspace == null)
            {
                return HttpUtility.CreateHttpResponse(request, new Error(SkylineUtilities.WebServicesErrorCodes.Unauthorized));
            }

            // Fulfill request.
            TagSubscriptionCommunicatorSubscribeRequest subscribeRequest = httpSubscription.ToSubscribeRequest();
            // The caller's API key travels on the subscribe message so the subscription
            // communicator receives it with the request.
            subscribeRequest.Header.ApiKey = request.Header.ApiKey;
            GenericMessage response = _communicator.PublishRequest(subscribeRequest);

            if (response == null)
            {
                return HttpUtility.CreateHttpResponse(request, new Error(TagErrorCodes.TagSubscriptionServiceFailedToRespond));
            }

            if (response.HasError)
            {
                // The TagSubscriptionCommunicator returns a more descriptive error in the case of an empty or null tags list.
                if (response.Error.Code == TagErrorCodes.TagsListCannotBeEmptyOrNull)
                {
                    return HttpUtility.CreateHttpResponse(request, new Error(SkylineUtilities.WebServicesErrorCodes.MalformedJsonRequestBody));
                }
                // Every communicator error other than the empty-tags case is returned to the
                // client unchanged.
                return HttpUtility.CreateHttpResponse(request, response.Error);
            }

            // Only the subscription id, alias and nonexistent-tag list are copied into the HTTP
            // body. Tags the communicator reports as nonexistent do not fail the request; they are
            // listed in the body instead.
            TagSubscriptionCommunicatorSubscribeResponse subscribeResponse = response.ToTagSubscriptionCommunicatorSubscribeResponse();
            

            // Create HTTP response message.
            TagSubscriptionCommunicatorSubscribeResponseBody responseBody = new TagSubscriptionCommunicatorSubscribeResponseBody
            {
                SubscriptionId = subscribeResponse.SubscriptionId,
                Alias = subscribeResponse.Alias,
                NonexistentTags = subscribeResponse.NonexistentTags
            };

            return HttpUtility.CreateHttpResponse(request, responseBody);
        }

        /// <summary>
        ///  Handles GET /tag/_tagsubscriptions
        /// </summary>
        private HttpResponse HandleGetSubscriptions(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            // Request all subscription IDs from the subscription communicator.
            TagSubscriptionCommunicatorGetSubscriptionsRequest getSubscriptionsRequest = new TagSubscriptionCommunicatorGetSubscriptionsRequest();
            // As with create, the header API key is set before publishing so the communicator
            // receives the caller's key with the listing request.
            getSubscriptionsRequest.Header.ApiKey = request.Header.ApiKey;
            GenericMessage response = _communicator.PublishRequest(getSubscriptionsRequest, 9999999);

            // If we get no response, return internal service error.
            if (response == null)
            {
                return HttpUtility.CreateHttpResponse(request, new Error(TagErrorCodes.TagSubscriptionServiceFailedToRespond));
            }

            // If error, return error.
            if (response.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, response.Error);
            }

            TagSubscriptionCommunicatorGetSubscriptionsResponse getSubscriptionResponse = response.ToTagSubscriptionCommunicatorGetSubscriptionsResponse();

            // An empty id list yields 204 No Content with no body, rather than a body holding an
            // empty array.
            if (getSubscriptionResponse.SubscriptionIds.Any())
            {
                TagSubscriptionCommunicatorGetSubscriptionsResponseBody bodyResponse = new TagSubscriptionCommunicatorGetSubscriptionsResponseBody
                {
                    SubscriptionIds = getSubscriptionResponse.SubscriptionIds
                };
                return HttpUtility.CreateHttpResponse(request, bodyResponse);
            }

            return HttpUtility.CreateHttpResponse(request, HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Handles the GET of a single subscription.
        /// /tag/_tagsubscriptions/{subscriptionid}
        /// </summary>
        private HttpResponse HandleGetSubscription(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            // Request the subscription from the subscription communicator.
            TagSubscriptionCommunicatorGetSubscriptionRequest getSubscriptionRequest = new TagSubscriptionCommunicatorGetSubscriptionRequest(routeMatch.UriTemplateMatch.BoundVariables["id"]);
            getSubscriptionRequest.Header.ApiKey = request.Header.ApiKey;
            GenericMessage response = _communicator.PublishRequest(getSubscriptionRequest, 9999999);

            // If we get no response, return internal service error.
            if (response == null)
            {
                return HttpUtility.CreateHttpResponse(request, new Error(TagErrorCodes.TagSubscriptionServiceFailedToRespond));
            }

            // If error, return error.
            if (response.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, response.Error);
            }

            TagSubscriptionCommunicatorGetSubscriptionResponse getSubscriptionResponse = response.ToTagSubscriptionCommunicatorGetSubscriptionResponse();
            // A reply that is not an error but marks the subscription as invalid becomes 404 Not
            // Found, not an error body.
            if (getSubscriptionResponse.ValidSubscription)
            {
                // The current user is read from request.AuthResult, not from the authResult
                // parameter. The flag is true whenever the owner differs from that user; for
                // example, a subscription owned by u1 and fetched by u2 is shown as shared.
                bool isSharedWithCurrentUser = getSubscriptionResponse.Owner != request.AuthResult.User.Id;
                HttpSubscription httpSubscription = new HttpSubscription(getSubscriptionResponse, isSharedWithCurrentUser);
                return HttpUtility.CreateHttpResponse(request, httpSubscription);
            }
            return HttpUtility.CreateHttpResponse(request, HttpStatusCode.NotFound);
        }

        /// <summary>
        ///  Handles DELETE of /tag/_tagsubscriptions/{subscriptionid}
        /// </summary>
        private HttpResponse HandleDeleteSubscription(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            // The single route id is wrapped in a one-item list because the unsubscribe message
            // takes a list of ids, the same message the RPC delete sends with many.
            string subscriptionId = routeMatch.UriTemplateMatch.BoundVariables["id"];

            // Request to delete this one subscription.
            TagSubscriptionCommunicatorUnsubscribeRequest unsubscribeRequest = new TagSubscriptionCommunicatorUnsubscribeRequest(new List<string> { subscriptionId });
            unsubscribeRequest.Header.ApiKey = request.Header.ApiKey;

            GenericMessage response = _communicator.PublishRequest(unsubscribeRequest, 9999999);

            if (response == null)
            {
                return HttpUtility.CreateHttpResponse(request, new Error(TagErrorCodes.TagSubscriptionServiceFailedToRespond));
            }

            if (response.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, response.Error);
            }

            // Unknown ids come back in InvalidSubscriptionIds rather than as a reply error. A
            // non-empty list therefore becomes 404 Not Found; otherwise the no-argument response
            // is returned.
            if (response.ToTagSubscriptionCommunicatorUnsubscribeResponse().InvalidSubscriptionIds.Any())
            {
                return HttpUtility.CreateHttpResponse(request, HttpStatusCode.NotFound);
            }

            return HttpUtility.CreateHttpResponse(request);
        }

        /// <summary>
        ///  Handles POST /tag/_rpc/tagsubscriptions_delete
        /// </summary>
        private HttpResponse HandleRpcSubscriptionsDelete(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            // Parse request.
            string requestString = Encoding.UTF8.GetString(request.Body);
            // Parsed under the same rules as subscription create: a JsonException or a null body
            // object gives MalformedJsonRequestBody, and only the exception is logged.
            TagSubscriptionCommunicatorUnsubscribeRequestBody unsubscribeRequestBody;
            try
            {
                unsubscribeRequestBody = TagUtility.DeserializeObject<TagSubscriptionCommunicatorUnsubscribeRequestBody>(requestString);
            }
            catch (JsonException exception)
            {
                _logger.Error("Failed to deserialize request: " + exception.Message);
                return HttpUtility.CreateHttpResponse(request, new Error(SkylineUtilities.WebServicesErrorCodes.MalformedJsonRequestBody));
            }

            if (unsubscribeRequestBody == null)
            {
                return HttpUtility.CreateHttpResponse(request, new Error(SkylineUtilities.WebServicesErrorCodes.MalformedJsonRequestBody));
            }

            // Fulfill request.
            TagSubscriptionCommunicatorUnsubscribeRequest unsubscribeRequest = new TagSubscriptionCommunicatorUnsubscribeRequest(unsubscribeRequestBody.SubscriptionIds);
            // The body's whole id list goes into one unsubscribe message, so all ids are handled
            // by a single publish.
            unsubscribeRequest.Header.ApiKey = request.Header.ApiKey;
            GenericMessage response = _communicator.PublishRequest(unsubscribeRequest, 9999999);

            if (response == null)
            {
                return HttpUtility.CreateHttpResponse(request, new Error(TagErrorCodes.TagSubscriptionServiceFailedToRespond));
            }

            if (response.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, response.Error);
            }

            // Unlike the single-id delete, unknown ids do not produce 404. The communicator's
            // invalid ids are listed in the body instead, so deleting ids a and b when only b
            // exists returns a body listing a.
            TagSubscriptionCommunicatorUnsubscribeResponse unsubscribeResponse = response.ToTagSubscriptionCommunicatorUnsubscribeResponse();

            // Create HTTP response message.
            TagSubscriptionCommunicatorUnsubscribeResponseBody responseBody = new TagSubscriptionCommunicatorUnsubscribeResponseBody
            {
                InvalidSubscriptionIds = unsubscribeResponse.InvalidSubscriptionIds
            };

            return HttpUtility.CreateHttpResponse(request, responseBody);
        }

        /// <summary>
        ///  Handles PUT /tag/_tagsubscriptions/{subscriptionid}/heartbeat
        /// </summary>
        private HttpResponse HandleSubscriptionHeartbeat(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            // Parse the request.
            string subscriptionId = routeMatch.UriTemplateMatch.BoundVariables["id"];

            // Fulfill the request.
            TagSubscriptionCommunicatorSubscriptionHeartbeatRequest subscriptionHeartbeatRequest = new TagSubscriptionCommunicatorSubscriptionHeartbeatRequest(new List<string> { subscriptionId });
            // The route id is wrapped in a one-item list, mirroring HandleDeleteSubscription but
            // sending a heartbeat message instead of an unsubscribe.
            subscriptionHeartbeatRequest.Header.ApiKey = request.Header.ApiKey;

            GenericMessage response = _communicator.PublishRequest(subscriptionHeartbeatRequest, 9999999);

            if (response == null)
            {
                return HttpUtility.CreateHttpResponse(request, new Error(TagErrorCodes.TagSubscriptionServiceFailedToRespond));
            }

            if (response.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, response.Error);
            }

            // An id the communicator lists as invalid becomes 404 Not Found; a valid id gets the
            // no-argument response.
            if (response.ToTagSubscriptionCommunicatorSubscriptionHeartbeatResponse().InvalidSubscriptionIds.Any())
            {
                return HttpUtility.CreateHttpResponse(request, HttpStatusCode.NotFound);
            }

            return HttpUtility.CreateHttpResponse(request);
        }

        /// <summary>
        ///  Handles POST /tag/_rpc/tagsubscriptions_heartbeat
        /// </summary>
        private HttpResponse HandleRpcSubscriptionsHeartbeat(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            // Parse request.
            string requestString = Encoding.UTF8.GetString(request.Body);
            TagSubscriptionCommunicatorSubscriptionHeartbeatRequestBody subscriptionHeartbeatRequestBody;
            try
            {
                // Parsed under the same rules as the other RPC handler: a JsonException or a null
                // result gives MalformedJsonRequestBody, and only the exception is logged.
                subscriptionHeartbeatRequestBody = TagUtility.DeserializeObject<TagSubscriptionCommunicatorSubscriptionHeartbeatRequestBody>(requestString);
            }
            catch (JsonException exception)
            {
                _logger.Error("Failed to deserialize request: " + exception.Message);
                return HttpUtility.CreateHttpResponse(request, new Error(SkylineUtilities.WebServicesErrorCodes.MalformedJsonRequestBody));
            }

            if (subscriptionHeartbeatRequestBody == null)
            {
                return HttpUtility.CreateHttpResponse(request, new Error(SkylineUtilities.WebServicesErrorCodes.MalformedJsonRequestBody));
            }

            // Fulfill request.
            TagSubscriptionCommunicatorSubscriptionHeartbeatRequest subscriptionHeartbeatRequest = new TagSubscriptionCommunicatorSubscriptionHeartbeatRequest(subscriptionHeartbeatRequestBody.SubscriptionIds);
            subscriptionHeartbeatRequest.Header.ApiKey = request.Header.ApiKey;

            GenericMessage response = _communicator.PublishRequest(subscriptionHeartbeatRequest, 9999999);

            if (response == null)
            {
                return HttpUtility.CreateHttpResponse(request, new Error(TagErrorCodes.TagSubscriptionServiceFailedToRespond));
            }

            if (response.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, response.Error);
            }

            // The heartbeat reply is read only after the null and error checks, so
            // InvalidSubscriptionIds comes from a successful reply.
            TagSubscriptionCommunicatorSubscriptionHeartbeatResponse subscriptionHeartbeatResponse = response.ToTagSubscriptionCommunicatorSubscriptionHeartbeatResponse();

            // Create HTTP response message.
            if (subscriptionHeartbeatResponse.InvalidSubscriptionIds.Any())
            {
                // A body listing the invalid ids is sent only when that list is non-empty. When
                // every id was valid, the no-argument response is returned with no body.
                TagSubscriptionCommunicatorUnsubscribeResponseBody responseBody = new TagSubscriptionCommunicatorUnsubscribeResponseBody
                {
                    InvalidSubscriptionIds = subscriptionHeartbeatResponse.InvalidSubscriptionIds
                };
                return HttpUtility.CreateHttpResponse(request, responseBody);
            }

            return HttpUtility.CreateHttpResponse(request);
        }

        /// <summary>
        ///  Handles GET /tag/_tagsubscriptions/{subscriptionid}/tagvalues
        /// </summary>
        private HttpResponse HandleGetSubscriptionValues(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            // Parse the request.
            string subscriptionId = routeMatch.UriTemplateMatch.BoundVariables["id"];

            // Fulfill the request.
            TagSubscriptionCommunicatorGetUpdatesRequest getUpdatesRequest = new TagSubscriptionCommunicatorGetUpdatesRequest(new List<string> { subscriptionId });
            // Updates are requested for just the one route id, wrapped in a list as the
            // get-updates message requires.
            getUpdatesRequest.Header.ApiKey = request.Header.ApiKey;

            GenericMessage response = _communicator.PublishRequest(getUpdatesRequest, 9999999);

            if (response == null)
            {
                return HttpUtility.CreateHttpResponse(request, new Error(TagErrorCodes.TagSubscriptionServiceFailedToRespond));
            }

            if (response.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, response.Error);
            }

            TagSubscriptionCommunicatorGetUpdatesResponse getUpdatesResponse = response.ToTagSubscriptionCommunicatorGetUpdatesResponse();

            // If the communicator lists the id as invalid, the client gets 404 Not Found and no
            // body is built.
            if (getUpdatesResponse.InvalidSubscriptionIds.Any())
            {
                return HttpUtility.CreateHttpResponse(request, HttpStatusCode.NotFound);
            }

            // The typed updates reply is turned into the HTTP body by
            // CreateHttpSubscriptionUpdatesResponseBody, only after the id has been confirmed
            // valid.
            HttpSubscriptionUpdatesResponseBody responseBody = CreateHttpSubscriptionUpdatesResponseBody(getUpdatesResponse);
            

            return HttpUtility.CreateHttpResponse(request, responseBody);
        }
    }
}
