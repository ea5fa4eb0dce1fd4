/*
 * Holds a container's id, names, state and running flag; unset values default to empty.
 */
namespace QuaraRel.Deploy.Core.Abstractions;

public sealed class DockerContainerInfo
{
    public string Id { get; init; } = string.Empty;
    public string[] Names { get; init; } = [];
    public string State { get; init; } = string.Empty;
    public bool IsRunning { get; init; }
}
