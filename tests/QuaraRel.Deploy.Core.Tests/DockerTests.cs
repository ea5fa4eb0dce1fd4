/*
 * Tests DockerDeployService's deploy, restart and uninstall by reading back what the Docker
 * endpoint of the fixture's server recorded: the registry auth sent with an image pull, and each
 * container's state and creation body. Each test builds its own service provider from StubFixture,
 * mostly with the token already stored. Each test names its container with a fresh Guid, so tests
 * sharing the one server do not see each other's containers. The Request helper fills a
 * DockerDeploymentRequest with only the fields a test varies.
 */
using Microsoft.Extensions.DependencyInjection;
using QuaraRel.Deploy.Core.Abstractions;
using QuaraRel.Deploy.Core.Deployments.Requests;
using QuaraRel.Deploy.Core.Exceptions;
using QuaraRel.Deploy.Core.Services;

namespace QuaraRel.Deploy.Core.Tests;

/// <summary>
/// The container jobs against the Docker stand-in, which lists each container with the body it was
/// created with.
/// </summary>
[Collection(nameof(StubCollection))]
public sealed class DockerTests(StubFixture stub)
{
    /// <summary>
    /// Both the recorded image pull and each container's Image are looked up by this exact string.
    /// </summary>
    private const string Image = "registry.example:5050/tools/report-api:1.4.0";

    [Fact]
    public async Task Deploy_pulls_with_the_stored_credentials_and_runs_the_container_on_the_product_defaults()
    {
        // BuildWithTokenAsync stores the token first, so the pull has credentials to send.
        using var provider = await stub.BuildWithTokenAsync();
        // The "N" format gives 32 hex digits without dashes, a name unique to this test, since
        // containers stay on the shared server across tests.
        var name = "reports-" + Guid.NewGuid().ToString("N");

        await provider.GetRequiredService<DockerDeployService>().DeployAsync("report-api", Request(name, variables: new() { ["ASPNETCORE_ENVIRONMENT"] = "Production" }));

        // RegistryAuth holds what the pull sent: the stored token doubles as the registry
        // password, and the server address is the image's registry host with its port.
        var auth = (await stub.ImageAsync(Image))["RegistryAuth"]!;
        Assert.Equal(["deployer", StubFixture.Token, "registry.example:5050"], new[] { "username", "password", "serveraddress" }.Select(key => (string?)auth[key]));
        // A missing container gives null here, so the indexing on the next lines fails with a
        // NullReferenceException.
        var container = (await stub.ContainerAsync(name))!;
        Assert.Equal("running", (string?)container["State"]);
        Assert.Equal(Image, (string?)container["Image"]);
        var created = container["Create"]!;
        // Each variable becomes one NAME=value string in Env; with a single variable it is the
        // first entry.
        Assert.Equal("ASPNETCORE_ENVIRONMENT=Production", (string?)created["Env"]![0]);
        var host = created["HostConfig"]!;
        // No ports asked: the default internal port 8080, published on the same external port.
        Assert.Equal("8080", (string?)host["PortBindings"]!["8080/tcp"]![0]!["HostPort"]);
        // A bind is host path, then container path, separated by a colon.
        Assert.Equal("/srv/report-api/data:/app/data", (string?)host["Binds"]![0]);
        Assert.Equal("unless-stopped", (string?)host["RestartPolicy"]!["Name"]);
        // Only the presence of the jjnetwork endpoint is checked, not its settings.
        Assert.NotNull(created["NetworkingConfig"]!["EndpointsConfig"]!["jjnetwork"]);
    }

    [Fact]
    public async Task A_second_deploy_replaces_the_container_and_takes_the_requested_port()
    {
        using var provider = await stub.BuildWithTokenAsync();
        var deploys = provider.GetRequiredService<DockerDeployService>();
        var name = "reports-" + Guid.NewGuid().ToString("N");
        await deploys.DeployAsync("report-api", Request(name));
        // The first container's Id is kept to show that the second deploy creates a new container
        // rather than restarting the old one.
        var first = (string?)(await stub.ContainerAsync(name))!["Id"];

        // Only the external port changes; the internal port stays at the default 8080, so the
        // binding key is still 8080/tcp.
        await deploys.DeployAsync("report-api", Request(name, externalPort: 9090));

        var second = (await stub.ContainerAsync(name))!;
        Assert.NotEqual(first, (string?)second["Id"]);
        Assert.Equal("9090", (string?)second["Create"]!["HostConfig"]!["PortBindings"]!["8080/tcp"]![0]!["HostPort"]);
    }

