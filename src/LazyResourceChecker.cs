/*
 * Decides whether an authorized caller may perform an action on a tag path and workspace, building
 * one ResourceChecker per action name from the caller's policies on first use and reusing it
 * afterwards. Instances can only be made through FromAuthResult, which returns an Unauthorized
 * error unless the status is Allowed, including when the auth result is null.
 */
using System.Collections.Generic;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.SkylineUtilities.Auth;

namespace NationalInstruments.Skyline.TagIngestion
{
    internal sealed class LazyResourceChecker
    {
        private readonly AuthResult _authResult;
        private readonly Dictionary<string,IResourceChecker> _checkers;

        public static ResultTuple<LazyResourceChecker> FromAuthResult(AuthResult authResult)
        {
            if (authResult?.Status != AuthResultStatus.Allowed)
            {
                return new ResultTuple<LazyResourceChecker>(new Error(WebServicesErrorCodes.Unauthorized));
            }
            return new ResultTuple<LazyResourceChecker>(new LazyResourceChecker(authResult));
        }

        private LazyResourceChecker(AuthResult authResult)
        {
            _authResult = authResult;
            _checkers = new Dictionary<string, IResourceChecker>();
        }

        public bool IsAllowed(string path, string workspace, string requiredAction)
        {
            // The lock covers the lookup, the creation and the check itself, so concurrent callers
            // share one checker per action.
            lock (_checkers)
            {
                if (!_checkers.TryGetValue(requiredAction, out var checker))
                {
                    checker = new ResourceChecker(requiredAction, _authResult.Policies);
                    _checkers[requiredAction] = checker;
                }
                return checker.IsAllowed(path, workspace);
            }
        }
    }
}
