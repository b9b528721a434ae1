/*
 * Picks a secret store once per process: one of three platform-specific stores on macOS, Windows
 * or Linux. Any other platform gets a store that reports itself unavailable and keeps nothing. On
 * macOS each account's secret is saved as UTF-8 bytes in a Keychain item without biometric
 * protection.
 */
using System.Text;
using System.Runtime.Versioning;

namespace Welnovo.Security;

public static class SecretStore
{
    private static ISecretStore Create(string service)
    {
        if (OperatingSystem.IsMacOS())
        {
            return new MacSecretStore(service);
        }
        if (OperatingSystem.IsWindows())
        {
            return new DpapiSecretStore(service);
        }
        if (OperatingSystem.IsLinux())
        {
            return new SecretToolStore(service);
        }
        return new NullSecretStore();
    }

    /// <summary>
    /// Created once, with a fixed service name shared by every caller.
    /// </summary>
    public static ISecretStore Default { get; } = Create("Welnovo Commander");
}

internal sealed class NullSecretStore : ISecretStore
{
    public bool Available => false;
    public bool Set(string account, string secret) => false;
    public string? Get(string account) => null;
    public void Delete(string account) { }
}

[SupportedOSPlatform("macos")]
internal sealed class MacSecretStore : ISecretStore
{
    private readonly string _service;

    public MacSecretStore(string service) => _service = service;

    public bool Available => true;
    public bool Set(string account, string secret) =>
        MacKeychain.StoreKey(_service, account, Encoding.UTF8.GetBytes(secret), biometric: false);

    public string? Get(string account)
    {
        // A missing item or any Keychain failure returns null. Items written by Set carry no
        // access control, so reading them needs no authentication.
        var bytes = MacKeychain.ReadKey(_service, account, "Welnovo Commander");
        return bytes is null ? null : Encoding.UTF8.GetString(bytes);
    }

    public void Delete(string account) => MacKeychain.Delete(_service, account);
}
