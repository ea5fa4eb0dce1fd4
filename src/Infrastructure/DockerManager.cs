/*
 * Deploys and controls containers on a Docker engine through Docker.DotNet. RunContainerAsync
 * pulls the image and fails if the pull stream reported an error. It then settles the ports,
 * removes any container that already holds the name, and creates and starts a new one on the
 * jjnetwork network. Stop, restart and remove do nothing for a blank id and only log a warning
 * when the container is gone. A single client is built from DOCKER_HOST or the platform default
 * endpoint, shared by every call and released on Dispose.
 */
using Docker.DotNet;
using Docker.DotNet.Models;
using QuaraRel.Deploy.Core.Abstractions;
using QuaraRel.Deploy.Domain.Models.GitLab;
using Microsoft.Extensions.Logging;

namespace QuaraRel.Deploy.Core.Infrastructure;

public sealed class DockerManager : IDockerManager, IDisposable
{
    private ILogger<DockerManager> _logger;
    /// <summary>
    /// Maps host.docker.internal to the host gateway in every container created here, so containers
    /// can reach services on the host.
    /// </summary>
    private static readonly IList<string> DefaultExtraHosts = ["host.docker.internal:host-gateway"];
    /// <summary>
    /// Owned by this instance and disposed in Dispose.
    /// </summary>
    private readonly DockerClient _client;

    public DockerManager(ILogger<DockerManager> logger)
    {
        _logger = logger;
        // The endpoint is read once, here, so a later change to DOCKER_HOST does not affect this
        // instance.
        _client = new DockerClientBuilder()
            .WithEndpoint(new Uri(GetDockerEndpoint()))
            .Build();
    }

    public async Task<string> RunContainerAsync(
        string imageWithTag,
        string containerName,
        GitLabRegistryCredentials? registryCredentials = null,
        int? externalPort = null,
        int? internalPort = null,
        Dictionary<string, string>? env = null,
        IReadOnlyCollection<string>? volumes = null,
        CancellationToken cancellationToken = default)
    {
        // The image is always pulled and run with an explicit tag; ParseImage defaults it to
        // latest.
        var (repo, tag) = ParseImage(imageWithTag);
        var image = repo + ":" + tag;

        _logger.LogInformation("Pulling image {Image}", image);
        string? pullError = null;
        // With no credentials an empty AuthConfig is sent, so the pull carries no login.
        await _client.Images.CreateImageAsync(
            new ImagesCreateParameters
            {
                FromImage = repo,
                Tag = tag
            },
            CreateRegistryAuthConfig(repo, registryCredentials) ?? new AuthConfig(),
            new SynchronousProgress<JSONMessage>(message =>
            {
                // Status lines are logged with the current progress count when Docker sends one;
                // messages with no status skip this log.
                if (!string.IsNullOrWhiteSpace(message.Status))
                {
                    var progress = message.Progress?.Current;
                    _logger.LogInformation("Docker pull {Image}: {Status} {Progress}", image, message.Status, progress);
                }

                // A pull error reported in the stream fails the run after the pull, so an older
                // local image with the same tag is not deployed.
                if (message.Error is not null)
                {
                    _logger.LogError("Docker pull error: {Error}", message.Error.Message);
                    pullError = message.Error.Message;
                }
            }),
            cancellationToken);

        if (pullError is not null)
        {
            throw new InvalidOperationException("Unable to pull image " + image + ": " + pullError);
        }

        // An internal port from the caller wins; otherwise the first TCP port the image exposes is
        // used, or none.
        internalPort ??= await GetFirstExposedTcpPortAsync(image, cancellationToken);

        // Example: an image exposing 8080/tcp and no external port maps host 8080 to container
        // 8080. An external port given without any internal port publishes nothing.
        if (internalPort.HasValue && !externalPort.HasValue)
        {
            externalPort = internalPort;
        }
        
        // The lookup includes stopped containers, because a stopped container still holds the name
        // and would block creation.
        var existing = await GetContainerAsync(containerName, cancellationToken);

        if (existing is not null)
        {
            _logger.LogInformation(
                "Container {ContainerName} already exists. Stopping and recreating it with the latest image.",
                containerName);

            // Only a running container is stopped first; the removal that follows is forced either
            // way.
            if (existing.IsRunning)
            {
                _logger.LogInformation("Stopping container {ContainerName}", containerName);
                await StopContainerAsync(existing.Id, cancellationToken);
            }

            _logger.LogInformation("Removing container {ContainerName}", containerName);
            await RemoveContainerAsync(existing.Id, cancellationToken);
        }

        var parameters = CreateContainerParameters(image, containerName, externalPort, internalPort, env, volumes);

        var response = await _client.Containers.CreateContainerAsync(parameters, cancellationToken);

        // A false result from the start call becomes an exception, so callers never receive the id
        // of a container that did not start.
        var started = await _client.Containers.StartContainerAsync(
            response.ID,
            new ContainerStartParameters(),
            cancellationToken);

        if (!started)
        {
            throw new InvalidOperationException("Unable to start container " + containerName + ".");
        }

        _logger.LogInformation(
            "Created and started container {ContainerName} with id {ContainerId}",
            containerName,
            response.ID);

        // The id returned is that of the new container, not the one that was removed.
        return response.ID;
    }

