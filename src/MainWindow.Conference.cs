/*
 * Builds and drives the conference panel, where each party is a row with one action button whose
 * colour, icon and tooltip show whether it is idle, dialling, connected, held or in a private
 * conversation. RefreshConferenceContacts rebuilds the rows from several sources: the filtered
 * contact list, the primary call, the pending call, dialling attempts, connected legs and the
 * private call. A button click or the ad-hoc number field starts an ordinary call through
 * CallButton when nothing is active, and otherwise dials an extra leg whose media session comes
 * from a shared ConferenceAudioMixer. That mixer is created when the first session is needed and
 * disposed once its last channel is released. The file also detects whether the far end supports
 * acoustic text, using SIP headers and the SDP body, and replaces a primary SIP agent that fails
 * to end its call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using System.Threading.Tasks;
using PhoneNumbers;
using SIPSorcery.Net;
using SIPSorcery.Media;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using SIPSorceryMedia.Abstractions;

namespace SoldeRio;

public partial class MainWindow
{
    /// <summary>
    /// Rebuilds the whole panel from scratch on every call, so it can be called after any state
    /// change. Each normalized key gets at most one row, and rows are sorted by the numeric value
    /// of ConferenceRowState, then by name, then by number.
    /// </summary>
    private void RefreshConferenceContacts()
    {
        // There is nothing to render into while the panel field is still null.
        if (ConferenceContactsPanel is null) return;

        ConferenceContactsPanel.Children.Clear();
        // A null number becomes an empty key, which the IsNullOrWhiteSpace checks below then
        // exclude from the synthetic rows.
        var primaryKey = NormalizeDialNumber(_primaryCallNumber ?? string.Empty);
        var pendingKey = NormalizeDialNumber(_pendingCallNumber ?? string.Empty);
        var filter = ConferenceFilterTextBox?.Text.Trim() ?? string.Empty;
        // The filter is also normalized, so a number typed with formatting can still match a
        // contact's normalized key when neither Name nor Number contains it literally.
        var filterNumber = NormalizeDialNumber(filter);
        // Each source below adds only keys that are not in this set yet, so a contact-list row
        // takes precedence over a synthetic one.
        var renderedKeys = new HashSet<string>();
        var privateKey = _privateCall?.Contact.Key ?? string.Empty;
        var rows = new List<(ContactEntry Contact, ConferenceRowState State)>();
        foreach (var contact in _contacts)
        {
            // A contact is skipped only when a filter is set and matches none of three things: the
            // name, the number, or (if the normalized filter is non-empty) the key.
            if (!string.IsNullOrWhiteSpace(filter)
                && !contact.Name.Contains(filter, StringComparison.CurrentCultureIgnoreCase)
                && !contact.Number.Contains(filter, StringComparison.CurrentCultureIgnoreCase)
                && (string.IsNullOrWhiteSpace(filterNumber) || !contact.Key.Contains(filterNumber, StringComparison.Ordinal)))
            {
                continue;
            }

            // && binds tighter than ||, so connected means (active call with this primary key) or
            // (an existing leg), and dialing means (a dialling leg) or (a pending call with this
            // key).
            var connected = _callActive && contact.Key == primaryKey || _conferenceLegs.ContainsKey(contact.Key);
            var dialing = _conferenceDialing.ContainsKey(contact.Key) || _callPending && contact.Key == pendingKey;
            rows.Add((contact, ResolveConferenceState(contact.Key, connected, dialing)));
            renderedKeys.Add(contact.Key);
        }

        // Active parties missing from the contact list, or hidden by the filter, still get a row;
        // these synthetic rows ignore the filter and use the raw number as both name and number.
        if (_callActive && !string.IsNullOrWhiteSpace(primaryKey) && !renderedKeys.Contains(primaryKey))
        {
            var contact = new ContactEntry(primaryKey, _primaryCallNumber!, _primaryCallNumber!);
            rows.Add((contact, ResolveConferenceState(primaryKey, true, false)));
            renderedKeys.Add(primaryKey);
        }

        // The pending primary call is always shown as Dialing, without going through
        // ResolveConferenceState.
        if (_callPending && !string.IsNullOrWhiteSpace(pendingKey) && !renderedKeys.Contains(pendingKey))
        {
            var contact = new ContactEntry(pendingKey, _pendingCallNumber!, _pendingCallNumber!);
            rows.Add((contact, ConferenceRowState.Dialing));
            renderedKeys.Add(pendingKey);
        }

        foreach (var contact in _conferenceDialing.Values.Where(c => !renderedKeys.Contains(c.Key)))
        {
            rows.Add((contact, ConferenceRowState.Dialing));
            renderedKeys.Add(contact.Key);
        }

        foreach (var leg in _conferenceLegs.Values.Where(l => !renderedKeys.Contains(l.Contact.Key)))
        {
            rows.Add((leg.Contact, ResolveConferenceState(leg.Contact.Key, true, false)));
            renderedKeys.Add(leg.Contact.Key);
        }

        // The private call's party is added last, with connected forced to true.
        if (_privateCall is not null && !renderedKeys.Contains(privateKey))
        {
            rows.Add((_privateCall.Contact, ResolveConferenceState(privateKey, true, false)));
            renderedKeys.Add(privateKey);
        }

        // The panel is filled only after every source is collected, so the sort covers all rows
        // together.
        foreach (var row in rows.OrderBy(row => (int)row.State)
            .ThenBy(row => row.Contact.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(row => row.Contact.Number, StringComparer.CurrentCultureIgnoreCase))
        {
            AddConferenceContactRow(row.Contact, row.State);
        }
    }

    /// <summary>
    /// Dialing takes precedence over every other state. For example, a connected leg that is not in
    /// private focus comes back as Held while a private call exists, and as Connected when none
    /// exists.
    /// </summary>
    private ConferenceRowState ResolveConferenceState(string contactKey, bool connected, bool dialing)
    {
        if (dialing) return ConferenceRowState.Dialing;
        // The private call's party is connected, though it is neither the primary call nor a leg.
        if (!connected && contactKey != _privateCall?.Contact.Key) return ConferenceRowState.Idle;
        // While a private call exists, the party in private focus talks privately and every other
        // connected party is held.
        if (_privateCall is not null)
        {
            // The session that belongs to the key is compared with the focus by reference, so only
            // the exact focused session is shown as Private.
            return _privateFocus is not null && ReferenceEquals(SessionForContactKey(contactKey), _privateFocus)
                ? ConferenceRowState.Private
                : ConferenceRowState.Held;
        }
        return ConferenceRowState.Connected;
    }

    /// <summary>
    /// Every edit of the filter text rebuilds the panel.
    /// </summary>
    private void ConferenceFilterTextBox_TextChanged(object sender, TextChangedEventArgs e) => RefreshConferenceContacts();

    /// <summary>
    /// Builds one row: the label fills the first column and is trimmed with an ellipsis, and the
    /// button sits in an auto-sized second column. The button's Tag carries the contact for
    /// ConferenceContactButton_Click.
    /// </summary>
    private void AddConferenceContactRow(ContactEntry contact, ConferenceRowState state)
    {
        bool dialing = state == ConferenceRowState.Dialing;
        bool held = state == ConferenceRowState.Held;
        bool connected = state is ConferenceRowState.Connected or ConferenceRowState.Private;
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 7) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var label = new TextBlock
        {
            Text = contact.Display, VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 8, 0)
        };
        grid.Children.Add(label);

        // An active contact shows a telephone that rotates 135 degrees; a dialling
        // contact keeps its spinning progress icon.  Both states offer cancellation.
        var actionButton = new Button
        {
            Tag = contact,
            Width = 38, Height = 34, BorderThickness = new Thickness(0),
            Background = dialing ? new SolidColorBrush(Color.FromRgb(225, 172, 23))
                : held ? new SolidColorBrush(Color.FromRgb(232, 118, 26))
                : connected ? Brushes.Firebrick : new SolidColorBrush(Color.FromRgb(23, 147, 74)),
            Foreground = Brushes.White, IsEnabled = true,
            ToolTip = state switch
            {
                ConferenceRowState.Dialing => "Anruf abbrechen",
                ConferenceRowState.Held => "Wird gehalten. Klick für Gespräch",
                ConferenceRowState.Private => $"Gespräch mit {contact.Name} beenden",
                ConferenceRowState.Connected => "Teilnehmer entfernen",
                _ => "Teilnehmer anrufen"
            }
        };

        // Dialling rows show an hourglass symbol; every other state uses the same telephone glyph
        // from the MDL2 font.
        var buttonIcon = new TextBlock
        {
            Text = dialing ? "⌛" : "\uE717",
            FontFamily = new FontFamily(dialing ? "Segoe UI Symbol" : "Segoe MDL2 Assets"),
            FontSize = 18
        };
        // Dialling icons turn a full circle every second and held icons every 2.4 seconds.
        // Connected and private icons get a fixed 135° LayoutTransform, which also affects layout,
        // and idle icons are not rotated.
        if (dialing || held)
        {
            buttonIcon.RenderTransformOrigin = new Point(.5, .5);
            var rotation = new RotateTransform();
            buttonIcon.RenderTransform = rotation;
            rotation.BeginAnimation(RotateTransform.AngleProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 360, TimeSpan.FromSeconds(held ? 2.4 : 1))
            {
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
            });
        }
        else if (connected)
        {
            buttonIcon.LayoutTransform = new RotateTransform(135);
        }
        actionButton.Content = buttonIcon;
        // Buttons and their handlers are rebuilt on each refresh, because the panel's children are
        // cleared first.
        actionButton.Click += ConferenceContactButton_Click;
        Grid.SetColumn(actionButton, 1);
        grid.Children.Add(actionButton);

        ConferenceContactsPanel.Children.Add(grid);
    }

    /// <summary>
    /// async void, as an event handler must be; the work runs in AddAdHocConferenceNumberAsync.
    /// </summary>
    private async void AddAdHocConferenceNumber_Click(object sender, RoutedEventArgs e) => await AddAdHocConferenceNumberAsync();

    private async void AdHocConferenceNumberTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Return && e.Key != Key.Enter) return;
        // The key is marked handled before the await, so the TextBox does not process the Enter
        // itself.
        e.Handled = true;
        await AddAdHocConferenceNumberAsync();
    }

    /// <summary>
    /// Validates the typed number, refuses parties that are already connected, and then either
    /// starts an ordinary call or dials a conference leg.
    /// </summary>
    private async Task AddAdHocConferenceNumberAsync()
    {
        var destination = AdHocConferenceNumberTextBox.Text.Trim();
        var number = NormalizeDialNumber(destination);
        // Both checks must pass: the normalized number must be non-empty and the raw text must be
        // valid dial text.
        if (string.IsNullOrWhiteSpace(number) || !IsValidDialText(destination))
        {
            FlashInvalidTextBox(AdHocConferenceNumberTextBox);
            AdHocConferenceNumberTextBox.Focus();
            AdHocConferenceNumberTextBox.SelectAll();
            SetCallStatus("Bitte eine gültige Konferenz-Rufnummer eingeben.");
            return;
        }

        // A known contact supplies its name; otherwise a synthetic entry uses the normalized key
        // and the raw text as name and number.
        var contact = FindContact(destination) ?? new ContactEntry(number, destination, destination);
        if (RefuseConnectedNumber(destination, number)) return;

        // With no connected or pending call, the number is handed to the ordinary call path by
        // simulating a CallButton click.
        if (!HasConnectedCalls && !HasPendingCalls)
        {
            // Without a connected call this field is the ordinary destination field.
            DestinationTextBox.Text = destination;
            CallButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }
        else
        {
            await AddConferenceLegAsync(contact);
        }

        // The field is cleared only after the await, so on the leg path that happens once the dial
        // attempt has connected or failed.
        AdHocConferenceNumberTextBox.Clear();
    }

    /// <summary>
    /// Returns true, and reports the number as already connected, when it has an existing leg or
    /// equals the active call's _currentCallNumber. Numbers that are still dialling are not checked
    /// here; the TryAdd in AddConferenceLegAsync covers that case.
    /// </summary>
    private bool RefuseConnectedNumber(string destination, string number)
    {
        if (!_conferenceLegs.ContainsKey(number) && !(_callActive && NormalizeDialNumber(_currentCallNumber ?? string.Empty) == number)) return false;
        SetCallStatus($"{destination} ist bereits verbunden.");
        return true;
    }

    /// <summary>
    /// The order of checks decides what a click does: private-call focus handling first, then
    /// cancelling a dialling leg, then cancelling the pending primary call, then hanging up a leg,
    /// then hanging up the primary call, then an ordinary call when idle, and otherwise dialling a
    /// new leg.
    /// </summary>
    private async void ConferenceContactButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: ContactEntry contact }) return;
        if (_privateCall is not null)
        {
            var privateSession = SessionForContactKey(contact.Key);
            if (privateSession is not null)
            {
                // Clicking a held party while a private call exists moves the private focus to
                // that party instead of hanging up.
                if (!ReferenceEquals(privateSession, _privateFocus))
                {
                    SwitchPrivateFocus(privateSession, contact);
                    return;
                }
                // If the user declines the confirmation, nothing changes.
                if (!ConfirmEndCall(contact)) return;
                // Only the private call's own session ends the private call here; a focused leg or
                // primary session falls through to the hang-up branches below.
                if (ReferenceEquals(privateSession, _privateCall.MediaSession))
                {
                    EndPrivateCall(false);
                    PlayHangupTone();
                    return;
                }
            }
        }

        if (_conferenceDialing.ContainsKey(contact.Key))
        {
            CancelPendingConferenceCall(contact.Key, contact.Display);
            return;
        }

        var pendingContactKey = NormalizeDialNumber(_pendingCallNumber ?? string.Empty);
        // Cancelling the pending primary call also closes its history entry as Cancelled and
        // clears the id, so it is not completed a second time.
        if (_callPending && contact.Key == pendingContactKey)
        {
            AppendDiagnostic($"Ausgehender Anruf an {contact.Display} wird vom Benutzer abgebrochen.");
            _phone?.Cancel();
            CallHistory.Complete(_primaryCallHistoryId, CallHistoryResult.Cancelled);
            _primaryCallHistoryId = null;
            SetCallStatus($"Anruf an {contact.Name} abgebrochen.");
            return;
        }

        if (_conferenceLegs.TryGetValue(contact.Key, out var leg))
        {
            AppendDiagnostic($"Konferenzteilnehmer {contact.Display} wird getrennt.");
            // The leg is hung up and removed straight away, without waiting for its hangup event.
            leg.UserAgent.Hangup();
            RemoveConferenceLeg(contact.Key);
            return;
        }

        var primaryKey = NormalizeDialNumber(_primaryCallNumber ?? string.Empty);
        if (_callActive && contact.Key == primaryKey)
        {
            // Only the primary call is ended; conference legs stay connected.
            HangupPrimaryCallOnly();
            return;
        }

        if (!HasConnectedCalls && !HasPendingCalls)
        {
            DestinationTextBox.Text = contact.Number;
            CallButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            return;
        }

        await AddConferenceLegAsync(contact);
    }

    /// <summary>
    /// _conferenceDialing.TryAdd doubles as a duplicate guard: a second click while a number is
    /// dialling returns silently, as does a missing transport or server. The refresh right after it
    /// shows the row as Dialing.
    /// </summary>
    private async Task AddConferenceLegAsync(ContactEntry contact)
    {
        if (_sipTransport is null || string.IsNullOrWhiteSpace(_effectiveSipServer) || !_conferenceDialing.TryAdd(contact.Key, contact)) return;
        RefreshConferenceContacts();

        // For example, key 123 and server host give "sip:123@host".
        var destination = $"sip:{contact.Key}@{_effectiveSipServer}";
        AppendDiagnostic($"Zusätzlicher Konferenzanruf wird gestartet: {contact.Display}, {destination}");
        var historyId = CallHistory.Begin(CallHistoryDirection.Outgoing, contact.Number, contact.Name);
        VoIPMediaSession? mediaSession = null;
        SIPUserAgent? userAgent = null;
        try
        {
            mediaSession = CreateMixedMediaSession(contact.Display);
            userAgent = new SIPUserAgent(_sipTransport, null);
            var contactKey = contact.Key;
            // The key is copied into a local for the handler, and the handler is marshalled to the
            // UI thread with Dispatcher.Invoke.
            userAgent.OnCallHungup += _ => Dispatcher.Invoke(() =>
            {
                PlayHangupTone();
                RemoveConferenceLeg(contactKey);
            });
            // The attempt is registered while it dials, and the finally block removes it again.
            _pendingConferenceCalls[contact.Key] = new PendingConferenceCall(contact, userAgent, mediaSession, historyId);

            var connected = await CallWithAcousticTextCapabilityAsync(userAgent, destination, mediaSession, contact.Display);
            if (connected)
            {
                _hangupWithoutTransferAfterFailure = false;
                CallHistory.MarkConnected(historyId);
                // This is computed before the leg is stored, so the call-duration timer starts
                // only when no other call was already connected.
                bool firstLeg = !HasConnectedCalls;
                _conferenceLegs[contact.Key] = new ConferenceLeg(contact, userAgent, mediaSession, historyId);
                if (firstLeg) StartCallDuration(contact.Number);
                AppendDiagnostic($"Konferenzteilnehmer verbunden: {contact.Display}");
                SetCallStatus($"{contact.Name} wurde als weiterer Teilnehmer verbunden.");
            }
            else
            {
                // If the call does not connect, the history entry is marked Failed and the mixer
                // session and agent are released. The same happens in the catch block, where
                // either object may not exist yet.
                CallHistory.Complete(historyId, CallHistoryResult.Failed);
                AppendDiagnostic($"Zusätzlicher Konferenzanruf nicht verbunden: {contact.Display}");
                ReleaseMixedMediaSession(mediaSession, "Konferenzanruf nicht verbunden");
                userAgent.Dispose();
            }
        }
        catch (Exception ex)
        {
            CallHistory.Complete(historyId, CallHistoryResult.Failed);
            AppendDiagnostic($"Konferenzanruf an {contact.Display} fehlgeschlagen: {ex.Message}");
            SetCallStatus($"Konferenzanruf fehlgeschlagen: {ex.Message}");
            if (mediaSession is not null) ReleaseMixedMediaSession(mediaSession, "Konferenzanruf fehlgeschlagen");
            userAgent?.Dispose();
        }
        finally
        {
            // On every outcome the dialling and pending entries are removed; a successful leg now
            // lives in _conferenceLegs. The controls, the tray icon and the panel are then
            // refreshed.
            _pendingConferenceCalls.Remove(contact.Key);
            _conferenceDialing.Remove(contact.Key);
            UpdateAggregateCallControls();
            UpdateTrayIcon();
            RefreshConferenceContacts();
        }
    }

    /// <summary>
    /// Creates the mixer on first use, with the currently selected microphone and speaker, and
    /// subscribes its events. Every conference media session is then created from this one mixer.
    /// </summary>
    private VoIPMediaSession CreateMixedMediaSession(string label)
    {
        if (_conferenceAudioMixer is null)
        {
            var microphoneIndex = GetSelectedDeviceIndex(MicrophoneComboBox);
            var speakerIndex = GetSelectedDeviceIndex(SpeakerComboBox);
            AppendDiagnostic(
                $"Konferenz-Audiomixer gestartet: Mikrofon-Index={microphoneIndex}, " +
                $"Wiedergabe-Index={speakerIndex}, Codec=PCMA.");
            _conferenceAudioMixer = new ConferenceAudioMixer(microphoneIndex, speakerIndex);
            _conferenceAudioMixer.SetHoldMusic(_holdMusicSamples);
            _conferenceAudioMixer.TextMessageReceived += ConferenceAudioMixer_TextMessageReceived;
            _conferenceAudioMixer.TextMessageTransmissionCompleted += ConferenceAudioMixer_TextMessageTransmissionCompleted;
            _conferenceAudioMixer.TextCapabilityDetected += ConferenceAudioMixer_TextCapabilityDetected;
        }
        // A missing account counts as the FritzBox profile, so the session's second argument
        // (plain SDP) is true only for an active account with another profile.
        var session = _conferenceAudioMixer.CreateSession(label, (_activeAccount?.Profile ?? SipRouterProfile.FritzBox) != SipRouterProfile.FritzBox);
        // Logs the negotiated codecs for each session under its label.
        session.OnAudioFormatsNegotiated += formats => AppendDiagnostic($"Mixer-Codec für {label}: {string.Join(", ", formats.Select(format => format.Codec))}");
        return session;
    }

    /// <summary>
    /// The hangup handler does nothing for an agent that is no longer _phone, so a late hangup from
    /// a replaced agent cannot reset the current call's state.
    /// </summary>
    private SIPUserAgent CreatePrimaryUserAgent(SIPTransport transport)
    {
        var agent = new SIPUserAgent(transport, null);
        agent.OnCallHungup += dialog => Dispatcher.Invoke(() =>
        {
            if (!ReferenceEquals(agent, _phone)) return;
            CallHistory.Complete(_primaryCallHistoryId, CallHistoryResult.Completed);
            _primaryCallHistoryId = null;
            ReleaseMixedMediaSession(_mediaSession, "Gegenstelle hat aufgelegt");
            PlayHangupTone();
            // All state of the primary call is cleared before ContinueOrStopAggregateCall decides
            // whether the remaining calls carry on.
            _callActive = false; _callPending = false; _pendingCallNumber = null; _primaryCallNumber = null;
            _incomingCall = null; _activeIncomingCall = null; StopIncomingAlert();
            IncomingCallPanel.Visibility = Visibility.Collapsed; UpdateWindowSize();
            ContinueOrStopAggregateCall();
            UpdateAggregateCallControls(); UpdateTrayIcon();
            SetCallStatus(_attendedTransferInProgress ? "Vermittlung wird abgeschlossen …" : "Die Gegenstelle hat das Gespräch beendet.");
        });
        return agent;
    }

    /// <summary>
    /// The new agent is installed before the old one is disposed, so _phone never refers to a
    /// disposed agent. A failure while disposing is only logged.
    /// </summary>
    private void RenewPrimaryUserAgent(string reason)
    {
        var previousAgent = _phone;
        if (previousAgent is null || _sipTransport is null) return;
        _phone = CreatePrimaryUserAgent(_sipTransport);
        AppendDiagnostic($"SIP-Agent für das Hauptgespräch erneuert ({reason}).");
        try { previousAgent?.Dispose(); }
        catch (Exception ex) { AppendDiagnostic($"Alter SIP-Agent ließ sich nicht freigeben: {ex.Message}"); }
    }

    private void RenewStuckPrimaryUserAgent()
    {
        // An agent is treated as stuck when it still reports a call while the window tracks no
        // active, pending or incoming call.
        if (_phone?.IsCallActive == true && !_callActive && !_callPending && _activeIncomingCall is null)
        {
            RenewPrimaryUserAgent("meldete noch ein beendetes Gespräch");
        }
    }

    /// <summary>
    /// If the agent's Hangup leaves its call active, a BYE is sent directly through the incoming
    /// dialog and the agent is replaced.
    /// </summary>
    private void HangupActiveIncomingCall()
    {
        _phone?.Hangup();
        if (_phone?.IsCallActive == true)
        {
            AppendDiagnostic("SIP-Agent hat das Gespräch nicht beendet; BYE wird direkt über den Dialog gesendet.");
            _activeIncomingCall?.Hangup(false);
            RenewPrimaryUserAgent("Auflegen erreichte das Gespräch nicht");
        }
        _activeIncomingCall = null;
    }

    /// <summary>
    /// Dials and records the acoustic text capability from the ringing and answered responses. Only
    /// an answered response sets responseObserved, so a call that connects without one is marked as
    /// unsupported.
    /// </summary>
    private async Task<bool> CallWithAcousticTextCapabilityAsync(
        SIPUserAgent userAgent, string destination, VoIPMediaSession mediaSession, string display)
    {
        bool responseObserved = false;
        void CallAnswered(ISIPClientUserAgent _, SIPResponse? response)
        {
            if (response is null) return;
            responseObserved = true;
            SetAcousticTextCapability(mediaSession, SupportsAcousticText(response.Header, response.Body), display);
        }
        void CallRinging(ISIPClientUserAgent _, SIPResponse? response)
        {
            if (response is null) return;
            SetAcousticTextCapability(mediaSession, SupportsAcousticText(response.Header, response.Body), display);
        }
        userAgent.ClientCallAnswered += CallAnswered;
        userAgent.ClientCallRinging += CallRinging;
        try
        {
            // Accounts with a profile other than FritzBox build the call descriptor from the account.
            // Otherwise the credentials typed into the window are used.
            bool connected = _activeAccount is { Profile: not SipRouterProfile.FritzBox }
                ? await userAgent.Call(SipRouterProfiles.CreateStandardCall(_activeAccount, destination), mediaSession)
                : await userAgent.Call(destination, UsernameTextBox.Text.Trim(), PasswordInput.Password, mediaSession);
            if (connected && !responseObserved) SetAcousticTextCapability(mediaSession, false, display);
            return connected;
        }
        finally
        {
            userAgent.ClientCallAnswered -= CallAnswered;
            userAgent.ClientCallRinging -= CallRinging;
            await Dispatcher.InvokeAsync(RefreshConferenceContacts);
        }
    }

    /// <summary>
    /// Without a mixer the capability is only logged. The UI update is queued with BeginInvoke
    /// because this can run from SIP callbacks.
    /// </summary>
    private void SetAcousticTextCapability(VoIPMediaSession mediaSession, bool supported, string display)
    {
        _conferenceAudioMixer?.SetTextCapability(mediaSession, supported);
        AppendDiagnostic($"SoldeRio-Akustiktext für {display}: {(supported ? "Gegenstelle erkannt" : "nicht verfügbar")}; " +
            $"{(supported ? "Textsignale sind freigegeben." : "Textsignale werden für diesen Kanal unterdrückt.")}");
        Dispatcher.BeginInvoke(() =>
        {
            UpdateAcousticMessageControls();
            RefreshConferenceContacts();
        });
    }

    /// <summary>
    /// Capability recognised from RTP by the mixer refreshes the same controls as the signalling
    /// path.
    /// </summary>
    private void ConferenceAudioMixer_TextCapabilityDetected(VoIPMediaSession mediaSession, string display)
    {
        AppendDiagnostic($"SoldeRio-Akustiktext für {display}: Gegenstelle über RTP sicher erkannt.");
        Dispatcher.BeginInvoke(() =>
        {
            UpdateAcousticMessageControls();
            RefreshConferenceContacts();
        });
    }

    /// <summary>
    /// Existing capability headers are removed first, so repeated calls never duplicate them. The
    /// product string goes into the Server header for responses and into User-Agent for requests.
    /// </summary>
    private static SIPHeader AddAcousticTextCapability(SIPHeader header, bool isResponse)
    {
        header.UnknownHeaders.RemoveAll(value => value.StartsWith(AcousticTextCapabilityHeader + ":", StringComparison.OrdinalIgnoreCase));
        header.UnknownHeaders.Add($"{AcousticTextCapabilityHeader}: {AcousticTextCapabilityValue}");
        // The leading 'V' is stripped from the version. For example, "V1.4" yields
        // SoldeRioAgentPrefix + "1.4".
        var product = SoldeRioAgentPrefix + ApplicationVersion.TrimStart('V');
        if (isResponse) header.Server = product; else header.UserAgent = product;
        return header;
    }

    /// <summary>
    /// Any one of four signals is enough: a capability header with an exact name and value, one of
    /// two SDP attributes in the body, or the agent prefix in User-Agent or Server.
    /// </summary>
    private static bool SupportsAcousticText(SIPHeader header, string body)
    {
        bool headerCapability = header.UnknownHeaders.Any(value =>
        {
            // The header is split at its first colon; separator > 0 rejects lines with an empty
            // name. Name and value are trimmed and compared without regard to case.
            int separator = value.IndexOf(':');
            return separator > 0 && value[..separator].Trim().Equals(AcousticTextCapabilityHeader, StringComparison.OrdinalIgnoreCase)
                && value[(separator + 1)..].Trim().Equals(AcousticTextCapabilityValue, StringComparison.OrdinalIgnoreCase);
        });
        bool bodyCapability = !string.IsNullOrWhiteSpace(body)
            && (body.Contains("a=x-solderio-acoustic-text:1", StringComparison.OrdinalIgnoreCase)
                || body.Contains("a=tool:SoldeRio-AcousticText/", StringComparison.OrdinalIgnoreCase));
        return headerCapability || bodyCapability
            || (!string.IsNullOrWhiteSpace(header.UserAgent) && header.UserAgent.Contains(SoldeRioAgentPrefix, StringComparison.OrdinalIgnoreCase))
            || (!string.IsNullOrWhiteSpace(header.Server) && header.Server.Contains(SoldeRioAgentPrefix, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The private focus is handed back before the session closes. Errors from Close are ignored so
    /// the mixer removal still happens. When the mixer has no channels left it is disposed, and the
    /// next CreateMixedMediaSession builds a new one.
    /// </summary>
    private void ReleaseMixedMediaSession(VoIPMediaSession? session, string reason)
    {
        if (session is null) return;
        if (ReferenceEquals(session, _privateFocus))
        {
            ReturnPrivateFocusToPrivateCall(session);
        }
        try { session.Close(reason); }
        catch { }
        _conferenceAudioMixer?.RemoveSession(session);
        if (ReferenceEquals(_mediaSession, session)) _mediaSession = null;
        if (_conferenceAudioMixer?.ChannelCount == 0)
        {
            _conferenceAudioMixer.TextMessageReceived -= ConferenceAudioMixer_TextMessageReceived;
            _conferenceAudioMixer.TextMessageTransmissionCompleted -= ConferenceAudioMixer_TextMessageTransmissionCompleted;
            _conferenceAudioMixer.Dispose();
            _conferenceAudioMixer = null;
            AppendDiagnostic("Konferenz-Audiomixer beendet.");
        }
    }

    /// <summary>
    /// The counter shows the byte count of the trimmed text against the modem limit and turns red
    /// once the limit is exceeded.
    /// </summary>
    private void AcousticMessageTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var length = AcousticTextModem.GetTextByteCount(AcousticMessageTextBox.Text.Trim());
        AcousticMessageCounterText.Text = $"{length}/{AcousticTextModem.MaximumTextBytes}";
        AcousticMessageCounterText.Foreground = length > AcousticTextModem.MaximumTextBytes
            ? Brushes.Firebrick
            : new SolidColorBrush(Color.FromRgb(114, 125, 136));
        UpdateAcousticMessageControls();
    }

    private void AcousticMessageTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only a plain Return sends, and only while the send button is enabled; with modifiers the
        // key goes to the TextBox as usual.
        if (e.Key != Key.Return || Keyboard.Modifiers != ModifierKeys.None || !SendAcousticMessageButton.IsEnabled) return;
        e.Handled = true;
        SendAcousticMessage();
    }

    /// <summary>
    /// The button and the Return key share SendAcousticMessage.
    /// </summary>
    private void SendAcousticMessage_Click(object sender, RoutedEventArgs e) => SendAcousticMessage();
}
