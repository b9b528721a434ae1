/*
 * Runs one-off remote commands, streams their output line by line, and uploads files over SFTP,
 * each over a fresh connection that may pass through nested jump hosts. Every operation records
 * what it opens (jump clients, forwarded ports, the final client, the command) in one list and
 * disposes it in reverse order at the end, so a connection closes before the tunnel it rides on.
 * ConnectChain and SetupJump recurse through JumpHost options, and BuildConnectionInfo assembles
 * the authentication methods and proxy. VerifyHostKey trusts a key only when it is classified as a
 * known match, with no prompt. Errors raised while working come back as a CommandResult or an
 * error string rather than as exceptions.
 */
using System.Threading;
using Renci.SshNet;
using Renci.SshNet.Common;
using Welnovo.Core;

namespace Welnovo.Connectivity;

public sealed class SshCommandRunner
{
    /// <summary>
    /// May be null, in which case VerifyHostKey passes a null stored entry to
    /// HostKeyPolicy.Classify.
    /// </summary>
    private readonly IKnownHostsStore? _knownHosts;
    public SshCommandRunner(IKnownHostsStore? knownHosts = null) { _knownHosts = knownHosts; }

    /// <summary>
    /// Runs the command to completion on a thread-pool thread and reports exit status, stdout and
    /// stderr; success means exit status 0.
    /// </summary>
    public Task<CommandResult> RunAsync(SshConnectionOptions o, string command, TimeSpan timeout, CancellationToken ct = default)
        => Task.Run(() =>
        {
            // Filled in connection order by ConnectChain; the finally block disposes it
            // last-first.
            var disposables = new List<IDisposable>();
            try
            {
                var client = ConnectChain(o, disposables);
                using var cmd = client.CreateCommand(command);
                cmd.CommandTimeout = timeout;
                // The token also stops a command that is already running.
                cmd.ExecuteAsync(ct).GetAwaiter().GetResult();
                var stdoutText = cmd.Result;
                // A missing exit status is reported as -1, which also makes the result
                // unsuccessful.
                var exit = cmd.ExitStatus ?? -1;
                return new CommandResult(exit == 0, exit, stdoutText ?? string.Empty, cmd.Error ?? string.Empty);
            }
            catch (Exception ex)
            {
                // Any exception while connecting, authenticating or running ends here, so callers
                // get a failed result with the message instead of a thrown exception.
                return new CommandResult(false, -1, string.Empty, string.Empty, ex.Message);
            }
            finally
            {
                // Dispose errors are swallowed so one failing object does not keep the rest of the
                // chain open.
                for (var i = disposables.Count - 1; i >= 0; i--)
                    try { disposables[i].Dispose(); } catch { }
            }
        }, ct);

    /// <summary>
    /// Neblokující streaming — vrací IDisposable stoppere, NEBLOKUJE UI.
    /// onLine se volá z background threadu (caller si invokne na UI thread).
    /// onEnded se volá když se stream dorazí (nebo jeho zastavíní).
    /// </summary>
    public IDisposable Stream(
        SshConnectionOptions o, string command,
        Action<string> onLine, Action<string?> onEnded)
    {
        // Cancelled only by the returned stopper's Dispose; the loop below checks it between
        // lines.
        var cts = new CancellationTokenSource();
        var chain = new List<IDisposable>();
        // The stopper shares the chain list with the background task, so the caller can tear down
        // connections that the task is still using.
        var stopper = new StreamStopper(cts, chain);

        // The task is not awaited or returned; the caller learns of the end only through onEnded.
        Task.Run(() =>
        {
            string? error = null;
            try
            {
                var client = ConnectChain(o, chain);
                using var cmd = client.CreateCommand(command);
                // Disposing the command is what releases a ReadLine waiting for its output.
                lock (chain) chain.Add(cmd);
                // No timeout: the command runs until it finishes remotely or the stopper is
                // disposed.
                cmd.CommandTimeout = Timeout.InfiniteTimeSpan;
                var asyncResult = cmd.BeginExecute();
                using var reader = new StreamReader(cmd.OutputStream);

                while (!cts.IsCancellationRequested)
                {
                    var line = reader.ReadLine();
                    if (line == null)
                    {
                        // A null line counts as no output yet: if the command has finished the
                        // loop ends, otherwise it waits 50 ms and reads again.
                        if (asyncResult.IsCompleted) break;
                        Thread.Sleep(50);
                        continue;
                    }
                    onLine(line);
                }
                // stderr is reported only for a command that finished, so a stream stopped by the
                // caller ends with a null error.
                if (asyncResult.IsCompleted)
                {
                    if (!string.IsNullOrEmpty(cmd.Error)) error = cmd.Error;
                }
            }
            catch (Exception ex) when (!cts.IsCancellationRequested)
            {
                error = ex.Message;
            }
            catch
            {
                // silent ignore cancelled
            }
            finally
            {
                // Connections are closed before onEnded runs, so the callback never sees a live
                // session; the finally runs once per started task.
                stopper.DisposeChain();
                onEnded(error);
            }
        });

        // Disposing this cancels and tears down the chain; the task's own DisposeChain afterwards
        // finds the list already cleared.
        return stopper;
    }

