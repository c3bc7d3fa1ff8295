/*
 * Describes a SIP account and the three router profiles it can target, and turns that account into
 * SIPSorcery registration and outgoing-call objects. SipAccount derives its domain through
 * SipRouterProfiles.GetHost, and both factory methods combine that host-only domain with the raw
 * server string. Every profile switch uses FritzBox as its fallback arm, so unrecognised stored
 * text parses to FritzBox and gets its default server and German wording. The call history enums,
 * the invitation choice and the room audio interface are declared alongside without logic of their
 * own.
 */
using System;
using System.Net;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;

namespace SoldeRio;

internal enum SipRouterProfile
{
    FritzBox,
    Speedport,
    Provider
}

internal enum CallHistoryDirection
{
    Incoming,
    Outgoing
}

internal enum CallHistoryResult
{
    InProgress,
    Completed,
    Missed,
    Rejected,
    Failed,
    Cancelled
}

internal enum FsRdpInvitationChoice
{
    None,
    Client,
    Browser
}

internal interface IRoomAudioPort
{
    void SubmitPhoneFrame(short[] frame);

    short[] TakeRoomFrame();
}

/// <summary>
/// Username, AuthUsername and Server are held as typed; trimming happens only in the derived
/// properties below.
/// </summary>
internal sealed record SipAccount(SipRouterProfile Profile, string Server, string Username, string AuthUsername, string Password)
{
    /// <summary>
    /// A blank auth name falls back to Username untrimmed; a filled one is trimmed, so " 620 "
    /// becomes "620".
    /// </summary>
    public string EffectiveAuthUsername =>
        string.IsNullOrWhiteSpace(AuthUsername) ? Username : AuthUsername.Trim();

    /// <summary>
    /// Host-only form of Server used in the AOR and From URIs, e.g.
    /// "sip:fritz.box:5060;transport=udp" gives "fritz.box".
    /// </summary>
    public string Domain => SipRouterProfiles.GetHost(Server);
}

internal static class SipRouterProfiles
{
    private const string FritzBoxValue = "FritzBox";
    private const string SpeedportValue = "Speedport";
    private const string ProviderValue = "Provider";

    /// <summary>
    /// Matching is exact and case-sensitive: null, empty, "speedport" or any other text maps to
    /// FritzBox, which ToRegistryValue writes back as "FritzBox", so the two round-trip.
    /// </summary>
    public static SipRouterProfile Parse(string? value) => value switch
    {
        SpeedportValue => SipRouterProfile.Speedport,
        ProviderValue => SipRouterProfile.Provider,
        _ => SipRouterProfile.FritzBox
    };

    public static string ToRegistryValue(SipRouterProfile profile) => profile switch
    {
        SipRouterProfile.Speedport => SpeedportValue,
        SipRouterProfile.Provider => ProviderValue,
        _ => FritzBoxValue
    };

    public static string DefaultServer(SipRouterProfile profile) => profile switch
    {
        SipRouterProfile.Speedport => "speedport.ip",
        SipRouterProfile.Provider => "tel.t-online.de",
        _ => "fritz.box"
    };

    public static string DisplayName(SipRouterProfile profile) => profile switch
    {
        SipRouterProfile.Speedport => "Speedport",
        SipRouterProfile.Provider => "SIP-Server",
        _ => "FRITZ!Box"
    };

    public static string WindowTitleSuffix(SipRouterProfile profile) => profile switch
    {
        SipRouterProfile.Speedport => "Speedport Telefon",
        SipRouterProfile.Provider => "SIP-Telefon",
        _ => "FRITZ!Box Telefon"
    };

    public static string Nominative(SipRouterProfile profile) => profile switch
    {
        SipRouterProfile.Speedport => "Der Speedport",
        SipRouterProfile.Provider => "Der SIP-Server",
        _ => "Die FRITZ!Box"
    };

    public static string FromPhrase(SipRouterProfile profile) => profile switch
    {
        SipRouterProfile.Speedport => "vom Speedport",
        SipRouterProfile.Provider => "vom SIP-Server",
        _ => "von der FRITZ!Box"
    };

    public static string ToPhrase(SipRouterProfile profile) => profile switch
    {
        SipRouterProfile.Speedport => "zum Speedport",
        SipRouterProfile.Provider => "zum SIP-Server",
        _ => "zur FRITZ!Box"
    };

    public static string AtPhrase(SipRouterProfile profile) => profile switch
    {
        SipRouterProfile.Speedport => "am Speedport",
        SipRouterProfile.Provider => "am SIP-Server",
        _ => "an der FRITZ!Box"
    };