    public async Task StopContainerAsync(string id, CancellationToken cancellationToken = default)
    {
        // A blank id returns at once; a missing container is logged as a warning, and other Docker
        // errors propagate.
        if (string.IsNullOrWhiteSpace(id))
            return;

        try
        {
            await _client.Containers.StopContainerAsync(id, new ContainerStopParameters(), cancellationToken);
        }
        catch (DockerContainerNotFoundException)
        {
            _logger.LogWarning("Container {Id} not found.", id);
        }
    }

    public async Task RestartContainerAsync(string id, CancellationToken cancellationToken = default)
    {
        // Uses the same guards as StopContainerAsync.
        if (string.IsNullOrWhiteSpace(id))
            return;

        try
        {
            await _client.Containers.RestartContainerAsync(id, new ContainerRestartParameters(), cancellationToken);
        }
        catch (DockerContainerNotFoundException)
        {
            _logger.LogWarning("Container {Id} not found.", id);
        }
    }

    public async Task RemoveContainerAsync(string id, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(id))
            return;

        try
        {
            // Force removes the container even while it runs.
            await _client.Containers.RemoveContainerAsync(
                id,
                new ContainerRemoveParameters
                {
                    Force = true
                },
                cancellationToken);
        }
        catch (DockerContainerNotFoundException)
        {
            _logger.LogWarning("Container {Id} not found.", id);
        }
    }

    /// <summary>
    /// Docker reports names with a leading slash, which is trimmed so they match plain names. A
    /// null state becomes empty and counts as not running. Unless all is true, only running
    /// containers are listed.
    /// </summary>
    public async Task<IReadOnlyList<DockerContainerInfo>> ListContainersAsync(
        bool all = false,
        CancellationToken cancellationToken = default)
    {
        var containers = await _client.Containers.ListContainersAsync(
            new ContainersListParameters
            {
                All = all
            },
            cancellationToken);

        return containers
            .Select(container => new DockerContainerInfo
            {
                Id = container.ID,
                Names = container.Names.Select(name => name.TrimStart('/')).ToArray(),
                State = container.State ?? string.Empty,
                IsRunning = string.Equals(container.State, "running", StringComparison.OrdinalIgnoreCase)
            })
            .ToArray();
    }

    /// <summary>
    /// Matches the name case-insensitively against any of each container's names, stopped ones
    /// included, and returns the first match or null.
    /// </summary>
    public async Task<DockerContainerInfo?> GetContainerAsync(
        string containerName,
        CancellationToken cancellationToken = default)
    {
        var containers = await ListContainersAsync(all: true, cancellationToken);

        return containers.FirstOrDefault(container =>
            container.Names.Any(name => string.Equals(name, containerName, StringComparison.OrdinalIgnoreCase)));
    }


    /// <summary>
    /// Every container joins the network named jjnetwork, gets the host-gateway extra host, and
    /// restarts unless it was stopped explicitly. Environment entries become KEY=VALUE strings.
    /// </summary>
    private static CreateContainerParameters CreateContainerParameters(
        string image,
        string containerName,
        int? externalPort,
        int? internalPort,
        Dictionary<string, string>? env,
        IReadOnlyCollection<string>? volumes)
    {
        var parameters = new CreateContainerParameters
        {
            Image = image,
            Name = containerName,
            NetworkingConfig = new NetworkingConfig
            {
                EndpointsConfig = new Dictionary<string, EndpointSettings>
                {
                    ["jjnetwork"] = new EndpointSettings()
                }
            },
            Env = env?.Select(kv => $"{kv.Key}={kv.Value}").ToList(),
            HostConfig = new HostConfig
            {
                ExtraHosts = DefaultExtraHosts,
                RestartPolicy = new RestartPolicy()
                {
                    Name = RestartPolicyKind.UnlessStopped
                }
            }
        };

        // Blank volume entries are dropped and the rest trimmed; each is passed as a Docker bind
        // string.
        if (volumes is { Count: > 0 })
        {
            parameters.HostConfig.Binds = volumes
                .Where(volume => !string.IsNullOrWhiteSpace(volume))
                .Select(volume => volume.Trim())
                .ToList();
        }

        // Example: internal 8080 and external 80 expose 8080/tcp and bind it to host port 80 on
        // all interfaces; if either port is missing, no port is published.
        if (internalPort.HasValue && externalPort.HasValue)
        {
            var portKey = $"{internalPort.Value}/tcp";

            parameters.ExposedPorts = new Dictionary<string, EmptyStruct>
            {
                [portKey] = default
            };

            parameters.HostConfig.PortBindings = new Dictionary<string, IList<PortBinding>>
            {
                [portKey] = new List<PortBinding>
                {
                    new PortBinding
                    {
                        HostPort = externalPort.Value.ToString(),
                        HostIP = "0.0.0.0"
                    }
                }
            };
        }

        return parameters;
    }

    /// <summary>
    /// Parses the first exposed key ending in /tcp, in the dictionary's order: "8080/tcp" gives
    /// 8080. An image exposing no ports, only UDP ports, or a key without a number before the slash
    /// gives null.
    /// </summary>
    private async Task<int?> GetFirstExposedTcpPortAsync(
        string imageWithTag,
        CancellationToken cancellationToken)
    {
        var image = await _client.Images.InspectImageAsync(imageWithTag, cancellationToken);
        var exposedPorts = image.Config?.ExposedPorts;

        if (exposedPorts is null || exposedPorts.Count == 0)
            return null;

        var portKey = exposedPorts.Keys.FirstOrDefault(key =>
            key.EndsWith("/tcp", StringComparison.OrdinalIgnoreCase));

        if (portKey is null)
            return null;

        var slashIndex = portKey.IndexOf('/');

        return slashIndex > 0 &&
               int.TryParse(portKey[..slashIndex], out var port)
            ? port
            : null;
    }


    private static string GetDockerEndpoint()
    {
        // DOCKER_HOST, when set, is used as given. Otherwise any platform not reported as Unix
        // gets the docker_engine named pipe, and Unix gets the default socket.
        var dockerHost = Environment.GetEnvironmentVariable("DOCKER_HOST");

        if (!string.IsNullOrWhiteSpace(dockerHost))
        {
            return dockerHost;
        }

        return Environment.OSVersion.Platform != PlatformID.Unix
            ? "npipe://./pipe/docker_engine"
            : "unix:///var/run/docker.sock";
    }

    private static (string repo, string tag) ParseImage(string imageWithTag)
    {
        // A colon after the last slash separates the tag, while one before it belongs to a
        // registry port. Examples: team/app:1.2 gives (team/app, 1.2), host:5000/team/app gives
        // (host:5000/team/app, latest), and app gives (app, latest).
        var lastColon = imageWithTag.LastIndexOf(':');
        var lastSlash = imageWithTag.LastIndexOf('/');

        return lastColon > lastSlash
            ? (imageWithTag[..lastColon], imageWithTag[(lastColon + 1)..])
            : (imageWithTag, "latest");
    }

    private static AuthConfig? CreateRegistryAuthConfig(
        string imageName,
        GitLabRegistryCredentials? registryCredentials)
    {
        if (registryCredentials is null)
        {
            return null;
        }

        // The token is sent as the password, scoped to the registry host taken from the repo name.
        return new AuthConfig
        {
            Username = registryCredentials.Username,
            Password = registryCredentials.Token,
            ServerAddress = GetRegistryServerAddress(imageName)
        };
    }

    private static string? GetRegistryServerAddress(string imageName)
    {
        // Takes the text before the first slash as the registry host, so host:5000/team/app gives
        // host:5000. A name with no slash, or one starting with a slash, is returned whole.
        var firstSlash = imageName.IndexOf('/');
        return firstSlash > 0
            ? imageName[..firstSlash]
            : imageName;
    }

    public void Dispose()
    {
        // Releases the shared client that every call uses.
        _client.Dispose();
    }

    /// <summary>
    /// Runs the handler on the thread that reads the pull stream, so every message has been seen
    /// when the pull returns.
    /// </summary>
    private sealed class SynchronousProgress<T>(Action<T> handler) : IProgress<T>
    {
        public void Report(T value) => handler(value);
    }
}
