// Stand-in for the message bus framework library (namespace NationalInstruments.Skyline.MessageBus):
// errors and error codes, the message base classes and the typed-message converters. Written from
// the services' calls; only the members they use, plus what the other stand-ins need.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.SkylineMessageLibrary.HttpMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagCurrentValueMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagHttpMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagInfoMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagIngestionMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagSubscriptionCommunicatorMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TimerMessages;

namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    /// A registered error: its full name is "Category.Name". Codes compare equal by number, so a
    /// code received from another service equals the local static one.
    /// </summary>
    public sealed class ErrorCode : IEquatable<ErrorCode>
    {
        private static readonly ConcurrentDictionary<string, ErrorCode> ByName = new ConcurrentDictionary<string, ErrorCode>();

        public static readonly ErrorCode Unknown = Register("Skyline", "Unknown", "An unknown error occurred: {0}", HttpStatusCode.InternalServerError, -250000);

        private ErrorCode(string name, string message, HttpStatusCode status, int code)
        {
            Name = name;
            Message = message;
            Status = status;
            Code = code;
        }

        public string Name { get; }

        public string Message { get; }

        public HttpStatusCode Status { get; }

        public int Code { get; }

        public static ErrorCode Register(string category, string name, string message, HttpStatusCode status, int code)
        {
            var errorCode = new ErrorCode(category + "." + name, message, status, code);
            ByName[errorCode.Name] = errorCode;
            return errorCode;
        }

        /// <summary>Finds a registered code by its full name, or null.</summary>
        public static ErrorCode Find(string name)
        {
            return name != null && ByName.TryGetValue(name, out var code) ? code : null;
        }

        public bool Equals(ErrorCode other) => other is not null && other.Code == Code;

        public override bool Equals(object obj) => Equals(obj as ErrorCode);

        public override int GetHashCode() => Code;

        public override string ToString() => Name;

        public static bool operator ==(ErrorCode a, ErrorCode b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(ErrorCode a, ErrorCode b) => !(a == b);
    }

    /// <summary>An error: a code and the arguments filled into its message.</summary>
    public class Error
    {
        public Error(ErrorCode code, params string[] args)
        {
            Code = code ?? throw new ArgumentNullException(nameof(code));
            Args = (args ?? Array.Empty<string>()).ToList();
        }

        public ErrorCode Code { get; }

        public string Name => Code.Name;

        public List<string> Args { get; }

        /// <summary>The code's message with the arguments filled in.</summary>
        public string Info
        {
            get
            {
                var args = new object[Math.Max(Args.Count, 8)];
                for (var i = 0; i < args.Length; i++)
                {
                    args[i] = i < Args.Count ? Args[i] : string.Empty;
                }
                return string.Format(CultureInfo.InvariantCulture, Code.Message, args);
            }
        }

        public override string ToString() => Name + ": " + Info;
    }

    /// <summary>An error as it travels in a response body, with per-resource inner errors.</summary>
    public class ErrorEntry
    {
        public string Name { get; set; }

        public string Message { get; set; }

        public string ResourceId { get; set; }

        public string ResourceType { get; set; }

        public List<string> Args { get; set; }

        public List<ErrorEntry> InnerErrors { get; set; }

        /// <summary>Restores the registered error code from the entry's name.</summary>
        public Error ToError()
        {
            var code = ErrorCode.Find(Name);
            return code == null ? new Error(ErrorCode.Unknown, Message) : new Error(code, Args?.ToArray());
        }
    }

    public class SkylineException : Exception
    {
        public SkylineException(Error error) : base(error?.ToString())
        {
            Error = error;
        }

        public Error Error { get; }
    }

    /// <summary>A named switch for trace output, see <see cref="Interfaces.ITraceLogger"/>.</summary>
    public sealed class TracePoint
    {
        internal TracePoint(string name, bool enabled)
        {
            Name = name;
            Enabled = enabled;
        }

        public string Name { get; }

        public bool Enabled { get; }
    }

    /// <summary>Routing data every message carries.</summary>
    public class MessageHeader
    {
        /// <summary>The caller's API key; the receiver's auth handler turns it into an AuthResult.</summary>
        public string ApiKey { get; set; }

        /// <summary>Ties a reply to the request it answers.</summary>
        public Guid CorrelationId { get; set; }

        /// <summary>The instance subscriber of the sender, for instance-addressed replies.</summary>
        public string ReplyTo { get; set; }
    }

    /// <summary>Base of every message on the bus.</summary>
    public class GenericMessage
    {
        public MessageHeader Header { get; set; } = new MessageHeader();

        /// <summary>Set by the receiving service's auth handler.</summary>
        public AuthResult AuthResult { get; set; }

        /// <summary>The name of the sending service, stamped by the bus.</summary>
        public string Origin { get; set; }

        public Error Error { get; set; }

        public bool HasError => Error != null;
    }

    /// <summary>A reply; it carries the correlation of the request it answers.</summary>
    public class GenericResponse : GenericMessage
    {
        public GenericResponse(GenericMessage request, Error error = null)
        {
            Header.CorrelationId = request?.Header.CorrelationId ?? Guid.Empty;
            Header.ReplyTo = request?.Header.ReplyTo;
            Error = error;
        }
    }

    /// <summary>
    /// Turns a received message into its typed form. Messages stay objects on the in-process bus,
    /// so each conversion is a checked cast.
    /// </summary>
    public static class MessageConversions
    {
        private static T As<T>(GenericMessage message) where T : GenericMessage
        {
            return message as T ?? throw new InvalidCastException($"{message?.GetType().Name ?? "null"} is not a {typeof(T).Name}");
        }

        public static HttpRequest ToHttpRequest(this GenericMessage m) => As<HttpRequest>(m);
        public static TagHttpGetSelectionsRequest ToTagHttpGetSelectionsRequest(this GenericMessage m) => As<TagHttpGetSelectionsRequest>(m);
        public static TagHttpGetSelectionRequest ToTagHttpGetSelectionRequest(this GenericMessage m) => As<TagHttpGetSelectionRequest>(m);
        public static TagHttpCreateSelectionRequest ToTagHttpCreateSelectionRequest(this GenericMessage m) => As<TagHttpCreateSelectionRequest>(m);
        public static TagHttpUpdateSelectionRoutedMessage ToTagHttpUpdateSelectionRoutedMessage(this GenericMessage m) => As<TagHttpUpdateSelectionRoutedMessage>(m);
        public static TagHttpDeleteSelectionRoutedMessage ToTagHttpDeleteSelectionRoutedMessage(this GenericMessage m) => As<TagHttpDeleteSelectionRoutedMessage>(m);
        public static TimerCallbackResponseRoutedMessage ToTimerCallbackResponseRoutedMessage(this GenericMessage m) => As<TimerCallbackResponseRoutedMessage>(m);
        public static TagCvQueryCurrentValuesByPathRequest ToTagCvQueryCurrentValuesByPathRequest(this GenericMessage m) => As<TagCvQueryCurrentValuesByPathRequest>(m);
        public static TagCvResetAggregatesRoutedMessage ToTagCvResetAggregatesRoutedMessage(this GenericMessage m) => As<TagCvResetAggregatesRoutedMessage>(m);
        public static TagInfoCreateTagRoutedMessage ToTagInfoCreateTagRoutedMessage(this GenericMessage m) => As<TagInfoCreateTagRoutedMessage>(m);
        public static TagInfoCreateOrUpdateTagsRequest ToTagInfoCreateOrUpdateTagsRequest(this GenericMessage m) => As<TagInfoCreateOrUpdateTagsRequest>(m);
        public static TagInfoUpdateTagRoutedMessage ToTagInfoUpdateTagRoutedMessage(this GenericMessage m) => As<TagInfoUpdateTagRoutedMessage>(m);
        public static TagInfoDeleteTagsRoutedMessage ToTagInfoDeleteTagsRoutedMessage(this GenericMessage m) => As<TagInfoDeleteTagsRoutedMessage>(m);
        public static TagInfoQueryTagsRequest ToTagInfoQueryTagsRequest(this GenericMessage m) => As<TagInfoQueryTagsRequest>(m);
        public static TagInfoQueryTagsResponse ToTagInfoQueryTagsResponse(this GenericMessage m) => As<TagInfoQueryTagsResponse>(m);
        public static TagUpdateValuesRoutedMessage ToTagUpdateValuesRoutedMessage(this GenericMessage m) => As<TagUpdateValuesRoutedMessage>(m);
        public static TagSubscriptionCommunicatorSubscribeResponse ToTagSubscriptionCommunicatorSubscribeResponse(this GenericMessage m) => As<TagSubscriptionCommunicatorSubscribeResponse>(m);
        public static TagSubscriptionCommunicatorGetSubscriptionsResponse ToTagSubscriptionCommunicatorGetSubscriptionsResponse(this GenericMessage m) => As<TagSubscriptionCommunicatorGetSubscriptionsResponse>(m);
        public static TagSubscriptionCommunicatorGetSubscriptionResponse ToTagSubscriptionCommunicatorGetSubscriptionResponse(this GenericMessage m) => As<TagSubscriptionCommunicatorGetSubscriptionResponse>(m);
        public static TagSubscriptionCommunicatorUnsubscribeResponse ToTagSubscriptionCommunicatorUnsubscribeResponse(this GenericMessage m) => As<TagSubscriptionCommunicatorUnsubscribeResponse>(m);
        public static TagSubscriptionCommunicatorSubscriptionHeartbeatResponse ToTagSubscriptionCommunicatorSubscriptionHeartbeatResponse(this GenericMessage m) => As<TagSubscriptionCommunicatorSubscriptionHeartbeatResponse>(m);
        public static TagSubscriptionCommunicatorGetUpdatesResponse ToTagSubscriptionCommunicatorGetUpdatesResponse(this GenericMessage m) => As<TagSubscriptionCommunicatorGetUpdatesResponse>(m);
    }
}

namespace NationalInstruments.Skyline.MessageBus.Errors
{
    /// <summary>Error codes shared by all services.</summary>
    public static class SkylineErrorCodes
    {
        public static readonly ErrorCode OneOrMoreErrorsOccurred = ErrorCode.Register("Skyline", "OneOrMoreErrorsOccurred", "One or more errors occurred. See the contained list for details of each error.", HttpStatusCode.BadRequest, -250001);

        public static readonly ErrorCode UnknownWorkspace = ErrorCode.Register("Skyline", "UnknownWorkspace", "The workspace '{0}' does not exist or you do not have access to it.", HttpStatusCode.NotFound, -250002);

        public static readonly ErrorCode WorkspaceDisabled = ErrorCode.Register("Skyline", "WorkspaceDisabled", "The workspace '{0}' is disabled.", HttpStatusCode.Conflict, -250003);
    }
}
