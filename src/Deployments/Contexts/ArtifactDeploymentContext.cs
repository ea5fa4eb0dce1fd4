/*
 * Carries what one artifact deployment needs: the product, the deployment, the target folder and
 * the branch, plus an optional service name and environment variables, on top of the shared deploy
 * identifiers.
 */
using QuaraRel.Deploy.Domain.Models.Products;

namespace QuaraRel.Deploy.Core.Deployments.Contexts;

public class ArtifactDeploymentContext : DeployContext
{
    public required Product Product { get; init; }
    public required ArtifactDeployment Deployment { get; init; }
    public required DirectoryInfo TargetDirectory { get; init; }
    public string? ServiceName { get; init; }
    public required string Branch { get; init; }
    public Dictionary<string, string>? EnvironmentVariables { get; init; }
    
    public string DeployName => Product.Name;
    
    /// <summary>
    /// An app-offline page is used only when updating a product whose own setting asks for it, and
    /// never when a service name is set.
    /// </summary>
    public bool UsesAppOffline(bool isUpdate) => isUpdate && Product.UsesAppOffline() && ServiceName == null;
}
