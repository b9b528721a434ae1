namespace Welnovo.Core;

/// <summary>
/// An interactive terminal connection: raw output chunks in, keystrokes out.
/// </summary>
public interface ITerminalSession : IDisposable
{
    event Action<byte[]>? OutputReceived;
    event Action<Exception>? Error;
    event Action<bool>? Closed;

    bool IsConnected { get; }

    void Send(ReadOnlyMemory<byte> data);

    void Resize(uint cols, uint rows);
}
