using System.Linq;
using Renci.SshNet;
using SshNet.Agent;

namespace Welnovo.Connectivity;

/// <summary>
/// Builds SSH agent authentication via SshNet.Agent: Windows=Pageant
/// (PuTTY pageant.exe, also KeePassXC and 1Password when pageant emulation is on),
/// Linux=ssh-agent. Used by SFTP and SSH paths (both use Renci.SshNet).
/// </summary>
internal static class SshAgentAuth
{
    /// <summary>
    /// Returns null when the agent is not running, fails, or holds no keys, so the caller can
    /// report one clear reason.
    /// </summary>
    public static AuthenticationMethod? TryBuild(string username)
    {
        try
        {
            var agent = System.OperatingSystem.IsWindows()
                ? new Pageant()
                : new SshAgent();
            // Only identities usable as private key sources are kept; the rest are dropped.
            var keys = agent.RequestIdentities().OfType<IPrivateKeySource>().ToArray();
            return keys.Length == 0 ? null : new PrivateKeyAuthenticationMethod(username, keys);
        }
        catch
        {
            // agent not running/not available → caller fails with a clear reason
            return null;
        }
    }
}
