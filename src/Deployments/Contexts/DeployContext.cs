/*
 * Shared base for deploy contexts: product key, deploy id and cancellation token, all required.
 */
namespace QuaraRel.Deploy.Core.Deployments.Contexts;

public abstract class DeployContext
{
    public required string ProductKey { get; init; }
    public required Guid DeployId { get; init; }
    public required CancellationToken CancellationToken { get; init; }
}