    /// <summary>
    /// Async streaming — na rozdíl od Stream NEVRACÍ hned, ale čeká
    /// do dokončení. Vrací CommandResult s exit kódem a stderr; stdout jde
    /// přes line callback, který je volán z background threadu.
    /// </summary>
    public Task<CommandResult> StreamAsync(
        SshConnectionOptions o,
        string command,
        Action<string> onLine,
        TimeSpan timeout,
        CancellationToken ct = default)
        => Task.Run(() =>
        {
            var chain = new List<IDisposable>();
            // On cancellation the chain is disposed from the registering thread, which releases a
            // blocked ReadLine; the lock keeps this from racing with additions to the list.
            using var reg = ct.Register(() =>
            {
                lock (chain)
                {
                    for (var i = chain.Count - 1; i >= 0; i--)
                        try { chain[i].Dispose(); } catch { }
                }
            });
            try
            {
                var client = ConnectChain(o, chain);
                using var cmd = client.CreateCommand(command);
                // Disposing the command is what releases a ReadLine waiting for its output.
                lock (chain) chain.Add(cmd);
                // Unlike Stream, the command is bounded by the caller's timeout.
                cmd.CommandTimeout = timeout;
                var asyncResult = cmd.BeginExecute();
                using var reader = new StreamReader(cmd.OutputStream);

                while (!ct.IsCancellationRequested)
                {
                    var line = reader.ReadLine();
                    if (line == null)
                    {
                        if (asyncResult.IsCompleted) break;
                        Thread.Sleep(30);
                        continue;
                    }
                    onLine(line);
                }

                // EndExecute is called only once execution has completed.
                if (asyncResult.IsCompleted)
                    cmd.EndExecute(asyncResult);

                if (!ct.IsCancellationRequested)
                {
                    // Drains what is left in the output stream plus cmd.Result and splits on CR
                    // and LF, dropping empty pieces; for example "a\r\nb" yields "a" and "b".
                    // Skipped when cancelled.
                    var rest = reader.ReadToEnd() + cmd.Result;
                    if (rest.Length > 0)
                    {
                        foreach (var rl in rest.Split('\n', '\r'))
                            if (rl.Length > 0) onLine(rl);
                    }
                }

                // stdout is left empty in the result because every line has already gone to
                // onLine.
                var exitCode = cmd.ExitStatus ?? -1;
                return new CommandResult(exitCode == 0, exitCode, string.Empty,
                    cmd.Error ?? string.Empty);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                return new CommandResult(false, -1, string.Empty, string.Empty, ex.Message);
            }
            catch
            {
                // Exceptions thrown after cancellation, typically from the chain being disposed
                // under the reader, are reported as "cancelled".
                return new CommandResult(false, -1, string.Empty, string.Empty, "cancelled");
            }
            finally
            {
                lock (chain)
                {
                    for (var i = chain.Count - 1; i >= 0; i--)
                        try { chain[i].Dispose(); } catch { }
                }
            }
        }, ct);

    /// <summary>
    /// Returns null on success or the exception message on failure; progress receives a fraction
    /// from 0 to 1.
    /// </summary>
    public Task<string?> UploadAsync(
        SshConnectionOptions o,
        string localPath,
        string remoteTempPath,
        Action<double>? progress,
        CancellationToken ct)
        => Task.Run(() =>
        {
            var chain = new List<IDisposable>();
            using var reg = ct.Register(() =>
            {
                lock (chain)
                {
                    for (var i = chain.Count - 1; i >= 0; i--)
                        try { chain[i].Dispose(); } catch { }
                }
            });
            try
            {
                // SFTP needs its own client type, so the jump tunnel is set up here directly
                // instead of through ConnectChain.
                var (host, port) = SetupJump(o, chain);
                var info = BuildConnectionInfo(o, host, port);
                using var sftp = new SftpClient(info);
                // Subscribed before Connect so the host key check runs during the handshake.
                sftp.HostKeyReceived += (_, e) => VerifyHostKey(o, e);
                sftp.Connect();
                lock (chain) chain.Add(sftp);

                using var fs = File.OpenRead(localPath);
                var total = fs.Length;

                sftp.UploadFile(fs, remoteTempPath, uploaded =>
                {
                    // For example 512 of 2048 bytes reports 0.25; an empty file reports 1.0, and
                    // values are capped at 1.0.
                    var pct = total > 0 ? Math.Min(1.0, (double)uploaded / total) : 1.0;
                    progress?.Invoke(pct);
                });
                return null;
            }
            catch (Exception ex) { return ex.Message; }
            finally
            {
                lock (chain)
                {
                    for (var i = chain.Count - 1; i >= 0; i--)
                        try { chain[i].Dispose(); } catch { }
                }
            }
        }, ct);

