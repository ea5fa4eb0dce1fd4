/*
 * Tests the Windows-service path of ArtifactDeployService, with its restart and uninstall, by
 * registering a WindowsServiceManager that runs the sc.exe under stubs. That sc.exe keeps state as
 * one folder per service, with one file per field, under SC_STATE_DIR. BuildAsync adds that
 * manager and stores the token, and checks read state through StubFixture.Service, which gives
 * null for a missing service or field. Services get Guid-suffixed names, so tests sharing one
 * state folder do not collide.
 */
using Microsoft.Extensions.DependencyInjection;
using QuaraRel.Deploy.Core.Abstractions;
using QuaraRel.Deploy.Core.Deployments.Requests;
using QuaraRel.Deploy.Core.Exceptions;
using QuaraRel.Deploy.Core.Infrastructure;
using QuaraRel.Deploy.Core.Services;

namespace QuaraRel.Deploy.Core.Tests;

/// <summary>
/// The service jobs through WindowsServiceManager over the sc.exe stand-in.
/// </summary>
[Collection(nameof(StubCollection))]
public sealed class ServiceTests(StubFixture stub)
{
    [Fact]
    public async Task A_first_deploy_creates_and_starts_the_service_and_an_update_stops_reconfigures_and_starts_it()
    {
        var name = "SyncAgent-" + Guid.NewGuid().ToString("N");
        var target = stub.NewFolder();
        string? stateDuringCopy = null;
        // The service state is captured at the first "Extracting files to" entry; the right side
        // is null for every other message, so ??= keeps only that first capture, taken while the
        // deploy is under way.
        var sink = new RecordingSink { OnPublish = entry => stateDuringCopy ??= entry.Message.StartsWith("Extracting files to") ? stub.Service(name, "state") : null };
        using var provider = await BuildAsync(services => services.AddSingleton<IRealTimeDeployLogSink>(sink));
        var deploys = provider.GetRequiredService<ArtifactDeployService>();

        // No branch and no DefaultBranch: main.
        await deploys.DeployAsync("sync-agent", ArtifactDeployTests.Request(target, null, serviceName: name));

        // The first deploy creates the service, points it at the executable in the target folder
        // and leaves it running.
        Assert.Equal("RUNNING", stub.Service(name, "state"));
        Assert.Equal(Path.Combine(target, "SyncAgent.exe"), stub.Service(name, "binpath"));
        Assert.True(File.Exists(Path.Combine(target, "SyncAgent.exe")));

        // Writes a wrong binpath straight into the state folder, so the second deploy must set it
        // again rather than keep the first value.
        File.WriteAllText(Path.Combine(Environment.GetEnvironmentVariable("SC_STATE_DIR")!, name, "binpath"), "/elsewhere");
        // Reset so the sink captures again during the second deploy.
        stateDuringCopy = null;
        await deploys.DeployAsync("sync-agent", ArtifactDeployTests.Request(target, null, serviceName: name));

        // An update stops the running service before extracting files, then sets the binpath and
        // starts it again.
        Assert.Equal("STOPPED", stateDuringCopy);
        Assert.Equal("RUNNING", stub.Service(name, "state"));
        Assert.Equal(Path.Combine(target, "SyncAgent.exe"), stub.Service(name, "binpath"));
    }

    [Fact]
    public async Task A_service_deploy_needs_a_service_product_with_an_AssemblyName()
    {
        using var provider = await BuildAsync();
        var deploys = provider.GetRequiredService<ArtifactDeployService>();

        // web-portal has no service support, so a ServiceName is refused.
        Assert.Equal("This product does not support service deployment.", (await Assert.ThrowsAsync<SeldaDexException>(() =>
            deploys.DeployAsync("web-portal", ArtifactDeployTests.Request(stub.NewFolder(), "main", serviceName: "Portal")))).Message);
        // legacy-agent is a service product without AssemblyName; the check fails before any
        // service is created, as the null state confirms.
        Assert.Equal("AssemblyName is required for service deployment.", (await Assert.ThrowsAsync<SeldaDexException>(() =>
            deploys.DeployAsync("legacy-agent", ArtifactDeployTests.Request(stub.NewFolder(), null, serviceName: "Legacy")))).Message);
        Assert.Null(stub.Service("Legacy", "state"));
    }

