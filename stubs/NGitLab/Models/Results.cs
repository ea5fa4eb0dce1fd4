// Replacement for the NGitLab client package (not served here): only the calls the library makes.
namespace NGitLab.Models;

public sealed class PipelineBasic
{
    public long Id { get; set; }
    /// <summary>
    /// Always UTC.
    /// </summary>
    public DateTime CreatedAt { get; set; }
}

public sealed class Job
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public JobArtifact[] Artifacts { get; set; } = [];
}

/// <summary>
/// One file of a job's artifacts; the library only counts them.
/// </summary>
public sealed class JobArtifact
{
}

public sealed class Branch
{
    public string Name { get; set; } = string.Empty;
    public Commit? Commit { get; set; }
}

public sealed class Commit
{
    public string Id { get; set; } = string.Empty;
}

public sealed class User
{
    public string Username { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}
