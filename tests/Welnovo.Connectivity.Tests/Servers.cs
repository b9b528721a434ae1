using System.Security.Cryptography;
using Welnovo.Connectivity;
using Welnovo.Core;
using Welnovo.Core.Model;
using Xunit;

// The servers are shared: one test at a time keeps sshd's connection limits out of the picture.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Welnovo.Connectivity.Tests;

/// <summary>The local servers that tests/session.sh starts; the same variables and defaults.</summary>
public static class Servers
{
    private static string Env(string name, string fallback) =>
        Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : fallback;

    public static string Host => Env("WELNOVO_HOST", "127.0.0.1");
    public static int SshPort => int.Parse(Env("WELNOVO_SSH_PORT", "2222"));
    public static int FtpPort => int.Parse(Env("WELNOVO_FTP_PORT", "2121"));
    public static string S3Url => $"http://{Host}:{Env("WELNOVO_S3_PORT", "5055")}";
    public static string User => Env("WELNOVO_USER", "welnovo");
    public static string Password => Env("WELNOVO_PASSWORD", "welnovo-test-pw");
    public static string KeyFile => Env("WELNOVO_SSH_KEY", "");
    public static string FtpRoot => Env("WELNOVO_FTP_ROOT", "");

    public static SshConnectionOptions Ssh(string? password = null) =>
        new() { Host = Host, Port = SshPort, Username = User, Password = password ?? Password };

    public static SshConnectionOptions Ftp() =>
        new() { Host = Host, Port = FtpPort, Username = User, Password = Password };

    /// <summary>A temp folder holding a.txt and sub/b.txt.</summary>
    public static string LocalTree()
    {
        var dir = Directory.CreateTempSubdirectory("welnovo-tree").FullName;
        File.WriteAllText(Path.Combine(dir, "a.txt"), "alpha");
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        File.WriteAllText(Path.Combine(dir, "sub", "b.txt"), "beta");
        return dir;
    }
}

/// <summary>The caller's known-hosts store, kept in memory.</summary>
public sealed class KnownHosts : IKnownHostsStore
{
    public List<KnownHost> Hosts { get; } = [];

    public KnownHost? Find(string host, int port, string keyAlgorithm) =>
        Hosts.FirstOrDefault(h => h.Host == host && h.Port == port && h.KeyAlgorithm == keyAlgorithm);

    public void Upsert(KnownHost host)
    {
        Hosts.RemoveAll(h => h.Host == host.Host && h.Port == host.Port && h.KeyAlgorithm == host.KeyAlgorithm);
        Hosts.Add(host);
    }

    /// <summary>A store that holds the test sshd's host key, read from its public key file.</summary>
    public static KnownHosts WithServerKey()
    {
        var parts = File.ReadAllText(Environment.GetEnvironmentVariable("WELNOVO_SSH_HOSTKEY")!).Split(' ');
        var fingerprint = Convert.ToBase64String(SHA256.HashData(Convert.FromBase64String(parts[1]))).TrimEnd('=');
        var store = new KnownHosts();
        store.Upsert(new KnownHost { Host = Servers.Host, Port = Servers.SshPort, KeyAlgorithm = parts[0], FingerprintSha256 = fingerprint });
        return store;
    }
}
