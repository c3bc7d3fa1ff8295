// Stand-in for SIPSorcery (SIPSorcery.SIP): only the members SoldeRio uses, with SIPSorcery's names
// and signatures. There is no SIP networking: no socket is opened and no message is sent or received.
using System.Globalization;
using System.Net;

namespace SIPSorcery.SIP;

/// <summary>
/// This stub has only sip, while SIPSorcery also has sips.
/// </summary>
public enum SIPSchemesEnum
{
    sip
}

public enum SIPMethodsEnum
{
    NONE,
    INVITE
}

/// <summary>
/// This stub has only two codes, while SIPSorcery's enum holds the full set of SIP response codes.
/// </summary>
public enum SIPResponseStatusCodesEnum
{
    Ringing = 180,
    BusyHere = 486
}

public enum SIPCallDirection
{
    Out
}

public delegate Task SIPTransportRequestAsyncDelegate(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPRequest sipRequest);

public class SIPTransport
{
    private readonly List<SIPChannel> _channels = [];

    public Func<SIPEndPoint, SIPEndPoint, SIPRequest, SIPHeader>? CustomiseRequestHeader;
    public Func<SIPEndPoint, SIPEndPoint, SIPResponse, SIPHeader>? CustomiseResponseHeader;

#pragma warning disable CS0067 // Raised for a received request; nothing is received without a SIP stack.
    public event SIPTransportRequestAsyncDelegate? SIPTransportRequestReceived;
#pragma warning restore CS0067

    public void AddSIPChannel(SIPChannel sipChannel) => _channels.Add(sipChannel);

    public void Shutdown() => _channels.Clear();
}

public abstract class SIPChannel;

/// <summary>Keeps no socket: the end point is only checked.</summary>
public class SIPUDPChannel : SIPChannel
{
    public SIPUDPChannel(IPEndPoint endPoint, bool useDualMode = false) => ArgumentNullException.ThrowIfNull(endPoint);
}

public class SIPEndPoint;

public class SIPRouteSet;

public class SIPContactHeader;

public class SIPToHeader
{
    public string? ToTag { get; set; }
}

public class SIPFromHeader
{
    public SIPURI? FromURI { get; set; }

    public string? FromTag { get; set; }
}

public class SIPHeader
{
    public SIPToHeader? To;
    public SIPFromHeader? From;
    public string? CallId;
    public string? Replaces;
    public List<SIPContactHeader> Contact = [];
    public SIPRouteSet? RecordRoutes;
    public List<string> UnknownHeaders = [];
    public string? Server;
    public string? UserAgent;
    internal SIPMethodsEnum CSeqMethod;
}

public class SIPRequest
{
    public SIPMethodsEnum Method;
    public SIPHeader Header = new();
    public string Body = string.Empty;
}

public class SIPResponse(SIPResponseStatusCodesEnum responseStatus, string reasonPhrase)
{
    /// <summary>
    /// This is internal here, while in SIPSorcery Status is a public property.
    /// </summary>
    internal readonly SIPResponseStatusCodesEnum Status = responseStatus;

    public SIPHeader Header = new();
    public string Body = string.Empty;

    public string ShortDescription => $"{Header.CSeqMethod} {(int)Status} {reasonPhrase}";
}

public class SIPURI
{
    private readonly SIPSchemesEnum _scheme;
    /// <summary>
    /// Scheme and host stay private here, while SIPSorcery exposes them as the public Scheme and
    /// Host properties.
    /// </summary>
    private readonly string _host;

    public SIPURI(SIPSchemesEnum scheme, IPAddress address, int port)
    {
        _scheme = scheme;
        var host = address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? $"[{address}]" : address.ToString();
        _host = port > 0 ? $"{host}:{port}" : host;
    }

    private SIPURI(string? user, string host) => (User, _host) = (user, host);

    public string? User { get; set; }

    /// <summary>
    /// Parses "[sip:][user@]host[:port]"; URI parameters and headers after ';' or '?' are dropped.
    /// A missing or malformed host, or a port outside 1 to 65535, throws a FormatException.
    /// </summary>
    public static SIPURI ParseSIPURIRelaxed(string partialURI)
    {
        var text = partialURI.Trim();
        if (text.StartsWith("sip:", StringComparison.OrdinalIgnoreCase)) text = text[4..];
        // This stub cuts off URI parameters and headers, while SIPSorcery keeps them in the URI's
        // Parameters and Headers.
        text = text.Split(';', '?')[0];
        var at = text.LastIndexOf('@');
        var host = text[(at + 1)..];
        var end = host.StartsWith('[') ? host.IndexOf(']') + 1 : host.IndexOf(':') is >= 0 and var colon ? colon : host.Length;
        var port = host[Math.Max(end, 0)..];
        if (end <= 0 || host[..end] is "[]" || host[..end].Any(char.IsWhiteSpace)
            || port.Length > 0 && !(port[0] == ':' && int.TryParse(port[1..], NumberStyles.None, CultureInfo.InvariantCulture, out var number) && number is > 0 and <= 65535))
            throw new FormatException($"'{partialURI}' is not a SIP URI.");
        return new SIPURI(at > 0 ? text[..at] : null, host);
    }

    public override string ToString() => $"{_scheme}:{(User is null ? "" : User + "@")}{_host}";
}

public class SIPDialogue
{
    public string? CallId { get; set; }

    public string? LocalTag { get; set; }

    public string? RemoteTag { get; set; }

    public SIPURI? RemoteTarget { get; set; }

    public SIPEndPoint? RemoteSIPEndPoint { get; set; }

    public SIPRouteSet? RouteSet { get; set; }
}
