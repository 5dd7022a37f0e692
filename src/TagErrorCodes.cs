/*
 * Defines the tag service's error codes as static read-only fields, each registered through
 * ErrorCode.Register with the group "Tag", a name, a message, an HTTP status and a negative
 * numeric code. Messages holding "{0}" to "{3}" are composite-format templates with slots for
 * values such as the tag path, workspace or type names. All fields are set when the type is
 * initialized.
 */
using NationalInstruments.Skyline.MessageBus;
using System.Net;
namespace NationalInstruments.Skyline.TagIngestion
{
    public static class TagErrorCodes
    {
        /// <summary>
        /// Returns 400 Bad Request, as do the other path checks below: wildcard, only white space
        /// and dots, and length.
        /// </summary>
        public static readonly ErrorCode TagPathCannotBeEmpty = ErrorCode.Register("Tag", "TagPathCannotBeEmpty", "Tag path cannot be empty.", HttpStatusCode.BadRequest, -251905);

        public static readonly ErrorCode TagPathCannotContainAWildcard = ErrorCode.Register("Tag", "TagPathCannotContainAWildcard", "Tag path cannot contain a wildcard.", HttpStatusCode.BadRequest, -251906);

        /// <summary>
        /// Three slots: the tag, then the two types that disagree; maps to 409 Conflict.
        /// </summary>
        public static readonly ErrorCode ConflictingTagTypes = ErrorCode.Register("Tag", "ConflictingTagTypes", "Conflicting types for tag '{0}': '{1}' != '{2}'.", HttpStatusCode.Conflict, -251907);

        /// <summary>
        /// {0} names the tag; this maps to 400 rather than 409 because it concerns the request, not
        /// existing state.
        /// </summary>
        public static readonly ErrorCode StringTagCannotCollectAggregates = ErrorCode.Register("Tag", "StringTagCannotCollectAggregates", "Tag '{0}' has type string and cannot collect aggregates.", HttpStatusCode.BadRequest, -251908);

        /// <summary>
        /// 404 Not Found; NoSuchTagInWorkspace is the form that adds the workspace as {1}.
        /// </summary>
        public static readonly ErrorCode NoSuchTag = ErrorCode.Register("Tag", "NoSuchTag", "No such tag: '{0}'.", HttpStatusCode.NotFound, -251909);

        public static readonly ErrorCode TagAlreadyExists = ErrorCode.Register("Tag", "TagAlreadyExists", "Tag already exists: '{0}'.", HttpStatusCode.Conflict, -251910);

        public static readonly ErrorCode NoSuchSelection = ErrorCode.Register("Tag", "NoSuchSelection", "No such selection: '{0}'.", HttpStatusCode.NotFound, -251911);

        public static readonly ErrorCode DuplicateSelection = ErrorCode.Register("Tag", "DuplicateSelection", "Duplicate selection: '{0}'.", HttpStatusCode.Conflict, -251912);

        /// <summary>
        /// TagHttpService.TrySetConfiguration returns this when the TagIngestion section is missing
        /// or the Redis connection cannot be made.
        /// </summary>
        public static readonly ErrorCode InvalidConfiguration = ErrorCode.Register("Tag", "InvalidConfiguration", "Invalid tag service configuration.", HttpStatusCode.InternalServerError, -251913);
        /// <summary>
        /// The fields are not listed in numeric order: this one is -251922 while the codes further
        /// down resume at -251914, so a new code must be checked against the whole list, not just
        /// the last entry.
        /// </summary>
        public static readonly ErrorCode TagCurrentValueServiceFailedToRespond = ErrorCode.Register("Tag", "TagCurrentValueServiceFailedToRespond", "Tag Current Value service failed to respond.", HttpStatusCode.GatewayTimeout, -251922);

        public static readonly ErrorCode TagPathInRequestDoesNotMatchUrl = ErrorCode.Register("Tag", "TagPathInRequestDoesNotMatchUrl", "Tag path in request body does not match tag path in URL.", HttpStatusCode.BadRequest, -251923);

        public static readonly ErrorCode UpdateSelectionFailed = ErrorCode.Register("Tag", "UpdateSelectionFailed", "Update selection failed.", HttpStatusCode.InternalServerError, -251924);

        public static readonly ErrorCode InvalidState = ErrorCode.Register("Tag", "InvalidState", "Invalid state.", HttpStatusCode.InternalServerError, -251914);

