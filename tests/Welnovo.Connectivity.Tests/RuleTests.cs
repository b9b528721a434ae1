using Welnovo.Core.Model;
using Xunit;

namespace Welnovo.Connectivity.Tests;

public sealed class RuleTests
{
    [Fact]
    public void HostKeyPolicy_ClassifiesUnknownMatchAndMismatch()
    {
        var known = new KnownHost { Host = "h", Port = 22, KeyAlgorithm = "ssh-ed25519", FingerprintSha256 = "abc" };
        Assert.Equal(HostKeyClassification.Unknown, HostKeyPolicy.Classify(null, "abc"));
        Assert.Equal(HostKeyClassification.KnownMatch, HostKeyPolicy.Classify(known, "abc"));
        Assert.Equal(HostKeyClassification.Mismatch, HostKeyPolicy.Classify(known, "ABC"));
    }

    [Fact]
    public void KeyPathResolver_FallsBackToTheSameNameUnderDotSsh()
    {
        var name = "welnovo-test-" + Guid.NewGuid().ToString("N");
        var ssh = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh");
        Directory.CreateDirectory(ssh);
        var inSsh = Path.Combine(ssh, name);
        File.WriteAllText(inSsh, "key");
        try
        {
            Assert.Equal(inSsh, KeyPathResolver.Resolve(@"C:\Users\someone\.ssh\" + name));
            Assert.Equal("/nowhere/other-" + name, KeyPathResolver.Resolve("/nowhere/other-" + name));
        }
        finally
        {
            File.Delete(inSsh);
        }
    }
}
