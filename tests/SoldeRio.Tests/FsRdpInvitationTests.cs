/*
 * Checks the text that FsRdpRoomInvitation.Format writes: the port is left out when it is 8888,
 * and the web address is dropped once the whole text passes 255 UTF-8 bytes.
 */
namespace SoldeRio.Tests;

public class FsRdpInvitationTests
{
    private const string Base = FsRdpRoomInvitation.Prefix + "123456789;server=rdp.example";

    [Theory]
    [InlineData(8888, Base)]
    [InlineData(9000, Base + ":9000")]
    public void FormatLeavesOutTheDefaultPort(int port, string expected)
    {
        Assert.Equal(expected, new FsRdpRoomInvitation("123456789", "rdp.example", port, null).Format());
    }

    [Theory]
    [InlineData(255, true)]
    [InlineData(256, false)]
    public void FormatDropsTheWebViewerAddressPast255Bytes(int totalBytes, bool kept)
    {
        // 'ü' is two UTF-8 bytes, so the limit must be counted in bytes, not characters.
        var prefix = "https://rdp.example/";
        var fill = totalBytes - System.Text.Encoding.UTF8.GetByteCount(Base + ";web=" + prefix);
        // fill / 2 two-byte 'ü' characters, plus one 'x' when fill is odd, make the text exactly
        // totalBytes long.
        var url = prefix + new string('ü', fill / 2) + new string('x', fill % 2);
        var text = new FsRdpRoomInvitation("123456789", "rdp.example", 8888, url).Format();
        Assert.Equal(kept ? Base + ";web=" + url : Base, text);
    }
}