    /// <summary>
    /// For a target with a jump host the chain ends up holding the jump client, the forwarded port
    /// and then this client, so disposal closes them in the opposite order.
    /// </summary>
    private SshClient ConnectChain(SshConnectionOptions o, List<IDisposable> chain)
    {
        var (host, port) = SetupJump(o, chain);
        var info = BuildConnectionInfo(o, host, port);
        var client = new SshClient(info);
        // The check uses o.Host and o.Port, so a tunnelled target is looked up under its real
        // address rather than 127.0.0.1.
        client.HostKeyReceived += (_, e) => VerifyHostKey(o, e);
        // Zero or a negative value leaves keep-alive off.
        if (o.KeepAliveSeconds > 0)
            client.KeepAliveInterval = TimeSpan.FromSeconds(o.KeepAliveSeconds);
        client.Connect();
        lock (chain) chain.Add(client);
        return client;
    }

    private (string host, int port) SetupJump(SshConnectionOptions o, List<IDisposable> chain)
    {
        var host = o.Host;
        var port = o.Port;
        if (o.JumpHost is { } jump)
        {
            var jumpClient = ConnectChain(jump, chain);
            // Port 0 lets the system pick a free local port; BoundPort holds the chosen one after
            // Start.
            var forward = new ForwardedPortLocal("127.0.0.1", 0, o.Host, (uint)o.Port);
            jumpClient.AddForwardedPort(forward);
            forward.Start();
            host = "127.0.0.1";
            port = (int)forward.BoundPort;
            // Added after the jump client, so it is disposed before that client.
            lock (chain) chain.Add(forward);
        }
        return (host, port);
    }

    private void VerifyHostKey(SshConnectionOptions o, HostKeyEventArgs e)
    {
        var stored = _knownHosts?.Find(o.Host, o.Port, e.HostKeyName);
        var cls = HostKeyPolicy.Classify(stored, e.FingerPrintSHA256);
        e.CanTrust = cls == HostKeyClassification.KnownMatch;
    }
    /// <summary>
    /// Matching ignores case; null, "none" and any unknown value mean a direct connection.
    /// </summary>
    private static ProxyTypes ParseProxy(string? type) =>
        type?.ToLowerInvariant() switch
        {
            "socks5" => ProxyTypes.Socks5,
            "socks4" => ProxyTypes.Socks4,
            "http" => ProxyTypes.Http,
            _ => ProxyTypes.None
        };

    /// <summary>
    /// Methods are offered in the order agent, key file, password, keyboard-interactive. UseAgent
    /// with no usable agent throws instead of falling back.
    /// </summary>
    private static ConnectionInfo BuildConnectionInfo(SshConnectionOptions o, string host, int port)
    {
        var methods = new List<AuthenticationMethod>();
        if (o.UseAgent)
            methods.Add(SshAgentAuth.TryBuild(o.Username)
                ?? throw new InvalidOperationException("SSH agent (Pageant/KeePassXC) neběží nebo nemá žádný klíč."));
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
                var looksLikePassword = request.Contains("password", StringComparison.OrdinalIgnoreCase);
                // The password answers the first prompt that mentions "password", or the only
                // prompt, once per ConnectionInfo; every other prompt gets an empty answer. For
                // prompts "Password:" and "Code:" the first gets the password and the second gets
                // "".
                if (!usedPassword && o.Password != null && (looksLikePassword || e.Prompts.Count == 1))
                {
                    prompt.Response = o.Password;
                    usedPassword = true;
                }
                else
                {
                    prompt.Response = string.Empty;
                }
            }
        };
        methods.Add(keyboard);
        var proxy = ParseProxy(o.ProxyType);
        // Null proxy host or credentials are passed as empty strings.
        return proxy != ProxyTypes.None
            ? new ConnectionInfo(host, port, o.Username, proxy, o.ProxyHost ?? "", o.ProxyPort,
                o.ProxyUsername ?? "", o.ProxyPassword ?? "", methods.ToArray()) { Timeout = o.ConnectTimeout }
            : new ConnectionInfo(host, port, o.Username, methods.ToArray()) { Timeout = o.ConnectTimeout };
    }
    /// <summary>
    /// Shared between the caller and the streaming task; either side may dispose the chain, and the
    /// list is cleared so later calls do nothing.
    /// </summary>
    private sealed class StreamStopper : IDisposable
    {
        private readonly CancellationTokenSource _cts;
        private readonly List<IDisposable> _chain;
        private bool _disposed;
        public StreamStopper(CancellationTokenSource cts, List<IDisposable> chain)
        { _cts = cts; _chain = chain; }

        public void DisposeChain()
        {
            lock (_chain)
            {
                for (var i = _chain.Count - 1; i >= 0; i--)
                    try { _chain[i].Dispose(); } catch { }
                _chain.Clear();
            }
        }
        public void Dispose()
        {
            // Repeated Dispose calls return here without cancelling again.
            if (_disposed) return;
            _disposed = true;
            try { _cts.Cancel(); } catch { }
            DisposeChain();
        }
    }
}
