// Stand-in for the shared utilities library (namespace NationalInstruments.Skyline.SkylineUtilities):
// result tuples, the web service error codes, tag constants, wildcard matching, collection helpers
// and the background data migration runner.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.SkylineUtilities
{
    /// <summary>Either a result or the error that prevented it.</summary>
    public sealed class ResultTuple<T>
    {
        public ResultTuple(Error error)
        {
            Error = error;
        }

        public ResultTuple(T result)
        {
            Result = result;
        }

        public Error Error { get; }

        public T Result { get; }

        public bool HasError => Error != null;
    }

    public static class WebServicesErrorCodes
    {
        public static readonly ErrorCode Unauthorized = ErrorCode.Register("WebServices", "Unauthorized", "Unauthorized.", HttpStatusCode.Unauthorized, -250100);
        public static readonly ErrorCode MalformedJsonRequestBody = ErrorCode.Register("WebServices", "MalformedJsonRequestBody", "The request body is not valid JSON for this request.", HttpStatusCode.BadRequest, -250101);
        public static readonly ErrorCode EmptyRequestBody = ErrorCode.Register("WebServices", "EmptyRequestBody", "The request body is empty.", HttpStatusCode.BadRequest, -250102);
        public static readonly ErrorCode InvalidJsonValueForKey = ErrorCode.Register("WebServices", "InvalidJsonValueForKey", "Invalid JSON value for key '{0}'.", HttpStatusCode.BadRequest, -250103);
        public static readonly ErrorCode InvalidValueForQueryParameter = ErrorCode.Register("WebServices", "InvalidValueForQueryParameter", "Invalid value for query parameter '{0}'.", HttpStatusCode.BadRequest, -250104);
        public static readonly ErrorCode MalformedProperty = ErrorCode.Register("WebServices", "MalformedProperty", "Malformed property '{0}'; expected name=value.", HttpStatusCode.BadRequest, -250105);
        public static readonly ErrorCode NoQueryParameterSpecified = ErrorCode.Register("WebServices", "NoQueryParameterSpecified", "A query parameter has no name.", HttpStatusCode.BadRequest, -250106);
        public static readonly ErrorCode SkipMustBePositive = ErrorCode.Register("WebServices", "SkipMustBePositive", "Skip must be a positive integer.", HttpStatusCode.BadRequest, -250107);
        public static readonly ErrorCode TakeMustBePositive = ErrorCode.Register("WebServices", "TakeMustBePositive", "Take must be a positive integer.", HttpStatusCode.BadRequest, -250108);
        public static readonly ErrorCode UnknownQueryParameter = ErrorCode.Register("WebServices", "UnknownQueryParameter", "Unknown query parameter '{0}'.", HttpStatusCode.BadRequest, -250109);
    }

    public static class TagConstants
    {
        /// <summary>The page size of a metadata query that names no take.</summary>
        public static readonly int MetadataQueryMaxTake = 1000;

        /// <summary>The resource type named in per-tag errors.</summary>
        public static readonly string ResourceType = "tag";
    }

    public static class RegexUtility
    {
        /// <summary>True when the value matches the pattern, where "*" stands for any text.</summary>
        public static bool IsWildcardQueryMatch(string pattern, string value)
        {
            if (pattern == null || value == null)
            {
                return false;
            }
            var regex = "^" + string.Join(".*", pattern.Split('*').Select(Regex.Escape)) + "$";
            return Regex.IsMatch(value, regex, RegexOptions.Singleline);
        }
    }

    public static class CollectionExtensions
    {
        /// <summary>Splits the sequence into arrays of at most pageSize items.</summary>
        public static IEnumerable<T[]> Paginate<T>(this IEnumerable<T> source, int pageSize)
        {
            var page = new List<T>(pageSize);
            foreach (var item in source)
            {
                page.Add(item);
                if (page.Count == pageSize)
                {
                    yield return page.ToArray();
                    page.Clear();
                }
            }
            if (page.Count > 0)
            {
                yield return page.ToArray();
            }
        }

        /// <summary>True when both dictionaries hold the same keys with the same values.</summary>
        public static bool DictionaryEqual<TKey, TValue>(this IDictionary<TKey, TValue> first, IDictionary<TKey, TValue> second)
        {
            if (ReferenceEquals(first, second))
            {
                return true;
            }
            if (first == null || second == null || first.Count != second.Count)
            {
                return false;
            }
            return first.All(entry => second.TryGetValue(entry.Key, out var value) && EqualityComparer<TValue>.Default.Equals(entry.Value, value));
        }
    }

    /// <summary>
    /// Runs the data migration steps in the background, from the stored version up to
    /// <see cref="LatestVersion"/>, storing the version after each step.
    /// </summary>
    public abstract class AsyncDataMigrationManager : IDisposable
    {
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        private Task _migration = Task.CompletedTask;

        /// <summary>Raised with a line of text whenever the migration's state changes.</summary>
        public event Action<string> StatusChanged;

        public abstract int LatestVersion { get; }

        protected abstract int GetCurrentVersion();

        protected abstract Func<CancellationToken, Task<int>> GetAsyncMigration(int version);

        protected abstract void UpdateVersion(int version);

        /// <summary>False when the data is already at the latest version; otherwise starts the steps.</summary>
        public bool BeginMigration()
        {
            var version = GetCurrentVersion();
            if (version >= LatestVersion)
            {
                return false;
            }
            _migration = Task.Run(() => MigrateAsync(version, _cancellation.Token));
            return true;
        }

        public void CancelMigration()
        {
            _cancellation.Cancel();
        }

        public void Dispose()
        {
            _cancellation.Cancel();
            try
            {
                _migration.Wait(TimeSpan.FromSeconds(10));
            }
            catch (AggregateException)
            {
            }
            _cancellation.Dispose();
        }

        private async Task MigrateAsync(int version, CancellationToken token)
        {
            try
            {
                while (version < LatestVersion)
                {
                    var step = GetAsyncMigration(version);
                    if (step == null)
                    {
                        StatusChanged?.Invoke($"no migration step from version {version}");
                        return;
                    }
                    StatusChanged?.Invoke($"migrating from version {version}");
                    version = await step(token).ConfigureAwait(false);
                    UpdateVersion(version);
                }
                StatusChanged?.Invoke($"data is at version {version}");
            }
            catch (OperationCanceledException)
            {
                StatusChanged?.Invoke($"migration cancelled at version {version}");
            }
            catch (Exception e)
            {
                StatusChanged?.Invoke($"migration failed at version {version}: {e.Message}");
            }
        }
    }
}
