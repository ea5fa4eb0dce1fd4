/*
 * Holds the GitLab API address and request timeout read when building GitLab clients.
 */
namespace QuaraRel.Deploy.Core.Options;

public sealed class GitLabOptions
{
    public string BaseAddress { get; set; } = "https://gitlab.example/api/v4/";
    public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromMinutes(5);
}
