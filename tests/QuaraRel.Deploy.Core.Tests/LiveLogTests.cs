/*
 * Tests how deploy log entries reach an IRealTimeDeployLogSink registered by the caller after
 * AddDeployServices. Each entry carries the deploy's id, product key, logging category and level,
 * and Complete is called once per deploy, whether it succeeds or fails. Both tests build a
 * web-portal request into a fresh folder with ArtifactDeployTests.Request.
 */
using Microsoft.Extensions.DependencyInjection;
using QuaraRel.Deploy.Core.Abstractions;
using QuaraRel.Deploy.Core.Exceptions;
using QuaraRel.Deploy.Core.Services;

namespace QuaraRel.Deploy.Core.Tests;

[Collection(nameof(StubCollection))]
public sealed class LiveLogTests(StubFixture stub)
{
    [Fact]
    public async Task A_sink_registered_by_the_caller_receives_each_entry_of_a_deploy_then_Complete_once()
    {
        var sink = new RecordingSink();
        using var provider = await stub.BuildWithTokenAsync(services => services.AddSingleton<IRealTimeDeployLogSink>(sink));
        var request = ArtifactDeployTests.Request(stub.NewFolder(), "main");

        await provider.GetRequiredService<ArtifactDeployService>().DeployAsync("web-portal", request);

        // Assert.Single with a predicate fails on zero or several matches, so the success message
        // must be published exactly once.
        var entry = Assert.Single(sink.Entries, e => e.Message == "Files deployed successfully");
        // Category is the full type name of the class that logged the entry.
        Assert.Equal((request.DeployId, "web-portal", typeof(ZipExtractionService).FullName, "Information"), (entry.DeployId, entry.ProductKey, entry.Category, entry.Level));
        // The closing message is the last entry published.
        Assert.Equal("Operation completed successfully.", sink.Entries.Last().Message);
        Assert.All(sink.Entries, e => Assert.Equal(request.DeployId, e.DeployId));
        Assert.Equal([request.DeployId], sink.Completed);
    }

    [Fact]
    public async Task A_failed_deploy_is_completed_too_and_entries_outside_a_deploy_are_not_published()
    {
        var sink = new RecordingSink();
        // StoreToken logs a greeting outside any deploy.
        using var provider = await stub.BuildWithTokenAsync(services => services.AddSingleton<IRealTimeDeployLogSink>(sink));
        // Entries logged while the token was stored carry no deploy id and are dropped, so the
        // sink starts empty.
        Assert.Empty(sink.Entries);
        var request = ArtifactDeployTests.Request(stub.NewFolder(), "main");

        // An unknown product key fails, and the failure is logged at Critical with the exception
        // message appended.
        await Assert.ThrowsAsync<SeldaDexException>(() => provider.GetRequiredService<ArtifactDeployService>().DeployAsync("nope", request));

        var failure = Assert.Single(sink.Entries, e => e.Level == "Critical");
        Assert.Equal(("Critical", "Operation failed. Message: Product 'nope' not found."), (failure.Level, failure.Message));
        // Complete still runs for the failed deploy, exactly once.
        Assert.Equal([request.DeployId], sink.Completed);
    }
}
