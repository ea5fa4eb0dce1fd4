/*
 * A shared xUnit collection fixture: one server process for every test class in StubCollection,
 * plus helpers to build service providers and to read back what the server and the sc.exe state
 * recorded. The constructor picks a free port and points HOME, SC_STATE_DIR and DOCKER_HOST at
 * that port and at a per-run temp folder. It then starts the built StubServer.dll and polls until
 * the server answers. Build wires the library as a host would, BuildWithTokenAsync also stores the
 * token, and Dispose kills the server and deletes the temp folder.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using QuaraRel.Deploy.Core.Abstractions;
using QuaraRel.Deploy.Core.DependencyInjection;
using QuaraRel.Deploy.Core.Logging;

namespace QuaraRel.Deploy.Core.Tests;

/// <summary>
/// Every class in this collection shares one StubFixture, and xUnit runs the classes of a
/// collection one after another, so the process-wide environment variables and the single server
/// are used by one test at a time.
/// </summary>
[CollectionDefinition(nameof(StubCollection))]
public sealed class StubCollection : ICollectionFixture<StubFixture>;

/// <summary>
/// Starts the stub server on stubs/data at a free loopback port, and points HOME (token file and
/// keys), sc.exe's state and DOCKER_HOST at this run's own places.
/// </summary>
public sealed class StubFixture : IDisposable
{
    public const string Token = "glpat-deploy-stub-token";

    private readonly Process _server;
    private readonly HttpClient _http = new();
    /// <summary>
    /// Per-run root: HOME, the service state and every NewFolder path live under it, and Dispose
    /// deletes it.
    /// </summary>
    private readonly string _temp = Directory.CreateTempSubdirectory("deploy-tests-").FullName;

    public StubFixture()
    {
        // Port 0 lets the OS choose a free port; the listener is stopped at once so the server can
        // bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"http://127.0.0.1:{port}";

        // These settings apply to the whole process: the token file resolves under this HOME, and
        // the Docker client reaches the same server through DOCKER_HOST.
        Environment.SetEnvironmentVariable("HOME", Path.Combine(_temp, "home"));
        Environment.SetEnvironmentVariable("SC_STATE_DIR", Path.Combine(_temp, "services"));
        Environment.SetEnvironmentVariable("DOCKER_HOST", $"tcp://127.0.0.1:{port}");

        // The test output folder sits in bin/configuration/framework, so its parent's name is the
        // build configuration, used to find the server built the same way.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var serverDll = Path.Combine(Root, "stubs", "StubServer", "bin", configuration, "net10.0", "StubServer.dll");
        _server = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { serverDll, "--urls", Url, "--Logging:LogLevel:Default=Warning" }
        })!;

        // Polls every 200 ms; the when filter stops catching after 150 attempts, about 30 seconds,
        // and the next error is rethrown, failing the fixture.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // .Result blocks, because a constructor cannot await.
                _http.GetAsync(Url + "/deploy/api/products").Result.EnsureSuccessStatusCode();
                break;
            }
            catch (Exception) when (attempt < 150)
            {
                Thread.Sleep(200);
            }
        }
    }

    public static string Root { get; } = FindRoot(AppContext.BaseDirectory);

    public string Url { get; }

    public string ScPath => Path.Combine(Root, "stubs", "sc.exe");

    /// <summary>
    /// The library as a host joins it: configuration and logging, then AddDeployServices, then
    /// the caller's own registrations.
    /// </summary>
    public ServiceProvider Build(Action<IServiceCollection>? configure = null)
    {
        var services = new ServiceCollection();
        // Both base addresses point at the same server: GitLab's under /api/v4/ with a trailing
        // slash, the portal's at the root.
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["GitLab:BaseAddress"] = Url + "/api/v4/",
                ["ProductPortal:BaseAddress"] = Url + "/"
            })
            .Build());
        services.AddLogging();
        services.AddDeployServices();
        // The caller's registrations come last, and GetRequiredService returns the last
        // registration, so a test's sink or manager takes effect.
        configure?.Invoke(services);
        return services.BuildServiceProvider();
    }

    public async Task<ServiceProvider> BuildWithTokenAsync(Action<IServiceCollection>? configure = null)
    {
        var provider = Build(configure);
        // The token is stored through the library itself, which writes the token file under HOME.
        await provider.GetRequiredService<ITokenService>().StoreToken(Token);
        return provider;
    }

    /// <summary>
    /// UserProfile follows HOME on Unix, so this is the file inside the per-run home.
    /// </summary>
    public string TokenFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".seldadex", "token.protected");

    /// <summary>
    /// Only builds a path; nothing is created on disk.
    /// </summary>
    public string NewFolder() => Path.Combine(_temp, Guid.NewGuid().ToString("N"));

    /// <summary>
    /// A service's folder in sc.exe's state, or null when there is no such service.
    /// </summary>
    public string? Service(string name, string file)
    {
        var path = Path.Combine(_temp, "services", name, file);
        // Trimmed so surrounding whitespace or line breaks do not affect comparisons.
        return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
    }

    public async Task<JsonObject?> ContainerAsync(string name)
    {
        var containers = JsonNode.Parse(await _http.GetStringAsync(Url + "/containers/json?all=true"))!.AsArray();
        // Docker lists names with a leading slash; SingleOrDefault throws if two containers share
        // a name.
        return containers.SingleOrDefault(c => (string?)c!["Names"]![0] == "/" + name)?.AsObject();
    }

    public async Task<JsonNode> ImageAsync(string name)
    {
        return JsonNode.Parse(await _http.GetStringAsync($"{Url}/images/{name}/json"))!;
    }

    public void Dispose()
    {
        // Kills the dotnet host together with any child processes it started.
        _server.Kill(entireProcessTree: true);
        _server.Dispose();
        _http.Dispose();
        Directory.Delete(_temp, recursive: true);
    }

    /// <summary>
    /// Walks up one folder at a time; reaching the filesystem root without finding the solution
    /// file ends in an exception.
    /// </summary>
    private static string FindRoot(string directory) =>
        File.Exists(Path.Combine(directory, "QuaraRel.Deploy.slnx")) ? directory : FindRoot(Path.GetDirectoryName(directory)!);
}

/// <summary>
/// A caller's sink: keeps what it receives; OnPublish runs while the entry is being logged.
/// </summary>
public sealed class RecordingSink : IRealTimeDeployLogSink
{
    /// <summary>
    /// Concurrent queues, so publishing from several threads at once cannot corrupt what is
    /// recorded.
    /// </summary>
    public ConcurrentQueue<RealTimeDeployLogEntry> Entries { get; } = new();
    public ConcurrentQueue<Guid> Completed { get; } = new();
    public Action<RealTimeDeployLogEntry>? OnPublish { get; set; }

    public void Publish(RealTimeDeployLogEntry logEntry)
    {
        Entries.Enqueue(logEntry);
        // OnPublish runs after the entry is queued, within the publishing call, so it sees state
        // at that moment of the deploy.
        OnPublish?.Invoke(logEntry);
    }

    public void Complete(Guid deployId) => Completed.Enqueue(deployId);
}
