/*
 * Keeps a random 32-byte data key in the macOS Keychain and the entries, each AES-GCM encrypted
 * under that key, in a JSON file. Create stores the key first and writes the file only if that
 * succeeds. Unlock reads the file and then fetches the key, which may show the system
 * authentication prompt. Both ignore their master password argument. Secret operations work as in
 * the password vault: they need an unlocked key and rewrite the file on each change.
 */
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;

namespace Welnovo.Security;

/// <summary>
/// OS-vázaný trezor pro macOS. DEK (32 B) je v macOS Keychainu
/// (volitelně s Touch ID / SecAccessControl flag userPresence).
/// Payloady pod ním jsou stejně šifrované AES-GCM jako u souborového trezoru.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacKeychainVault : ISecretVault
{
    private const int KeyBytes = 32;
    /// <summary>
    /// The service and account are fixed, so every instance uses the same Keychain item whatever
    /// its file path. Creating another vault replaces the stored key through StoreKey's
    /// delete-then-add.
    /// </summary>
    private const string KeychainService = "Welnovo";
    private const string KeychainAccount = "vault-dek";

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    private readonly string _path;
    private readonly bool _biometric;
    private byte[]? _key;
    private VaultFile _data = new();

    public MacKeychainVault(string path, bool biometric)
    {
        _path = path;
        _biometric = biometric;
    }

    public static bool IsSupported => OperatingSystem.IsMacOS();
    public bool Exists => File.Exists(_path);
    public bool IsUnlocked => _key is not null;
    /// <summary>
    /// False because the Keychain, not a master password, guards the key.
    /// </summary>
    public bool RequiresPassword => false;

    public void Create(string masterPassword)
    {
        var dek = AesGcmCrypto.RandomBytes(KeyBytes);
        if (!MacKeychain.StoreKey(KeychainService, KeychainAccount, dek, _biometric))
        {
            throw new InvalidOperationException("Nepodařilo se uložit klíč do Keychainu.");
        }
        _key = dek;
        _data = new VaultFile { Version = 1, Entries = [] };
        Save();
    }

    public bool Unlock(string masterPassword)
    {
        if (!Exists || !IsSupported)
        {
            return false;
        }

        try
        {
            var json = File.ReadAllText(_path);
            _data = JsonSerializer.Deserialize<VaultFile>(json, JsonOpts) ?? throw new InvalidDataException("Poškozený soubor trezoru.");
            // Přečtení klíče vyvolá systémový Touch ID / passcode prompt
            var dek = MacKeychain.ReadKey(KeychainService, KeychainAccount, "Unlock Welnovo");
            if (dek is null || dek.Length != KeyBytes)
            {
                return false;
            }

            _key = dek;
            return true;
        }
        catch
        {
            return false;
        }
    }

    public void Lock()
    {
        if (_key is not null)
        {
            Array.Clear(_key);
        }
        _key = null;
    }

    public void SetSecret(Guid id, string plaintext)
    {
        EnsureUnlocked();
        _data.Entries[id.ToString()] = AesGcmCrypto.Encrypt(_key!, Encoding.UTF8.GetBytes(plaintext));
        Save();
    }

    public string? GetSecret(Guid id)
    {
        EnsureUnlocked();
        // A missing id gives null. A blob that fails authentication still throws from Decrypt.
        return _data.Entries.TryGetValue(id.ToString(), out var blob)
            ? Encoding.UTF8.GetString(AesGcmCrypto.Decrypt(_key!, blob))
            : null;
    }

    public void DeleteSecret(Guid id)
    {
        EnsureUnlocked();
        if (_data.Entries.Remove(id.ToString()))
        {
            Save();
        }
    }

    public IReadOnlyCollection<Guid> SecretIds()
    {
        EnsureUnlocked();
        return [.. _data.Entries.Keys.Select(Guid.Parse)];
    }

    private void EnsureUnlocked()
    {
        if (_key is null)
        {
            throw new InvalidOperationException("Trezor je zamčený.");
        }
    }

    private void Save()
    {
        var dir = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
        File.WriteAllText(_path, JsonSerializer.Serialize(_data, JsonOpts));
    }

    /// <summary>
    /// Unlike the password vault's file this holds no salt or verifier, because the key is not
    /// derived from anything.
    /// </summary>
    private sealed class VaultFile
    {
        public int Version { get; set; } = 1;
        public Dictionary<string, EncBlob> Entries { get; set; } = [];
    }
}
