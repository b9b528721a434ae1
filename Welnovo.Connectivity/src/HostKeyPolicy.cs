using Welnovo.Core.Model;

namespace Welnovo.Connectivity
{
    public enum HostKeyClassification { Unknown, KnownMatch, Mismatch }

    /// <summary>The user's answer to a host-key prompt; Reject refuses the connection.</summary>
    public enum HostKeyPromptResult { Reject, TrustOnce, TrustAndRemember }

    /// <summary>Describes a host key presented during connect.</summary>
    public sealed class HostKeyPrompt
    {
        /// <summary>
        /// Host and Port identify which stored KnownHost row the fingerprint was checked against.
        /// </summary>
        public required string Host { get; init; }
        public required int Port { get; init; }
        public required string KeyAlgorithm { get; init; }
        public required string FingerprintSha256 { get; init; }
        /// <summary>
        /// True when a stored fingerprint exists but differs from the presented one.
        /// </summary>
        public required bool IsMismatch { get; init; }
    }

    /// <summary>
    /// Resolves an incoming host key against <see cref="KnownHost"/>:
    /// no stored row -> unknown, differing fingerprint -> mismatch.
    /// Keys are matched by the SHA-256 <b>fingerprint</b> alone.
    /// </summary>
    public static class HostKeyPolicy
    {
        /// <summary>Classify an incoming fingerprint against the stored row.</summary>
        public static HostKeyClassification Classify(KnownHost? known, string incomingFingerprint)
        {
            // With no stored row the key can only be Unknown, whatever the fingerprint.
            if (known is null) return HostKeyClassification.Unknown;
            // Exact ordinal comparison: differing case or padding in the fingerprint text counts
            // as a mismatch.
            return known.FingerprintSha256 == incomingFingerprint
                ? HostKeyClassification.KnownMatch
                : HostKeyClassification.Mismatch;
        }
    }
}
