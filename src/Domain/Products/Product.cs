using QuaraRel.Deploy.Domain.Models.GitLab;

namespace QuaraRel.Deploy.Domain.Models.Products;

/// <summary>
/// A product as the product portal returns it; each deployment kind is null when not configured.
/// </summary>
public sealed class Product
{
    public string Key { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public GitLabProject? GitLab { get; init; }
    public ArtifactDeployment? ArtifactDeployment { get; init; }
    public DockerDeployment? DockerDeployment { get; init; }
    /// <summary>
    /// Whether updates take the site offline with app_offline.htm while files are copied.
    /// </summary>
    public bool AppOffline { get; init; }

    public bool UsesAppOffline() => AppOffline;
}
