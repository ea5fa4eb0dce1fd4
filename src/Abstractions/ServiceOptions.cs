namespace QuaraRel.Deploy.Core.Abstractions;

public sealed class ServiceOptions
{
    /// <summary>
    /// Used as-is, so the executable path and its arguments must already be quoted.
    /// </summary>
    public string? BinPath { get; set; }        // precisa já vir com args do executável (com quotes)
    public string? DisplayName { get; set; }    // opcional
}
