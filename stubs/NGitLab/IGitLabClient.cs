// Replacement for the NGitLab client package (not served here): only the calls the library makes.
namespace NGitLab;

public interface IGitLabClient
{
    UserClient Users { get; }

    PipelineClient GetPipelines(Models.ProjectId projectId);

    JobClient GetJobs(Models.ProjectId projectId);

    RepositoryClient GetRepository(Models.ProjectId projectId);
}
