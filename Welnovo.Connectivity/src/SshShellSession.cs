/*
 * Holds the settings for an SSH connection and runs an interactive shell session that moves
 * terminal bytes both ways. Connect builds the client through any nested jump hosts, opens a
 * terminal-sized shell stream, and starts a background thread that raises OutputReceived for each
 * chunk read, while Send and Resize act on the same stream from the caller's side. Host keys that
 * are not a known match go to OnVerifyHostKey, and keyboard-interactive prompts other than the
 * password go to OnKeyboardPrompt. Dispose stops the reader, closes shell and client, then tears
 * down the jump tunnels.
 */
using Renci.SshNet;
using Renci.SshNet.Common;
using Welnovo.Core;
using Welnovo.Core.Model;

namespace Welnovo.Connectivity;

/// <summary>
/// Init-only settings; defaults are port 22, a 15-second connect timeout, 30-second keep-alive and
/// proxy port 1080.
/// </summary>
public sealed class SshConnectionOptions
{
    public required string Host { get; init; }
    public int Port { get; init; } = 22;
    public required string Username { get; init; }
    public string? Password { get; init; }
    public string? PrivateKeyPath { get; init; }
    public string? PrivateKeyPassphrase { get; init; }
    public bool UseAgent { get; init; }
    /// <summary>
    /// Can nest: each jump host is connected first and the next hop is reached through a local
    /// forwarded port on it.
    /// </summary>
    public SshConnectionOptions? JumpHost { get; init; }
    public bool Compression { get; init; }
    public string? ExecuteOnConnect { get; init; }
    public string TerminalName { get; init; } = "xterm-256color";
    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Zero or a negative value disables keep-alive.
    /// </summary>
    public int KeepAliveSeconds { get; init; } = 30;
    /// <summary>"none", "http", "socks4", "socks5"</summary>
    public string? ProxyType { get; init; }
    public string? ProxyHost { get; init; }
    public int ProxyPort { get; init; } = 1080;
    public string? ProxyUsername { get; init; }
    public string? ProxyPassword { get; init; }
}

/// <summary>
/// Echo is the prompt's IsEchoed flag, telling the handler whether the answer may be shown as
/// typed.
/// </summary>
public sealed record KeyboardPrompt(string Instruction, string Prompt, bool Echo);

public sealed class SshShellSession : ITerminalSession
{
    private readonly IKnownHostsStore? _knownHosts;
    private SshClient? _client;
    private ShellStream? _shell;
    private Thread? _readThread;
    /// <summary>
    /// Volatile because the read thread polls it while Dispose clears it from another thread.
    /// </summary>
    private volatile bool _running;

    public event Action<byte[]>? OutputReceived;
    public event Action<Exception>? Error;
    public event Action<bool>? Closed;
    public Func<HostKeyPrompt, HostKeyPromptResult>? OnVerifyHostKey { get; set; }
    public Func<KeyboardPrompt, string>? OnKeyboardPrompt { get; set; }

    /// <summary>
    /// Each hop adds its forwarded port and then its jump client; the final target client is kept
    /// in _client instead.
    /// </summary>
    private readonly List<IDisposable> _jumpChain = new();

    public SshShellSession(IKnownHostsStore? knownHosts = null)
    { _knownHosts = knownHosts; }

    public bool IsConnected => _client?.IsConnected ?? false;
    public SshClient? Client => _client;

    public void Connect(SshConnectionOptions o, uint cols, uint rows)
    {
        _client = ConnectChain(o);
        // xterm-256color gives the remote shell real color + cursor support —
        // this is what makes the prompt/autocomplete (reverse-i-search, syntax
        // coloring) actually work instead of echoing raw control bytes.
        _shell = _client.CreateShellStream(o.TerminalName, cols, rows, 0, 0, 4096);
        _running = true;
        // A background thread, so an open session does not keep the process alive.
        _readThread = new Thread(ReadLoop) { IsBackground = true, Name = "ssh-read" };
        _readThread.Start();
    }

