// Stand-in for SIPSorcery (SIPSorcery.Net): the session description that VoIPMediaSession builds,
// with only the fields SoldeRio touches, named as in SIPSorcery.
using System.Net;

namespace SIPSorcery.Net;

public class SDP
{
    public string Username = "-";
    public string? AddressOrHost;
    public string SessionName = "sipsorcery";
    public SDPConnectionInformation? Connection;
    public List<SDPMediaAnnouncement> Media = [];
    public List<string> ExtraSessionAttributes = [];

    public SDP(IPAddress address) => AddressOrHost = address.ToString();
}

public class SDPConnectionInformation(IPAddress connectionAddress)
{
    public string ConnectionAddress = connectionAddress.ToString();
}

public class SDPMediaAnnouncement
{
    public string? MediaID;
    public List<SDPSsrcAttribute> SsrcAttributes = [];
    public List<string> ExtraMediaAttributes = [];
}

/// <summary>No SSRC is ever announced here: there is no RTP stream.</summary>
public class SDPSsrcAttribute;
