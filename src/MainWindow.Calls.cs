/*
 * Runs the call lifecycle of the main window. It places the primary outgoing call, adds numbers as
 * conference legs, and answers, rejects or queues incoming and knocking calls. It also runs a
 * private side call, tries an attended transfer on hang-up, and tears every call down. The
 * handlers share state through fields: the primary agent `_phone`, the
 * `_callPending`/`_callActive` flags, `_primaryCallHistoryId`, the conference dictionaries,
 * `_incomingCall`, `_waitingIncomingCall` and `_privateCall`. SIP events arrive off the UI thread
 * and are marshalled with `Dispatcher.Invoke`. Call paths open a `CallHistory` entry with `Begin`
 * and close it with `Complete`, then refresh the call controls, tray icon and conference contacts.
 */
using System.Windows;
using System.Windows.Media;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;

namespace SoldeRio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Decides among three outcomes in this order. A running private call takes priority and is the
    /// only thing touched. Otherwise, if an automatic attended-transfer target exists and no
    /// earlier transfer has failed, it tries to hand the call over. Only after that does it end
    /// every call. It is `async void` because it is a WPF click handler.
    /// </summary>
    private async void HangupButton_Click(object sender, RoutedEventArgs e)
    {
        if (_privateCall is not null)
        {
            // When `HangUpPrivateFocus` returns false, the private call is ended from this side
            // with a BYE, and the tone is played here.
            if (!HangUpPrivateFocus())
            {
                EndPrivateCall(remoteHungup: false);
                PlayHangupTone();
            }

            return;
        }

        // `_hangupWithoutTransferAfterFailure` makes a second press after a failed transfer skip
        // the transfer and fall through to ending everything, as the status text promises.
        if (!_hangupWithoutTransferAfterFailure &&
            TryGetAutomaticTransferTarget(out var transferTarget))
        {
            if (await TryLeaveConferenceByAttendedTransferAsync(transferTarget))
                PlayHangupTone();
            else
            {
                _hangupWithoutTransferAfterFailure = true;
                SetCallStatus("Vermittlung nicht möglich. Erneut Auflegen beendet alle Gespräche.");
            }
            return;
        }

        // Reset so that the next call setup tries the transfer path again.
        _hangupWithoutTransferAfterFailure = false;
        // Captured before teardown so the hangup tone at the end plays only if something was
        // connected when the button was pressed.
        var hadConnectedCall = HasConnectedCalls;

        try
        {
            // Cancelling a ringing primary call clears `_primaryCallHistoryId`.
            // `CallPrimaryAsync`, still awaiting its call, compares that id with the one it began.
            // It then treats its result as stale, does not write a second history result, and
            // hangs up if the answer arrives late.
            if (_callPending)
            {
                AppendDiagnostic($"Hauptanruf an {_pendingCallNumber ?? "unbekannt"} abbrechen: SIP CANCEL wird gesendet.");
                _phone?.Cancel();
                CallHistory.Complete(_primaryCallHistoryId, CallHistoryResult.Cancelled);
                _primaryCallHistoryId = null;
            }

            // Iterates a snapshot array, so removals triggered while cancelling cannot break the
            // enumeration. The dictionary itself is cleared in the finally block.
            foreach (var pendingCall in _pendingConferenceCalls.Values.ToArray())
            {
                AppendDiagnostic($"Klingelnden Konferenzanruf an {pendingCall.Contact.Display} abbrechen: SIP CANCEL.");
                pendingCall.UserAgent.Cancel();
                CallHistory.Complete(pendingCall.HistoryId, CallHistoryResult.Cancelled);
            }

            // Checks both the local flag and the agent's own state, so a dialog the agent still
            // holds is hung up even if `_callActive` is already false.
            if (_callActive || _phone?.IsCallActive == true)
            {
                // An answered incoming primary call is ended through `HangupActiveIncomingCall`,
                // and an outgoing one through `_phone.Hangup`.
                if (_activeIncomingCall is not null)
                {
                    AppendDiagnostic("Aktiven eingehenden Hauptdialog über den Telefon-Agenten beenden: SIP BYE wird gesendet und der Dialogzustand zurückgesetzt.");
                    HangupActiveIncomingCall();
                }
                else
                {
                    AppendDiagnostic("Aktiven ausgehenden Hauptdialog beenden: SIP BYE wird gesendet.");
                    _phone?.Hangup();
                }
                CallHistory.Complete(_primaryCallHistoryId, CallHistoryResult.Completed);
                _primaryCallHistoryId = null;
            }

            // Each connected leg gets a BYE, a Completed history entry and the release of its own
            // mixed media session.
            foreach (var leg in _conferenceLegs.Values.ToArray())
            {
                AppendDiagnostic($"Konferenzteilnehmer {leg.Contact.Display} beenden: SIP BYE wird gesendet.");
                leg.UserAgent.Hangup();
                CallHistory.Complete(leg.HistoryId, CallHistoryResult.Completed);
                ReleaseMixedMediaSession(leg.MediaSession, "Gesamte Konferenz beendet");
            }

            // A knocking caller is rejected with 486 as part of ending everything.
            RejectWaitingIncomingCall();
        }
        finally
        {
            // The reset runs in finally, so all call state and UI return to idle even if one of
            // the SIP operations above throws.
            _pendingConferenceCalls.Clear();
            _conferenceDialing.Clear();
            _conferenceLegs.Clear();
            _callPending = false;
            _pendingCallNumber = null;
            SetHangupPendingVisual(false);
            _callActive = false;
            _primaryCallNumber = null;
            // The primary media session is released here whether or not a primary call was active.
            ReleaseMixedMediaSession(_mediaSession, "Gesamte Konferenz beendet");
            StopCallDuration();
            UpdateAggregateCallControls();
            SetCallStatus("Alle Gespräche wurden beendet.");
            UpdateTrayIcon();
            RefreshConferenceContacts();
            if (hadConnectedCall)
                PlayHangupTone();
        }
    }

    /// <summary>
    /// Merges a private call when that is possible; otherwise the number joins a running or ringing
    /// call as a conference leg, or becomes the primary call.
    /// </summary>
    private async void CallButton_Click(object sender, RoutedEventArgs e)
    {
        if (CanMergePrivateCall)
        {
            MergePrivateCallIntoConference(false);
            return;
        }

        // `destination` keeps the typed text for display, history and validation. `number` is the
        // normalized dial string that goes into the SIP URI. Input is rejected if normalization
        // leaves nothing or the raw text fails `IsValidDialText`.
        var destination = DestinationTextBox.Text.Trim();
        var number = NormalizeDialNumber(destination);
        if (number.Length == 0 || !IsValidDialText(destination))
        {
            FlashInvalidDestinationNumber();
            return;
        }

        // With any connected or ringing call, the number becomes an extra conference leg unless
        // `RefuseConnectedNumber` returns true. A number not in the contacts gets an ad-hoc
        // `ContactEntry` built from the normalized number and the typed text.
        if (HasConnectedCalls || HasPendingCalls)
        {
            if (RefuseConnectedNumber(destination, number)) return;
            await AddConferenceLegAsync(FindContact(destination) ?? new ContactEntry(number, destination, destination));
            return;
        }

        // `_effectiveSipServer` becomes the host part of the URI in `CallPrimaryAsync`, so both it
        // and the agent must exist before a primary call.
        if (_phone is null || _effectiveSipServer is null)
        {
            SetCallStatus("Bitte zuerst anmelden.");
            return;
        }

        await CallPrimaryAsync(_phone, destination, number);
    }

    /// <summary>
    /// Sets the pending state and opens the history entry before dialling, so a hang-up press
    /// during the await can cancel the call. For number 4711 and server H the dialled URI is
    /// sip:4711@H. After the await, the result is applied only while `_primaryCallHistoryId` still
    /// equals the id this call began with.
    /// </summary>
    private async Task CallPrimaryAsync(SIPUserAgent phone, string destination, string number)
    {
        var display = GetContactDisplay(destination);
        _callPending = true;
        _pendingCallNumber = destination;
        SetHangupPendingVisual(true);
        var historyId = CallHistory.Begin(CallHistoryDirection.Outgoing, destination, FindContact(destination)?.Name ?? destination);
        _primaryCallHistoryId = historyId;
        UpdateAggregateCallControls();
        UpdateTrayIcon();
        RefreshConferenceContacts();
        SetCallStatus($"Rufe {display} an …");

        // Declared before the local `Ringing` function so the closure sees the session once it is
        // assigned. A ringing event before that does nothing.
        SIPSorcery.Media.VoIPMediaSession? mediaSession = null;
        // Ringing arrives on a SIP thread; Invoke keeps the local tone's start ahead of the stop
        // below.
        void Ringing(ISIPClientUserAgent _, SIPResponse? __) => Dispatcher.Invoke(() =>
        {
            // Ringback starts only while this call is still the current primary call.
            if (_primaryCallHistoryId == historyId && mediaSession is not null) StartLocalRingback(mediaSession);
        });
        // Subscribed before dialling so an early 180 is not missed. It is removed in finally so
        // later calls on the same agent do not run this call's handler.
        phone.ClientCallRinging += Ringing;
        var connected = false;
        try
        {
            mediaSession = CreateMixedMediaSession(display);
            _mediaSession = mediaSession;
            var uri = $"sip:{number}@{_effectiveSipServer}";
            AppendDiagnostic($"Ausgehender Anruf: {display}, {uri}");
            connected = await CallWithAcousticTextCapabilityAsync(phone, uri, mediaSession, display);
        }
        catch (Exception ex)
        {
            AppendDiagnostic($"Anruf an {display} fehlgeschlagen: {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            phone.ClientCallRinging -= Ringing;
            // Local ringback is stopped on every outcome, including an exception.
            if (mediaSession is not null) StopLocalRingback(mediaSession);
        }

        // A cancel has already logged the call and cleared its history id, so the history id no
        // longer belongs to the primary call. The pending state is still reset below, unless a
        // newer call has set its own history id.
        var current = _primaryCallHistoryId == historyId;
        // Connected and still current: the state moves from pending to active, a leftover
        // transfer-failure flag is cleared, and the history entry is marked connected before the
        // duration timer starts.
        if (connected && current)
        {
            _callPending = false;
            _pendingCallNumber = null;
            SetHangupPendingVisual(false);
            _callActive = true;
            _primaryCallNumber = destination;
            _hangupWithoutTransferAfterFailure = false;
            CallHistory.MarkConnected(historyId);
            StartCallDuration(destination);
            SetCallStatus($"Verbunden mit {display}.");
        }
        else
        {
            // Connected but no longer current means the user cancelled while the answer was in
            // flight. The dialog that was just set up is hung up at once.
            if (connected)
            {
                phone.Hangup();
            }

            // Only a still-current call writes Failed. A cancelled call has already been completed
            // as Cancelled by the hang-up handler.
            if (current)
            {
                CallHistory.Complete(historyId, CallHistoryResult.Failed);
                _primaryCallHistoryId = null;
                SetCallStatus($"{display} wurde nicht erreicht.");
            }

            if (_primaryCallHistoryId is null)
            {
                _callPending = false;
                _pendingCallNumber = null;
                SetHangupPendingVisual(false);
            }

            // The media session is released in every failed or stale case, so no audio stays
            // attached to an abandoned call.
            ReleaseMixedMediaSession(mediaSession, "Anruf nicht verbunden");
        }

        UpdateAggregateCallControls();
        UpdateTrayIcon();
        RefreshConferenceContacts();
    }

    /// <summary>
    /// Finds a transfer target only for one exact shape of call. The router profile must use
    /// star-star internal numbers, and no transfer may be running. The primary call must be active
    /// with a dialogue, with exactly one conference leg and nothing pending or waiting. The primary
    /// number must be external and the leg internal with its own active dialogue. For example, an
    /// external caller plus one internal extension yields that leg, while two legs yield false.
    /// </summary>
    private bool TryGetAutomaticTransferTarget(out ConferenceLeg? transferTarget)
    {
        transferTarget = null;
        // Without an active account the profile check falls back to `SipRouterProfile.FritzBox`.
        if (!SipRouterProfiles.HasStarStarInternalNumbers(_activeAccount?.Profile ?? SipRouterProfile.FritzBox) ||
            _attendedTransferInProgress || !_callActive || _phone?.IsCallActive != true ||
            _phone.Dialogue is null || _conferenceLegs.Count != 1 || HasPendingCalls ||
            _waitingIncomingCall is not null)
        {
            return false;
        }

        // `Single` cannot throw here, because the count was checked to be exactly 1 above.
        var leg = _conferenceLegs.Values.Single();
        var primaryIsExternal = !IsInternalFritzBoxNumber(_primaryCallNumber);
        var legIsInternal = IsInternalFritzBoxNumber(leg.Contact.Number);
        if (!primaryIsExternal || !legIsInternal || !leg.UserAgent.IsCallActive ||
            leg.UserAgent.Dialogue is null)
        {
            return false;
        }

        transferTarget = leg;
        return true;
    }

    /// <summary>
    /// The internal leg's agent sends an attended transfer that replaces the primary dialog,
    /// identified by its Call-ID. The external and internal parties are then connected and this
    /// client drops out. Success needs two stages: the request accepted within 12 seconds, then a
    /// NOTIFY carrying a 2xx status within a further 20 seconds.
    /// </summary>
    private async Task<bool> TryLeaveConferenceByAttendedTransferAsync(ConferenceLeg transferTarget)
    {
        var transferor = transferTarget.UserAgent;
        var oldDialogue = _phone?.Dialogue;
        if (oldDialogue is null) return false;

        // `RunContinuationsAsynchronously` keeps `TrySetResult` in the NOTIFY handler from running
        // the awaiting code inline on the SIP thread.
        var transferCompleted = new TaskCompletionSource<int>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // While set, `TryGetAutomaticTransferTarget` returns false, so no second transfer can
        // start. The finally block clears it on every path.
        _attendedTransferInProgress = true;
        void OnTransferNotify(string body)
        {
            try
            {
                // Only a 2xx fragment completes the task. Provisional or other statuses are just
                // logged, so such a transfer ends through the 20-second timeout. Exceptions are
                // caught so a malformed body does not escape into the agent's event.
                var status = GetSipFragmentStatusCode(body);
                AppendDiagnostic($"ATTENDED TRANSFER NOTIFY{(status is null ? string.Empty : $" {status.Value}")}: {SipDiagnosticFormatter.FormatBody(body)}");
                if (status is >= 200 and < 300) transferCompleted.TrySetResult(status.Value);
            }
            catch (Exception ex) { AppendDiagnostic($"ATTENDED TRANSFER NOTIFY FEHLER {ex.GetType().Name}: {ex.Message}"); }
        }
        transferor.OnTransferNotify += OnTransferNotify;
        UpdateAggregateCallControls();
        SetCallStatus($"Vermittle das Gespräch an {transferTarget.Contact.Display} …");
        AppendDiagnostic("ATTENDED TRANSFER: internen Teilnehmer " +
            $"{transferTarget.Contact.Display} mit dem externen Hauptanruf verbinden; " +
            $"zu ersetzende Call-ID={oldDialogue.CallId}.");

        try
        {
            // Passes the user name and password from the login fields along with the old dialogue
            // and the 12-second limit.
            var accepted = await transferor.AttendedTransfer(oldDialogue, TimeSpan.FromSeconds(12), CancellationToken.None, null, UsernameTextBox.Text.Trim(), PasswordInput.Password);
            AppendDiagnostic(accepted ? "ATTENDED TRANSFER: Die FRITZ!Box hat den Vermittlungsauftrag angenommen." : "ATTENDED TRANSFER: Die FRITZ!Box hat die Vermittlung abgelehnt oder nicht rechtzeitig beantwortet.");
            if (!accepted) return false;

            SetCallStatus("Vermittlungsauftrag angenommen; warte auf Abschluss …");
            int result;
            // `WaitAsync` throws `TimeoutException` after 20 seconds, and that is reported as a
            // failed transfer.
            try { result = await transferCompleted.Task.WaitAsync(TimeSpan.FromSeconds(20)); }
            catch (TimeoutException)
            {
                AppendDiagnostic("ATTENDED TRANSFER: Keine abschließende NOTIFY-Bestätigung innerhalb von 20 Sekunden.");
                return false;
            }
            if (result is < 200 or >= 300)
            {
                AppendDiagnostic($"ATTENDED TRANSFER: Abschluss mit SIP-Status {result} fehlgeschlagen.");
                return false;
            }

            AppendDiagnostic($"ATTENDED TRANSFER: Erfolgreich abgeschlossen (SIP {result}); interner SoldeRio-Zweig wird beendet.");
            // After success, this client's internal leg is hung up if still active and removed
            // from the conference. The external and internal parties keep talking.
            if (transferor.IsCallActive) transferor.Hangup();
            RemoveConferenceLeg(transferTarget.Contact.Key);
            _hangupWithoutTransferAfterFailure = false;
            SetCallStatus($"Gespräch an {transferTarget.Contact.Name} vermittelt. Die beiden Teilnehmer sprechen weiter.");
            return true;
        }
        catch (Exception ex)
        {
            AppendDiagnostic($"ATTENDED TRANSFER FEHLER {ex.GetType().Name}: {ex.Message}");
            return false;
        }
        finally
        {
            // Unsubscribing here stops later NOTIFYs on this agent from completing an old task or
            // writing transfer logs.
            transferor.OnTransferNotify -= OnTransferNotify;
            _attendedTransferInProgress = false;
            UpdateAggregateCallControls();
            UpdateTrayIcon();
            RefreshConferenceContacts();
        }
    }

    /// <summary>
    /// Ends only the primary participant and leaves conference legs running.
    /// `ContinueOrStopAggregateCall` then decides how the aggregate call goes on. The status text
    /// depends on whether any connected call remains.
    /// </summary>
    private void HangupPrimaryCallOnly()
    {
        if (_activeIncomingCall is not null)
        {
            AppendDiagnostic("Hauptteilnehmer wird einzeln über den Telefon-Agenten getrennt: SIP BYE und Dialog-Reset.");
            HangupActiveIncomingCall();
        }
        else if (_phone?.IsCallActive == true || _callActive)
        {
            AppendDiagnostic("Hauptteilnehmer wird einzeln getrennt: SIP BYE wird gesendet.");
            _phone?.Hangup();
        }

        _callActive = false;
        _primaryCallNumber = null;
        // Completes whatever history id is stored, which is null when no primary entry is open.
        CallHistory.Complete(_primaryCallHistoryId, CallHistoryResult.Completed);
        _primaryCallHistoryId = null;
        ReleaseMixedMediaSession(_mediaSession, "Hauptteilnehmer getrennt");
        ContinueOrStopAggregateCall();
        UpdateAggregateCallControls();
        UpdateTrayIcon();
        RefreshConferenceContacts();
        SetCallStatus(HasConnectedCalls ? "Teilnehmer wurde entfernt; Konferenz läuft weiter." : "Gespräch beendet.");
    }

    /// <summary>
    /// Forwards only fresh INVITEs to the incoming-call logic. Requests inside an existing dialog
    /// (with a To tag) and replacement INVITEs (with a Replaces header) are not handled here. The
    /// method always returns a completed task.
    /// </summary>
    private Task HandleSipTransportRequestReceived(
        SIPEndPoint localEndPoint,
        SIPEndPoint remoteEndPoint,
        SIPRequest request)
    {
        if (request.Method == SIPMethodsEnum.INVITE &&
            string.IsNullOrWhiteSpace(request.Header.To?.ToTag) &&
            string.IsNullOrWhiteSpace(request.Header.Replaces))
        {
            HandleIncomingCall(request, remoteEndPoint);
        }

        return Task.CompletedTask;
    }

    private void HandleIncomingCall(SIPRequest request, SIPEndPoint remoteEndPoint)
    {
        // `caller` is the full From URI, or "Unbekannt" without one. The display text and number
        // are the URI user part, falling back to `caller`.
        var caller = request.Header.From?.FromURI?.ToString() ?? "Unbekannt";
        var callerDisplay = request.Header.From?.FromURI?.User ?? caller;
        var incomingNumber = request.Header.From?.FromURI?.User ?? callerDisplay;
        var callerName = FindContact(incomingNumber)?.Name ?? callerDisplay;
        var supportsAcousticText = SupportsAcousticText(request.Header, request.Body);
        AppendDiagnostic($"Eingehender INVITE von {caller} über {remoteEndPoint}.");
        AppendDiagnostic($"SoldeRio-Akustiktext der Gegenstelle: {(supportsAcousticText ? "unterstützt" : "nicht angekündigt")}.");
        AppendDiagnostic($"INVITE Contact: {FormatContacts(request.Header.Contact)}");
        AppendDiagnostic($"INVITE Record-Route: {request.Header.RecordRoutes}");
        AppendDiagnostic($"INVITE From={request.Header.From}, To={request.Header.To}");
        AppendDiagnostic($"INVITE Call-ID={request.Header.CallId}, From-Tag={request.Header.From?.FromTag}, To-Tag={request.Header.To?.ToTag}");

        // While a call is connected, a new caller becomes a knocking call on its own agent instead
        // of touching the primary agent.
        if (HasConnectedCalls)
        {
            HandleWaitingIncomingCall(request, caller, callerDisplay, supportsAcousticText);
            return;
        }

        // Runs before `_phone` is read, so the agent used below is the one present after this
        // call.
        RenewStuckPrimaryUserAgent();
        var phone = _phone;
        if (phone is null)
        {
            // Without an agent the call is only recorded as failed in history, and no SIP response
            // is sent from here.
            var historyId = CallHistory.Begin(CallHistoryDirection.Incoming, incomingNumber, callerName);
            CallHistory.Complete(historyId, CallHistoryResult.Failed);
            AppendDiagnostic("Eingehender Anruf abgelehnt: SIP-Agent ist nicht verfügbar.");
            return;
        }

        // The server agent is created before the busy check so that a busy caller can be sent its
        // 486 through it.
        var incoming = phone.AcceptCall(request);

        // Busy means an outgoing primary call is still ringing or another incoming call is already
        // offered.
        if (_callPending || _incomingCall is not null)
        {
            var historyId = CallHistory.Begin(CallHistoryDirection.Incoming, incomingNumber, callerName);
            CallHistory.Complete(historyId, CallHistoryResult.Rejected);
            AppendDiagnostic("Eingehender Anruf abgelehnt: Client ist bereits beschäftigt.");
            incoming.Reject(SIPResponseStatusCodesEnum.BusyHere, "Besetzt");
            return;
        }

        var incomingCallHistoryId = CallHistory.Begin(
            CallHistoryDirection.Incoming,
            incomingNumber,
            callerName);
        // The offered call owns the primary history id, so the answer, reject and cancel paths all
        // close it through `_primaryCallHistoryId`.
        _primaryCallHistoryId = incomingCallHistoryId;
        _incomingCall = incoming;
        _incomingCallNumber = incomingNumber;
        var callerDisplayName = GetContactDisplay(incomingNumber);
        _incomingCallSupportsAcousticText = supportsAcousticText;
        // The handler acts only if this call is still `_incomingCall`, by reference. A late CANCEL
        // after the call was answered or rejected therefore changes nothing. The primary id is
        // cleared only if it still belongs to this call.
        incoming.CallCancelled += (uas, cancelRequest) =>
            Dispatcher.Invoke(() =>
            {
                if (ReferenceEquals(_incomingCall, incoming))
                {
                    CallHistory.Complete(incomingCallHistoryId, CallHistoryResult.Missed);
                    if (_primaryCallHistoryId == incomingCallHistoryId)
                        _primaryCallHistoryId = null;
                    AppendDiagnostic("Der Anrufer hat vor dem Abheben aufgelegt.");
                    _incomingCall = null;
                    _incomingCallSupportsAcousticText = false;
                    _incomingCallNumber = null;
                    StopIncomingAlert();
                    IncomingCallPanel.Visibility = Visibility.Collapsed;
                    UpdateWindowSize();
                    SetCallStatus("Eingehender Anruf wurde beendet.");
                }
            });
        // A 180 Ringing is sent before the UI is updated.
        incoming.Progress(SIPResponseStatusCodesEnum.Ringing, null, null, null, null);

        Dispatcher.Invoke(() =>
        {
            // The location line is shown only when `UnknownCallerLocation` returns a value. The
            // web search link appears only for numbers without a contact that
            // `IsWebSearchableNumber` accepts.
            var callerLocation = UnknownCallerLocation(incomingNumber);
            IncomingCallerText.Text = callerDisplayName;
            IncomingCallerLocationText.Text = callerLocation ?? string.Empty;
            IncomingCallerLocationText.Visibility = callerLocation is null
                ? Visibility.Collapsed
                : Visibility.Visible;
            IncomingCallerSearchLink.Visibility = FindContact(incomingNumber) is null && IsWebSearchableNumber(incomingNumber)
                ? Visibility.Visible
                : Visibility.Collapsed;
            IncomingCallPanel.Visibility = Visibility.Visible;
            UpdateWindowSize();
            SetCallStatus($"Eingehender Anruf von {callerDisplayName}.");
            StartIncomingAlert(callerDisplayName, callAlreadyActive: false, callerLocation);
        });
    }


    /// <summary>
    /// A knocking call gets its own `SIPUserAgent` on the shared transport, so the primary dialog
    /// stays untouched. Only one call may wait at a time, and none during a private call. Further
    /// callers get a 486 through a short-lived agent that is disposed right after.
    /// </summary>
    private void HandleWaitingIncomingCall(
        SIPRequest request,
        string caller,
        string callerDisplay,
        bool supportsAcousticText)
    {
        var incomingNumber = request.Header.From?.FromURI?.User ?? callerDisplay;
        var callerName = FindContact(incomingNumber)?.Name ?? callerDisplay;
        if (_sipTransport is null || _waitingIncomingCall is not null || _privateCall is not null)
        {
            var busyAgent = new SIPUserAgent(_sipTransport, null);
            var busyServerAgent = busyAgent.AcceptCall(request);
            var rejectedHistoryId = CallHistory.Begin(CallHistoryDirection.Incoming, incomingNumber, callerName);
            CallHistory.Complete(rejectedHistoryId, CallHistoryResult.Rejected);
            AppendDiagnostic($"Weiterer eingehender Anruf von {caller} abgelehnt: Es wartet bereits ein Anruf oder ein Privatgespräch läuft.");
            busyServerAgent.Reject(SIPResponseStatusCodesEnum.BusyHere, "Besetzt");
            busyAgent.Dispose();
            return;
        }

        var normalized = NormalizeDialNumber(incomingNumber);
        // An unknown caller's key falls back from the normalized number to the Call-ID, then to a
        // new GUID. The key is later used in `_conferenceLegs`.
        var contact = FindContact(incomingNumber) ?? new ContactEntry(
            string.IsNullOrWhiteSpace(normalized) ? request.Header.CallId ?? Guid.NewGuid().ToString("N") : normalized,
            callerDisplay,
            incomingNumber);
        var waitingAgent = new SIPUserAgent(_sipTransport, null);
        var waitingServerAgent = waitingAgent.AcceptCall(request);
        var historyId = CallHistory.Begin(CallHistoryDirection.Incoming, incomingNumber, callerName);
        var waitingCall = new WaitingIncomingCall(contact, waitingAgent, waitingServerAgent, historyId, supportsAcousticText);
        _waitingIncomingCall = waitingCall;

        // The same reference check as for the primary call: a cancel is applied only while this
        // call is still the one waiting.
        waitingServerAgent.CallCancelled += (_, _) =>
            Dispatcher.Invoke(() =>
            {
                if (ReferenceEquals(_waitingIncomingCall, waitingCall))
                {
                    CallHistory.Complete(waitingCall.HistoryId, CallHistoryResult.Missed);
                    AppendDiagnostic($"Wartender Anruf von {contact.Display} wurde vom Anrufer beendet.");
                    _waitingIncomingCall = null;
                    waitingAgent.Dispose();
                    StopIncomingAlert();
                    SetCallStatus("Der wartende Anrufer hat aufgelegt; die Konferenz läuft weiter.");
                }
            });
        waitingServerAgent.Progress(SIPResponseStatusCodesEnum.Ringing, null, null, null, null);

        Dispatcher.Invoke(() =>
        {
            AppendDiagnostic($"Anklopfender Anruf von {contact.Display}; Auswahl Konferenz, Privat oder Ablehnen wird angezeigt.");
            SetCallStatus($"{contact.Display} ruft während der Konferenz an.");
            StartIncomingAlert(contact.Display, callAlreadyActive: true, UnknownCallerLocation(incomingNumber));
        });
    }

    /// <summary>
    /// Clears `_waitingIncomingCall` before answering. A second click then returns early, and a
    /// cancel arriving during the await no longer matches. The call is answered on its own agent
    /// with a new mixed media session, and on success is stored as a leg under the contact key.
    /// </summary>
    private async Task AnswerWaitingCallAsConferenceAsync()
    {
        var waitingCall = _waitingIncomingCall;
        if (waitingCall is null) return;

        _waitingIncomingCall = null;
        StopIncomingAlert();
        var mediaSession = CreateMixedMediaSession(waitingCall.Contact.Display);
        SetAcousticTextCapability(
            mediaSession,
            waitingCall.SupportsAcousticText,
            waitingCall.Contact.Display);

        try
        {
            var answered = await waitingCall.UserAgent.Answer(
                waitingCall.ServerAgent,
                mediaSession);
            if (!answered)
            {
                CallHistory.Complete(waitingCall.HistoryId, CallHistoryResult.Failed);
                ReleaseMixedMediaSession(
                    mediaSession,
                    "Anklopfenden Anruf nicht angenommen");
                SetCallStatus("Der wartende Anruf konnte nicht angenommen werden.");
                return;
            }

            var contactKey = waitingCall.Contact.Key;
            CallHistory.MarkConnected(waitingCall.HistoryId);
            OfferAddUnknownCaller(waitingCall.Contact.Number);
            // A remote hang-up later removes the leg on the UI thread through the captured key.
            waitingCall.UserAgent.OnCallHungup += _ =>
                Dispatcher.Invoke(() => RemoveConferenceLeg(contactKey));
            // The indexer replaces any existing leg with the same contact key instead of throwing.
            _conferenceLegs[contactKey] = new ConferenceLeg(
                waitingCall.Contact,
                waitingCall.UserAgent,
                mediaSession,
                waitingCall.HistoryId);
            AppendDiagnostic($"Anklopfender Teilnehmer in Konferenz aufgenommen: {waitingCall.Contact.Display}");
            SetCallStatus($"{waitingCall.Contact.Name} wurde in die Konferenz aufgenommen.");
            UpdateAggregateCallControls();
            UpdateTrayIcon();
            RefreshConferenceContacts();
        }
        catch (Exception ex)
        {
            // On an exception the history entry is closed as Failed and the new media session
            // released, the same as an unanswered call.
            CallHistory.Complete(waitingCall.HistoryId, CallHistoryResult.Failed);
            ReleaseMixedMediaSession(
                mediaSession,
                "Fehler beim Aufnehmen in die Konferenz");
            AppendDiagnostic($"Anklopfenden Anruf als Konferenzteilnehmer annehmen fehlgeschlagen: {ex}");
            SetCallStatus($"Annehmen fehlgeschlagen: {ex.Message}");
        }
    }

    /// <summary>
    /// Works like the conference answer, but first makes the new session the mixer's private
    /// session, so local audio goes to this caller from the start while the others wait. Every
    /// failure path resets the private session to null.
    /// </summary>
    private async Task AnswerWaitingCallPrivatelyAsync()
    {
        var waitingCall = _waitingIncomingCall;
        if (waitingCall is null) return;

        _waitingIncomingCall = null;
        StopIncomingAlert();
        var mediaSession = CreateMixedMediaSession(waitingCall.Contact.Display);
        SetAcousticTextCapability(
            mediaSession,
            waitingCall.SupportsAcousticText,
            waitingCall.Contact.Display);
        _conferenceAudioMixer?.SetPrivateSession(mediaSession);

        try
        {
            var answered = await waitingCall.UserAgent.Answer(
                waitingCall.ServerAgent,
                mediaSession);
            if (!answered)
            {
                CallHistory.Complete(waitingCall.HistoryId, CallHistoryResult.Failed);
                _conferenceAudioMixer?.SetPrivateSession(null);
                ReleaseMixedMediaSession(mediaSession, "Privater Anruf nicht angenommen");
                SetCallStatus("Der private Anruf konnte nicht angenommen werden; zurück in der Konferenz.");
                return;
            }

            CallHistory.MarkConnected(waitingCall.HistoryId);
            OfferAddUnknownCaller(waitingCall.Contact.Number);
            var privateCall = new PrivateCall(
                waitingCall.Contact,
                waitingCall.UserAgent,
                mediaSession,
                waitingCall.HistoryId);
            _privateCall = privateCall;
            _privateFocus = mediaSession;
            // A remote hang-up ends the private call only if it is still the current one, since
            // `EndPrivateCall` may already have run locally.
            waitingCall.UserAgent.OnCallHungup += _ =>
                Dispatcher.Invoke(() =>
                {
                    if (ReferenceEquals(_privateCall, privateCall))
                        EndPrivateCall(remoteHungup: true);
                });
            _activeCallPopup?.SetNumber($"Privat: {waitingCall.Contact.Display}");
            AppendDiagnostic($"Privatgespräch mit {waitingCall.Contact.Display} aktiv; die übrigen Teilnehmer warten.");
            SetCallStatus($"Privat mit {waitingCall.Contact.Name}; die übrigen Teilnehmer warten.");
            SetConferencePanelVisible(true);
            ShowMainWindow();
            UpdateAggregateCallControls();
            RefreshConferenceContacts();
        }
        catch (Exception ex)
        {
            CallHistory.Complete(waitingCall.HistoryId, CallHistoryResult.Failed);
            _conferenceAudioMixer?.SetPrivateSession(null);
            ReleaseMixedMediaSession(mediaSession, "Fehler beim privaten Annehmen");
            AppendDiagnostic($"Privates Annehmen fehlgeschlagen: {ex}");
            SetCallStatus($"Privates Annehmen fehlgeschlagen: {ex.Message}");
        }
    }

    /// <summary>
    /// Clears the field and the alert even when no call is waiting, so `HangupButton_Click` can
    /// call it unconditionally.
    /// </summary>
    private void RejectWaitingIncomingCall()
    {
        var waitingCall = _waitingIncomingCall;
        _waitingIncomingCall = null;
        StopIncomingAlert();
        if (waitingCall is null) return;
        AppendDiagnostic($"Anklopfender Anruf von {waitingCall.Contact.Display} mit 486 Busy Here abgelehnt.");
        waitingCall.ServerAgent.Reject(SIPResponseStatusCodesEnum.BusyHere, "Abgelehnt");
        waitingCall.UserAgent.Dispose();
        CallHistory.Complete(waitingCall.HistoryId, CallHistoryResult.Rejected);
        SetCallStatus("Anklopfender Anruf abgelehnt; die Konferenz läuft weiter.");
    }

    /// <summary>
    /// `remoteHungup` decides the local action: ending from this side sends a BYE, while a remote
    /// end plays the hangup tone instead. `_privateCall` is cleared first, so the `OnCallHungup`
    /// handler's reference check skips a second run. Resetting the mixer's private session returns
    /// local audio to the conference.
    /// </summary>
    private void EndPrivateCall(bool remoteHungup)
    {
        var privateCall = _privateCall;
        if (privateCall is null) return;

        _privateCall = null;
        if (!remoteHungup)
            privateCall.UserAgent.Hangup();
        else
            PlayHangupTone();
        CallHistory.Complete(privateCall.HistoryId, CallHistoryResult.Completed);
        _privateFocus = null;
        _conferenceAudioMixer?.SetPrivateSession(null);
        ReleaseMixedMediaSession(privateCall.MediaSession, "Privatgespräch beendet");
        UpdateActiveCallContactDisplay();
        AppendDiagnostic($"Privatgespräch mit {privateCall.Contact.Display} beendet; lokales Audio kehrt in die Konferenz zurück.");
        SetCallStatus(HasConnectedCalls ? "Privatgespräch beendet; zurück in der Konferenz." : "Privatgespräch beendet.");
        UpdateAggregateCallControls();
        UpdateTrayIcon();
        RefreshConferenceContacts();
    }

    private async void AnswerIncomingCall_Click(object sender, RoutedEventArgs e)
    {
        await AnswerIncomingCallAsync();
    }

    /// <summary>
    /// Answers the offered call on the primary agent with a new mixed media session.
    /// `_activeIncomingCall` is set only on success, and the hang-up paths use it to choose
    /// `HangupActiveIncomingCall` over `_phone.Hangup`.
    /// </summary>
    private async Task AnswerIncomingCallAsync()
    {
        var incomingCall = _incomingCall;
        if (incomingCall is null || _phone is null) return;

        StopIncomingAlert();
        IncomingCallPanel.Visibility = Visibility.Collapsed;
        UpdateWindowSize();
        SetCallStatus("Anruf wird angenommen …");

        try
        {
            // Falls back to the caller text shown in the panel when no number was stored.
            var incomingNumber = _incomingCallNumber ?? IncomingCallerText.Text;
            var mediaSession = CreateMixedMediaSession(incomingNumber);
            _mediaSession = mediaSession;
            var supportsAcousticText = _incomingCallSupportsAcousticText;
            SetAcousticTextCapability(mediaSession, supportsAcousticText, incomingNumber);
            var result = await _phone.Answer(incomingCall, mediaSession);
            // If conference legs already exist, the answered call joins them, and the duration
            // timer is not started again.
            var joinsConference = _conferenceLegs.Count > 0;
            _incomingCall = null;
            _incomingCallSupportsAcousticText = false;
            _incomingCallNumber = null;
            _activeIncomingCall = result ? incomingCall : null;
            _callActive = result;
            _primaryCallNumber = result ? incomingNumber : null;
            if (result)
            {
                // Marks connected only when a primary history id is still open.
                if (_primaryCallHistoryId is { } primaryHistoryId)
                    CallHistory.MarkConnected(primaryHistoryId);
                if (!joinsConference) StartCallDuration(incomingNumber);
                OfferAddUnknownCaller(incomingNumber);
            }
            else
            {
                CallHistory.Complete(_primaryCallHistoryId, CallHistoryResult.Failed);
                _primaryCallHistoryId = null;
                StopCallDuration();
                ReleaseMixedMediaSession(
                    mediaSession,
                    "Eingehender Anruf nicht verbunden");
            }
            UpdateTrayIcon();

            if (result)
            {
                var answeredDialogue = _phone.Dialogue;
                if (answeredDialogue is not null)
                {
                    AppendDiagnostic($"DIALOG: Call-ID={answeredDialogue.CallId}, Local-Tag={answeredDialogue.LocalTag}, Remote-Tag={answeredDialogue.RemoteTag}");
                    AppendDiagnostic($"DIALOG: RemoteTarget={answeredDialogue.RemoteTarget}, RemoteEndPoint={answeredDialogue.RemoteSIPEndPoint}, RouteSet={answeredDialogue.RouteSet}");
                }
            }

            UpdateAggregateCallControls();
            SetCallStatus(result ? "Eingehendes Gespräch verbunden." : "Anruf konnte nicht angenommen werden.");
        }
        catch (Exception ex)
        {
            // The catch path resets the same state as a failed answer and releases whatever
            // session `_mediaSession` holds.
            _incomingCall = null;
            _activeIncomingCall = null;
            _callActive = false;
            _primaryCallNumber = null;
            CallHistory.Complete(_primaryCallHistoryId, CallHistoryResult.Failed);
            _primaryCallHistoryId = null;
            ReleaseMixedMediaSession(
                _mediaSession,
                "Annehmen fehlgeschlagen");
            StopCallDuration();
            AppendDiagnostic($"FEHLER BEIM ANNEHMEN {ex.GetType().Name}: {ex.Message}");
            SetCallStatus($"Annehmen fehlgeschlagen: {ex.Message}");
            UpdateAggregateCallControls();
            UpdateTrayIcon();
        }
    }

    private void RejectIncomingCall_Click(object sender, RoutedEventArgs e)
    {
        RejectIncomingCall();
    }

    /// <summary>
    /// Clears the stored call and its fields before replying, so nothing can act on it again. A 486
    /// and a Rejected history entry are sent only when a call was actually offered.
    /// </summary>
    private void RejectIncomingCall()
    {
        var incomingCall = _incomingCall;
        _incomingCall = null;
        _incomingCallSupportsAcousticText = false;
        _incomingCallNumber = null;
        StopIncomingAlert();
        IncomingCallPanel.Visibility = Visibility.Collapsed;
        UpdateWindowSize();
        if (incomingCall is not null)
        {
            AppendDiagnostic("Eingehender Anruf wird mit 486 Busy Here abgelehnt.");
            incomingCall.Reject(SIPResponseStatusCodesEnum.BusyHere, "Abgelehnt");
            CallHistory.Complete(_primaryCallHistoryId, CallHistoryResult.Rejected);
            _primaryCallHistoryId = null;
        }
        SetCallStatus("Eingehender Anruf abgelehnt.");
        UpdateTrayIcon();
    }

    /// <summary>
    /// Stores the registration flag and colours the indicator, then refreshes the registration
    /// buttons, call controls and tray icon so they reflect the new state.
    /// </summary>
    private void SetRegistrationState(bool registered, string text, Brush color)
    {
        _registered = registered;
        RegistrationIndicator.Fill = color;
        RegistrationText.Text = text;
        UpdateRegistrationButtons();
        UpdateAggregateCallControls();
        UpdateTrayIcon();
    }
}