    private SshClient ConnectChain(SshConnectionOptions o)
    {
        // Replaced by the local tunnel endpoint when a jump host is configured.
        string host = o.Host; int port = o.Port;

        if (o.JumpHost is { } jump)
        {
            // Open outer jump client; then forward local port to target.
            var jumpClient = ConnectChain(jump);
            var forward = new ForwardedPortLocal("127.0.0.1", 0, o.Host, (uint)o.Port);
            jumpClient.AddForwardedPort(forward);
            forward.Start();
            host = "127.0.0.1";
            port = (int)forward.BoundPort;
            _jumpChain.Add(forward);
            _jumpChain.Add(jumpClient);
        }

        var info = BuildConnectionInfo(o, host, port);
        var client = new SshClient(info);
        if (o.KeepAliveSeconds > 0)
            client.KeepAliveInterval = TimeSpan.FromSeconds(o.KeepAliveSeconds);
        // Looks up the stored key under o.Host and o.Port, not the tunnel address.
        client.HostKeyReceived += (_, e) => VerifyHostKey(o, e);
        // A failed connect disposes the new client before rethrowing; jump hops already connected
        // stay in _jumpChain until Dispose.
        try { client.Connect(); }
        catch { client.Dispose(); throw; }
        return client;
    }

    private static ProxyTypes ParseProxy(string? type) =>
        type?.ToLowerInvariant() switch
        {
            "socks5" => ProxyTypes.Socks5,
            "socks4" => ProxyTypes.Socks4,
            "http" => ProxyTypes.Http,
            _ => ProxyTypes.None
        };

    private ConnectionInfo BuildConnectionInfo(SshConnectionOptions o, string host, int port)
    {
        var methods = new List<AuthenticationMethod>();

        if (o.UseAgent)
        {
            var agentMethod = SshAgentAuth.TryBuild(o.Username);
            methods.Add(agentMethod
                ?? throw new InvalidOperationException("SSH agent (Pageant/KeePassXC) neběží nebo nemá žádný klíč."));
        }

        // Explicit key file.
        if (!string.IsNullOrEmpty(o.PrivateKeyPath))
        {
            var resolvedPath = KeyPathResolver.Resolve(o.PrivateKeyPath);
            var keyFile = string.IsNullOrEmpty(o.PrivateKeyPassphrase)
                ? new PrivateKeyFile(resolvedPath)
                : new PrivateKeyFile(resolvedPath, o.PrivateKeyPassphrase);
            methods.Add(new PrivateKeyAuthenticationMethod(o.Username, keyFile));
        }

        if (o.Password != null)
            methods.Add(new PasswordAuthenticationMethod(o.Username, o.Password));

        var keyboard = new KeyboardInteractiveAuthenticationMethod(o.Username);
        var usedPassword = false;
        keyboard.AuthenticationPrompt += (_, e) =>
        {
            foreach (var prompt in e.Prompts)
            {
                var request = prompt.Request ?? string.Empty;
                var isPasswordPrompt = request.Contains("password", StringComparison.OrdinalIgnoreCase);

                if (!usedPassword && o.Password != null && (isPasswordPrompt || e.Prompts.Count == 1))
                {
                    prompt.Response = o.Password;
                    usedPassword = true;
                    continue;
                }

                // Prompts not answered by the password go to OnKeyboardPrompt; without a handler,
                // or when it returns null, the answer is an empty string.
                var response = OnKeyboardPrompt?.Invoke(new KeyboardPrompt(
                    e.Instruction ?? string.Empty, request, prompt.IsEchoed));
                prompt.Response = response ?? string.Empty;
            }
        };
        methods.Add(keyboard);

        var proxyType = ParseProxy(o.ProxyType);
        ConnectionInfo info = proxyType != ProxyTypes.None
            ? new ConnectionInfo(host, port, o.Username,
                proxyType, o.ProxyHost ?? "", o.ProxyPort,
                o.ProxyUsername ?? "", o.ProxyPassword ?? "",
                methods.ToArray())
                { Timeout = o.ConnectTimeout }
            : new ConnectionInfo(host, port, o.Username, methods.ToArray())
                { Timeout = o.ConnectTimeout };

        if (o.Compression && info.CompressionAlgorithms.ContainsKey("zlib@openssh.com")
            && info.CompressionAlgorithms.TryGetValue("none", out var noneAlgo))
        {
            // Swap preference so zlib is negotiated first when both sides support it.
            info.CompressionAlgorithms.Remove("none");
            info.CompressionAlgorithms["none"] = noneAlgo;
        }
        return info;
    }

