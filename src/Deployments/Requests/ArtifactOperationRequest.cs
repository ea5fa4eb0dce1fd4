/*
 * Names the service that an artifact operation acts on, together with its deploy id.
 */
namespace QuaraRel.Deploy.Core.Deployments.Requests;

public sealed class ArtifactOperationRequest : IDeployRequest
{
    public required string ServiceName { get; init; }
    public required Guid DeployId { get; init; }
}
