/*
 * Carries one container deployment: the deployment, the container name, optional host and
 * container ports, and environment variables, plus the shared deploy identifiers.
 */
using QuaraRel.Deploy.Domain.Models.Products;

namespace QuaraRel.Deploy.Core.Deployments.Contexts;

public sealed class DockerDeployContext : DeployContext
{
    public required DockerDeployment Deployment { get; init; }
    public required string ContainerName { get; init; }
    public int? ExternalPort { get; init; }
    public int? InternalPort { get; init; }
    public Dictionary<string, string>? EnvironmentVariables { get; init; }
}
