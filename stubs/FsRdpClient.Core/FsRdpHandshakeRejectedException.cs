// Stand-in for the FSRdp client library (FsRdpClient.Core.Connection): a room server's refusal of a join.
namespace FsRdpClient.Core.Connection;

public sealed class FsRdpHandshakeRejectedException(string action, string? serverMessage)
    : Exception(string.IsNullOrWhiteSpace(serverMessage)
        ? "Der FSRdp-Server lehnt ab (" + action + ")."
        : serverMessage + " (" + action + ")")
{
    /// <summary>The server's action code, e.g. ROOM_PIN_INVALID or CAPACITY_ERROR.</summary>
    public string Action { get; } = action;

    public string? ServerMessage { get; } = serverMessage;
}
