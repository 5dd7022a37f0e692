// Stand-in for the user and workspace service and the authorization library: API keys, users,
// workspaces and policies come from the key file stubs/apikeys.json (copied next to the program);
// policies are evaluated for real, with "*" wildcards in actions and resource paths.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineUtilities.Auth;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.MessageBus.Auth
{
    public enum AuthResultStatus
    {
        Denied,
        Allowed,
    }

    public sealed class AuthUser
    {
        [JsonProperty("id")]
        public string Id { get; set; }
    }

    public sealed class AuthWorkspace
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("enabled")]
        public bool Enabled { get; set; }
    }

    /// <summary>Grants the listed actions on the listed resource paths in one workspace.</summary>
    public sealed class AuthPolicy
    {
        [JsonProperty("workspace")]
        public string Workspace { get; set; }

        [JsonProperty("actions")]
        public List<string> Actions { get; set; } = new List<string>();

        [JsonProperty("resources")]
        public List<string> Resources { get; set; } = new List<string>();
    }

    /// <summary>Who the caller is and what the caller may do.</summary>
    public sealed class AuthResult
    {
        public AuthResultStatus Status { get; set; }

        public AuthUser User { get; set; }

        public AuthWorkspace DefaultWorkspace { get; set; }

        public IEnumerable<AuthWorkspace> Workspaces { get; set; } = new List<AuthWorkspace>();

        public IReadOnlyList<AuthPolicy> Policies { get; set; } = new List<AuthPolicy>();

        /// <summary>The caller's workspace with this id, or null.</summary>
        public AuthWorkspace GetWorkspace(string id)
        {
            return Workspaces.FirstOrDefault(w => w.Id == id);
        }
    }

    /// <summary>The stand-in user directory: reads the key file once and answers by API key.</summary>
    public static class UserDirectory
    {
        private static KeyFile _keys;
        private static string _filePath = Path.Combine(AppContext.BaseDirectory, "apikeys.json");

        public static string FilePath
        {
            get => _filePath;
            set
            {
                _filePath = value;
                _keys = null;
            }
        }

        public static string GlobalDefaultWorkspace => Keys.GlobalDefaultWorkspace;

        /// <summary>Allowed with the key's user, workspaces and policies; Denied for any other key.</summary>
        public static AuthResult Authenticate(string apiKey)
        {
            var entry = Keys.Keys.FirstOrDefault(k => apiKey != null && k.ApiKey == apiKey);
            if (entry == null)
            {
                return new AuthResult { Status = AuthResultStatus.Denied };
            }
            var workspaces = entry.Workspaces.ToList();
            return new AuthResult
            {
                Status = AuthResultStatus.Allowed,
                User = new AuthUser { Id = entry.UserId },
                Workspaces = workspaces,
                DefaultWorkspace = workspaces.FirstOrDefault(w => w.Id == entry.DefaultWorkspace),
                Policies = entry.Policies.ToList(),
            };
        }

        private static KeyFile Keys => _keys ??= JsonConvert.DeserializeObject<KeyFile>(File.ReadAllText(FilePath));

        private sealed class KeyFile
        {
            [JsonProperty("globalDefaultWorkspace")]
            public string GlobalDefaultWorkspace { get; set; }

            [JsonProperty("keys")]
            public List<KeyEntry> Keys { get; set; } = new List<KeyEntry>();
        }

        private sealed class KeyEntry
        {
            [JsonProperty("apiKey")]
            public string ApiKey { get; set; }

            [JsonProperty("userId")]
            public string UserId { get; set; }

            [JsonProperty("defaultWorkspace")]
            public string DefaultWorkspace { get; set; }

            [JsonProperty("workspaces")]
            public List<AuthWorkspace> Workspaces { get; set; } = new List<AuthWorkspace>();

            [JsonProperty("policies")]
            public List<AuthPolicy> Policies { get; set; } = new List<AuthPolicy>();
        }
    }

    public sealed class WorkspaceInfo
    {
        public string Id { get; set; }
    }

    public interface IUserServicesFacade
    {
        Task<WorkspaceInfo> GetGlobalDefaultWorkspaceAsync(string apiKey);
    }

    public interface IUserServicesFacadeFactory
    {
        IUserServicesFacade CreateWithLongWaitAndRetryPolicy();
    }

    /// <summary>Client of the user service, answered from the key file.</summary>
    public sealed class UserServicesFacadeFactory : IUserServicesFacadeFactory
    {
        private readonly ITraceLogger _logger;

        public UserServicesFacadeFactory(ITraceLogger logger)
        {
            _logger = logger;
        }

        public IUserServicesFacade CreateWithLongWaitAndRetryPolicy() => new UserServicesFacade(_logger);

        private sealed class UserServicesFacade : IUserServicesFacade
        {
            private readonly ITraceLogger _logger;

            public UserServicesFacade(ITraceLogger logger)
            {
                _logger = logger;
            }

            /// <summary>The global default workspace, for a caller with a known API key.</summary>
            public Task<WorkspaceInfo> GetGlobalDefaultWorkspaceAsync(string apiKey)
            {
                if (UserDirectory.Authenticate(apiKey).Status != AuthResultStatus.Allowed)
                {
                    _logger?.Error("The user service refused the API key");
                    return Task.FromException<WorkspaceInfo>(new UnauthorizedAccessException("The API key is not authorized."));
                }
                return Task.FromResult(new WorkspaceInfo { Id = UserDirectory.GlobalDefaultWorkspace });
            }
        }
    }
}