    [Fact]
    public async Task Restart_starts_the_service_again()
    {
        using var provider = await BuildAsync();
        // NewServiceName leaves the service created but stopped, so the first restart starts it
        // from stopped.
        var name = NewServiceName(provider);

        await provider.GetRequiredService<ArtifactDeployService>().RestartAsync(new ArtifactOperationRequest { ServiceName = name, DeployId = Guid.NewGuid() });

        Assert.Equal("RUNNING", stub.Service(name, "state"));

        // Running now: the start waits until the stop has finished.
        await provider.GetRequiredService<ArtifactDeployService>().RestartAsync(new ArtifactOperationRequest { ServiceName = name, DeployId = Guid.NewGuid() });

        Assert.Equal("RUNNING", stub.Service(name, "state"));
    }

    [Fact]
    public async Task Uninstall_stops_and_deletes_the_service()
    {
        using var provider = await BuildAsync();
        var name = NewServiceName(provider);
        // Started first, so uninstall must stop a running service before deleting it.
        provider.GetRequiredService<IServiceManager>().Start(name);

        await provider.GetRequiredService<ArtifactDeployService>().UninstallAsync(new ArtifactOperationRequest { ServiceName = name, DeployId = Guid.NewGuid() });

        // A null state means the service's folder is gone, so the service was deleted.
        Assert.Null(stub.Service(name, "state"));
    }

    [Fact]
    public async Task Restart_and_uninstall_need_a_name_and_only_restart_needs_the_service()
    {
        var sink = new RecordingSink();
        using var provider = await BuildAsync(services => services.AddSingleton<IRealTimeDeployLogSink>(sink));
        var deploys = provider.GetRequiredService<ArtifactDeployService>();
        ArtifactOperationRequest Named(string name) => new() { ServiceName = name, DeployId = Guid.NewGuid() };

        // Blank and empty names are both refused, with a message naming the operation.
        Assert.Equal("ServiceName is required for service restart.", (await Assert.ThrowsAsync<SeldaDexException>(() => deploys.RestartAsync(Named(" ")))).Message);
        Assert.Equal("ServiceName is required for service uninstall.", (await Assert.ThrowsAsync<SeldaDexException>(() => deploys.UninstallAsync(Named("")))).Message);
        // Restart of an unknown service throws, while uninstall of one only logs.
        Assert.Equal("Service Missing does not exist.", (await Assert.ThrowsAsync<SeldaDexException>(() => deploys.RestartAsync(Named("Missing")))).Message);

        await deploys.UninstallAsync(Named("Missing"));
        Assert.Contains(sink.Entries, entry => entry.Message == "Service Missing does not exist. Nothing to uninstall.");
    }

    /// <summary>
    /// configure runs after the manager is added, so a test's own registration of IServiceManager
    /// would be the one resolved.
    /// </summary>
    private Task<ServiceProvider> BuildAsync(Action<IServiceCollection>? configure = null) => stub.BuildWithTokenAsync(services =>
    {
        services.AddSingleton<IServiceManager>(new WindowsServiceManager(stub.ScPath));
        configure?.Invoke(services);
    });

    /// <summary>
    /// A stopped service made through the library's own service manager.
    /// </summary>
    private static string NewServiceName(ServiceProvider provider)
    {
        var name = "Agent-" + Guid.NewGuid().ToString("N");
        // Only BinPath is set, and the service is not started here.
        provider.GetRequiredService<IServiceManager>().Create(name, new ServiceOptions { BinPath = "/opt/agent/Agent.exe" });
        return name;
    }
}
