// Replacement for the NGitLab client package (not served here): only the calls the library makes.
namespace NGitLab.Models;

/// <summary>
/// A project's numeric id or its path "group/subgroup/project".
/// </summary>
public readonly struct ProjectId(string idOrPath)
{
    public override string ToString() => idOrPath;

    internal string ToUriSegment() => Uri.EscapeDataString(idOrPath);
}
