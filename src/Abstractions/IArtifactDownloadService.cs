using QuaraRel.Deploy.Domain.Models.Products;

namespace QuaraRel.Deploy.Core.Abstractions;

/// <summary>
/// Produces a temporary ZIP file; the caller owns the returned file and its cleanup.
/// </summary>
public interface IArtifactDownloadService
{
    /// <summary>
    /// Usa o project path no GitLab source e baixa o conteúdo do ZIP para um FileInfo temporário.
    /// </summary>
    /// <param name="product">
    /// Produto com produto.Project.GitLabSource -> "Grupo/Subgrupo/Projeto"
    /// </param>
    /// <param name="branch">
    /// Caminho com o branch.</param>
    /// <returns>FileInfo apontando para o ZIP temporário.</returns>
    Task<FileInfo> DownloadArtifactToTempFileAsync(
                Product product,
                string branch,
                CancellationToken cancellationToken = default);
}
