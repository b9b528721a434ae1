// Welnovo.Connectivity in short: list the home folder over SFTP, then run one command in an
// interactive SSH shell and print what comes back.
using System.Text;
using Welnovo.Connectivity;

if (args.Length < 4)
{
    Console.Error.WriteLine("usage: ConnectivityExample <host> <port> <user> <password>");
    return 1;
}

var options = new SshConnectionOptions
{
    Host = args[0], Port = int.Parse(args[1]), Username = args[2], Password = args[3],
};

// The example keeps no known-hosts store: it shows each host key and trusts it once.
HostKeyPromptResult TrustOnce(HostKeyPrompt key)
{
    Console.WriteLine($"host key {key.KeyAlgorithm} SHA256:{key.FingerprintSha256} (trusted once)");
    return HostKeyPromptResult.TrustOnce;
}

using (var sftp = new SftpSession { OnVerifyHostKey = TrustOnce })
{
    await sftp.ConnectAsync(options);
    var home = sftp.HomeDirectory();
    Console.WriteLine($"SFTP {home}:");
    foreach (var e in await sftp.ListDirectoryAsync(home))
        Console.WriteLine($"  {e.Permissions} {e.Size,10} {e.LastModified:yyyy-MM-dd HH:mm} {e.Name}");
}

var closed = new TaskCompletionSource();
using var shell = new SshShellSession { OnVerifyHostKey = TrustOnce };
shell.OutputReceived += bytes => Console.Write(Encoding.UTF8.GetString(bytes));
shell.Closed += _ => closed.TrySetResult();
shell.Connect(options, 100, 30);
shell.Send(Encoding.UTF8.GetBytes("uname -a; exit\n"));
await closed.Task.WaitAsync(TimeSpan.FromSeconds(20));
return 0;