    public static string TimeoutHint(SipRouterProfile profile) => profile switch
    {
        SipRouterProfile.Speedport =>
            "Prüfen: IP-Telefon im Speedport unter Telefonie › Telefoniegeräte angelegt, Adresse speedport.ip bzw. 192.168.2.1, gleicher LAN/WLAN-Bereich, lokale Firewall und kein Gast-WLAN.",
        SipRouterProfile.Provider =>
            "Prüfen: Adresse des SIP-Servers, Internetverbindung, lokale Firewall (UDP 5060 und RTP) und ob der Router SIP-Verkehr ins Internet zulässt.",
        _ =>
            "Prüfen: gleicher LAN/WLAN-Bereich, korrekte FRITZ!Box-Adresse, IP-Telefon aktiviert, lokale Firewall und kein Gast-WLAN."
    };

    public static string SetupHint(SipRouterProfile profile) => profile switch
    {
        SipRouterProfile.Speedport =>
            "Im Speedport (speedport.ip) unter Telefonie › Telefoniegeräte ein IP-Telefon (LAN/WLAN) anlegen und dessen Benutzername und Kennwort hier eintragen. Ältere Modelle ohne diesen Menüpunkt: Profil „SIP-Anbieter direkt“ verwenden.",
        SipRouterProfile.Provider =>
            "Direkt beim Anbieter anmelden, ohne Telefonanlage im Router. Telekom: Server tel.t-online.de, SIP-Benutzer = Rufnummer mit Vorwahl (+49…), Anmeldename = E-Mail-Adresse des Telekom-Logins. Interne Rufnummern und Vermittlung gibt es so nicht.",
        _ =>
            "In der FRITZ!Box unter Telefonie › Telefoniegeräte ein LAN/WLAN-IP-Telefon anlegen und dessen Benutzername und Kennwort hier eintragen."
    };

    /// <summary>
    /// True only for FritzBox; Speedport and Provider both report false.
    /// </summary>
    public static bool HasStarStarInternalNumbers(SipRouterProfile profile) =>
        profile == SipRouterProfile.FritzBox;

    public static string GetHost(string server)
    {
        var trimmed = server.Trim();
        if (Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) && !string.IsNullOrWhiteSpace(uri.Host))
            return uri.Host;
        // "sip:host" has no authority part, so Uri finds no host in it; its scheme is dropped here.
        if (trimmed.StartsWith("sip:", StringComparison.OrdinalIgnoreCase)) trimmed = trimmed[4..];

        // Drops URI parameters, so "fritz.box;transport=udp" keeps "fritz.box".
        trimmed = trimmed.Split(';', 2)[0];
        // Bracketed IPv6 literal: "[fe80::1]:5060" yields "fe80::1"; without a closing bracket,
        // IndexOf gives -1 and the text comes back unchanged, bracket included.
        if (trimmed.StartsWith('['))
        {
            var end = trimmed.IndexOf(']');
            return end > 0 ? trimmed[1..end] : trimmed;
        }

        var port = trimmed.LastIndexOf(':');
        return port > 0 ? trimmed[..port] : trimmed;
    }

    /// <summary>
    /// The address of record uses the host-only Domain, while the registrar argument gets the raw
    /// Server string, so a port or scheme written there is handed on as typed. The contact carries
    /// just the user with a wildcard address and port 0, and expiry is passed through next to the
    /// fixed values 60, 300 and 3.
    /// </summary>
    public static SIPRegistrationUserAgent CreateStandardRegistration(SIPTransport transport, SipAccount account, int expiry)
    {
        var aor = SIPURI.ParseSIPURIRelaxed($"sip:{account.Username}@{account.Domain}");
        var contact = new SIPURI(SIPSchemesEnum.sip, IPAddress.Any, 0)
        {
            User = account.Username
        };

        return new SIPRegistrationUserAgent(
            transport,
            null,
            aor,
            account.EffectiveAuthUsername,
            account.Password,
            null,
            account.Server,
            contact,
            expiry,
            null,
            60,
            300,
            3,
            true);
    }

    public static SIPCallDescriptor CreateStandardCall(SipAccount account, string destination)
    {
        var fromUri = $"<sip:{account.Username}@{account.Domain}>";
        return new SIPCallDescriptor(
            account.Username,
            account.Password,
            destination,
            fromUri,
            destination,
            null,
            null,
            account.EffectiveAuthUsername,
            SIPCallDirection.Out,
            "application/sdp",
            null,
            null);
    }
}
