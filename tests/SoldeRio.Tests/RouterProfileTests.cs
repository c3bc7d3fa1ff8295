/*
 * Tests SipRouterProfiles: how profiles convert to and from registry values, how the host is taken
 * out of the server text, and the From header and auth name of a standard call.
 */
namespace SoldeRio.Tests;

public class RouterProfileTests
{
    [Fact]
    public void EveryProfileRoundTripsThroughTheRegistryValue()
    {
        foreach (var profile in Enum.GetValues<SipRouterProfile>())
            Assert.Equal(profile, SipRouterProfiles.Parse(SipRouterProfiles.ToRegistryValue(profile)));
    }

    [Theory]
    [InlineData("Unbekannt")]
    [InlineData(null)]
    public void UnknownOrMissingValueFallsBackToFritzBox(string? value)
    {
        Assert.Equal(SipRouterProfile.FritzBox, SipRouterProfiles.Parse(value));
    }

    [Theory]
    [InlineData("fritz.box:5060;transport=udp", "fritz.box")]
    [InlineData("[fe80::1]:5060", "fe80::1")]
    [InlineData("sip:tel.example", "tel.example")]
    public void GetHostTakesTheHostOutOfTheServerText(string server, string host)
    {
        // The port, the parameters, the IPv6 brackets and the sip: scheme are all stripped.
        Assert.Equal(host, SipRouterProfiles.GetHost(server));
    }

    [Theory]
    [InlineData("  auth@example  ", "auth@example")]
    [InlineData("  ", "620")]
    public void StandardCallUsesTheHostInFromAndTheEffectiveAuthName(string authUsername, string expected)
    {
        var account = new SipAccount(SipRouterProfile.FritzBox, "fritz.box:5060", "620", authUsername, "geheim");
        var call = SipRouterProfiles.CreateStandardCall(account, "sip:0301234567@fritz.box:5060");
        // The port in "fritz.box:5060" is left out of From.
        Assert.Equal("<sip:620@fritz.box>", call.From);
        // The auth name is trimmed, and when it is blank the user name 620 is used instead.
        Assert.Equal(expected, call.AuthUsername);
    }
}
