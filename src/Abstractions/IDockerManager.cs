using QuaraRel.Deploy.Domain.Models.GitLab;

namespace QuaraRel.Deploy.Core.Abstractions;

/// <summary>
/// Container operations; stop, restart and remove take a container id, while GetContainerAsync
/// looks up by name.
/// </summary>
public interface IDockerManager
{
    /// <summary>
    /// Faz pull da imagem e sobe o container mapeando a porta externa.
    /// </summary>
    Task<string> RunContainerAsync(
        string imageWithTag,
        string containerName,
        GitLabRegistryCredentials? registryCredentials = null,
        int? externalPort = null,
        int? internalPort = null,
        Dictionary<string, string>? env = null,
        IReadOnlyCollection<string>? volumes = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Para um container.
    /// </summary>
    Task StopContainerAsync(
        string id,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Reinicia um container.
    /// </summary>
    Task RestartContainerAsync(
        string id,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Remove um container.
    /// </summary>
    Task RemoveContainerAsync(
        string id,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Lista containers.
    /// </summary>
    Task<IReadOnlyList<DockerContainerInfo>> ListContainersAsync(
        bool all = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Obtém um container pelo nome.
    /// </summary>
    Task<DockerContainerInfo?> GetContainerAsync(
        string containerName,
        CancellationToken cancellationToken = default);
}
