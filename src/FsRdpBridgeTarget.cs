namespace SoldeRio;

/// <summary>
/// The FSRdp room that the call parties are switched into: the server's main (signalling) port, its
/// media port, the normalized room id, the PIN (null without one) and the name of the person bridging.
/// </summary>
internal sealed class FsRdpBridgeTarget(string host, int port, int mediaPort, string roomId, string? pin, string name)
{
    public string ServerHost { get; } = host;
    public int MainPort { get; } = port;
    public int MediaPort { get; } = mediaPort;
    public string RoomId { get; } = roomId;
    public string? Pin { get; } = pin;

    /// <summary>Added to each party's name in the room, as "Party (NameSuffix)".</summary>
    public string NameSuffix { get; } = name;
}
