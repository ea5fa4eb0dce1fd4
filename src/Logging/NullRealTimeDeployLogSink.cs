using QuaraRel.Deploy.Core.Abstractions;

namespace QuaraRel.Deploy.Core.Logging;

/// <summary>
/// No-op implementation of <see cref="IRealTimeDeployLogSink"/>.
/// Discards all log entries and completion signals.
/// </summary>
public sealed class NullRealTimeDeployLogSink : IRealTimeDeployLogSink
{
    /// <summary>
    /// Discards the provided log entry.
    /// </summary>
    /// <param name="logEntry">Log entry to discard.</param>
    public void Publish(RealTimeDeployLogEntry logEntry)
    {
    }

    /// <summary>
    /// Discards the completion request.
    /// </summary>
    /// <param name="deployId">Deployment identifier.</param>
    public void Complete(Guid deployId)
    {
    }
}
