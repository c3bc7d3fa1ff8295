/*
 * Links the call window to FSRdp rooms and also handles private-call focus, conference merging and
 * a hang-up tone. Starting a room runs StartFsRdpSessionAsync, which probes calls with
 * ProbeCallsForSoldeRio, has the local FSRdp client open the room, waits in
 * WaitForSoldeRioAnswersAsync and sends the room as an acoustic text message through the
 * conference mixer via SendFsRdpInvitation. Incoming messages pass TryHandleFsRdpInvitation and
 * TryParseFsRdpInvitation, then AnswerFsRdpInvitationAsync asks the user through
 * AskFsRdpInvitation whether to open the room in the client or the browser. Each method reads
 * _conferenceAudioMixer into a local once and treats null as having no mixer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using FsCSDMO;
using FsRdpClient.Core;
using FsRdpClient.Core.Connection;
using FsRdpClient.Core.LocalControl;
using FsRdpClient.Core.Rooms;
using NAudio.Wave;
using SIPSorcery.Media;

namespace SoldeRio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Maps the server's rejection action to a status line and always logs the raw message first.
    /// The known actions return early, and some of them also mark the field to correct. Any other
    /// action falls to the default branch, which prefers the server's own text and otherwise shows
    /// the action code.
    /// </summary>
    private void ShowFsRdpRejection(FsRdpHandshakeRejectedException rejection, string roomId)
    {
        string room = RoomIdText.FormatForDisplay(roomId);
        AppendDiagnostic("FSRdp: Server lehnt ab: " + rejection.Message);
        string status;
        switch (rejection.Action)
        {
            case "ROOM_UNAVAILABLE":
                MarkFsRdpField(FsRdpRoomTextBox, true);
                SetCallStatus("FSRdp: Den Raum " + room + " gibt es nicht, oder er ist gerade nicht verfügbar.");
                return;
            case "ROOM_PIN_REQUIRED":
                MarkFsRdpField(FsRdpPinTextBox, true);
                SetCallStatus("FSRdp: Der Raum " + room + " ist mit einer PIN geschützt.");
                return;
            case "ROOM_PIN_INVALID":
                MarkFsRdpField(FsRdpPinTextBox, true);
                SetCallStatus("FSRdp: Die PIN ist falsch.");
                return;
            case "CAPACITY_ERROR":
                SetCallStatus("FSRdp: Der Raum " + room + " ist voll.");
                return;
            case "CLIENT_LOCKED":
                SetCallStatus("FSRdp: Zu viele ungültige Versuche – bitte später erneut versuchen.");
                return;
            case "UPDATE_REQUIRED":
                SetCallStatus("FSRdp: Der Server erwartet eine neuere Protokollversion – SoldeRio aktualisieren.");
                return;
            default:
                status = !string.IsNullOrWhiteSpace(rejection.ServerMessage)
                    ? "FSRdp: " + rejection.ServerMessage
                    : "FSRdp: Der Server lehnt ab (" + rejection.Action + ").";
                break;
        }
        SetCallStatus(status);
    }

    /// <summary>
    /// An invalid field gets InvalidFieldBrush with a 2-pixel border. A valid field goes back to
    /// the stored default brush, or gray when none was stored, with a 1-pixel border.
    /// </summary>
    private void MarkFsRdpField(Control box, bool invalid)
    {
        box.BorderBrush = invalid ? InvalidFieldBrush : _fsRdpDefaultFieldBrush ?? Brushes.Gray;
        box.BorderThickness = new Thickness(invalid ? 2 : 1);
    }

    /// <summary>
    /// Clears the invalid marks on the join name, room and PIN boxes.
    /// </summary>
    private void ResetFsRdpFieldMarks()
    {
        MarkFsRdpField(FsRdpJoinNameTextBox, false);
        MarkFsRdpField(FsRdpRoomTextBox, false);
        MarkFsRdpField(FsRdpPinTextBox, false);
    }

    /// <summary>
    /// Does nothing while no bridge target is set. The member list joins the display names of all
    /// legs, or says nobody is there yet when there are no legs.
    /// </summary>
    private void UpdateFsRdpActiveText()
    {
        FsRdpBridgeTarget target = _fsRdpTarget;
        if (target == null) return;
        string members = _fsRdpLegs.Count == 0
            ? "noch niemand"
            : string.Join(", ", _fsRdpLegs.Values.Select(leg => leg.DisplayName));
        FsRdpActiveText.Text =
            $"Raum {RoomIdText.FormatForDisplay(target.RoomId)} auf {target.ServerHost}\n" +
            $"Im Raum: {members}\n" +
            "Dein SoldeRio-Mikrofon und -Lautsprecher sind abgekoppelt – du sprichst und hörst über deinen FSRdp-Client.";
    }

    /// <summary>
    /// The button shows while the bridge is active, while a join or connection is in progress, or
    /// while connected calls exist. When the button hides, an open FSRdp panel is collapsed with
    /// it.
    /// </summary>
    private void UpdateFsRdpButton()
    {
        bool active = FsRdpBridgeActive;
        bool connecting = _fsRdpJoinInProgress || _fsRdpConnecting.Count > 0;
        bool visible = active || connecting || HasConnectedCalls;
        FsRdpButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        FsRdpButton.ToolTip = active
            ? "Im FSRdp-Raum " + RoomIdText.FormatForDisplay(_fsRdpTarget.RoomId) + " – klicken für Details oder zum Verlassen"
            : "Gespräch in einen FSRdp-Raum schalten";
        if (!visible && FsRdpPanel.Visibility == Visibility.Visible)
        {
            FsRdpPanel.Visibility = Visibility.Collapsed;
        }
        if (active)
        {
            // The storyboard is built only once and kept in _fsRdpPulse, so repeated updates while
            // active do not stack animations. Begin(this, true) starts it as controllable, which
            // the later Stop(this) needs.
            if (_fsRdpPulse == null)
            {
                var pulse = new DoubleAnimation(1d, 0.25, TimeSpan.FromMilliseconds(800))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                };
                Storyboard.SetTarget(pulse, FsRdpButtonIcon);
                Storyboard.SetTargetProperty(pulse, new PropertyPath(UIElement.OpacityProperty));
                _fsRdpPulse = new Storyboard();
                _fsRdpPulse.Children.Add(pulse);
                _fsRdpPulse.Begin(this, true);
            }
        }
        else
        {
            // Stops and drops the pulse, then sets the icon back to full opacity.
            if (_fsRdpPulse != null)
            {
                _fsRdpPulse.Stop(this);
                _fsRdpPulse = null;
            }
            FsRdpButtonIcon.Opacity = 1d;
        }
    }

    /// <summary>
    /// Splits an optional port off the host text; without a port the main port is 8888. The port is
    /// only split off when there is exactly one colon and it is not the first character. For
    /// example, "name:9000" gives host "name" and port 9000, while text with several colons is
    /// checked whole as the host name with port 8888. A port outside 1 to 65534, or one that does
    /// not parse, returns false.
    /// </summary>
    private static bool TryParseFsRdpServer(string text, out string host, out int mainPort)
    {
        host = text.Trim();
        mainPort = 8888;
        int colon = host.LastIndexOf(':');
        if (colon > 0 && host.IndexOf(':') == colon)
        {
            if (!int.TryParse(host.Substring(colon + 1), out mainPort) || mainPort < 1 || mainPort > 65534)
            {
                return false;
            }
            host = host.Substring(0, colon);
        }
        // The result is true only for a non-empty host that Uri.CheckHostName can classify, which
        // means a DNS name or an IPv4 or IPv6 address.
        return host.Length > 0 && Uri.CheckHostName(host) != UriHostNameType.Unknown;
    }

    /// <summary>
    /// The section shows only when the client executable is found and a supporter key exists. The
    /// combo box lists the reserved room names in display form.
    /// </summary>
    private void RefreshFsRdpSessionSection()
    {
        bool available = FsRdpClientLink.FindExecutable() != null && FsRdpClientLink.HasSupporterKey();
        FsRdpSessionSection.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
        if (!available) return;
        FsRdpPanelTitle.Text = "FSRdp-Raum";
        // The typed text is saved before the item list is replaced and restored afterwards, so a
        // room name being typed survives the refresh.
        string currentText = FsRdpSessionRoomComboBox.Text;
        FsRdpSessionRoomComboBox.ItemsSource = FsRdpClientLink.LoadReservedRoomNames()
            .Select(RoomIdText.FormatForDisplay)
            .ToArray();
        FsRdpSessionRoomComboBox.Text = currentText;
        FsRdpSessionHint.Text = "Dein FSRdpClient öffnet den Raum. Nutzt dein Gesprächspartner SoldeRio, bekommt er die Raumnummer und öffnet ihn mit seinem FSRdpClient oder im Browser – erkannt wird SoldeRio an einem kurzen, leisen Ton. Das Telefonat bleibt davon getrennt.";
        FsRdpSessionButton.IsEnabled = !_fsRdpSessionStarting;
    }

    private async void FsRdpSession_Click(object sender, RoutedEventArgs e)
    {
        await StartFsRdpSessionAsync();
    }

    /// <summary>
    /// The _fsRdpSessionStarting flag blocks a second start while one is running. If the executable
    /// has disappeared, the section is refreshed instead, which can hide it.
    /// </summary>
    private async Task StartFsRdpSessionAsync()
    {
        if (_fsRdpSessionStarting) return;
        string executable = FsRdpClientLink.FindExecutable();
        if (executable == null)
        {
            RefreshFsRdpSessionSection();
            return;
        }
        string roomText = FsRdpSessionRoomComboBox.Text.Trim();
        string roomId = null;
        // Leaving the room empty keeps roomId null, and the client then picks a random room
        // number. Text that is not empty must normalize, or the field is marked and the start is
        // aborted.
        if (roomText.Length > 0 && !RoomIdText.TryNormalize(roomText, out roomId))
        {
            MarkFsRdpField(FsRdpSessionRoomComboBox, true);
            SetCallStatus("FSRdp: Ein Raum besteht aus Buchstaben und Ziffern – oder leer lassen für eine Zufallsnummer.");
            return;
        }
        MarkFsRdpField(FsRdpSessionRoomComboBox, false);
        _fsRdpSessionStarting = true;
        FsRdpSessionButton.IsEnabled = false;
        // Probes are queued before the client is launched, so the callers can answer while the
        // room opens. The returned time is the start of the later wait.
        DateTime probeStarted = ProbeCallsForSoldeRio();
        SetCallStatus("FSRdp: FSRdpClient öffnet den Raum …");
        AppendDiagnostic($"FSRdp: FSRdpClient ({executable}) soll {(roomId == null ? "einen Raum mit Zufallsnummer" : "Raum " + roomId)} öffnen.");
        LocalRoomResponse response;
        try
        {
            // The client has three minutes to answer. The token source is disposed when the try
            // block ends.
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(3));
            response = await FsRdpClientLink.EnterRoomAsync(
                new LocalRoomRequest(roomId, null, null, null),
                executable,
                message => SetCallStatus("FSRdp: " + message),
                timeout.Token);
        }
        catch (Exception ex)
        {
            AppendDiagnostic("FSRdp: FSRdpClient nicht erreichbar: " + ex.GetType().Name + ": " + ex.Message);
            // An InvalidOperationException's message is shown as is. Any other failure gets a
            // generic text saying the client did not answer.
            SetCallStatus(ex is InvalidOperationException ? "FSRdp: " + ex.Message : "FSRdp: Der FSRdpClient hat nicht geantwortet.");
            return;
        }
        finally
        {
            // Runs on success and on failure, so the button is enabled again even after the catch
            // returns.
            _fsRdpSessionStarting = false;
            FsRdpSessionButton.IsEnabled = true;
        }
        AppendDiagnostic($"FSRdp: Antwort des FSRdpClient: {response.Status}{(response.IsRoomOwner ? " (Besitzer)" : "")}");
        // A success without a room id or server host is treated like a failure. Without both
        // values no invitation could be built.
        if (response.Status != LocalRoomRequestStatus.Success || response.RoomId == null || response.ServerHost == null)
        {
            string status;
            switch (response.Status)
            {
                case LocalRoomRequestStatus.Busy:
                    status = "FSRdp: Im FSRdpClient ist gerade ein Dialog offen – bitte schließen und erneut versuchen.";
                    break;
                case LocalRoomRequestStatus.InvalidRoomId:
                    status = "FSRdp: Der FSRdpClient lehnt die Raumnummer ab.";
                    break;
                default:
                    status = !string.IsNullOrWhiteSpace(response.Message)
                        ? "FSRdp: Der FSRdpClient konnte keinen Raum öffnen: " + response.Message
                        : "FSRdp: Der FSRdpClient konnte den Raum nicht öffnen – der Grund steht in seinem Fenster.";
                    break;
            }
            SetCallStatus(status);
            return;
        }
        FsRdpPanel.Visibility = Visibility.Collapsed;
        // Waits for probe answers only after the room is open, so that GetInvitableCalls
        // afterwards includes callers who answered the probe in the meantime.
        await WaitForSoldeRioAnswersAsync(probeStarted);
        string room = RoomIdText.FormatForDisplay(response.RoomId);
        var invitation = new FsRdpRoomInvitation(response.RoomId, response.ServerHost, response.MainPort, response.WebViewerUrl);
        List<string> invited = SendFsRdpInvitation(invitation);
        // The status names who was invited. When nobody could be reached by acoustic text, it
        // tells the user to give the room number out by voice.
        SetCallStatus(invited.Count > 0
            ? $"FSRdp: Raum {room} ist offen – Einladung an {string.Join(", ", invited)} gesendet."
            : $"FSRdp: Raum {room} ist offen. Dein Gesprächspartner nutzt kein SoldeRio – sag ihm die Raumnummer {room}.");
    }

    private DateTime ProbeCallsForSoldeRio()
    {
        ConferenceAudioMixer mixer = _conferenceAudioMixer;
        if (mixer != null)
        {
            foreach (var (session, name) in GetBridgeableCalls())
            {
                // A probe is queued only for calls not yet known to support acoustic text. The
                // returned time is taken after queueing, which makes it the start of the wait in
                // WaitForSoldeRioAnswersAsync.
                if (!mixer.SupportsAcousticText(session) && mixer.QueueCapabilityProbe(session))
                {
                    AppendDiagnostic("FSRdp: frage per leiser Kennung, ob " + name + " SoldeRio nutzt.");
                }
            }
        }
        return DateTime.UtcNow;
    }

    private async Task WaitForSoldeRioAnswersAsync(DateTime probeStarted)
    {
        // Polls every 200 ms and returns early once every bridgeable call supports acoustic text
        // or the mixer is gone. Otherwise it gives up after SoldeRioProbeTimeout without raising
        // an error.
        while (DateTime.UtcNow - probeStarted < SoldeRioProbeTimeout)
        {
            ConferenceAudioMixer mixer = _conferenceAudioMixer;
            // With no bridgeable calls, All returns true, so the wait ends at once.
            if (mixer == null || GetBridgeableCalls().All(call => mixer.SupportsAcousticText(call.Session)))
            {
                return;
            }
            await Task.Delay(200);
        }
    }

    /// <summary>
    /// Returns only the bridgeable calls whose session is known to support acoustic text, or an
    /// empty list when no mixer exists.
    /// </summary>
    private List<(VoIPMediaSession Session, string Name)> GetInvitableCalls()
    {
        ConferenceAudioMixer mixer = _conferenceAudioMixer;
        if (mixer != null)
        {
            return GetBridgeableCalls().Where(call => mixer.SupportsAcousticText(call.Session)).ToList();
        }
        return new List<(VoIPMediaSession Session, string Name)>();
    }

    /// <summary>
    /// Sends one acoustic text invitation, each with a new Guid, to every invitable call. Returns
    /// the names of the calls whose message the mixer accepted into its queue, which may be fewer
    /// than were tried.
    /// </summary>
    private List<string> SendFsRdpInvitation(FsRdpRoomInvitation invitation)
    {
        var invited = new List<string>();
        ConferenceAudioMixer mixer = _conferenceAudioMixer;
        if (mixer == null) return invited;
        // A blank name field gives "SoldeRio" as the sender. The loop below removes one character
        // at a time from the end until the UTF-8 byte count fits
        // AcousticTextModem.MaximumSenderBytes.
        string sender = string.IsNullOrWhiteSpace(FsRdpNameTextBox.Text) ? "SoldeRio" : FsRdpNameTextBox.Text.Trim();
        while (Encoding.UTF8.GetByteCount(sender) > AcousticTextModem.MaximumSenderBytes)
        {
            sender = sender.Substring(0, sender.Length - 1);
        }
        string text = invitation.Format();
        foreach (var (session, name) in GetInvitableCalls())
        {
            if (mixer.QueueControlMessage(new AcousticTextMessage(Guid.NewGuid(), sender, text), session))
            {
                invited.Add(name);
                AppendDiagnostic($"FSRdp: Raumeinladung in Raum {invitation.RoomId} an {name} gesendet.");
            }
        }
        return invited;
    }

    /// <summary>
    /// Returns false only when the text lacks the invitation prefix, which leaves the message to
    /// other handlers. A prefixed text that does not parse is logged and still counts as handled.
    /// </summary>
    private bool TryHandleFsRdpInvitation(AcousticTextReceived received)
    {
        if (!received.Message.Text.StartsWith(FsRdpRoomInvitation.Prefix, StringComparison.Ordinal))
        {
            return false;
        }
        if (!TryParseFsRdpInvitation(received.Message.Text, out FsRdpRoomInvitation invitation))
        {
            AppendDiagnostic("FSRdp: unlesbare Raumeinladung verworfen.");
            return true;
        }
        string label = received.ChannelLabel;
        // A channel label that contains any letter is used as the sender name. Otherwise the label
        // is resolved through GetFsRdpCallName.
        string from = label.Any(char.IsLetter) ? label : GetFsRdpCallName(label);
        // The invitation is answered without awaiting, so this handler returns right away while
        // the dialog and the client request run on.
        _ = AnswerFsRdpInvitationAsync(invitation, from);
        return true;
    }

    private async Task AnswerFsRdpInvitationAsync(FsRdpRoomInvitation invitation, string from)
    {
        AppendDiagnostic($"FSRdp: Einladung von {from} in Raum {invitation.RoomId} auf {invitation.ServerHost}.");
        // The invitation is logged before this check, so an invitation that arrives while an
        // invitation dialog is open is still recorded but not shown.
        if (_fsRdpInvitationOpen) return;
        string room = RoomIdText.FormatForDisplay(invitation.RoomId);
        // The port is shown only when it differs from 8888. For example, port 9000 displays as
        // "host:9000".
        string server = invitation.MainPort == 8888 ? invitation.ServerHost : $"{invitation.ServerHost}:{invitation.MainPort}";
        string executable = FsRdpClientLink.FindExecutable();
        string text = $"{from} lädt dich in den FSRdp-Raum {room} ein (Server {server}). " +
                      "Euer Telefonat läuft davon unabhängig weiter.";
        FsRdpInvitationChoice choice = AskFsRdpInvitation(text, executable != null, invitation);
        if (choice == FsRdpInvitationChoice.Browser)
        {
            OpenFsRdpInvitationInBrowser(invitation);
            return;
        }
        // Opening in the client needs both the Client choice and a found executable. Any other
        // choice ends here without a status change.
        if (choice != FsRdpInvitationChoice.Client || executable == null) return;
        SetCallStatus("FSRdp: FSRdpClient öffnet Raum " + room + " …");
        LocalRoomResponse response;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(3));
            response = await FsRdpClientLink.EnterRoomAsync(
                new LocalRoomRequest(invitation.RoomId, null, invitation.ServerHost, invitation.MainPort),
                executable,
                message => SetCallStatus("FSRdp: " + message),
                timeout.Token);
        }
        catch (Exception ex)
        {
            AppendDiagnostic("FSRdp: FSRdpClient nicht erreichbar: " + ex.GetType().Name + ": " + ex.Message);
            OfferFsRdpInvitationInBrowserInstead(invitation, ex is InvalidOperationException ? ex.Message : "Der FSRdpClient hat nicht geantwortet.");
            return;
        }
        AppendDiagnostic($"FSRdp: Antwort des FSRdpClient: {response.Status}");
        switch (response.Status)
        {
            case LocalRoomRequestStatus.Success:
                SetCallStatus("FSRdp: Raum " + room + " ist im FSRdpClient geöffnet.");
                break;
            case LocalRoomRequestStatus.ServerMismatch:
                // For ServerMismatch, response.Message is shown as the server the local client is
                // set to, next to the invitation's server.
                OfferFsRdpInvitationInBrowserInstead(invitation, $"Dein FSRdpClient ist auf {response.Message} eingestellt, der Raum liegt auf {server}.");
                break;
            case LocalRoomRequestStatus.Busy:
                SetCallStatus("FSRdp: Im FSRdpClient ist gerade ein Dialog offen – Raum nicht geöffnet.");
                break;
            default:
                SetCallStatus("FSRdp: Der FSRdpClient konnte den Raum " + room + " nicht öffnen – der Grund steht in seinem Fenster.");
                break;
        }
    }

    /// <summary>
    /// Offers only the browser, because it passes clientAvailable as false. If the user declines,
    /// or no web address exists, the reason ends up as the status line and replaces any status
    /// AskFsRdpInvitation set.
    /// </summary>
    private void OfferFsRdpInvitationInBrowserInstead(FsRdpRoomInvitation invitation, string reason)
    {
        if (AskFsRdpInvitation(reason, false, invitation) == FsRdpInvitationChoice.Browser)
        {
            OpenFsRdpInvitationInBrowser(invitation);
            return;
        }
        SetCallStatus("FSRdp: " + reason);
    }

    /// <summary>
    /// With no client and no web address there is nothing to offer, so no dialog opens and None is
    /// returned.
    /// </summary>
    private FsRdpInvitationChoice AskFsRdpInvitation(string text, bool clientAvailable, FsRdpRoomInvitation invitation)
    {
        string webUrl = FsRdpProtocol.BuildWebViewerUrl(invitation.WebViewerBaseUrl, invitation.RoomId);
        if (!clientAvailable && webUrl.Length == 0)
        {
            SetCallStatus("FSRdp: Einladung in Raum " + RoomIdText.FormatForDisplay(invitation.RoomId) + " – ohne FSRdpClient geht es nicht, der Server nennt keine Browser-Adresse.");
            return FsRdpInvitationChoice.None;
        }
        // The flag is true only while the modal dialog is open, and finally clears it even if the
        // dialog throws. AnswerFsRdpInvitationAsync checks it to drop overlapping invitations.
        _fsRdpInvitationOpen = true;
        try
        {
            var dialog = new FsRdpInvitationWindow(text, clientAvailable, webUrl.Length == 0 ? null : webUrl);
            // The window becomes the dialog's owner only while it is visible. Otherwise the dialog
            // opens without an owner.
            if (IsVisible)
            {
                dialog.Owner = this;
            }
            dialog.ShowDialog();
            return dialog.Choice;
        }
        finally
        {
            _fsRdpInvitationOpen = false;
        }
    }

    /// <summary>
    /// Builds the web viewer URL again from the invitation and opens it with the shell, which
    /// starts the system's default handler. The returned Process object is disposed at once. Any
    /// exception is logged and reported in the status line.
    /// </summary>
    private void OpenFsRdpInvitationInBrowser(FsRdpRoomInvitation invitation)
    {
        string webUrl = FsRdpProtocol.BuildWebViewerUrl(invitation.WebViewerBaseUrl, invitation.RoomId);
        try
        {
            var startInfo = new ProcessStartInfo(webUrl) { UseShellExecute = true };
            Process.Start(startInfo)?.Dispose();
            SetCallStatus("FSRdp: Raum " + RoomIdText.FormatForDisplay(invitation.RoomId) + " im Browser geöffnet.");
        }
        catch (Exception ex)
        {
            AppendDiagnostic("FSRdp: Browser konnte nicht geöffnet werden: " + ex.Message);
            SetCallStatus("FSRdp: Der Browser konnte nicht geöffnet werden.");
        }
    }

    /// <summary>
    /// Expects the prefix, then the room id, then ';'-separated key=value pairs. The value of a key
    /// runs from the first '=' on, so it may itself contain '='. Parts without a key are skipped,
    /// unknown keys are ignored, and a repeated key keeps its last value.
    /// </summary>
    private static bool TryParseFsRdpInvitation(string text, out FsRdpRoomInvitation invitation)
    {
        invitation = null;
        string[] parts = text.Substring(FsRdpRoomInvitation.Prefix.Length).Split(';');
        if (!RoomIdText.TryNormalize(parts[0], out string roomId))
        {
            return false;
        }
        string server = null;
        string web = null;
        foreach (string part in parts.Skip(1))
        {
            int separator = part.IndexOf('=');
            if (separator <= 0) continue;
            string value = part.Substring(separator + 1);
            switch (part.Substring(0, separator))
            {
                case "server":
                    server = value;
                    break;
                case "web":
                    web = value;
                    break;
            }
        }
        // A missing or unparsable server rejects the whole invitation.
        if (server == null || !TryParseFsRdpServer(server, out string host, out int mainPort))
        {
            return false;
        }
        // A web address that is not absolute https is dropped, but the invitation is still
        // accepted without it.
        if (web != null && (!Uri.TryCreate(web, UriKind.Absolute, out Uri webUri) || webUri.Scheme != Uri.UriSchemeHttps))
        {
            web = null;
        }
        invitation = new FsRdpRoomInvitation(roomId, host, mainPort, web);
        return true;
    }

    /// <summary>
    /// Calls closer together than HangupToneDebounce play only one tone. Each tone gets its own
    /// WaveOut on the selected speaker device.
    /// </summary>
    private void PlayHangupTone()
    {
        DateTime now = DateTime.UtcNow;
        if (now - _lastHangupToneUtc < HangupToneDebounce) return;
        _lastHangupToneUtc = now;
        int deviceIndex = GetSelectedDeviceIndex(SpeakerComboBox);
        WaveOut? output = null;
        try
        {
            output = new WaveOut { DeviceNumber = deviceIndex };
            var tone = new RawSourceWaveStream(HangupToneSamples, 0, HangupToneSamples.Length,
                WaveFormat.CreateIeeeFloatWaveFormat(HangupToneSampleRate, 1));
            // The output and the stream are disposed only when playback stops. If an exception
            // occurs earlier, the catch disposes the output.
            output.PlaybackStopped += (_, _) =>
            {
                output.Dispose();
                tone.Dispose();
            };
            output.Init(tone);
            output.Play();
        }
        catch (Exception ex)
        {
            output?.Dispose();
            AppendDiagnostic("Auflegeton nicht abspielbar: " + ex.Message);
        }
    }

    /// <summary>
    /// Builds two sine beeps, 660 Hz then 440 Hz, each followed by silence, as mono 32-bit float
    /// samples. The array holds 2 × (4851 + 2646) = 14994 floats, which is 59976 bytes.
    /// </summary>
    private static byte[] CreateHangupTone()
    {
        double[] frequencies = { 660d, 440d };
        const int toneSamples = 4851;
        const int gapSamples = 2646;
        const int rampSamples = 220;
        var samples = new float[frequencies.Length * (toneSamples + gapSamples)];
        int offset = 0;
        foreach (double frequency in frequencies)
        {
            for (int i = 0; i < toneSamples; i++)
            {
                // The linear fade runs over 220 samples at each end of a beep. For example, at i =
                // 110 the envelope is min(110, 4740) / 220 = 0.5, and in the middle it is capped
                // at 1. The peak amplitude is 0.15.
                double envelope = Math.Min(1d, (double)Math.Min(i, toneSamples - 1 - i) / rampSamples);
                samples[offset + i] = (float)(0.15 * envelope * Math.Sin(2 * Math.PI * frequency * i / HangupToneSampleRate));
            }
            offset += toneSamples + gapSamples;
        }
        var bytes = new byte[samples.Length * 4];
        Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
        return bytes;
    }

    /// <summary>
    /// Merging needs a private call, at least one connected call, and no attended transfer in
    /// progress.
    /// </summary>
    private bool CanMergePrivateCall => _privateCall != null && HasConnectedCalls && !_attendedTransferInProgress;

    private void UpdateCallButtonMode(bool merge)
    {
        CallButton.Background = merge ? MergeButtonBrush : CallButtonBrush;
        CallButtonIcon.Text = merge ? "\uE902" : "\uE717";
        // The count adds 1 for an active primary call and 1 for each conference leg to a base of
        // 2. For example, an active primary call and two legs show "5-er Konferenz".
        int participants = 2 + (_callActive ? 1 : 0) + _conferenceLegs.Count;
        CallButtonText.Text = merge ? $"{participants}-er Konferenz" : "Anrufen";
        CallButton.ToolTip = merge ? "Dich, die Wartenden und das Privatgespräch zu einer Konferenz zusammenführen" : null;
    }

    /// <summary>
    /// The private fields are cleared first, so the call is no longer treated as private while it
    /// becomes a leg.
    /// </summary>
    private void MergePrivateCallIntoConference(bool othersLeft)
    {
        PrivateCall privateCall = _privateCall;
        if (privateCall == null) return;
        _privateCall = null;
        _privateFocus = null;
        ContactEntry contact = privateCall.Contact;
        string primaryKey = NormalizeDialNumber(_primaryCallNumber ?? string.Empty);
        // Appends "+" until the key clashes neither with a leg nor with the active primary number.
        // For example, key "123" with an existing leg "123" becomes "123+".
        while (_conferenceLegs.ContainsKey(contact.Key) || (_callActive && contact.Key == primaryKey))
        {
            contact = contact with { Key = contact.Key + "+" };
        }
        string key = contact.Key;
        _conferenceLegs[key] = new ConferenceLeg(contact, privateCall.UserAgent, privateCall.MediaSession, privateCall.HistoryId);
        privateCall.UserAgent.OnCallHungup += _ => Dispatcher.Invoke(() =>
        {
            // The leg is removed only if the key still holds this media session, so a later leg
            // that reuses the same key is not removed when this call hangs up.
            if (_conferenceLegs.TryGetValue(key, out ConferenceLeg leg) && leg.MediaSession == privateCall.MediaSession)
            {
                RemoveConferenceLeg(key);
            }
        });
        // Clearing the mixer's private session lets all participants hear each other again.
        _conferenceAudioMixer?.SetPrivateSession(null);
        AppendDiagnostic(othersLeft
            ? "Niemand wartet mehr; das Privatgespräch mit " + contact.Display + " wird zum gewöhnlichen Gespräch."
            : "Privatgespräch mit " + contact.Display + " in die Konferenz zusammengeführt.");
        SetCallStatus(othersLeft
            ? "Die Wartenden haben aufgelegt; das Gespräch mit " + contact.Name + " läuft normal weiter."
            : contact.Name + " ist jetzt in der Konferenz.");
        // The active call display is updated only for an explicit merge. When the others have
        // left, the call just continues as a normal call.
        if (!othersLeft)
        {
            UpdateActiveCallContactDisplay();
        }
        UpdateAggregateCallControls();
        UpdateTrayIcon();
        RefreshConferenceContacts();
    }

    private bool ConfirmEndCall(ContactEntry contact)
    {
        return MessageBox.Show(this,
            "Sind Sie sicher, dass Sie das Gespräch mit " + contact.Display + " beenden wollen?",
            "Gespräch beenden",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Looks the key up first in the private call, then in the conference legs, then in the active
    /// primary call by its normalized number. Returns null when none of them match.
    /// </summary>
    private VoIPMediaSession SessionForContactKey(string key)
    {
        if (_privateCall != null && key == _privateCall.Contact.Key)
        {
            return _privateCall.MediaSession;
        }
        if (_conferenceLegs.TryGetValue(key, out ConferenceLeg leg))
        {
            return leg.MediaSession;
        }
        if (!_callActive || key != NormalizeDialNumber(_primaryCallNumber ?? string.Empty))
        {
            return null;
        }
        return _mediaSession;
    }

    /// <summary>
    /// Makes the given session the private focus in the mixer, and the popup shows it as private.
    /// The other participants wait.
    /// </summary>
    private void SwitchPrivateFocus(VoIPMediaSession session, ContactEntry contact)
    {
        _privateFocus = session;
        _conferenceAudioMixer?.SetPrivateSession(session);
        _activeCallPopup?.SetNumber("Privat: " + contact.Display);
        AppendDiagnostic("Privat jetzt mit " + contact.Display + "; die übrigen warten.");
        SetCallStatus("Privat mit " + contact.Name + "; die anderen warten.");
        RefreshConferenceContacts();
    }

    /// <summary>
    /// Focus goes back to the private call unless that call is the one ending, or there is no
    /// private call. In both of those cases focus and the mixer's private session become null.
    /// </summary>
    private void ReturnPrivateFocusToPrivateCall(VoIPMediaSession endingSession)
    {
        PrivateCall privateCall = _privateCall;
        _privateFocus = privateCall == null || privateCall.MediaSession == endingSession ? null : privateCall.MediaSession;
        _conferenceAudioMixer?.SetPrivateSession(_privateFocus);
        if (privateCall != null && _privateFocus != null)
        {
            _activeCallPopup?.SetNumber("Privat: " + privateCall.Contact.Display);
        }
    }

    /// <summary>
    /// Returns false when there is no focus or private call, or when the focus is the private call
    /// itself. Otherwise it ends the focused conference leg or the primary call and returns true.
    /// </summary>
    private bool HangUpPrivateFocus()
    {
        VoIPMediaSession focus = _privateFocus;
        if (focus == null || _privateCall == null || focus == _privateCall.MediaSession)
        {
            return false;
        }
        foreach (var (key, leg) in _conferenceLegs)
        {
            if (leg.MediaSession == focus)
            {
                AppendDiagnostic("Konferenzteilnehmer " + leg.Contact.Display + " wird getrennt.");
                leg.UserAgent.Hangup();
                // Returning right after removing the leg ensures the enumeration does not continue
                // over the changed dictionary.
                RemoveConferenceLeg(key);
                return true;
            }
        }
        if (_callActive && _mediaSession == focus)
        {
            HangupPrimaryCallOnly();
            return true;
        }
        return false;
    }
}
