namespace QuaraRel.Deploy.Domain.Models.Products;

/// <summary>
/// Image and defaults used to run a product as a container.
/// </summary>
public sealed class DockerDeployment
{
    public string? DockerImage { get; init; }
    public string? Tag { get; init; }
    /// <summary>
    /// Bind strings such as "/host/path:/container/path".
    /// </summary>
    public IReadOnlyCollection<string>? Volumes { get; init; }
    public int? DefaultExternalPort { get; init; }
    public int? DefaultInternalPort { get; init; }
}
