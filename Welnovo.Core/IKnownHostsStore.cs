using Welnovo.Core.Model;

namespace Welnovo.Core;

/// <summary>
/// The caller's store of trusted host keys; SSH sessions look keys up here and add the ones the
/// user chooses to remember.
/// </summary>
public interface IKnownHostsStore
{
    KnownHost? Find(string host, int port, string keyAlgorithm);

    void Upsert(KnownHost host);
}