    [Fact]
    public async Task Deploy_checks_the_product_the_name_the_ports_and_the_stored_credentials()
    {
        using var provider = await stub.BuildWithTokenAsync();
        var deploys = provider.GetRequiredService<DockerDeployService>();
        // Runs one deploy that must throw SeldaDexException and returns its message, so each check
        // below fits on one line.
        async Task<string> Failure(string productKey, DockerDeploymentRequest request) =>
            (await Assert.ThrowsAsync<SeldaDexException>(() => deploys.DeployAsync(productKey, request))).Message;

        // web-portal is a product without Docker deployment, so it is refused whatever the request
        // holds.
        Assert.Equal("Docker deployment not configured for this product.", await Failure("web-portal", Request("web")));
        // A whitespace-only name counts as missing.
        Assert.Equal("ContainerName is required for docker deployment.", await Failure("report-api", Request(" ")));
        // An internal port of 0 is refused as missing, while null falls back to 8080, as the first
        // test shows.
        Assert.Equal("InternalPort is required for docker deployment.", await Failure("report-api", Request("reports", internalPort: 0)));
        // ExternalPort may be null but not 0.
        Assert.Equal("ExternalPort must be greater than zero when informed.", await Failure("report-api", Request("reports", externalPort: 0)));
        // A token the registry refuses fails the pull, though the image was pulled before.
        await deploys.DeployAsync("report-api", Request("reports-refused"));
        // The refused pull surfaces as InvalidOperationException, not as the SeldaDexException the
        // validation failures above use.
        provider.GetRequiredService<ITokenRepository>().SaveToken("glpat-expired", "deployer");
        await Assert.ThrowsAsync<InvalidOperationException>(() => deploys.DeployAsync("report-api", Request("reports-refused")));
        // With no token file, the deploy stops before creating anything, which the null container
        // check below confirms.
        File.Delete(stub.TokenFile);
        Assert.Equal("Token not configured!", await Failure("report-api", Request("reports-untokened")));
        Assert.Null(await stub.ContainerAsync("reports-untokened"));
    }

    [Fact]
    public async Task Restart_runs_the_container_again()
    {
        using var provider = await stub.BuildWithTokenAsync();
        var name = "reports-" + Guid.NewGuid().ToString("N");
        await provider.GetRequiredService<DockerDeployService>().DeployAsync("report-api", Request(name));
        // The container is stopped directly through IDockerManager from the same provider, so the
        // restart starts from a stopped container.
        var docker = provider.GetRequiredService<IDockerManager>();
        await docker.StopContainerAsync((await docker.GetContainerAsync(name))!.Id);

        await provider.GetRequiredService<DockerDeployService>().RestartAsync(new ContainerRequest { ContainerName = name });

        Assert.Equal("running", (string?)(await stub.ContainerAsync(name))!["State"]);
    }

    [Fact]
    public async Task Uninstall_removes_the_container()
    {
        using var provider = await stub.BuildWithTokenAsync();
        var name = "reports-" + Guid.NewGuid().ToString("N");
        await provider.GetRequiredService<DockerDeployService>().DeployAsync("report-api", Request(name));

        // The fixture lists containers with all=true, so a stopped but present container would
        // still be found; only removal gives null.
        await provider.GetRequiredService<DockerDeployService>().UninstallAsync(new ContainerRequest { ContainerName = name });

        Assert.Null(await stub.ContainerAsync(name));
    }

    [Fact]
    public async Task Restart_and_uninstall_need_a_name_and_only_restart_needs_the_container()
    {
        var sink = new RecordingSink();
        // No token is stored here, and none of these calls needs one to reach its result.
        using var provider = stub.Build(services => services.AddSingleton<IRealTimeDeployLogSink>(sink));
        var deploys = provider.GetRequiredService<DockerDeployService>();

        Assert.Equal("ContainerName is required for docker operation.", (await Assert.ThrowsAsync<SeldaDexException>(() =>
            deploys.RestartAsync(new ContainerRequest { ContainerName = " " }))).Message);
        Assert.Equal("Container missing does not exist.", (await Assert.ThrowsAsync<SeldaDexException>(() =>
            deploys.RestartAsync(new ContainerRequest { ContainerName = "missing" }))).Message);

        // Uninstall of an unknown name does not throw and only logs, unlike restart, which throws
        // for the same name.
        await deploys.UninstallAsync(new ContainerRequest { ContainerName = "missing" });
        Assert.Contains(sink.Entries, entry => entry.Message == "Container missing does not exist. Nothing to uninstall.");
    }

    /// <summary>
    /// Each request gets a fresh DeployId; null ports and variables leave the service to apply its
    /// defaults.
    /// </summary>
    private static DockerDeploymentRequest Request(string name, int? externalPort = null, int? internalPort = null, Dictionary<string, string>? variables = null) => new()
    {
        ContainerName = name,
        ExternalPort = externalPort,
        InternalPort = internalPort,
        EnvironmentVariables = variables,
        DeployId = Guid.NewGuid()
    };
}
