using System;
using System.IO;

namespace Welnovo.Connectivity
{
    /// <summary>
    /// Resolves a private-key path stored on a saved connection into a path that actually
    /// exists on <b>this</b> computer, so one profile can be used on machines where the
    /// same key file lives in the user's ~/.ssh folder instead of the stored location.
    /// </summary>
    public static class KeyPathResolver
    {
        /// <summary>
        /// Return a usable key path: the given path if it exists, otherwise — when the path
        /// ends in a filename under any directory — the equivalent file under the current
        /// user's ~/.ssh folder. Returns the original path unchanged if nothing better is
        /// found (so the caller still surfaces a normal "key file not found" error).
        /// </summary>
        public static string Resolve(string path)
        {
            // Null or blank paths are returned as given, so no lookup is attempted.
            if (string.IsNullOrWhiteSpace(path)) return path;
            // A path that already exists always wins over the ~/.ssh fallback.
            if (File.Exists(path)) return path;

            // Split into directory + filename using either separator (paths may be UNC or
            // Windows-style and may have been typed by the user).
            var normalized = path.Replace('\\', '/').TrimEnd('/');
            var slash = normalized.LastIndexOf('/');
            var name = slash >= 0 ? normalized[(slash + 1)..] : normalized;
            // A path made only of separators leaves no name to look up.
            if (string.IsNullOrEmpty(name)) return path;

            // Only the bare file name is kept; subfolders of the stored path are not recreated
            // under ~/.ssh.
            var ssh = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh", name);
            if (File.Exists(ssh)) return ssh;

            return path;
        }
    }
}
