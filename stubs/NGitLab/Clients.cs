// Replacement for the NGitLab client package (not served here): only the calls the library makes.
using NGitLab.Models;

namespace NGitLab;

public sealed class UserClient
{
    private readonly GitLabHttp _http;

    internal UserClient(GitLabHttp http) => _http = http;

    /// <summary>
    /// The user the token belongs to; a refused token throws.
    /// </summary>
    public Task<User> GetCurrentUserAsync(CancellationToken cancellationToken = default) =>
        _http.GetAsync<User>("user", cancellationToken);
}

public sealed class PipelineClient
{
    private readonly GitLabHttp _http;
    private readonly string _project;

    internal PipelineClient(GitLabHttp http, string project) => (_http, _project) = (http, project);

    public IAsyncEnumerable<PipelineBasic> SearchAsync(PipelineQuery query)
    {
        var parameters = new List<string>();
        if (query.Status is { } status) parameters.Add("status=" + GitLabHttp.QueryValue(status));
        if (query.Ref is { } reference) parameters.Add("ref=" + Uri.EscapeDataString(reference));
        if (query.PerPage is { } perPage) parameters.Add("per_page=" + perPage);
        if (query.OrderBy is { } orderBy) parameters.Add("order_by=" + GitLabHttp.QueryValue(orderBy));
        if (query.Sort is { } sort) parameters.Add("sort=" + GitLabHttp.QueryValue(sort));

        return _http.GetListAsync<PipelineBasic>($"projects/{_project}/pipelines?{string.Join('&', parameters)}");
    }

    public IAsyncEnumerable<Job> GetJobsAsync(PipelineJobQuery query) =>
        _http.GetListAsync<Job>($"projects/{_project}/pipelines/{query.PipelineId}/jobs");
}

public sealed class JobClient
{
    private readonly GitLabHttp _http;
    private readonly string _project;

    internal JobClient(GitLabHttp http, string project) => (_http, _project) = (http, project);

    /// <summary>
    /// The job's artifacts archive as a zip.
    /// </summary>
    public byte[] GetJobArtifacts(long jobId) => _http.GetBytes($"projects/{_project}/jobs/{jobId}/artifacts");
}

public sealed class RepositoryClient
{
    internal RepositoryClient(GitLabHttp http, string project) => Branches = new BranchClient(http, project);

    public BranchClient Branches { get; }
}

public sealed class BranchClient
{
    private readonly GitLabHttp _http;
    private readonly string _project;

    internal BranchClient(GitLabHttp http, string project) => (_http, _project) = (http, project);

    /// <summary>
    /// Branches whose name contains the search text.
    /// </summary>
    public IAsyncEnumerable<Branch> SearchAsync(string search) =>
        _http.GetListAsync<Branch>($"projects/{_project}/repository/branches?search={Uri.EscapeDataString(search)}");
}
