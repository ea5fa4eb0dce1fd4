/*
 * Fetches product records as JSON over HTTP from one relative endpoint, either the whole list or a
 * single product by key. The injected HttpClient must already carry a base address, since both
 * calls use a relative path.
 */
using System.Net;
using System.Net.Http.Json;
using QuaraRel.Deploy.Core.Abstractions;
using QuaraRel.Deploy.Domain.Models.Products;

namespace QuaraRel.Deploy.Core.Repositories;

internal sealed class ProductRepository(HttpClient httpClient) : IProductRepository
{
    private const string EndpointBasePath = "deploy/api/products";

    public async Task<List<Product>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        var products = await httpClient.GetFromJsonAsync<List<Product>>(EndpointBasePath, cancellationToken);
        // A response body that is the JSON literal null deserializes to null, so callers get an
        // empty list instead.
        return products ?? [];
    }

    public async Task<Product?> FindByKeyAsync(string key, CancellationToken cancellationToken = default)
    {
        // Blank or whitespace keys return null without sending any request.
        if (string.IsNullOrWhiteSpace(key))
        {
            return null;
        }

        // The key is trimmed and percent-escaped into one path segment, so " a/b " requests
        // "deploy/api/products/a%2Fb".
        using var response = await httpClient.GetAsync(
            $"{EndpointBasePath}/{Uri.EscapeDataString(key.Trim())}",
            cancellationToken
        );

        // A 404 means the product does not exist and maps to null; any other failure status throws
        // from EnsureSuccessStatusCode below.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<Product>(cancellationToken);
    }
}
