/*
 * Names the container a request acts on; here the deploy id is not required.
 */
namespace QuaraRel.Deploy.Core.Deployments.Requests;

public sealed class ContainerRequest : IDeployRequest
{
    public required string ContainerName { get; init; }
    public Guid DeployId { get; init; }
}
