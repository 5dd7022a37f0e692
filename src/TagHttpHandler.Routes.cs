/*
 * Builds the HTTP front end of the tag service. The constructor checks its three reference
 * dependencies, stores the throttling limit, creates one HttpRouter and registers each route as an
 * HTTP method, a path template and a handler method, and lastly makes two trace points from the
 * logger. Braced segments in a template, such as {version}, {path}, {workspace} and {id}, stand
 * for parts taken from the request path. Routes added through AddRouteAuth may also carry a
 * permission string such as tag:QueryTagValue, so two routes with the same handler can differ in
 * the permission they name. All routing state is held in _httpRouter.
 */
using System;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineUtilities.Http;
using StackExchange.Redis;

namespace NationalInstruments.Skyline.TagIngestion
{
	/// <summary>
	/// Handler for TagGET and TagSET HTTP requests
	/// </summary>
	public sealed partial class TagHttpHandler
	{
		/// <summary>
		/// This TagHTTPHandler provides methods to get and set data to and from underlying Tag Redis Datastore.
		/// </summary>
		/// <param name="redis"></param>
		/// <param name="communicator">
		/// The service's QueueConnection used to send and receive messages.<para />
		/// </param>
		/// <param name="logger">
		/// An implementation of ITraceLogger used by the service for logging trace information.
		/// </param>
		/// <param name="throttlingLimit">
		/// The maximum number of tags allowed to be returned from a TagGet request.
		/// </param>
		public TagHttpHandler(IConnectionMultiplexer redis, IAmqpServiceCommunicator communicator, ITraceLogger logger, int throttlingLimit)
		{
			// The null checks run before any route is added, so a missing communicator, logger or
			// Redis connection fails construction with ArgumentNullException instead of leaving a
			// partly built handler. When several are null, the order only decides which parameter
			// name the exception reports.
			_communicator = communicator ?? throw new ArgumentNullException(nameof(communicator));
			_logger = logger ?? throw new ArgumentNullException(nameof(logger));
			_redis = redis ?? throw new ArgumentNullException(nameof(redis));
			// throttlingLimit gets no range check, so zero or a negative value is stored as given.
			_throttlingLimit = throttlingLimit;
			// The router gets the logger parameter rather than _logger. This is equivalent,
			// because the check above has already thrown if the logger was null.
			_httpRouter = new HttpRouter(logger, Version);
			// This is the only route added through AddRoute rather than AddRouteAuth.
			_httpRouter.AddRoute(HttpMethod.GET, "nitag", HandleRoot);
			//// Preflight Requests ////

			_httpRouter.AddRoute(HttpMethod.GET, "nitag/v{version}", HandleVersion);

			//// can write root /////
			_httpRouter.AddRouteAuth(HttpMethod.GET, "nitag/v{version}/can-write", "tag:UpdateTagValue", HandleCanWrite);

			//// RPC ENDPOINTS ////

			_httpRouter.AddRouteAuth(HttpMethod.GET, "nitag/v{version}/tags-count", "tag:QueryTagValue", HandleTagsCountEndpoint);
			// These tags-rpc routes fix the version segment to the literal v1 instead of using
			// {version}, so a request naming any other version will not match them.
			_httpRouter.AddRouteAuth(HttpMethod.POST, "nitag/v1/tags-rpc/create", "tag:CreateTagMetadata", HandleTagsCreate);
			_httpRouter.AddRouteAuth(HttpMethod.POST, "nitag/v1/tags-rpc/update", "tag:UpdateTagMetadata", HandleTagsUpdate);
			// Unlike the two routes above, update-tags is added through AddRouteAuth with no
			// permission string. Both overloads, with and without one, are used throughout this
			// constructor.
			_httpRouter.AddRouteAuth(HttpMethod.POST, "nitag/v{version}/update-tags", HandleUpdateTags);

			// The legacy tags-rpc path and the versioned path below share
			// HandleUpdateValuesEndpoint, so changing that handler changes both endpoints.
			_httpRouter.AddRouteAuth(HttpMethod.POST, "nitag/v1/tags-rpc/update-current-values", HandleUpdateValuesEndpoint);
			// Replacement for rpc endpoint above. This is the current endpoint
			_httpRouter.AddRouteAuth(HttpMethod.POST, "nitag/v{version}/update-current-values", HandleUpdateValuesEndpoint);

			//// Tags ////
			_httpRouter.AddRouteAuth(HttpMethod.GET, "nitag/v{version}/tags", "tag:QueryTagValue", HandleTagsGet);
			// PUT on tags is pinned to v1, while POST on the same path accepts any {version}.
			_httpRouter.AddRouteAuth(HttpMethod.PUT, "nitag/v1/tags", HandleTagUpdate);
			_httpRouter.AddRouteAuth(HttpMethod.POST, "nitag/v{version}/tags", HandleTagUpdateOrCreate);
			// Creating a tag by path is split by method: PUT accepts any {version}, while POST, on
			// the next line, matches only v1.
			_httpRouter.AddRouteAuth(HttpMethod.PUT, "nitag/v{version}/tags/{path}", HandleTagCreateOrReplaceByPath);
			_httpRouter.AddRouteAuth(HttpMethod.POST, "nitag/v1/tags/{path}", HandleTagCreateByPath);
			_httpRouter.AddRouteAuth(HttpMethod.DELETE, "nitag/v{version}/tags/{path}", HandleTagDelete);
			_httpRouter.AddRouteAuth(HttpMethod.GET, "nitag/v{version}/tags/{path}", HandleTagGet);
			_httpRouter.AddRouteAuth(HttpMethod.POST, "nitag/v{version}/tags/{path}/update-values", HandleTagUpdateValues);
			// A path such as tags/x/values fits both this template and the {workspace}/{path}
			// template further down, since both have two segments after tags. The router's
			// matching decides which applies, so take care when adding a template with the same
			// segment count.
			_httpRouter.AddRouteAuth(HttpMethod.GET, "nitag/v{version}/tags/{path}/values", HandleTagGetValues);
			_httpRouter.AddRouteAuth(HttpMethod.GET, "nitag/v{version}/tags/{path}/values/current", HandleTagGetValuesCurrent);
			_httpRouter.AddRouteAuth(HttpMethod.PUT, "nitag/v{version}/tags/{path}/values/current", HandleTagValuesCurrent);
			_httpRouter.AddRouteAuth(HttpMethod.GET, "nitag/v{version}/tags/{path}/values/current/value", HandleTagGetValuesCurrentValue);
			_httpRouter.AddRouteAuth(HttpMethod.GET, "nitag/v{version}/tags/{path}/values/current/timestamp", HandleTagGetValuesCurrentTimestamp);
			_httpRouter.AddRouteAuth(HttpMethod.GET, "nitag/v{version}/tags/{path}/values/aggregates", HandleTagGetValuesAggregates);
			_httpRouter.AddRouteAuth(HttpMethod.GET, "nitag/v{version}/tags/{path}/values/aggregates/min", HandleTagGetValuesAggregatesMin);
			_httpRouter.AddRouteAuth(HttpMethod.GET, "nitag/v{version}/tags/{path}/values/aggregates/max", HandleTagGetValuesAggregatesMax);
			_httpRouter.AddRouteAuth(HttpMethod.GET, "nitag/v{version}/tags/{path}/values/aggregates/mean", HandleTagGetValuesAggregatesMean);
			// avg is a second path onto the mean handler, so both URLs return the same result.
			_httpRouter.AddRouteAuth(HttpMethod.GET, "nitag/v{version}/tags/{path}/values/aggregates/avg", HandleTagGetValuesAggregatesMean);
			_httpRouter.AddRouteAuth(HttpMethod.GET, "nitag/v{version}/tags/{path}/values/aggregates/count", HandleTagGetValuesAggregatesCount);
			_httpRouter.AddRouteAuth(HttpMethod.POST, "nitag/v{version}/tags/{path}/reset-aggregates", HandleTagResetAggregates);
			// The workspace-qualified routes cover only a subset of the path-only routes above.
			// Aggregate reads and update-values, for example, have no {workspace}/{path} form.
			_httpRouter.AddRouteAuth(HttpMethod.PUT, "nitag/v{version}/tags/{workspace}/{path}", HandleTagCreateOrReplaceByWorkspaceAndPath);
			_httpRouter.AddRouteAuth(HttpMethod.DELETE, "nitag/v{version}/tags/{workspace}/{path}", HandleTagDeleteInWorkspace);
			_httpRouter.AddRouteAuth(HttpMethod.GET, "nitag/v{version}/tags/{workspace}/{path}", HandleTagGetInWorkspace);
			_httpRouter.AddRouteAuth(HttpMethod.GET, "nitag/v{version}/tags/{workspace}/{path}/values", HandleTagGetValuesInWorkspace);
			_httpRouter.AddRouteAuth(HttpMethod.PUT, "nitag/v{version}/tags/{workspace}/{path}/values/current", HandleTagValuesCurrentInWorkspace);
			_httpRouter.AddRouteAuth(HttpMethod.POST, "nitag/v{version}/tags/{workspace}/{path}/reset-aggregates", HandleTagResetAggregatesInWorkspace);

			//// Tags-with-values Replacement ENDPOINTS ////
			_httpRouter.AddRouteAuth(HttpMethod.GET, "nitag/v{version}/tags-with-values", "tag:QueryTagValue", HandleTagsGetWithValues);
			// Unlike the list route above, these by-path routes register no permission string.
			_httpRouter.AddRouteAuth(HttpMethod.GET, "nitag/v{version}/tags-with-values/{path}", HandleTagGetSettingsAndValuesByPath);
			_httpRouter.AddRouteAuth(HttpMethod.GET, "nitag/v{version}/tags-with-values/{workspace}/{path}", HandleTagGetSettingsAndValuesByWorkspaceAndPath);
			// Querying uses POST here, while listing uses GET, but both name tag:QueryTagValue.
			_httpRouter.AddRouteAuth(HttpMethod.POST, "nitag/v{version}/query-tags-with-values", "tag:QueryTagValue", HandleQueryTagsWithValues);

			//// Selections ////
			_httpRouter.AddRouteAuth(HttpMethod.GET, "nitag/v{version}/selections", HandleSelectionsGet);
			// Selection create, read, update and delete register no permission string. The tag and
			// value reads on a selection further down do name tag:QueryTagValue.
			_httpRouter.AddRouteAuth(HttpMethod.POST, "nitag/v{version}/selections", HandleSelectionCreate);
			_httpRouter.AddRouteAuth(HttpMethod.GET, "nitag/v{version}/selections/{id}", HandleSelectionGetById);
			_httpRouter.AddRouteAuth(HttpMethod.PUT, "nitag/v{version}/selections/{id}", HandleSelectionUpdate);
			_httpRouter.AddRouteAuth(HttpMethod.DELETE, "nitag/v{version}/selections/{id}", HandleSelectionDelete);
			_httpRouter.AddRouteAuth(HttpMethod.GET, "nitag/v{version}/selections/{id}/tags", "tag:QueryTagValue", HandleGetSelectionTags);
			// Deleting a selection's tags shares its path with the GET on the line above but names
			// no permission.
			_httpRouter.AddRouteAuth(HttpMethod.DELETE, "nitag/v{version}/selections/{id}/tags", HandleSelectionDeleteTags);
			_httpRouter.AddRouteAuth(HttpMethod.GET, "nitag/v{version}/selections/{id}/tags-with-values", "tag:QueryTagValue", HandleGetSelectionTagsWithValues);
			_httpRouter.AddRouteAuth(HttpMethod.GET, "nitag/v{version}/selections/{id}/values", "tag:QueryTagValue", HandleGetSelectionValues);
			_httpRouter.AddRouteAuth(HttpMethod.GET, "nitag/v{version}/selections/{id}/values/current", "tag:QueryTagValue", HandleGetSelectionValuesCurrent);
			_httpRouter.AddRouteAuth(HttpMethod.GET, "nitag/v{version}/selections/{id}/values/current/value", "tag:QueryTagValue", HandleGetSelectionValuesCurrentValue);
			_httpRouter.AddRouteAuth(HttpMethod.GET, "nitag/v{version}/selections/{id}/values/current/timestamp", "tag:QueryTagValue", HandleGetSelectionValuesCurrentTimestamp);
			_httpRouter.AddRouteAuth(HttpMethod.GET, "nitag/v{version}/selections/{id}/values/aggregates", "tag:QueryTagValue", HandleGetSelectionValuesAggregates);
			_httpRouter.AddRouteAuth(HttpMethod.GET, "nitag/v{version}/selections/{id}/values/aggregates/min", "tag:QueryTagValue", HandleGetSelectionValuesAggregatesMin);
			_httpRouter.AddRouteAuth(HttpMethod.GET, "nitag/v{version}/selections/{id}/values/aggregates/max", "tag:QueryTagValue", HandleGetSelectionValuesAggregatesMax);
			_httpRouter.AddRouteAuth(HttpMethod.GET, "nitag/v{version}/selections/{id}/values/aggregates/mean", "tag:QueryTagValue", HandleGetSelectionValuesAggregatesMean);
			// As with tags, avg reuses the mean handler.
			_httpRouter.AddRouteAuth(HttpMethod.GET, "nitag/v{version}/selections/{id}/values/aggregates/avg", "tag:QueryTagValue", HandleGetSelectionValuesAggregatesMean);
			_httpRouter.AddRouteAuth(HttpMethod.GET, "nitag/v{version}/selections/{id}/values/aggregates/count", "tag:QueryTagValue", HandleGetSelectionValuesAggregatesCount);
			// Resetting aggregates, whether for a selection, a tag or a workspace tag, is
			// registered with no permission string.
			_httpRouter.AddRouteAuth(HttpMethod.POST, "nitag/v{version}/selections/{id}/reset-aggregates", HandleSelectionResetAggregates);

			//// Subscriptions ////
			_httpRouter.AddRouteAuth(HttpMethod.GET, "nitag/v{version}/subscriptions", HandleGetSubscriptions);
			// None of the subscription routes name a permission string.
			_httpRouter.AddRouteAuth(HttpMethod.POST, "nitag/v{version}/subscriptions", HandleCreateSubscription);
			_httpRouter.AddRouteAuth(HttpMethod.GET, "nitag/v{version}/subscriptions/{id}", HandleGetSubscription);
			_httpRouter.AddRouteAuth(HttpMethod.DELETE, "nitag/v{version}/subscriptions/{id}", HandleDeleteSubscription);
			_httpRouter.AddRouteAuth(HttpMethod.PUT, "nitag/v{version}/subscriptions/{id}/heartbeat", HandleSubscriptionHeartbeat);
			_httpRouter.AddRouteAuth(HttpMethod.GET, "nitag/v{version}/subscriptions/{id}/values/current", HandleGetSubscriptionValues);
			// Each legacy tags-rpc subscription path pairs with a versioned path on the following
			// line that uses the same handler. Delete, heartbeat and query-values therefore each
			// answer on two URLs.
			_httpRouter.AddRouteAuth(HttpMethod.POST, "nitag/v1/tags-rpc/subscriptions/delete", HandleRpcSubscriptionsDelete);
			_httpRouter.AddRouteAuth(HttpMethod.POST, "nitag/v{version}/delete-subscriptions", HandleRpcSubscriptionsDelete);
			_httpRouter.AddRouteAuth(HttpMethod.POST, "nitag/v1/tags-rpc/subscriptions/heartbeat", HandleRpcSubscriptionsHeartbeat);
			_httpRouter.AddRouteAuth(HttpMethod.POST, "nitag/v{version}/refresh-subscriptions", HandleRpcSubscriptionsHeartbeat);
			_httpRouter.AddRouteAuth(HttpMethod.POST, "nitag/v1/tags-rpc/subscriptions/query-values", HandleRpcSubscriptionsValues);
			_httpRouter.AddRouteAuth(HttpMethod.POST, "nitag/v{version}/query-subscription-values", HandleRpcSubscriptionsValues);

			// The trace points are made from _logger after all routes are registered. The
			// constructor itself does not use them; they are only stored in fields.
			_traceExpirations = _logger.MakeTracePoint("Expirations");
			_traceQueryErrors = _logger.MakeTracePoint("QueryErrors");
		}
	}
}
