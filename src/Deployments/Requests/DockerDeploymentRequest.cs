/*
 * Input for a container deployment: the name and deploy id are required, and ports and environment
 * variables are optional.
 */
namespace QuaraRel.Deploy.Core.Deployments.Requests;

public sealed class DockerDeploymentRequest : IDeployRequest
{
    public required string ContainerName { get; init; }
    public int? ExternalPort { get; init; }
    public int? InternalPort { get; init; }
    public Dictionary<string, string>? EnvironmentVariables { get; init; }
    public required Guid DeployId { get; init; }
}
