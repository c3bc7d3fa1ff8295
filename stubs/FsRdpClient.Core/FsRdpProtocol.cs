// Stand-in for the FSRdp client library (FsRdpClient.Core): the address of a room in the web viewer.
namespace FsRdpClient.Core;

public static class FsRdpProtocol
{
    /// <summary>The room's page under the server's web viewer address; "" when there is no usable address.</summary>
    public static string BuildWebViewerUrl(string? baseUrl, string roomId)
    {
        if (string.IsNullOrWhiteSpace(baseUrl)
            || !Uri.TryCreate(baseUrl.Trim(), UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
        {
            return string.Empty;
        }

        var text = uri.AbsoluteUri;
        return (text.EndsWith('/') ? text : text + "/") + Uri.EscapeDataString(roomId);
    }
}