    /// <summary>
    /// Each read is copied into a fresh array because the buffer is reused, so handlers may keep
    /// the chunk. Closed is raised once, with true when the loop ends without an exception.
    /// </summary>
    private void ReadLoop()
    {
        var buffer = new byte[4096];
        var normalEof = false;
        try
        {
            while (_running)
            {
                var stream = _shell;
                if (stream == null) break;
                var n = stream.Read(buffer, 0, buffer.Length);
                // A read of zero bytes means the shell has ended.
                if (n <= 0) break;
                var chunk = new byte[n];
                Array.Copy(buffer, chunk, n);
                OutputReceived?.Invoke(chunk);
            }
            // Also reached when the loop stops because _running was cleared or _shell became null.
            normalEof = true;
        }
        catch (Exception ex)
        {
            // A read that fails because Dispose closed the shell is not reported, and must not
            // escape the thread either.
            if (_running) Error?.Invoke(ex);
        }
        finally
        {
            Closed?.Invoke(normalEof);
        }
    }

    /// <summary>
    /// Does nothing before Connect or after Dispose; Flush pushes each keystroke out immediately.
    /// </summary>
    public void Send(ReadOnlyMemory<byte> data)
    {
        var stream = _shell;
        if (stream == null) return;
        stream.Write(data.ToArray(), 0, data.Length);
        stream.Flush();
    }

    public void Resize(uint cols, uint rows)
    {
        // No-op when no shell is open.
        _shell?.ChangeWindowSize(cols, rows, 0, 0);
    }

    /// <summary>
    /// Known matches are trusted silently. Otherwise, with no OnVerifyHostKey handler the key is
    /// rejected; with one, the handshake waits for its answer, and IsMismatch tells it whether a
    /// different key was stored.
    /// </summary>
    private void VerifyHostKey(SshConnectionOptions o, HostKeyEventArgs e)
    {
        var fingerprint = e.FingerPrintSHA256;
        var keyName = e.HostKeyName;
        var stored = _knownHosts?.Find(o.Host, o.Port, keyName);
        var classification = HostKeyPolicy.Classify(stored, fingerprint);

        if (classification == HostKeyClassification.KnownMatch)
        {
            e.CanTrust = true;
            return;
        }

        if (OnVerifyHostKey == null)
        {
            e.CanTrust = false;
            return;
        }

        var result = OnVerifyHostKey(new HostKeyPrompt
        {
            Host = o.Host,
            Port = o.Port,
            KeyAlgorithm = keyName,
            FingerprintSha256 = fingerprint,
            IsMismatch = classification == HostKeyClassification.Mismatch
        });

        switch (result)
        {
            case HostKeyPromptResult.TrustOnce:
                e.CanTrust = true;
                return;
            case HostKeyPromptResult.TrustAndRemember:
                // With no store the key is still trusted for this connection but not remembered.
                _knownHosts?.Upsert(new KnownHost
                {
                    Host = o.Host,
                    Port = o.Port,
                    KeyAlgorithm = keyName,
                    FingerprintSha256 = fingerprint
                });
                e.CanTrust = true;
                return;
            default:
                e.CanTrust = false;
                return;
        }
    }

    public void Dispose()
    {
        // Cleared first so the read error caused by closing the shell is not raised as Error.
        _running = false;
        try { _shell?.Dispose(); } catch { }
        try { _client?.Dispose(); } catch { }

        // Reverse order, so later hops are disposed before earlier ones; clearing and nulling make
        // a second Dispose do nothing.
        for (int i = _jumpChain.Count - 1; i >= 0; i--)
            try { _jumpChain[i].Dispose(); } catch { }
        _jumpChain.Clear();

        _shell = null;
        _client = null;
    }
}
