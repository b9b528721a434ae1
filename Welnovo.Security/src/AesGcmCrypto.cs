/*
 * Encrypts byte payloads with AES-GCM into a record of Base64 nonce, ciphertext and tag, which the
 * vault classes store as JSON entries and verifiers, and also supplies a shared random-bytes
 * helper. Each Encrypt call draws a fresh 12-byte nonce. Decrypt needs the same key and throws
 * CryptographicException when the tag does not match.
 */
using System.Security.Cryptography;

namespace Welnovo.Security;

internal sealed class EncBlob
{
    public string Nonce { get; set; } = string.Empty;
    public string Cipher { get; set; } = string.Empty;
    public string Tag { get; set; } = string.Empty;
}

internal static class AesGcmCrypto
{
    private const int NonceBytes = 12;
    private const int TagBytes = 16;

    public static EncBlob Encrypt(byte[] key, byte[] plaintext)
    {
        var nonce = RandomBytes(NonceBytes);
        var cipher = new byte[plaintext.Length];
        var tag = new byte[TagBytes];
        // The key length selects the AES variant. Every vault passes a 32-byte key, so it gets
        // AES-256.
        using var gcm = new AesGcm(key, TagBytes);
        gcm.Encrypt(nonce, plaintext, cipher, tag);
        return new EncBlob
        {
            Nonce = Convert.ToBase64String(nonce),
            Cipher = Convert.ToBase64String(cipher),
            Tag = Convert.ToBase64String(tag),
        };
    }

    public static byte[] Decrypt(byte[] key, EncBlob blob)
    {
        var nonce = Convert.FromBase64String(blob.Nonce);
        var cipher = Convert.FromBase64String(blob.Cipher);
        var tag = Convert.FromBase64String(blob.Tag);
        var plain = new byte[cipher.Length];
        using var gcm = new AesGcm(key, TagBytes);
        gcm.Decrypt(nonce, cipher, tag, plain);
        return plain;
    }

    public static byte[] RandomBytes(int count)
    {
        var bytes = new byte[count];
        RandomNumberGenerator.Fill(bytes);
        return bytes;
    }
}
