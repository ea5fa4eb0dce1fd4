/*
 * Tests ITokenService storing and reading the GitLab token, and IProductRepository reading
 * products from the portal endpoint. The token tests delete the shared token file first and use
 * Build rather than BuildWithTokenAsync, so they start with no stored token.
 */
using Microsoft.Extensions.DependencyInjection;
using QuaraRel.Deploy.Core.Abstractions;
using QuaraRel.Deploy.Core.Exceptions;

namespace QuaraRel.Deploy.Core.Tests;

[Collection(nameof(StubCollection))]
public sealed class TokenAndProductTests(StubFixture stub)
{
    [Fact]
    public async Task StoreToken_saves_the_token_and_username_encrypted_and_reads_them_back()
    {
        File.Delete(stub.TokenFile);
        using var provider = stub.Build();
        var tokens = provider.GetRequiredService<ITokenService>();

        await tokens.StoreToken(StubFixture.Token);

        // The file must not hold the token as plain text.
        Assert.DoesNotContain(StubFixture.Token, File.ReadAllText(stub.TokenFile));
        // A second provider must read the token back from the file, not from anything held in
        // memory by the first.
        using var later = stub.Build();
        Assert.Equal(StubFixture.Token, later.GetRequiredService<ITokenService>().ReadToken());
        // Registry credentials pair the stored username with the token itself as password.
        Assert.Equal(new("deployer", StubFixture.Token), later.GetRequiredService<ITokenService>().ReadRegistryCredentials());
    }

    [Fact]
    public async Task StoreToken_refuses_a_blank_token_and_one_GitLab_refuses_and_saves_nothing()
    {
        File.Delete(stub.TokenFile);
        using var provider = stub.Build();
        var tokens = provider.GetRequiredService<ITokenService>();

        // A blank token is refused with its own message, and a token GitLab refuses gets another.
        Assert.Equal("Token is required.", (await Assert.ThrowsAsync<SeldaDexException>(() => tokens.StoreToken(" "))).Message);
        Assert.Equal("Invalid token.", (await Assert.ThrowsAsync<SeldaDexException>(() => tokens.StoreToken("glpat-wrong"))).Message);
        // Neither failure writes a file, so no credentials can be read.
        Assert.False(File.Exists(stub.TokenFile));
        Assert.Null(tokens.ReadRegistryCredentials());
    }

    [Fact]
    public async Task Products_are_listed_and_found_by_key_from_the_portal()
    {
        using var provider = stub.Build();
        var products = provider.GetRequiredService<IProductRepository>();

        // The order is the order of the portal's list.
        Assert.Equal(["web-portal", "sync-agent", "legacy-agent", "report-api"], (await products.GetAllAsync()).Select(p => p.Key));
        // The key is trimmed before lookup.
        var agent = await products.FindByKeyAsync(" sync-agent ");
        Assert.Equal("Sync Agent", agent!.Name);
        Assert.True(agent.ArtifactDeployment!.IsService());
        // The GitLab project id is read as a string.
        Assert.Equal("43", agent.GitLab!.ProjectId);
    }

    [Fact]
    public async Task FindByKey_gives_null_for_an_unknown_or_blank_key()
    {
        using var provider = stub.Build();
        var products = provider.GetRequiredService<IProductRepository>();

        Assert.Null(await products.FindByKeyAsync("nope"));
        // A blank key reaching the portal would hit the list route and fail to read a product.
        Assert.Null(await products.FindByKeyAsync("  "));
    }
}
