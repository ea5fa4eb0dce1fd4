/*
 * Forwards log output to a real-time sink, but only for messages written while a `DeployLogScope`
 * is active. The provider owns the scope provider, which the logging host can replace through
 * SetScopeProvider. Each logger reads it through an accessor rather than a captured copy. Messages
 * are normalised, and empty ones without an exception are dropped before publishing.
 */
using QuaraRel.Deploy.Core.Abstractions;
using Microsoft.Extensions.Logging;

namespace QuaraRel.Deploy.Core.Logging;

/// <summary>
/// Logger provider that forwards ILogger output to real-time sinks when deployment scope is present.
/// </summary>
public sealed class RealTimeDeployLoggerProvider : ILoggerProvider, ISupportExternalScope
{
    private readonly IRealTimeDeployLogSink _sink;
    /// <summary>
    /// Not readonly because SetScopeProvider replaces it. The constructor's default covers hosts
    /// that never call it.
    /// </summary>
    private IExternalScopeProvider _scopeProvider;

    /// <summary>
    /// Initializes a new instance of the <see cref="RealTimeDeployLoggerProvider"/> class.
    /// </summary>
    /// <param name="sink">Target sink.</param>
    public RealTimeDeployLoggerProvider(IRealTimeDeployLogSink sink)
    {
        _sink = sink;
        _scopeProvider = new LoggerExternalScopeProvider();
    }

    /// <inheritdoc />
    public ILogger CreateLogger(string categoryName)
    {
        // The lambda reads the field on every call, so loggers created before SetScopeProvider
        // still see the replacement.
        return new RealTimeDeployLogger(categoryName, _sink, () => _scopeProvider);
    }

    /// <inheritdoc />
    public void Dispose()
    {
    }

    /// <inheritdoc />
    public void SetScopeProvider(IExternalScopeProvider scopeProvider)
    {
        _scopeProvider = scopeProvider;
    }

    private sealed class RealTimeDeployLogger : ILogger
    {
        private readonly string _categoryName;
        private readonly IRealTimeDeployLogSink _sink;
        private readonly Func<IExternalScopeProvider> _scopeProviderAccessor;

        public RealTimeDeployLogger(
            string categoryName,
            IRealTimeDeployLogSink sink,
            Func<IExternalScopeProvider> scopeProviderAccessor)
        {
            _categoryName = categoryName;
            _sink = sink;
            _scopeProviderAccessor = scopeProviderAccessor;
        }

        public IDisposable? BeginScope<TState>(TState state)
        {
            // Scopes go onto the shared provider, so a `DeployLogScope` begun through any logger
            // is visible to every logger's Log.
            return _scopeProviderAccessor().Push(state);
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            // Every level except None counts as enabled; this logger applies no other level
            // filtering itself.
            return logLevel != LogLevel.None;
        }

        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            ArgumentNullException.ThrowIfNull(formatter);

            if (!IsEnabled(logLevel))
            {
                return;
            }

            // Messages outside any deployment scope are silently discarded.
            var deployScope = TryGetDeployScope();
            if (deployScope is null)
            {
                return;
            }

            // Carriage returns are stripped and the text trimmed, so "Done\r\n" becomes "Done".
            var message = formatter(state, exception)
                .Replace("\r", string.Empty, StringComparison.Ordinal)
                .Trim();

            // A blank message is kept only when an exception exists, in which case the exception's
            // own message replaces it below.
            if (string.IsNullOrWhiteSpace(message) && exception is null)
            {
                return;
            }

            _sink.Publish(new RealTimeDeployLogEntry
            {
                DeployId = deployScope.DeployId,
                ProductKey = deployScope.ProductKey,
                Category = _categoryName,
                Level = logLevel.ToString(),
                Message = string.IsNullOrWhiteSpace(message) ? exception!.Message : message,
                Exception = exception?.ToString(),
                Timestamp = DateTimeOffset.UtcNow
            });
        }

        private DeployScopeState? TryGetDeployScope()
        {
            var holder = new ScopeHolder();

            // The static lambda cannot capture locals, so the result is written into the holder
            // passed as state. The `??=` keeps the first matching scope reported and ignores later
            // ones.
            _scopeProviderAccessor().ForEachScope(static (scope, state) =>
            {
                state.Scope ??= TryMapScope(scope);
            }, holder);

            return holder.Scope;
        }

        private static DeployScopeState? TryMapScope(object? scope)
        {
            // Scopes of any other type map to null, so they never satisfy the search.
            return scope switch
            {
                DeployLogScope deployScope => new DeployScopeState(deployScope.DeployId, deployScope.ProductKey),
                _ => null
            };
        }

        private sealed record DeployScopeState(Guid DeployId, string ProductKey);

        private sealed class ScopeHolder
        {
            public DeployScopeState? Scope { get; set; }
        }
    }
}
