namespace Welnovo.Connectivity;

/// <summary>
/// Result of one command (exit code + stdout/stderr).
/// </summary>
public sealed record CommandResult(
    bool Ok,
    int ExitStatus,
    string StdOut,
    string StdErr,
    string? Error = null);
