/*
 * Encrypts and decrypts a self-contained byte package under a password. Each Encrypt call draws a
 * new salt and nonce, derives an AES-256 key with Argon2id, and writes magic, version, salt, nonce
 * and tag ahead of the ciphertext. Decrypt checks length, magic and version, slices the fields
 * back out at the same offsets, and lets AES-GCM authenticate them. A wrong password or altered
 * data throws CryptographicException.
 */
using System.Security.Cryptography;
using System.Text;
using Konscious.Security.Cryptography;

namespace Welnovo.Security;

/// <summary>
/// Šifrování export balíčku. Klíč = Argon2id(heslo, salt);
/// data = AES-256-GCM. Hlavička = magic + verze + salt + nonce + tag.
/// </summary>
public static class PortableCrypto
{
    private static readonly byte[] Magic = { (byte)'S', (byte)'H', (byte)'L', (byte)'T' };
    private const byte Version = 1;

    /// <summary>
    /// These Argon2 settings are not stored in the package, so changing them would derive different
    /// keys and old packages would fail to decrypt.
    /// </summary>
    private const int Iterations = 3;
    private const int MemoryKb = 64 * 1024;
    private const int Parallelism = 4;
    private const int KeyBytes = 32;
    private const int SaltBytes = 16;
    private const int NonceBytes = 12;
    private const int TagBytes = 16;
    /// <summary>
    /// Covers the magic and one version byte. Adding the salt, nonce and tag gives a fixed 49-byte
    /// prefix, so a 10-byte payload becomes a 59-byte package.
    /// </summary>
    private const int HeaderLen = 4 + 1;

    public static byte[] Encrypt(string password, byte[] plaintext)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var key = DeriveKey(password, salt);
        var nonce = RandomNumberGenerator.GetBytes(NonceBytes);
        var cipher = new byte[plaintext.Length];
        var tag = new byte[TagBytes];
        using (var gcm = new AesGcm(key, TagBytes))
        {
            gcm.Encrypt(nonce, plaintext, cipher, tag);
        }

        var blob = new byte[HeaderLen + SaltBytes + NonceBytes + TagBytes + cipher.Length];
        var o = 0;
        Magic.CopyTo(blob, o);
        o += Magic.Length;
        blob[o++] = Version;
        salt.CopyTo(blob, o);
        o += SaltBytes;
        nonce.CopyTo(blob, o);
        o += NonceBytes;
        tag.CopyTo(blob, o);
        o += TagBytes;
        cipher.CopyTo(blob, o);
        return blob;
    }

    public static byte[] Decrypt(string password, byte[] data)
    {
        // Exactly 49 bytes passes this check and decrypts to an empty payload if the tag matches.
        if (data.Length < HeaderLen + SaltBytes + NonceBytes + TagBytes)
        {
            throw new InvalidDataException("Soubor není platný Welnovo balíček.");
        }
        for (var i = 0; i < Magic.Length; i++)
        {
            if (data[i] != Magic[i])
            {
                throw new InvalidDataException("Soubor není platný Welnovo balíček.");
            }
        }
        if (data[Magic.Length] != Version)
        {
            throw new InvalidDataException($"Nepodporovaná verze balíčku ({data[Magic.Length]}).");
        }
        var o = HeaderLen;
        var salt = data[o..(o + SaltBytes)];
        o += SaltBytes;
        var nonce = data[o..(o + NonceBytes)];
        o += NonceBytes;
        var tag = data[o..(o + TagBytes)];
        o += TagBytes;
        // Everything after the tag is ciphertext, the same length as the plaintext.
        var cipher = data[o..];

        var key = DeriveKey(password, salt);
        var plain = new byte[cipher.Length];
        using var gcm = new AesGcm(key, TagBytes);
        gcm.Decrypt(nonce, cipher, tag, plain);
        return plain;
    }

    private static byte[] DeriveKey(string password, byte[] salt)
    {
        using var argon = new Argon2id(Encoding.UTF8.GetBytes(password))
        {
            Salt = salt,
            Iterations = Iterations,
            MemorySize = MemoryKb,
            DegreeOfParallelism = Parallelism,
        };
        return argon.GetBytes(KeyBytes);
    }
}
