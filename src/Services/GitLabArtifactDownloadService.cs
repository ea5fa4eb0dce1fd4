/*
 * Finds the newest successful GitLab pipeline on a branch that has the product's configured job
 * with artifacts. It downloads that job's artifact archive and writes it to a uniquely named zip
 * in the temp directory. Recent successful pipelines are examined newest first, and the first
 * matching job wins. Pipeline times are logged in a South American zone when the system knows it,
 * otherwise in UTC.
 */
using System.IO;
using System.IO.Abstractions;
using QuaraRel.Deploy.Core.Abstractions;
using QuaraRel.Deploy.Core.Exceptions;
using QuaraRel.Deploy.Core.Extensions;
using QuaraRel.Deploy.Domain.Models.GitLab;
using QuaraRel.Deploy.Domain.Models.Products;
using Microsoft.Extensions.Logging;
using NGitLab;
using NGitLab.Models;

namespace QuaraRel.Deploy.Core.Services;

public sealed class GitLabArtifactDownloadService(
    ITokenService tokenService,
    IFileSystem fileSystem,
    IGitLabClientFactory gitLabClientFactory,
    ILogger<GitLabArtifactDownloadService> logger)
    : IArtifactDownloadService
{
    /// <summary>
    /// Computed once, when the type is first used, and only affects how pipeline times appear in
    /// the log.
    /// </summary>
    private static readonly TimeZoneInfo PipelineTimeZone = ResolvePipelineTimeZone();

    public Task<FileInfo> DownloadArtifactToTempFileAsync(
        Product product,
        string branch,
        CancellationToken cancellationToken = default)
    {
        // The token is checked before the async method is called, so a missing token throws from
        // this call itself rather than through the returned task.
        var privateToken = tokenService.ReadToken();
        if (string.IsNullOrWhiteSpace(privateToken))
        {
            throw new SeldaDexException("Token not configured!");
        }

        logger.LogInformation("Fetching latest artifact from GitLab for branch {Branch}.", branch);

        return DownloadArtifactAsync(privateToken, product, branch, cancellationToken);
    }

    private async Task<FileInfo> DownloadArtifactAsync(
        string privateToken,
        Product product,
        string branch,
        CancellationToken cancellationToken)
    {
        var gitLab = product.GitLab ?? throw new SeldaDexException("GitLab configuration not found for this product.");
        var jobName = gitLab.JobName;

        var client = gitLabClientFactory.Create(privateToken);

        // The query asks for successful pipelines on the branch, newest id first, 15 per page, and
        // they are searched in that order.
        var pipelines = await client.GetPipelines(new ProjectId(gitLab.ProjectId))
            .SearchAsync(new PipelineQuery
            {
                Status = JobStatus.Success,
                Ref = branch,
                PerPage = 15,
                OrderBy = PipelineOrderBy.Id,
                Sort = PipelineSort.Desc
            })
            .AsAsyncEnumerable()
            .ToListAsync(cancellationToken);

        // Recorded before the loop so the final error can tell "no successful pipelines" apart
        // from "no matching artifact job".
        var foundPipeline = pipelines.Count > 0;

        foreach (var pipeline in pipelines)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var jobs = await client.GetPipelines(new ProjectId(gitLab.ProjectId))
                .GetJobsAsync(new PipelineJobQuery { PipelineId = pipeline.Id })
                .AsAsyncEnumerable()
                .ToListAsync(cancellationToken);

            // Job names match case-insensitively. A matching job without artifacts is skipped, so
            // an older pipeline can still supply them.
            var job = jobs.Find(job =>
                job.Name.Equals(jobName, StringComparison.OrdinalIgnoreCase)
                && job.Artifacts is { Length: > 0 });

            if (job is not null)
            {
                logger.LogInformation(
                    "Pipeline #{PipelineId} ({CreatedAt:yyyy-MM-dd HH:mm}) found.",
                    pipeline.Id,
                    TimeZoneInfo.ConvertTimeFromUtc(pipeline.CreatedAt, PipelineTimeZone));

                // The whole archive comes back as a byte array from a call that is not awaited and
                // takes no cancellation token.
                var artifactBytes = client.GetJobs(new ProjectId(gitLab.ProjectId)).GetJobArtifacts(job.Id);
                return await SaveArtifactsToTempFileAsync(artifactBytes, cancellationToken);
            }
        }

        throw new SeldaDexException(foundPipeline
            ? "No artifacts found in pipeline jobs."
            : "No successful pipelines found.");
    }

    private async Task<FileInfo> SaveArtifactsToTempFileAsync(
        byte[] artifactBytes,
        CancellationToken cancellationToken)
    {
        logger.LogInformation("Downloading artifact from GitLab.");

        // The N-format GUID gives each file a unique name, and FileMode.CreateNew makes the open
        // fail rather than overwrite an existing file.
        var tempFilePath = fileSystem.Path.Combine(fileSystem.Path.GetTempPath(), $"seldadex_artifact_{Guid.NewGuid():N}.zip");
        var tempDirectoryPath = fileSystem.Path.GetDirectoryName(tempFilePath);

        if (!string.IsNullOrWhiteSpace(tempDirectoryPath))
        {
            fileSystem.Directory.CreateDirectory(tempDirectoryPath);
        }

        try
        {
            long totalBytes = artifactBytes.Length;
            var totalBytesRead = 0;
            var lastReportedProgress = 0;

            await using (var tempFileStream = fileSystem.File.Open(
                tempFilePath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            {
                while (totalBytesRead < artifactBytes.Length)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Writing in chunks of at most 8192 bytes lets cancellation be checked between
                    // chunks; 20,000 bytes go out as 8192, 8192 and 3616.
                    var bytesRead = Math.Min(8192, artifactBytes.Length - totalBytesRead);
                    await tempFileStream.WriteAsync(artifactBytes.AsMemory(totalBytesRead, bytesRead), cancellationToken);
                    totalBytesRead += bytesRead;

                    if (totalBytes > 0)
                    {
                        // Progress is logged whenever it has risen at least 10 points since the
                        // last report. For 100,000 bytes, the second chunk gives 16 and is logged,
                        // the third gives 24 and is not, and the fourth gives 32 and is.
                        var progress = (int)((totalBytesRead * 100L) / totalBytes);
                        if (progress >= lastReportedProgress + 10)
                        {
                            logger.Progress(totalBytesRead, totalBytes);
                            lastReportedProgress = progress;
                        }
                    }
                }
            }

            logger.LogInformation("Download complete.");
            return new FileInfo(tempFilePath);
        }
        catch
        {
            // Any failure, cancellation included, removes the partial file before the exception is
            // rethrown.
            TryDeleteTempFile(fileSystem, tempFilePath);
            throw;
        }
    }

    private static void TryDeleteTempFile(IFileSystem fileSystem, string tempFilePath)
    {
        try
        {
            if (fileSystem.File.Exists(tempFilePath))
            {
                fileSystem.File.Delete(tempFilePath);
            }
        }
        catch
        {
            // Best-effort cleanup; original exception should not be masked.
        }
    }

    private static TimeZoneInfo ResolvePipelineTimeZone()
    {
        // The IANA id is tried first and the Windows id for the same zone second, so one of them
        // can match on either kind of system.
        var candidateIds = new[]
        {
            "America/Sao_Paulo",
            "E. South America Standard Time"
        };

        foreach (var candidateId in candidateIds)
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(candidateId);
            }
            catch (TimeZoneNotFoundException)
            {
                continue;
            }
            catch (InvalidTimeZoneException)
            {
                continue;
            }
        }

        // If neither id is known, pipeline times are logged in UTC.
        return TimeZoneInfo.Utc;
    }
}
