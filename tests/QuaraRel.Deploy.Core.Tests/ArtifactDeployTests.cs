using System.IO.Compression;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using QuaraRel.Deploy.Core.Abstractions;
using QuaraRel.Deploy.Core.Deployments.Requests;
using QuaraRel.Deploy.Core.Exceptions;
using QuaraRel.Deploy.Core.Services;
using QuaraRel.Deploy.Domain.Models.Products;

namespace QuaraRel.Deploy.Core.Tests;

[Collection(nameof(StubCollection))]
public sealed class ArtifactDeployTests(StubFixture stub)
{
    [Fact]
    public async Task Deploy_unpacks_the_newest_matching_artifact_into_the_folder_and_merges_variables()
    {
        using var provider = await stub.BuildWithTokenAsync();
        var target = stub.NewFolder();

        await provider.GetRequiredService<ArtifactDeployService>().DeployAsync("web-portal", Request(target, "main", new() { ["Portal__Title"] = "Hello" }));

        // Pipeline 106 has no publish artifacts and 105 failed, so 104 (v2) wins over 101 (v1).
        Assert.Equal("<h1>Web Portal v2</h1>", File.ReadAllText(Path.Combine(target, "index.html")).Trim());
        Assert.True(File.Exists(Path.Combine(target, "wwwroot", "site.css")));
        // NOTES.txt lies outside the artifact root "publish".
        Assert.Equal(["appsettings.json", "index.html"], Directory.GetFiles(target).Select(Path.GetFileName).Order());
        Assert.Equal("Hello", (string?)JsonNode.Parse(File.ReadAllText(Path.Combine(target, "appsettings.json")))!["Portal"]!["Title"]);
    }

    [Fact]
    public async Task An_update_stands_offline_during_the_copy_keeps_configuration_and_takes_the_default_branch()
    {
        var target = stub.NewFolder();
        Directory.CreateDirectory(target);
        File.WriteAllText(Path.Combine(target, "index.html"), "old");
        File.WriteAllText(Path.Combine(target, "appsettings.json"), """{ "Portal": { "Title": "Mine" } }""");
        var offlineDuringCopy = false;
        var sink = new RecordingSink
        {
            OnPublish = entry => offlineDuringCopy |= entry.Message.StartsWith("Extracting files to") && File.Exists(Path.Combine(target, "app_offline.htm"))
        };
        using var provider = await stub.BuildWithTokenAsync(services => services.AddSingleton<IRealTimeDeployLogSink>(sink));

        await provider.GetRequiredService<ArtifactDeployService>().DeployAsync("web-portal", Request(target, null, new() { ["Logging__LogLevel:Default"] = "Debug" }));

        Assert.True(offlineDuringCopy);
        Assert.False(File.Exists(Path.Combine(target, "app_offline.htm")));
        // No branch asked: the product's DefaultBranch, develop.
        Assert.Equal("<h1>Web Portal develop</h1>", File.ReadAllText(Path.Combine(target, "index.html")).Trim());
        var settings = JsonNode.Parse(File.ReadAllText(Path.Combine(target, "appsettings.json")))!;
        Assert.Equal("Mine", (string?)settings["Portal"]!["Title"]);
        Assert.Equal("Debug", (string?)settings["Logging"]!["LogLevel"]!["Default"]);
    }

    [Theory]
    [InlineData("nope", null, "Product 'nope' not found.")]
    [InlineData("report-api", null, "Artifact deployment not configured for this product.")]
    [InlineData("web-portal", "feature", "No successful pipelines found.")]
    [InlineData("web-portal", "hotfix", "No artifacts found in pipeline jobs.")]
    [InlineData("web-portal", "legacy", "Artifact path 'publish' not found.")]
    public async Task Deploy_fails_with_the_reason_when_there_is_nothing_to_deploy(string productKey, string? branch, string message)
    {
        using var provider = await stub.BuildWithTokenAsync();

        var exception = await Assert.ThrowsAsync<SeldaDexException>(() =>
            provider.GetRequiredService<ArtifactDeployService>().DeployAsync(productKey, Request(stub.NewFolder(), branch)));

        Assert.Equal(message, exception.Message);
    }

    [Fact]
    public async Task Deploy_refuses_to_merge_into_an_appsettings_json_that_is_not_an_object()
    {
        using var provider = await stub.BuildWithTokenAsync();
        var target = stub.NewFolder();
        Directory.CreateDirectory(target);
        File.WriteAllText(Path.Combine(target, "appsettings.json"), "[]");

        var exception = await Assert.ThrowsAsync<SeldaDexException>(() =>
            provider.GetRequiredService<ArtifactDeployService>().DeployAsync("web-portal", Request(target, "main", new() { ["A"] = "1" })));

        Assert.Equal("appsettings.json must contain a JSON object at the root.", exception.Message);
    }

    [Fact]
    public async Task An_entry_that_would_leave_the_target_is_refused()
    {
        using var provider = stub.Build();
        var zipPath = stub.NewFolder() + ".zip";
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            zip.CreateEntry("publish/../../escaped.txt");
        }
        var target = stub.NewFolder();

        var exception = await Assert.ThrowsAsync<SeldaDexException>(() => provider.GetRequiredService<IZipExtractionService>()
            .Extract("Web Portal", new ArtifactDeployment { UnzipArtefactPath = "publish" }, new FileInfo(zipPath), new DirectoryInfo(target)));

        Assert.Equal("Invalid artifact entry path '../../escaped.txt'.", exception.Message);
        Assert.False(File.Exists(Path.Combine(target, "..", "..", "escaped.txt")));
    }

    internal static ArtifactDeploymentRequest Request(string target, string? branch, Dictionary<string, string>? variables = null, string? serviceName = null) => new()
    {
        TargetDirectory = new DirectoryInfo(target),
        Branch = branch,
        EnvironmentVariables = variables,
        ServiceName = serviceName,
        DeployId = Guid.NewGuid()
    };
}
