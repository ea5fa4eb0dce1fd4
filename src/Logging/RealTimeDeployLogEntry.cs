namespace QuaraRel.Deploy.Core.Logging;

/// <summary>
/// Single log entry emitted in real time for a deployment.
/// </summary>
public sealed class RealTimeDeployLogEntry
{
    /// <summary>
    /// Gets the deployment identifier associated with the entry.
    /// </summary>
    public required Guid DeployId { get; init; }

    /// <summary>
    /// Gets the product identifier associated with the entry.
    /// </summary>
    public required string ProductKey { get; init; }

    /// <summary>
    /// Gets the logger category name.
    /// </summary>
    public required string Category { get; init; }

    /// <summary>
    /// Gets the originating log level.
    /// </summary>
    public required string Level { get; init; }

    /// <summary>
    /// Gets the rendered log message.
    /// </summary>
    public required string Message { get; init; }

    /// <summary>
    /// Gets formatted exception data, when present.
    /// </summary>
    public string? Exception { get; init; }

    /// <summary>
    /// Gets timestamp when the log was emitted.
    /// </summary>
    public DateTimeOffset Timestamp { get; init; }
}
