// Welnovo.Security in short: a password vault in the folder given on the command line, one secret
// stored and read back, and a fresh Ed25519 key pair.
using Welnovo.Security;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: SecurityExample <folder> [master-password]");
    return 1;
}

var vault = new EncryptedFileVault(Path.Combine(args[0], "vault.json"));
var password = args.Length > 1 ? args[1] : "example-master";
vault.Create(password);
vault.Lock();
Console.WriteLine($"wrong password unlocks: {vault.Unlock("not-it")}");
Console.WriteLine($"right password unlocks: {vault.Unlock(password)}");

var id = Guid.NewGuid();
vault.SetSecret(id, "key passphrase");
Console.WriteLine($"secret {id}: {vault.GetSecret(id)}");
vault.Lock();

var key = SshKeyGenerator.Generate(SshKeyType.Ed25519, "example@welnovo");
Console.WriteLine(key.PublicKeyLine);
Console.WriteLine(key.Fingerprint);
return 0;
