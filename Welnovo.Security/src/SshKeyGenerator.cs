using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Utilities;
using Org.BouncyCastle.Security;

namespace Welnovo.Security;

/// <summary>SSH key types SecureVault can generate.</summary>
public enum SshKeyType { Ed25519, Rsa4096, EcdsaP256 }

/// <summary>An in-memory generated key, ready to install as a token/key secret and/or export.</summary>
public sealed record SshKeyPair(string PrivateKeyPem, string PublicKeyLine, string Fingerprint);

/// <summary>
/// Pure-.NET SSH keypair generation (BouncyCastle) — no <c>ssh-keygen</c> process, no temp files.
/// The private key is produced as PEM; the public line in
/// OpenSSH one-line format for <c>authorized_keys</c>.
/// </summary>
public static class SshKeyGenerator
{
    public static SshKeyPair Generate(SshKeyType type, string comment)
    {
        // Null or blank comments become empty, and the public line then has only two fields.
        comment = string.IsNullOrWhiteSpace(comment) ? string.Empty : comment.Trim();
        var random = new SecureRandom();

        AsymmetricCipherKeyPair keys;
        string algName, pemLabel;
        switch (type)
        {
            case SshKeyType.Rsa4096:
                var rsaGen = new RsaKeyPairGenerator();
                // Public exponent 65537, 4096-bit modulus, certainty 100 for the primality tests.
                rsaGen.Init(new RsaKeyGenerationParameters(Org.BouncyCastle.Math.BigInteger.ValueOf(65537), random, 4096, 100));
                keys = rsaGen.GenerateKeyPair();
                algName = "ssh-rsa";
                pemLabel = "RSA PRIVATE KEY";
                break;
            case SshKeyType.EcdsaP256:
                var ecGen = new ECKeyPairGenerator();
                ecGen.Init(new ECKeyGenerationParameters(
                    Org.BouncyCastle.Asn1.Sec.SecObjectIdentifiers.SecP256r1, random));
                keys = ecGen.GenerateKeyPair();
                algName = "ecdsa-sha2-nistp256";
                pemLabel = "EC PRIVATE KEY";
                break;
            // Any value not listed above, including an undefined enum value, generates Ed25519.
            default: // Ed25519
                var edGen = new Ed25519KeyPairGenerator();
                edGen.Init(new Ed25519KeyGenerationParameters(random));
                keys = edGen.GenerateKeyPair();
                algName = "ssh-ed25519";
                pemLabel = "OPENSSH PRIVATE KEY";
                break;
        }

        // The same wire-format blob feeds both the public line and the fingerprint, so they always
        // describe the same key.
        byte[] pubBlob = OpenSshPublicKeyUtilities.EncodePublicKey(keys.Public);
        string pubLine = Convert.ToBase64String(pubBlob);
        // OpenSSH layout: "type base64 [comment]", e.g. "ssh-ed25519 AAAA... user@host".
        string pubLineFull = comment.Length > 0 ? $"{algName} {pubLine} {comment}" : $"{algName} {pubLine}";

        // Stored as a token/key secret and usable directly with ssh -i.
        byte[] privDer = OpenSshPrivateKeyUtilities.EncodePrivateKey(keys.Private);
        // Every type is encoded with the OpenSSH private-key encoder; only the PEM label differs
        // per type.
        string privPem = ToPem(pemLabel, privDer);

        string fingerprint = Fingerprint(pubBlob);
        return new SshKeyPair(privPem, pubLineFull, fingerprint);
    }

    /// <summary>OpenSSH SHA256 fingerprint: "SHA256:" + unpadded base64 of SHA256(publicKeyBlob).</summary>
    private static string Fingerprint(byte[] pubBlob)
    {
        byte[] hash = SHA256.HashData(pubBlob);
        // A 32-byte hash gives 44 base64 characters with one "=" pad, so 43 remain after trimming.
        return "SHA256:" + Convert.ToBase64String(hash).TrimEnd('=');
    }

    private static string ToPem(string label, byte[] der)
    {
        var sb = new StringBuilder();
        sb.Append("-----BEGIN ").Append(label).Append("-----\n");
        string b64 = Convert.ToBase64String(der);
        // Body lines are wrapped at 64 characters; the last line holds the remainder, e.g. 100
        // characters give lines of 64 and 36.
        for (int i = 0; i < b64.Length; i += 64)
            sb.Append(b64, i, Math.Min(64, b64.Length - i)).Append('\n');
        sb.Append("-----END ").Append(label).Append("-----\n");
        return sb.ToString();
    }
}
