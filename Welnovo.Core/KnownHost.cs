namespace Welnovo.Core.Model;

/// <summary>
/// A host key the user has trusted, stored per host, port and key algorithm.
/// </summary>
public sealed class KnownHost
{
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    public string KeyAlgorithm { get; set; } = string.Empty;
    public string FingerprintSha256 { get; set; } = string.Empty;
}