        /// <summary>
        /// The three "failed to respond" codes all map to 504 Gateway Timeout.
        /// </summary>
        public static readonly ErrorCode TagSubscriptionServiceFailedToRespond = ErrorCode.Register("Tag", "TagSubscriptionServiceFailedToRespond", "TagSubscription service failed to respond.", HttpStatusCode.GatewayTimeout, -251915);
        public static readonly ErrorCode TagInfoServiceFailedToRespond = ErrorCode.Register("Tag", "TagInfoServiceFailedToRespond", "Tag Info service failed to respond.", HttpStatusCode.GatewayTimeout, -251916);
        public static readonly ErrorCode TagPathCannotContainOnlyWhiteSpaceAndDots = ErrorCode.Register("Tag", "TagPathCannotContainOnlyWhiteSpaceAndDots", "Tag path cannot contain only white space and dots.", HttpStatusCode.BadRequest, -251917);
        /// <summary>
        /// The 1024 in this message is fixed text and has to be edited by hand if the path length
        /// limit changes.
        /// </summary>
        public static readonly ErrorCode TagPathLengthLimitExceeded = ErrorCode.Register("Tag", "TagPathLengthLimitExceeded", "Tag path length cannot be more than 1024 characters.", HttpStatusCode.BadRequest, -251918);

        public static readonly ErrorCode InvalidTagType = ErrorCode.Register("Tag", "InvalidTagType", "Invalid tag type.", HttpStatusCode.BadRequest, -251925);

        /// <summary>
        /// Registered under the name TagsListCannotBeEmpty, which is shorter than the field name,
        /// so a search by registered name needs that form.
        /// </summary>
        public static readonly ErrorCode TagsListCannotBeEmptyOrNull = ErrorCode.Register("Tag", "TagsListCannotBeEmpty", "Tags list cannot be empty or null.", HttpStatusCode.BadRequest, -251926);

        /// <summary>
        /// The "one thousand" in the text matches the default of Throttling.ValuesPerSecond, so it goes
        /// stale if that setting changes.
        /// </summary>
        public static readonly ErrorCode TagValueWriteThrottling = ErrorCode.Register("Tag", "TagValueWriteThrottling", "Too many tag values were written in the last second. By default, one thousand tag values may be written per second. Retry your request after a short delay, or with fewer values.", HttpStatusCode.TooManyRequests, -251927);

        /// <summary>
        /// {0} is the filter text that could not be parsed.
        /// </summary>
        public static readonly ErrorCode InvalidFilter = ErrorCode.Register("Tag", "InvalidFilter", "Failed to parse '{0}' as Dynamic LINQ.", HttpStatusCode.BadRequest, -251928);

        public static readonly ErrorCode InvalidProjection = ErrorCode.Register("Tag", "InvalidProjection", "Projection failed with: {0}", HttpStatusCode.BadRequest, -251929);

        public static readonly ErrorCode InvalidContinuationToken = ErrorCode.Register("Tag", "InvalidContinuationToken", "Invalid continuation token: {0}", HttpStatusCode.BadRequest, -251930);

        /// <summary>
        /// The message states -1 as the smallest accepted Take value.
        /// </summary>
        public static readonly ErrorCode TakeOutsideOfRange = ErrorCode.Register("Tag", "TakeOutsideOfRange", "Take must be greater than or equal to -1.", HttpStatusCode.BadRequest, -251931);

        /// <summary>
        /// Four slots: tag, workspace, then the two conflicting types; ConflictingTagTypes is the
        /// form without a workspace.
        /// </summary>
        public static readonly ErrorCode ConflictingTagTypesInWorkspace = ErrorCode.Register("Tag", "ConflictingTagTypesInWorkspace", "Conflicting types for tag '{0}' in workspace '{1}': '{2}' != '{3}'.", HttpStatusCode.Conflict, -251932);

        public static readonly ErrorCode NoSuchTagInWorkspace = ErrorCode.Register("Tag", "NoSuchTagInWorkspace", "No such tag: '{0}' in workspace '{1}'.", HttpStatusCode.NotFound, -251933);

        public static readonly ErrorCode TagAlreadyExistsInWorkspace = ErrorCode.Register("Tag", "TagAlreadyExistsInWorkspace", "Tag already exists: '{0}' in workspace '{1}'.", HttpStatusCode.Conflict, -251934);

        public static readonly ErrorCode WorkspaceInRequestDoesNotMatchUrl = ErrorCode.Register("Tag", "WorkspaceInRequestDoesNotMatchUrl", "Workspace in request body does not match workspace in URL.", HttpStatusCode.BadRequest, -251935);

        public static readonly ErrorCode CannotChangeSelectionWorkspace = ErrorCode.Register("Tag", "CannotChangeSelectionWorkspace", "Selection cannot change workspaces.", HttpStatusCode.Conflict, -251936);

        /// <summary>
        /// Maps a resource owned by another user to 401 Unauthorized.
        /// </summary>
        public static readonly ErrorCode WrongUser = ErrorCode.Register("Tag", "WrongUser", "Resource owned by another user.", HttpStatusCode.Unauthorized, -251937);
    }
}
