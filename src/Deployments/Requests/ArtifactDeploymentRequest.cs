/*
 * Input for an artifact deployment: the target folder and deploy id are required; service name,
 * branch and environment variables are optional.
 */
namespace QuaraRel.Deploy.Core.Deployments.Requests;

public sealed class ArtifactDeploymentRequest : IDeployRequest
{
    public required DirectoryInfo TargetDirectory { get; init; }
    public string? ServiceName { get; init; }
    public string? Branch { get; init; }
    public Dictionary<string, string>? EnvironmentVariables { get; init; }
    public required Guid DeployId { get; init; }
}
