namespace QuaraRel.Deploy.Domain.Models.GitLab;

/// <summary>
/// Where a product's source and pipelines live on GitLab.
/// </summary>
public sealed class GitLabProject
{
    /// <summary>
    /// A numeric id or the path "group/subgroup/project".
    /// </summary>
    public string ProjectId { get; init; } = string.Empty;
    /// <summary>
    /// Name of the pipeline job whose artifacts are deployed.
    /// </summary>
    public string JobName { get; init; } = string.Empty;
    public string? DefaultBranch { get; init; }
}
