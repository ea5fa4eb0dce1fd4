using QuaraRel.Deploy.Domain.Models.Products;

namespace QuaraRel.Deploy.Core.Abstractions;

public interface IZipExtractionService
{
    /// <summary>
    /// Extrai o ZIP associado a deployment para o diretório de destino.
    /// </summary>
    Task Extract(string productName, ArtifactDeployment deployment, FileInfo artifactFile, DirectoryInfo targetDirectory,
        CancellationToken cancellationToken = default);
}
