namespace Welnovo.Security;

/// <summary>
/// OS secure secret storage (DPAPI-bound to the Windows user on Windows, libsecret (GNOME Keyring /
/// KDE Wallet) via <c>secret-tool</c> on Linux). When the backend isn't available — typically a headless
/// Linux box — callers fall back to a password-wrapped vault instead.
/// </summary>
public interface ISecretStore
{
    /// <summary>True if this OS/environment can actually store a secret (e.g. libsecret is running).</summary>
    bool Available { get; }

    /// <summary>Stores <paramref name="secret"/> under <paramref name="account"/>. False if persisting failed.</summary>
    bool Set(string account, string secret);

    /// <summary>The stored secret for <paramref name="account"/>, or null if absent / unreadable.</summary>
    string? Get(string account);

    /// <summary>
    /// Deleting an account that is not stored is not an error; implementations return without
    /// reporting.
    /// </summary>
    void Delete(string account);
}
