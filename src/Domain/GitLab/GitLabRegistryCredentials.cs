namespace QuaraRel.Deploy.Domain.Models.GitLab;

/// <summary>
/// GitLab username and token used to pull images from the GitLab container registry.
/// </summary>
public sealed record GitLabRegistryCredentials(string Username, string Token);
