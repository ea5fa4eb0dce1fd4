/*
 * Loads products, either the whole list at once or one product by key; the keyed lookup may return
 * null.
 */
using QuaraRel.Deploy.Domain.Models.Products;

namespace QuaraRel.Deploy.Core.Abstractions;

/// <summary>
/// List all products.
/// </summary>
public interface IProductRepository
{
    Task<List<Product>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<Product?> FindByKeyAsync(string key, CancellationToken cancellationToken = default);
}
