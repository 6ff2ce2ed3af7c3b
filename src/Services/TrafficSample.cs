namespace Belvozo.Services;

/// <summary>Bytes one process exchanged with one remote endpoint during one monitor tick.</summary>
public sealed class TrafficSample
{
    public int Pid;
    public long BytesIn;
    public long BytesOut;
    public int RemotePort;
    public string RemoteAddress = "";
}

/// <summary>One outbound connect seen by the monitor.</summary>
public sealed class ConnectEvent
{
    public int Pid;
    public int RemotePort;
    public bool Tcp;
    public string RemoteAddress = "";
}
