namespace QuaraRel.Deploy.Core.Logging;

/// <summary>
/// Logging scope used to associate logs with a specific deployment.
/// </summary>
/// <param name="ProductKey">The product identifier.</param>
/// <param name="DeployId">The unique deployment identifier.</param>
public sealed record DeployLogScope(string ProductKey, Guid DeployId);
