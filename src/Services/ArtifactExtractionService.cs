/*
 * Downloads a product's build artifact for a branch to a temporary file and unpacks it into the
 * target directory through the zip extraction service. The temporary file is then deleted whether
 * extraction succeeded or threw.
 */
using System.IO;
using System.IO.Abstractions;
using System.Threading.Tasks;
using QuaraRel.Deploy.Core.Abstractions;
using QuaraRel.Deploy.Core.Exceptions;
using QuaraRel.Deploy.Domain.Models.Products;

namespace QuaraRel.Deploy.Core.Services;

public sealed class ArtifactExtractionService(
    IArtifactDownloadService artifactDownloadService,
    IZipExtractionService zipExtractionService,
    IFileSystem fileSystem)
    : IArtifactExtractionService
{
    public async Task ExtractAsync(
        Product product,
        DirectoryInfo targetDirectory,
        string branch,
        CancellationToken cancellationToken = default)
    {
        var artifactFile = await artifactDownloadService.DownloadArtifactToTempFileAsync(
            product,
            branch,
            cancellationToken);

        var deployment = product.ArtifactDeployment ?? throw new SeldaDexException("Artifact deployment not configured for this product.");

        try
        {
            await zipExtractionService.Extract(
                product.Name,
                deployment,
                artifactFile,
                targetDirectory,
                cancellationToken);
        }
        finally
        {
            TryDeleteArtifactFile(artifactFile);
        }
    }

    /// <summary>
    /// Any deletion error is swallowed, so it cannot replace an extraction exception or make a
    /// successful extraction fail.
    /// </summary>
    private void TryDeleteArtifactFile(FileInfo artifactFile)
    {
        try
        {
            if (fileSystem.File.Exists(artifactFile.FullName))
            {
                fileSystem.File.Delete(artifactFile.FullName);
            }
        }
        catch
        {
            // Best-effort cleanup.
        }
    }
}
