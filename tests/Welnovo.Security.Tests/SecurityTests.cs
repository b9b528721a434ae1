using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Renci.SshNet;
using Xunit;

namespace Welnovo.Security.Tests;

public sealed class SecurityTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("welnovo-sec").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void FileVault_CreateUnlockEditLock()
    {
        var path = Path.Combine(_dir, "vault.json");
        var vault = new EncryptedFileVault(path);
        vault.Create("master");
        Guid a = Guid.NewGuid(), b = Guid.NewGuid();
        vault.SetSecret(a, "one");
        vault.SetSecret(b, "two");
        vault.SetSecret(a, "uno");
        // The overwritten value must not appear as plaintext on disk.
        Assert.DoesNotContain("uno", File.ReadAllText(path));

        var reopened = new EncryptedFileVault(path);
        Assert.False(reopened.Unlock("wrong"));
        Assert.False(reopened.IsUnlocked);
        Assert.True(reopened.Unlock("master"));
        Assert.Equal("uno", reopened.GetSecret(a));
        reopened.DeleteSecret(b);
        Assert.Null(reopened.GetSecret(b));
        Assert.Equal([a], reopened.SecretIds());
        reopened.Lock();
        Assert.Throws<InvalidOperationException>(() => reopened.GetSecret(a));
    }

    /// <summary>
    /// These asserts hold only off Windows and macOS; the Secret Service test below needs Linux.
    /// </summary>
    [Fact]
    public void OsBoundVaults_OffTheirOs_RefuseCreateAndUnlock()
    {
        var path = Path.Combine(_dir, "os-vault.json");
        File.WriteAllText(path, "{}");
        var dpapi = new OsBoundVault(path);
        Assert.Throws<PlatformNotSupportedException>(() => dpapi.Create(""));
        Assert.False(dpapi.Unlock(""));
#pragma warning disable CA1416 // the Keychain vault is macOS-only; off macOS Unlock must say false
        Assert.False(new MacKeychainVault(path, biometric: false).Unlock(""));
#pragma warning restore CA1416
    }

    [Fact]
    public void SecretStoreDefault_OnLinux_StoresThroughSecretService()
    {
        var store = SecretStore.Default;
        Assert.Equal("SecretToolStore", store.GetType().Name);
        // A fresh account name keeps leftover or concurrent keyring entries from colliding.
        var account = "test-" + Guid.NewGuid();
        Assert.True(store.Set(account, "s3cret"));
        Assert.Equal("s3cret", store.Get(account));
        store.Delete(account);
        Assert.Null(store.Get(account));
    }

    [Fact]
    public void PortableCrypto_RoundTripsAndRefusesWrongPasswordOrForeignFile()
    {
        var data = Encoding.UTF8.GetBytes("profiles export");
        var blob = PortableCrypto.Encrypt("pw", data);
        Assert.Equal(data, PortableCrypto.Decrypt("pw", blob));
        // ThrowsAny also accepts subclasses, such as a tag-mismatch exception.
        Assert.ThrowsAny<CryptographicException>(() => PortableCrypto.Decrypt("other", blob));
        var foreign = (byte[])blob.Clone();
        // A changed first byte must give InvalidDataException, unlike a wrong password, so the
        // format check runs before any decryption.
        foreign[0] = (byte)'Z';
        Assert.Throws<InvalidDataException>(() => PortableCrypto.Decrypt("pw", foreign));
    }

    [Theory]
    [InlineData(SshKeyType.Ed25519)]
    [InlineData(SshKeyType.Rsa4096)]
    [InlineData(SshKeyType.EcdsaP256)]
    public void SshKeyGenerator_KeysAreAcceptedByOpenSshAndSshNet(SshKeyType type)
    {
        var pair = SshKeyGenerator.Generate(type, "test@welnovo");
        var pub = Path.Combine(_dir, "key.pub");
        File.WriteAllText(pub, pair.PublicKeyLine + "\n");
        var psi = new ProcessStartInfo("ssh-keygen", ["-l", "-f", pub]) { RedirectStandardOutput = true };
        using var p = Process.Start(psi)!;
        var printed = p.StandardOutput.ReadToEnd();
        // Stdout is read to the end before waiting, so a full pipe buffer cannot stall ssh-keygen
        // and hang the wait.
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        Assert.Contains(pair.Fingerprint + " test@welnovo", printed);
        // Parsing is the assertion: the constructor throws if SSH.NET cannot read the PEM.
        using var key = new PrivateKeyFile(new MemoryStream(Encoding.ASCII.GetBytes(pair.PrivateKeyPem)));
    }
}