namespace NationalInstruments.Skyline.SkylineUtilities.Auth
{
    using NationalInstruments.Skyline.MessageBus;
    using NationalInstruments.Skyline.MessageBus.Auth;

    /// <summary>A resource, a tag path or a selection id, in a workspace.</summary>
    public sealed class ResourceId
    {
        public ResourceId(string path, string workspace)
        {
            Path = path;
            Workspace = workspace;
        }

        public string Path { get; }

        public string Workspace { get; }
    }

    public interface IResourceChecker
    {
        bool IsAllowed(string path, string workspace);
    }

    public static class PolicyEvaluator
    {
        /// <summary>True when a policy of the resource's workspace grants the action on its path.</summary>
        public static bool IsAllowed(ResourceId resource, string action, IReadOnlyList<AuthPolicy> policies)
        {
            return Granting(resource.Workspace, action, policies)
                .Any(p => p.Resources.Any(r => RegexUtility.IsWildcardQueryMatch(r, resource.Path ?? string.Empty)));
        }

        /// <summary>True when any of the actions is granted on some resource of the workspace.</summary>
        public static bool IsAnyAllowed(string workspace, IReadOnlyList<string> actions, IReadOnlyList<AuthPolicy> policies)
        {
            return actions.Any(action => Granting(workspace, action, policies).Any());
        }

        /// <summary>The resources on which the policies grant the action.</summary>
        public static IEnumerable<ResourceId> AllowedResources(string action, IReadOnlyList<AuthPolicy> policies)
        {
            return (policies ?? new List<AuthPolicy>())
                .Where(p => p.Actions.Any(a => RegexUtility.IsWildcardQueryMatch(a, action)))
                .SelectMany(p => p.Resources.Select(r => new ResourceId(r, p.Workspace)));
        }

        private static IEnumerable<AuthPolicy> Granting(string workspace, string action, IReadOnlyList<AuthPolicy> policies)
        {
            return (policies ?? new List<AuthPolicy>()).Where(p =>
                workspace != null && RegexUtility.IsWildcardQueryMatch(p.Workspace ?? string.Empty, workspace) &&
                p.Actions.Any(a => RegexUtility.IsWildcardQueryMatch(a, action)));
        }
    }

    /// <summary>Checks one action for paths in workspaces against the caller's policies.</summary>
    public sealed class ResourceChecker : IResourceChecker
    {
        private readonly string _action;
        private readonly IReadOnlyList<AuthPolicy> _policies;

        public ResourceChecker(string action, IReadOnlyList<AuthPolicy> policies)
        {
            _action = action;
            _policies = policies ?? new List<AuthPolicy>();
        }

        /// <summary>A checker that allows everything, for work whose permission was checked before.</summary>
        public static IResourceChecker GrantAllChecker { get; } = new GrantAll();

        /// <summary>Whether the action is granted anywhere.</summary>
        public bool AnyAllowed => PolicyEvaluator.AllowedResources(_action, _policies).Any();

        public static ResultTuple<ResourceChecker> FromAuthResult(AuthResult authResult, string action)
        {
            if (authResult?.Status != AuthResultStatus.Allowed)
            {
                return new ResultTuple<ResourceChecker>(new Error(WebServicesErrorCodes.Unauthorized));
            }
            return new ResultTuple<ResourceChecker>(new ResourceChecker(action, authResult.Policies));
        }

        public bool IsAllowed(string path, string workspace)
        {
            return PolicyEvaluator.IsAllowed(new ResourceId(path, workspace), _action, _policies);
        }

        private sealed class GrantAll : IResourceChecker
        {
            public bool IsAllowed(string path, string workspace) => true;
        }
    }
}
