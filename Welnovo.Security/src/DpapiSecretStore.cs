using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Welnovo.Security;

/// <summary>
/// Windows secret backend using DPAPI (<see cref="ProtectedData"/>): ciphertext bound to the current
/// Windows user. Secrets live in a single JSON file under the user profile; no Credential Manager
/// dependency (keeps the build simple and the intent transparent).
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class DpapiSecretStore : ISecretStore
{
    private readonly string _service;

    public DpapiSecretStore(string service) => _service = service;

    public bool Available => true;

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Welnovo", "commander-secrets.json");

    /// <summary>
    /// Any missing, unreadable or malformed file yields an empty map, so a corrupt file reads as
    /// "no secrets" and the next save overwrites it.
    /// </summary>
    private static Dictionary<string, string> LoadAll()
    {
        try
        {
            if (!File.Exists(FilePath))
                return new Dictionary<string, string>();
            return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new();
        }
        catch
        {
            return new Dictionary<string, string>();
        }
    }

    /// <summary>False when the file could not be written.</summary>
    private static bool SaveAll(Dictionary<string, string> all)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Only the DPAPI-wrapped base64 values reach disk; the account names are written in
            // clear.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }));
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Read-modify-write of the whole file without locking, so two concurrent writers can drop each
    /// other's entries.
    /// </summary>
    public bool Set(string account, string secret)
    {
        try
        {
            byte[] plain = Encoding.UTF8.GetBytes(secret);
            // CurrentUser scope means only the same Windows user can unprotect; another account or
            // machine gets an exception, which Get turns into null.
            byte[] wrapped = ProtectedData.Protect(plain, optionalEntropy: null, DataProtectionScope.CurrentUser);
            Dictionary<string, string> all = LoadAll();
            // Overwrites any previous value for the same account.
            all[account] = Convert.ToBase64String(wrapped);
            // True only once the file is written.
            return SaveAll(all);
        }
        catch
        {
            return false;
        }
    }

    public string? Get(string account)
    {
        // Reloads the file on every call; nothing is cached between calls.
        if (!LoadAll().TryGetValue(account, out string? b64))
            return null;
        try
        {
            byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(b64), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch
        {
            return null;
        }
    }

    public void Delete(string account)
    {
        var all = LoadAll();
        // Only rewrites the file when the account actually existed.
        if (all.Remove(account))
            SaveAll(all);
    }
}
