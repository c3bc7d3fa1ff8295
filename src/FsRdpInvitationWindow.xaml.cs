using System.Windows;

namespace SoldeRio;

/// <summary>
/// Asks how to open a room someone invited to: in the local FSRdp client, in the browser, or not
/// at all. Only the ways that are available are offered.
/// </summary>
public partial class FsRdpInvitationWindow : System.Windows.Window
{
    public FsRdpInvitationWindow(string text, bool clientAvailable, string? webUrl)
    {
        InitializeComponent();
        InvitationText.Text = text;
        ClientButton.Visibility = clientAvailable ? Visibility.Visible : Visibility.Collapsed;
        BrowserButton.Visibility = webUrl is null ? Visibility.Collapsed : Visibility.Visible;
        BrowserButton.ToolTip = webUrl;
    }

    /// <summary>None unless one of the two open buttons closed the window.</summary>
    internal FsRdpInvitationChoice Choice { get; private set; }

    private void Client_Click(object sender, RoutedEventArgs e) => Choose(FsRdpInvitationChoice.Client);

    private void Browser_Click(object sender, RoutedEventArgs e) => Choose(FsRdpInvitationChoice.Browser);

    private void Choose(FsRdpInvitationChoice choice)
    {
        Choice = choice;
        Close();
    }
}
