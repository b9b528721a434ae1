using System.Security.Cryptography;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using Konscious.Security.Cryptography;

namespace Welnovo.Security;

/// <summary>A password-protected store for secrets the user enters on profiles (e.g. SSH key passphrases)
/// and Commander tokens/keys.</summary>
public interface ISecretVault
{
    bool Exists { get; }
    bool IsUnlocked { get; }

    /// <summary>True when the vault is password-protected (headless Linux fallback, or vaulted per settings);
    /// false when the OS secure store holds the secrets transparently (DPAPI Windows / libsecret Linux).
    /// Commander config code only demands the master password when this is true.</summary>
    bool RequiresPassword { get; }

    /// <summary>
    /// Sets the master password used by Unlock for a new vault.
    /// </summary>
    void Create(string masterPassword);

    /// <summary>Returns false if the password is wrong.</summary>
    bool Unlock(string masterPassword);

    /// <summary>
    /// After locking, secret access needs another successful Unlock.
    /// </summary>
    void Lock();

    /// <summary>
    /// Ids are the keys; setting an existing id is expected to replace its value.
    /// </summary>
    void SetSecret(Guid id, string plaintext);

    /// <summary>Plaintext for the given secret, or null if missing.</summary>
    string? GetSecret(Guid id);

    /// <summary>
    /// Removes the secret stored under the id.
    /// </summary>
    void DeleteSecret(Guid id);

    /// <summary>All stored secret ids (unlock required).</summary>
    IReadOnlyCollection<Guid> SecretIds();
}
