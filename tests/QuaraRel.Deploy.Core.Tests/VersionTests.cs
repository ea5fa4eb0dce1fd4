/*
 * Tests GitLabVersionCheckService, which reads a branch's newest commit from GitLab and compares a
 * local commit with it. MainCommit is the commit the server gives for web-portal's main branch.
 */
using Microsoft.Extensions.DependencyInjection;
using QuaraRel.Deploy.Core.Exceptions;
using QuaraRel.Deploy.Core.Services;

namespace QuaraRel.Deploy.Core.Tests;

[Collection(nameof(StubCollection))]
public sealed class VersionTests(StubFixture stub)
{
    private const string MainCommit = "9f2c41d7be03a6e85c1d4f70a2b39e6d18c5f047";

    [Fact]
    public async Task The_newest_commit_of_the_branch_is_the_latest_version_in_any_case()
    {
        using var provider = await stub.BuildWithTokenAsync();
        var versions = provider.GetRequiredService<GitLabVersionCheckService>();

        // The search for "main" also finds "main-old"; only the exact name counts.
        Assert.Equal(MainCommit, await versions.GetLatestCommitFromGitLab("web-portal", "main"));
        // The local commit is trimmed and compared without case, so a padded upper-case copy still
        // counts as latest.
        Assert.True(await versions.IsLatestVersion("web-portal", " " + MainCommit.ToUpperInvariant()));
        // The same commit is not latest on develop, whose newest commit is a different one.
        Assert.False(await versions.IsLatestVersion("web-portal", MainCommit, "develop"));
        // A blank branch means main.
        Assert.Equal(MainCommit, await versions.GetLatestCommitFromGitLab("web-portal", " "));
    }

    [Fact]
    public async Task An_unknown_branch_gives_null_and_false()
    {
        using var provider = await stub.BuildWithTokenAsync();
        var versions = provider.GetRequiredService<GitLabVersionCheckService>();

        // An unknown branch gives null instead of throwing, and IsLatestVersion then returns
        // false.
        Assert.Null(await versions.GetLatestCommitFromGitLab("web-portal", "nope"));
        Assert.False(await versions.IsLatestVersion("web-portal", MainCommit, "nope"));
    }

    [Fact]
    public async Task The_version_check_fails_without_token_product_GitLab_or_local_commit()
    {
        using var provider = await stub.BuildWithTokenAsync();
        var versions = provider.GetRequiredService<GitLabVersionCheckService>();

        // An unknown product fails first; report-api exists but has no GitLab section.
        Assert.Equal("Product 'nope' not found.", (await Assert.ThrowsAsync<SeldaDexException>(() => versions.GetLatestCommitFromGitLab("nope"))).Message);
        Assert.Equal("GitLab configuration not found for this product.", (await Assert.ThrowsAsync<SeldaDexException>(() => versions.GetLatestCommitFromGitLab("report-api"))).Message);
        // A blank local commit is refused.
        Assert.Equal("Local commit is required.", (await Assert.ThrowsAsync<SeldaDexException>(() => versions.IsLatestVersion("web-portal", " "))).Message);
        // Deleted last, so the checks above run with a token; BuildWithTokenAsync stores it again
        // for the next test.
        File.Delete(stub.TokenFile);
        Assert.Equal("Token not configured!", (await Assert.ThrowsAsync<SeldaDexException>(() => versions.GetLatestCommitFromGitLab("web-portal"))).Message);
    }
}
