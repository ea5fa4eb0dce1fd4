/*
 * Decides whether a local commit matches the head commit of a GitLab branch for a product.
 * GetLatestCommitFromGitLab requires a stored token, looks up the product and its GitLab project
 * id, then searches branches through a client built from that token. IsLatestVersion compares that
 * result with the caller's commit. A missing token, product or GitLab section raises
 * SeldaDexException before any GitLab call is made.
 */
using System.Linq;
using QuaraRel.Deploy.Core.Abstractions;
using QuaraRel.Deploy.Core.Exceptions;
using NGitLab.Models;

namespace QuaraRel.Deploy.Core.Services;

public sealed class GitLabVersionCheckService(
    ITokenService tokenService,
    IProductRepository productRepository,
    IGitLabClientFactory gitLabClientFactory
)
{
    public async Task<string?> GetLatestCommitFromGitLab(
        string productKey,
        string branch = "main",
        CancellationToken cancellationToken = default
    )
    {
        var token = tokenService.ReadToken();
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new SeldaDexException("Token not configured!");
        }

        var product = await productRepository.FindByKeyAsync(productKey, cancellationToken)
            ?? throw new SeldaDexException($"Product '{productKey}' not found.");

        var gitLabInfo = product.GitLab
            ?? throw new SeldaDexException("GitLab configuration not found for this product.");

        var normalizedBranch = NormalizeBranch(branch);

        // Checked once before the GitLab call; the token passed to ToListAsync covers the branch
        // enumeration itself.
        cancellationToken.ThrowIfCancellationRequested();

        var client = gitLabClientFactory.Create(token);

        // The search results are filtered below for an exact name, so any other branches returned
        // alongside the requested one are ignored.
        var branches = await client
            .GetRepository(new ProjectId(gitLabInfo.ProjectId))
            .Branches
            .SearchAsync(normalizedBranch)
            .AsAsyncEnumerable()
            .ToListAsync(cancellationToken);

        // Null when no branch matches exactly (case-insensitive) or it has no commit; otherwise
        // the commit id in lowercase.
        var latestCommit = branches
            .FirstOrDefault(b => string.Equals(b.Name, normalizedBranch, StringComparison.OrdinalIgnoreCase))
            ?.Commit?
            .Id
            .ToString()
            .ToLowerInvariant();

        return latestCommit;
    }

    public async Task<bool> IsLatestVersion(
        string productKey,
        string localCommit,
        string branch = "main",
        CancellationToken cancellationToken = default
    )
    {
        if (string.IsNullOrWhiteSpace(localCommit))
        {
            throw new SeldaDexException("Local commit is required.");
        }

        // When the branch is not found, latestCommit is null and the comparison below returns
        // false rather than throwing.
        var latestCommit = await GetLatestCommitFromGitLab(productKey, branch, cancellationToken);
        var normalizedLocalCommit = localCommit.Trim();

        // Case-insensitive, so a local "ABC123" matches a remote "abc123"; the local value is
        // trimmed but not shortened, so an abbreviated hash never matches a full one.
        return string.Equals(latestCommit, normalizedLocalCommit, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Null, empty or whitespace-only branch names fall back to "main"; other names are only
    /// trimmed.
    /// </summary>
    private static string NormalizeBranch(string? branch)
    {
        if (!string.IsNullOrWhiteSpace(branch))
        {
            return branch.Trim();
        }

        return "main";
    }
}
