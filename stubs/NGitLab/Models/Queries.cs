// Replacement for the NGitLab client package (not served here): only the calls the library makes.
namespace NGitLab.Models;

public sealed class PipelineQuery
{
    public JobStatus? Status { get; set; }
    public string? Ref { get; set; }
    public int? PerPage { get; set; }
    public PipelineOrderBy? OrderBy { get; set; }
    public PipelineSort? Sort { get; set; }
}

public sealed class PipelineJobQuery
{
    public long PipelineId { get; set; }
}

public enum JobStatus
{
    Success
}

public enum PipelineOrderBy
{
    Id
}

public enum PipelineSort
{
    Desc
}
