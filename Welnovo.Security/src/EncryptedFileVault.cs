/*
 * Keeps secrets in one JSON file protected by a master password. Create draws a salt, derives a
 * 32-byte Argon2id key, stores the encrypted marker as a verifier and writes the file. Unlock
 * rereads the file, derives the key again with the parameters stored in it, and accepts the
 * password only if the verifier decrypts back to the marker. The key stays in memory until Lock
 * zeroes it. Every secret operation requires the key, and every change rewrites the whole file.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Konscious.Security.Cryptography;

namespace Welnovo.Security;

/// <summary>
/// Master-passwordous trezor hesel. Klíč = Argon2id(master heslo, salt).
/// Ověření hesla při odemčení probíhá šifrovaným markerem (AES-GCM tag).
/// </summary>
public sealed class EncryptedFileVault : ISecretVault
{
    private const string Marker = "WELNOVO-VAULT-OK";
    /// <summary>
    /// These Argon2id costs apply to new vaults only. Create writes them into the file, and Unlock
    /// reads them from there, so an existing vault keeps the values it was created with.
    /// </summary>
    private const int Iterations = 3;
    private const int MemoryKb = 64 * 1024; // 64 MiB
    private const int Parallelism = 4;
    private const int KeyBytes = 32;
    private const int SaltBytes = 16;

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    private readonly string _path;
    private byte[]? _key;
    /// <summary>
    /// Holds the whole file in memory. Unlock replaces it before checking the password, so a failed
    /// attempt leaves the loaded entries in place but no key.
    /// </summary>
    private VaultData _data = new();

    public EncryptedFileVault(string path) => _path = path;

    public bool Exists => File.Exists(_path);
    public bool IsUnlocked => _key is not null;
    public bool RequiresPassword => true;

    public void Create(string masterPassword)
    {
        var salt = AesGcmCrypto.RandomBytes(SaltBytes);
        var key = DeriveKey(masterPassword, salt, Iterations, MemoryKb, Parallelism);
        _data = new VaultData
        {
            Version = 1,
            Salt = Convert.ToBase64String(salt),
            Iterations = Iterations,
            MemoryKb = MemoryKb,
            Parallelism = Parallelism,
            Verifier = AesGcmCrypto.Encrypt(key, Encoding.UTF8.GetBytes(Marker)),
            Entries = new Dictionary<string, EncBlob>(),
        };
        _key = key;
        Save();
    }

    public bool Unlock(string masterPassword)
    {
        if (!Exists)
        {
            return false;
        }

        var json = File.ReadAllText(_path);
        // A JSON literal null becomes InvalidDataException. Malformed JSON throws from the
        // deserializer and is not turned into false.
        _data = JsonSerializer.Deserialize<VaultData>(json, JsonOpts) ?? throw new InvalidDataException("Poškozený soubor trezoru.");
        var salt = Convert.FromBase64String(_data.Salt);
        var key = DeriveKey(masterPassword, salt, _data.Iterations, _data.MemoryKb, _data.Parallelism);
        try
        {
            var marker = Encoding.UTF8.GetString(AesGcmCrypto.Decrypt(key, _data.Verifier));
            if (marker != Marker)
            {
                return false;
            }
        }
        catch (CryptographicException)
        {
            return false; // chybné heslo → nesedí GCM tag
        }

        _key = key;
        return true;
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
        // Each write draws a new nonce, so storing the same value twice gives different blobs.
        // Entry keys use the Guid's default string form.
        _data.Entries[id.ToString()] = AesGcmCrypto.Encrypt(_key!, Encoding.UTF8.GetBytes(plaintext));
        Save();
    }

    public string? GetSecret(Guid id)
    {
        EnsureUnlocked();
        if (!_data.Entries.TryGetValue(id.ToString(), out var blob))
        {
            return null;
        }

        return Encoding.UTF8.GetString(AesGcmCrypto.Decrypt(_key!, blob));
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
        // Every stored key is parsed back, so an entry key that is not a Guid throws here.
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
        // Writes the full serialized state in one call, replacing the previous file contents.
        File.WriteAllText(_path, JsonSerializer.Serialize(_data, JsonOpts));
    }

    /// <summary>
    /// The same password, salt and parameters always give the same 32 bytes, which is what lets
    /// Unlock rebuild the key from the file.
    /// </summary>
    private static byte[] DeriveKey(string password, byte[] salt, int iterations, int memoryKb, int parallelism)
    {
        using var argon = new Argon2id(Encoding.UTF8.GetBytes(password))
        {
            Salt = salt,
            Iterations = iterations,
            MemorySize = memoryKb,
            DegreeOfParallelism = parallelism,
        };
        return argon.GetBytes(KeyBytes);
    }
}

internal sealed class VaultData
{
    public int Version { get; set; } = 1;
    public string Salt { get; set; } = string.Empty;
    public int Iterations { get; set; }
    public int MemoryKb { get; set; }
    public int Parallelism { get; set; }
    public EncBlob Verifier { get; set; } = new();
    public Dictionary<string, EncBlob> Entries { get; set; } = [];
}
