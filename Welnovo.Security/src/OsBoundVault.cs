/*
 * Keeps secrets for Windows users. It generates a random 32-byte data key, wraps it with DPAPI for
 * the current user, and stores the wrapped form in the same JSON file as the AES-GCM entries.
 * Unlock takes no password; DPAPI decides whether the current account can unwrap the key. On other
 * platforms Create and the wrap helpers throw PlatformNotSupportedException, while Unlock returns
 * false. The master password arguments are ignored.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Welnovo.Security;

/// <summary>
/// OS-vázaný trezor pro Windows: náhodný 32B DEK je obalený přes DPAPI (CurrentUser).
/// Payloady pod ním jsou stejně šifrované AES-GCM jako u souborového trezoru,
/// takže na disku neleží žádná hesla v čitelné podobě.
/// Trezor si může otevřít kdokoli na stejném účtu.
/// </summary>
public sealed class OsBoundVault : ISecretVault
{
    private const int KeyBytes = 32;

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    private readonly string _path;
    private byte[]? _key;
    private VaultFile _data = new();

    public OsBoundVault(string path) => _path = path;

    public static bool IsSupported => OperatingSystem.IsWindows();
    public bool Exists => File.Exists(_path);
    public bool IsUnlocked => _key is not null;
    public bool RequiresPassword => false;

    public void Create(string masterPassword)
    {
        // Checked before any key is generated, so an unsupported platform fails without writing
        // anything.
        EnsureSupported();
        var dek = AesGcmCrypto.RandomBytes(KeyBytes);
        _data = new VaultFile
        {
            Version = 1,
            WrappedKey = Convert.ToBase64String(Wrap(dek)),
            Entries = [],
        };
        _key = dek;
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
            // Only CryptographicException, which DPAPI raises when it cannot unwrap the key,
            // becomes false. Malformed JSON, a null document or bad Base64 still throws. As in the
            // other vaults, _data is replaced before the key is recovered.
            _data = JsonSerializer.Deserialize<VaultFile>(File.ReadAllText(_path), JsonOpts)
                ?? throw new InvalidDataException("Poškozený soubor trezoru.");
            _key = Unwrap(Convert.FromBase64String(_data.WrappedKey));
            return true;
        }
        catch (CryptographicException)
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
        // The entry format is the same as in the other vaults; only the way the data key is
        // obtained differs.
        _data.Entries[id.ToString()] = AesGcmCrypto.Encrypt(_key!, Encoding.UTF8.GetBytes(plaintext));
        Save();
    }

    public string? GetSecret(Guid id)
    {
        EnsureUnlocked();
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

    private static void EnsureSupported()
    {
        if (!IsSupported)
        {
            throw NotSupported();
        }
    }

    private static PlatformNotSupportedException NotSupported()
        => new("OS-vázaný režim trezoru zatím podporuje jen Windows (DPAPI). Použij master heslo.");

    private static byte[] Wrap(byte[] data)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw NotSupported();
        }
        // With null entropy and CurrentUser scope, only the same Windows user profile can reverse
        // this, and no extra secret is needed.
        return ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
    }

    private static byte[] Unwrap(byte[] data)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw NotSupported();
        }
        return ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
    }

    private void Save()
    {
        var dir = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
        // Rewrites the whole file, including the unchanged wrapped key.
        File.WriteAllText(_path, JsonSerializer.Serialize(_data, JsonOpts));
    }

    private sealed class VaultFile
    {
        public int Version { get; set; } = 1;
        /// <summary>
        /// Base64 of the DPAPI output. A value produced under another account makes Unwrap throw,
        /// so Unlock returns false.
        /// </summary>
        public string WrappedKey { get; set; } = string.Empty;
        public Dictionary<string, EncBlob> Entries { get; set; } = [];
    }
}
