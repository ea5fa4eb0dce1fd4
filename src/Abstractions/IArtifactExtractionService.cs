using QuaraRel.Deploy.Domain.Models.Products;

namespace QuaraRel.Deploy.Core.Abstractions;

/// <summary>
/// Chooses the extraction path from the product type, so the product must carry a defined type and
/// valid project or artifact data.
/// </summary>
public interface IArtifactExtractionService
{
    /// <summary>
    /// Extrai conforme o tipo do produto:
    /// - zip: Product.Zip
    /// - dll: Product.Dll
    /// - dockerhub: Product.DockerHub
    /// </summary>
    /// <param name="product">
    /// Produto com tipo definido e projeto/artefato(s) válidos.
    /// </param>
    /// <param name="targetDirectory">
    /// Diretório onde o conteúdo final será extraído.
    /// </param>
    /// <param name="branch">
    /// Caminho com o branch para extrair o artefato.
    /// </param>
    Task ExtractAsync(
            Product product,
            DirectoryInfo targetDirectory,
            string branch,
            CancellationToken cancellationToken = default);
}
