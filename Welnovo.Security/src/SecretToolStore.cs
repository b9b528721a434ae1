/*
 * Stores, reads and clears secrets by running secret-tool, one short-lived process per call, keyed
 * by the service name fixed at construction plus the account. Available probes for the tool once
 * through which and caches the answer; the public methods bail out with false, null or nothing
 * while it is false. Secrets move only through the child's standard input and output, and any
 * exception becomes false or null.
 */
using System.Diagnostics;
using System.Runtime.Versioning;

namespace Welnovo.Security;

/// <summary>
/// Linux secret backend using libsecret's <c>secret-tool</c> CLI (GNOME Keyring / KDE Wallet via libsecret).
/// Unavailable when the tool isn't installed — callers fall back to the password-wrapped vault.
/// </summary>
[SupportedOSPlatform("linux")]
internal sealed class SecretToolStore : ISecretStore
{
    private readonly string _service;
    /// <summary>
    /// Null until Available is first read, after which the probe result is reused.
    /// </summary>
    private bool? _available;

    public SecretToolStore(string service) => _service = service;

    public bool Available
    {
        get => _available ??= Which("secret-tool");
    }

    public bool Set(string account, string secret)
    {
        if (!Available) return false;
        try
        {
            // The secret is piped through stdin (ArgumentList never takes it, so it can't leak via /proc/cmdline).
            var psi = Psi("store", "--label", _service + ": " + account, "service", _service, "account", account);
            psi.RedirectStandardInput = true;
            using Process? p = Process.Start(psi);
            if (p is null) return false;
            p.StandardInput.Write(secret);
            // Closing stdin marks the end of the secret so secret-tool can finish the store.
            p.StandardInput.Close();
            p.WaitForExit(5000);
            // If the process is still running after five seconds, reading ExitCode throws and the
            // catch returns false.
            return p.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    public string? Get(string account)
    {
        if (!Available) return null;
        try
        {
            var psi = Psi("lookup", "service", _service, "account", account);
            psi.RedirectStandardOutput = true;
            using Process? p = Process.Start(psi);
            if (p is null) return null;
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit(5000);
            // Empty output counts as absent; trailing newlines are stripped, so "abc\n" yields
            // "abc".
            return p.ExitCode == 0 && output.Length > 0 ? output.TrimEnd('\n') : null;
        }
        catch
        {
            return null;
        }
    }

    public void Delete(string account)
    {
        if (!Available) return;
        try
        {
            using Process? p = Process.Start(Psi("clear", "service", _service, "account", account));
            p?.WaitForExit(5000);
        }
        catch
        {
            // Best-effort.
        }
    }

    private static ProcessStartInfo Psi(params string[] args)
    {
        var psi = new ProcessStartInfo("secret-tool") { UseShellExecute = false };
        // Each value becomes its own argument with no shell, so an account with spaces stays one
        // argument.
        foreach (var a in args) psi.ArgumentList.Add(a);
        return psi;
    }

    private static bool Which(string exe)
    {
        try
        {
            var psi = new ProcessStartInfo("/usr/bin/which") { UseShellExecute = false, RedirectStandardOutput = true };
            psi.ArgumentList.Add(exe);
            using Process? p = Process.Start(psi);
            if (p is null) return false;
            // Output is read and discarded; only the exit code decides availability.
            p.StandardOutput.ReadToEnd();
            p.WaitForExit(3000);
            return p.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }
}
