namespace QuaraRel.Deploy.Domain.Models.Products;

/// <summary>
/// How a pipeline artifact is unpacked into the target folder, and whether it runs as a service.
/// </summary>
public sealed class ArtifactDeployment
{
    /// <summary>
    /// Executable relative to the target folder; required for service deployments.
    /// </summary>
    public string? AssemblyName { get; init; }
    /// <summary>
    /// Folder inside the zip whose content is deployed; blank deploys the whole zip.
    /// </summary>
    public string? UnzipArtefactPath { get; init; }
    /// <summary>
    /// Paths relative to the artifact root that are kept when they already exist in the target.
    /// </summary>
    public IReadOnlyCollection<string> ConfigurationFiles { get; init; } = [];
    public bool Service { get; init; }

    public bool IsService() => Service;
}
