namespace Welnovo.Core.Model;

public enum ForwardType { Local, Remote, Dynamic }

/// <summary>
/// One port forward of a connection; ForwardManager tracks running forwards by Id.
/// </summary>
public sealed class PortForwardRule
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public ForwardType Type { get; set; }
    public int LocalPort { get; set; }
    public string RemoteHost { get; set; } = string.Empty;
    public int RemotePort { get; set; }
    public bool AutoStart { get; set; }
}
