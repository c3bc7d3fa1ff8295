/*
 * Connects the phone's active calls to an FSRdp room and keeps that connection in step with the
 * calls. The server address and default display name are read from and saved to the current user's
 * registry, and a panel collects the name, room and PIN before joining. JoinFsRdpRoomAsync awaits
 * the connection for the first bridgeable call, then stores the bridge target and hands over to
 * SyncFsRdpBridge. SyncFsRdpBridge starts legs for further calls in the background and drops legs
 * whose calls are gone. State shared by these methods is _fsRdpTarget (the bridge counts as active
 * only while it is set) plus the leg, connecting and excluded session collections, which change
 * only on the dispatcher thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Forms;
using Microsoft.Win32;
using FsRdpClient.Core.Connection;
using FsRdpClient.Core.Rooms;
using NAudio.Wave;
using PhoneNumbers;
using SIPSorcery.Media;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using DrawingIcon = System.Drawing.Icon;
using Window = System.Windows.Window;

namespace SoldeRio;
/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Server used when the registry holds no FsRdpServer value.
    /// </summary>
    private const string DefaultFsRdpServer = "tcp.example";
    private static readonly SolidColorBrush InvalidFieldBrush;

    // Ziel der Gesprächsbrücke (null, solange keine Brücke besteht).
    private FsRdpBridgeTarget? _fsRdpTarget;
    /// <summary>
    /// Blocks a second join from Enter or the button while the first leg is still connecting; the
    /// finally block in JoinFsRdpRoomAsync clears it on every path.
    /// </summary>
    private bool _fsRdpJoinInProgress;
    /// <summary>
    /// Stays false while LoadFsRdpSettings fills the text boxes, so the TextChanged events raised
    /// by that filling do not write the values straight back.
    /// </summary>
    private bool _fsRdpSettingsLoaded;
    private Storyboard? _fsRdpPulse;
    private Brush? _fsRdpDefaultFieldBrush;
    private bool _fsRdpSessionStarting;
    private bool _fsRdpInvitationOpen;
    private static readonly TimeSpan SoldeRioProbeTimeout;
    private const int HangupToneSampleRate = 44100;
    private static readonly TimeSpan HangupToneDebounce;
    private static readonly byte[] HangupToneSamples;
    private static readonly SolidColorBrush CallButtonBrush;
    private static readonly SolidColorBrush MergeButtonBrush;
    private VoIPMediaSession? _privateFocus;
    private string? _holdMusicPath;

    private static readonly string BundledHoldMusicPath;
    private short[]? _holdMusicSamples;
    private const int RecentCallsShownUnfiltered = 15;
    private const int RegistrationExpirySeconds = 300;
    private List<RecentCallItem>? _recentCalls;
    private bool _suppressRecentCallsFilter;
    private const int RingbackSampleRate = 8000;
    private static readonly byte[] RingbackSamples;
    private WaveOut? _ringbackOutput;
    private string? _unknownCallerNumber;
    private const string UpdatePlatform = "windows-x64";
    private const string UpdateSetupFileName = "SoldeRio-Setup.exe";
    private const long MaxUpdateDownloadBytes = 200L * 1024L * 1024L;
    private static readonly string UpdateBaseUrl;
    private static readonly Uri UpdateManifestUri;
    private static readonly Uri UpdateSetupUri;
    private static readonly TimeSpan FirstUpdateCheckDelay;
    private static readonly TimeSpan UpdateCheckInterval;
    private System.Windows.Threading.DispatcherTimer? _updateTimer;
    private UpdateInfo? _pendingUpdate;
    private string? _downloadedUpdateInstaller;
    private Version? _declinedUpdateVersion;
    private bool _updateBusy;
    private const string RegistryPath = @"Software\SoldeRio";
    private const string ContactsRegistryPath = @"Software\SoldeRio\Contacts";
    private const string AcousticTextCapabilityHeader = "X-SoldeRio-Acoustic-Text";
    private const string AcousticTextCapabilityValue = "1";
    private const string SoldeRioAgentPrefix = "SoldeRio/";
    private const string ProtectedPasswordPrefix = "dpapi:";
    private static readonly byte[] PasswordEntropy;
    private SIPTransport? _sipTransport;
    private SIPRegistrationUserAgent? _registrationAgent;
    private SIPUserAgent? _phone;
    private SIPServerUserAgent? _incomingCall;
    private SIPServerUserAgent? _activeIncomingCall;
    private bool _incomingCallSupportsAcousticText;
    private string? _incomingCallNumber;
    private VoIPMediaSession? _mediaSession;
    private ConferenceAudioMixer? _conferenceAudioMixer;
    private WaitingIncomingCall? _waitingIncomingCall;
    private PrivateCall? _privateCall;
    private string? _effectiveSipServer;
    private SipRouterProfile _routerProfile = SipRouterProfile.FritzBox;
    private SipAccount? _activeAccount;
    private bool _registered;
    private bool _registrationInProgress;
    private bool _callPending;
    private bool _callActive;
    private IncomingCallWindow? _incomingPopup;
    private ActiveCallWindow? _activeCallPopup;
    private WaveOut? _ringtoneOutput;
    private WaveIn? _microphoneTestInput;
    private bool _audioSettingsLoaded;
    /// <summary>
    /// Connected room legs, one per call session; an entry exists only after its connection
    /// succeeded.
    /// </summary>
    private readonly Dictionary<VoIPMediaSession, FsRdpBridgeLeg> _fsRdpLegs = new();
    /// <summary>
    /// Sessions whose leg is being connected right now; SyncFsRdpBridge skips them so one call
    /// never gets two parallel connections.
    /// </summary>
    private readonly HashSet<VoIPMediaSession> _fsRdpConnecting = new();
    /// <summary>
    /// Sessions whose leg failed to connect or has ended; they are not rejoined until
    /// EndFsRdpBridgeAsync clears the set.
    /// </summary>
    private readonly HashSet<VoIPMediaSession> _fsRdpExcluded = new();
    private readonly Dictionary<string, ConferenceLeg> _conferenceLegs = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ContactEntry> _conferenceDialing = new(StringComparer.Ordinal);
    private readonly Dictionary<string, PendingConferenceCall> _pendingConferenceCalls = new(StringComparer.Ordinal);
    private readonly List<ContactEntry> _contacts = new();
    private readonly System.Collections.ObjectModel.ObservableCollection<CallHistoryViewItem> _callHistoryItems = new();
    private readonly System.Collections.ObjectModel.ObservableCollection<AcousticMessageViewItem> _acousticMessages = new();
    private readonly HashSet<VoIPMediaSession> _ringingSessions = new();
    private readonly System.Diagnostics.Stopwatch _callDuration = new();
    private DateTime _lastHangupToneUtc;
    private readonly System.Windows.Threading.DispatcherTimer _callDurationTimer;
    private NotifyIcon? _trayIcon;
    private DrawingIcon? _trayIconImage;
    private bool _exitRequested;
    private string? _selectedContactKey;
    private string? _currentCallNumber;
    private string? _primaryCallNumber;
    private string? _pendingCallNumber;
    private Guid? _primaryCallHistoryId;
    private bool _closePhonebookAfterSave;
    private bool _activeCallBackgroundVisible;
    private bool _manualAcousticTextEnabled;
    private bool _attendedTransferInProgress;
    private bool _hangupWithoutTransferAfterFailure;
    private const string HomeCountryCode = "49";
    private const int GwlStyle = -16;
    private const nint WsMinimizeBox = 0x00020000;
    /// <summary>
    /// The target is set only after the first leg has connected, so this stays false during the
    /// first connection attempt.
    /// </summary>
    private bool FsRdpBridgeActive => _fsRdpTarget != null;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(nint handle);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint windowHandle, int command);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint windowHandle);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint windowHandle, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint windowHandle, int index, nint value);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetWindowRect(nint windowHandle, out NativeWindowRect rectangle);

    public MainWindow()
    {
        // The timer exists before the markup is loaded, because handlers raised while loading may
        // already stop it.
        _callDurationTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _callDurationTimer.Tick += (_, _) => UpdateCallDurationDisplay();
        InitializeComponent();
        CallHistoryListBox.ItemsSource = _callHistoryItems;
        AcousticMessageList.ItemsSource = _acousticMessages;

        // The device lists must exist before LoadCredentials selects the stored devices.
        LoadAudioDevices();
        var loginStored = LoadCredentials();
        LoadContacts();
        LoadHoldMusicSetting();
        LoadFsRdpSettings();
        InitializeRecentCalls();
        CallHistory.Changed += CallHistory_Changed;
        ReloadCallHistory();
        InitialiseTrayIcon();
        StartUpdateChecks();
        ApplyRouterProfileToUi();
        // From here on, changes of the device and ringtone controls are the user's and are saved.
        _audioSettingsLoaded = true;
        AppendDiagnostic("Akustiktext-Selbsttest: " + AcousticTextModem.RunSelfTest());

        // A complete stored login registers by itself.
        if (loginStored)
        {
            Register();
        }
    }

    private void LoadFsRdpSettings()
    {
        try
        {
            // OpenSubKey returns null when the key does not exist yet, hence the null-conditional
            // reads falling back to the default server and an empty name.
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
            FsRdpServerTextBox.Text = key?.GetValue("FsRdpServer") as string ?? DefaultFsRdpServer;
            FsRdpNameTextBox.Text = key?.GetValue("FsRdpName") as string ?? string.Empty;
        }
        catch (Exception exception)
        {
            AppendDiagnostic("FSRdp-Einstellungen konnten nicht gelesen werden: " + exception.Message);
        }

        // Set after the try/catch, so even after a failed read the user's later edits are saved.
        _fsRdpSettingsLoaded = true;
        _fsRdpDefaultFieldBrush = FsRdpRoomTextBox.BorderBrush;
    }

    /// <summary>
    /// Writes both fields, trimmed, on every change of either box; CreateSubKey creates the key on
    /// first save.
    /// </summary>
    private void FsRdpSettings_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (!_fsRdpSettingsLoaded)
        {
            return;
        }

        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
            key.SetValue("FsRdpServer", FsRdpServerTextBox.Text.Trim(), RegistryValueKind.String);
            key.SetValue("FsRdpName", FsRdpNameTextBox.Text.Trim(), RegistryValueKind.String);
        }
        catch (Exception exception)
        {
            AppendDiagnostic("FSRdp-Einstellungen konnten nicht gespeichert werden: " + exception.Message);
        }
    }

    private void FsRdpButton_Click(object sender, RoutedEventArgs e)
    {
        if (FsRdpPanel.Visibility == Visibility.Visible)
        {
            FsRdpPanel.Visibility = Visibility.Collapsed;
        }
        else
        {
            ShowFsRdpPanel();
        }
    }

    private void ShowFsRdpPanel()
    {
        // The panel has two modes: the join form when no bridge exists, and the room info with a
        // leave option while bridged.
        var bridged = FsRdpBridgeActive;
        FsRdpJoinForm.Visibility = bridged ? Visibility.Collapsed : Visibility.Visible;
        FsRdpActiveInfo.Visibility = bridged ? Visibility.Visible : Visibility.Collapsed;
        FsRdpPanelTitle.Text = bridged ? "FSRdp-Raum" : "In FSRdp-Raum schalten";

        if (!bridged)
        {
            // The default name is copied in only when the join name is empty, so a name typed
            // earlier is kept.
            if (string.IsNullOrWhiteSpace(FsRdpJoinNameTextBox.Text))
            {
                FsRdpJoinNameTextBox.Text = FsRdpNameTextBox.Text.Trim();
            }

            ResetFsRdpFieldMarks();
            RefreshFsRdpSessionSection();
        }

        UpdateFsRdpActiveText();

        FsRdpPanel.Visibility = Visibility.Visible;
        if (!bridged)
        {
            // Focus goes to the first field that still needs input: the name if it is blank,
            // otherwise the room.
            var target = string.IsNullOrWhiteSpace(FsRdpJoinNameTextBox.Text)
                ? FsRdpJoinNameTextBox
                : FsRdpRoomTextBox;
            target.Focus();
            target.SelectAll();
        }
    }

    private void FsRdpPanelClose_Click(object sender, RoutedEventArgs e)
    {
        FsRdpPanel.Visibility = Visibility.Collapsed;
    }

    private void FsRdpJoinField_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (sender is System.Windows.Controls.TextBox field)
        {
            MarkFsRdpField(field, false);
        }
    }

    /// <summary>
    /// Handled is set so Enter and Escape do not also reach the text box or the window.
    /// </summary>
    private async void FsRdpJoinField_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            await JoinFsRdpRoomAsync();
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            FsRdpPanel.Visibility = Visibility.Collapsed;
        }
    }

    private async void FsRdpConnect_Click(object sender, RoutedEventArgs e)
    {
        await JoinFsRdpRoomAsync();
    }

    private async void FsRdpLeave_Click(object sender, RoutedEventArgs e)
    {
        FsRdpPanel.Visibility = Visibility.Collapsed;
        // Only the room connection is ended; the phone call itself continues.
        await EndFsRdpBridgeAsync("FSRdp-Raum verlassen; das Gespräch läuft weiter.");
    }

    /// <summary>
    /// Validates the form, builds the target, connects the first call's leg and, on success,
    /// activates the bridge; the other calls follow through SyncFsRdpBridge.
    /// </summary>
    private async Task JoinFsRdpRoomAsync()
    {
        if (_fsRdpJoinInProgress || FsRdpBridgeActive)
        {
            return;
        }

        ResetFsRdpFieldMarks();
        var name = FsRdpJoinNameTextBox.Text.Trim();
        var rawRoomOk = RoomIdText.TryNormalize(FsRdpRoomTextBox.Text, out var roomId);
        var pin = FsRdpPinTextBox.Text.Trim();
        // Eine leere PIN ist erlaubt; nicht-leer muss rein numerisch sein.
        var pinOk = pin.Length == 0 || pin.All(char.IsAsciiDigit);

        // Every invalid field is marked, but the status names only one, with room before PIN
        // before name; for an empty name and PIN "12a" both fields are marked and the PIN message
        // is shown.
        if (string.IsNullOrWhiteSpace(name)) MarkFsRdpField(FsRdpJoinNameTextBox, true);
        if (!rawRoomOk) MarkFsRdpField(FsRdpRoomTextBox, true);
        if (!pinOk) MarkFsRdpField(FsRdpPinTextBox, true);
        if (string.IsNullOrWhiteSpace(name) || !rawRoomOk || !pinOk)
        {
            SetCallStatus(!rawRoomOk
                ? "FSRdp: Bitte einen Raum angeben (Buchstaben und Ziffern)."
                : !pinOk
                    ? "FSRdp: Die PIN besteht nur aus Ziffern."
                    : "FSRdp: Bitte einen Namen angeben.");
            return;
        }

        if (!TryParseFsRdpServer(FsRdpServerTextBox.Text, out var host, out var port))
        {
            SetCallStatus("FSRdp: Bitte unter Einstellungen › FSRdpServer einen gültigen Server eintragen.");
            return;
        }

        // Alle aktiven Gesprächspartner kommen in den Raum.
        var targets = GetBridgeableCalls();
        if (targets.Count == 0)
        {
            SetCallStatus("FSRdp: Zuschalten geht nur während eines Gesprächs.");
            return;
        }

        // The second port is 8889 for port 8888 and port + 1 otherwise, so 5000 gives 5001; an
        // empty PIN becomes null.
        var target = new FsRdpBridgeTarget(host, port, port == 8888 ? 8889 : port + 1,
            roomId, pin.Length == 0 ? null : pin, name);

        // Set before the first await so repeated clicks or Enter presses return early at the guard
        // above.
        _fsRdpJoinInProgress = true;
        FsRdpConnectButton.IsEnabled = false;
        SetCallStatus("FSRdp: Verbinde mit Raum " + RoomIdText.FormatForDisplay(roomId) + " …");
        AppendDiagnostic($"FSRdp: Zuschalten in Raum {roomId} auf {host}:{port} ({targets.Count} Gesprächspartner).");

        // Der Eintritt darf sich nicht ewig hinziehen – sonst sitzt das Gespräch blockiert.
        var (firstSession, firstName) = targets[0];
        // Only the first call is connected here; if it fails, nothing has been stored and the
        // panel stays open with the error.
        FsRdpBridgeLeg? firstLeg = null;
        try
        {
            firstLeg = await ConnectFsRdpLegAsync(target, firstSession, firstName);
        }
        catch (FsRdpHandshakeRejectedException rejection)
        {
            // A refusal by the room is shown by ShowFsRdpRejection; every other failure becomes a
            // generic "not reachable" status.
            ShowFsRdpRejection(rejection, roomId);
        }
        catch (Exception exception)
        {
            AppendDiagnostic("FSRdp: Verbindung fehlgeschlagen: "
                + exception.GetType().Name + ": " + exception.Message);
            SetCallStatus($"FSRdp: Server {host} nicht erreichbar ({exception.Message}).");
        }
        finally
        {
            _fsRdpJoinInProgress = false;
            FsRdpConnectButton.IsEnabled = true;
        }

        // Null after either catch, so a failed attempt ends here after the finally has re-enabled
        // the button.
        if (firstLeg == null)
        {
            return;
        }

        // Wurde das Gespräch beendet, bevor der Raum oder die erste Verbindung
        // antwortete, gibt es nichts mehr zu binden.
        if (!GetBridgeableCalls().Any(call => ReferenceEquals(call.Session, firstSession)))
        {
            await firstLeg.DisposeAsync();
            SetCallStatus("FSRdp: Das Gespräch wurde beendet, bevor der Raum erreicht war.");
            return;
        }

        // No await lies between the check above and this assignment, so no other UI handler can
        // end the call in between.
        _fsRdpTarget = target;
        AddFsRdpLeg(firstSession, firstLeg);
        FsRdpPanel.Visibility = Visibility.Collapsed;
        SetCallStatus("FSRdp: Gespräch ist in Raum " + RoomIdText.FormatForDisplay(roomId) + " zugeschaltet.");
        // Connects the remaining calls, which skips firstSession because it is already in
        // _fsRdpLegs.
        SyncFsRdpBridge();
    }

    /// <summary>
    /// Reconciles the legs with the current calls: it ends the bridge when no call is left, drops
    /// legs for calls that are gone, and starts legs for calls that have none, none in progress and
    /// are not excluded.
    /// </summary>
    private void SyncFsRdpBridge()
    {
        UpdateFsRdpButton();

        var target = _fsRdpTarget;
        if (target == null) return;

        var calls = GetBridgeableCalls();
        if (calls.Count == 0)
        {
            // Started without awaiting; EndFsRdpBridgeAsync clears the target and collections
            // synchronously before its first await.
            _ = EndFsRdpBridgeAsync("Gespräch beendet; FSRdp-Raum verlassen." );
            return;
        }

        // Getrennte Gegenstellen im Hintergrund abmelden, neue nachholen.
        foreach (var session in _fsRdpLegs.Keys.ToArray())
        {
            if (!calls.Any(call => ReferenceEquals(call.Session, session)))
            {
                // A null expected leg removes whatever leg is registered for the session.
                _ = RemoveFsRdpLegAsync(session, null);
            }
        }

        foreach (var (session, name) in calls)
        {
            if (!_fsRdpLegs.ContainsKey(session)
                && !_fsRdpConnecting.Contains(session)
                && !_fsRdpExcluded.Contains(session))
            {
                _ = JoinFollowingLegAsync(target, session, name);
            }
        }

        UpdateFsRdpActiveText();
    }

    /// <summary>Schaltet eine weitere Gesprächspartei in den Raum zu.</summary>
    private async Task JoinFollowingLegAsync(FsRdpBridgeTarget target, VoIPMediaSession session, string name)
    {
        // Runs in the background for each additional call; a failure does not affect legs that are
        // already connected.
        FsRdpBridgeLeg leg;
        try
        {
            leg = await ConnectFsRdpLegAsync(target, session, name);
        }
        catch (Exception exception)
        {
            // Marked as excluded so the next SyncFsRdpBridge does not retry this call again and
            // again.
            _fsRdpExcluded.Add(session);

            string errorText;
            switch (exception)
            {
                // For a room refusal its Action text is logged instead of the exception message.
                case FsRdpHandshakeRejectedException rejection:
                    errorText = rejection.Action;
                    break;
                default:
                    errorText = exception.Message;
                    break;
            }

            AppendDiagnostic("FSRdp: " + name + " konnte nicht zugeschaltet werden: " + errorText);
            SetCallStatus("FSRdp: " + name + " konnte nicht in den Raum zugeschaltet werden.");
            UpdateFsRdpButton();
            return;
        }

        // Während des (bis zu 20 Sekunden dauernden) Eintritts kann die Brücke
        // enden oder das Gespräch wegfallen — diese Verbindung wird dann verworfen.
        if (!ReferenceEquals(_fsRdpTarget, target) || !GetBridgeableCalls().Any(call => ReferenceEquals(call.Session, session)))
        {
            await leg.DisposeAsync();
            return;
        }

        AddFsRdpLeg(session, leg);
        SetCallStatus("FSRdp: " + name + " ist dem Raum beigetreten.");
    }

    /// <summary>Baut die Raumverbindung für eine Gesprächspartei auf (höchstens 20 Sekunden).</summary>
    private async Task<FsRdpBridgeLeg> ConnectFsRdpLegAsync(FsRdpBridgeTarget target, VoIPMediaSession session, string callName)
    {
        // Registers the session as connecting for the whole attempt; the finally removes it on
        // success, failure and timeout alike.
        _fsRdpConnecting.Add(session);
        UpdateFsRdpButton();

        var leg = new FsRdpBridgeLeg(callName + " (" + target.NameSuffix + ")");
        try
        {
            // The token is cancelled after 20 seconds and is disposed when this block exits.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            await leg.ConnectAsync(target, timeout.Token);
            return leg;
        }
        catch
        {
            await leg.DisposeAsync();
            throw;
        }
        finally
        {
            _fsRdpConnecting.Remove(session);
            UpdateFsRdpButton();
        }
    }

    private void AddFsRdpLeg(VoIPMediaSession session, FsRdpBridgeLeg leg)
    {
        // Replaces any earlier entry for the session; the handler below captures this session, so
        // OnFsRdpLegEnded can tell a stale leg from the current one.
        _fsRdpLegs[session] = leg;
        // Ended is handled through the dispatcher because the bridge collections and controls are
        // changed only on the UI thread.
        leg.Ended += (endedLeg, reason) => Dispatcher.BeginInvoke(() => OnFsRdpLegEnded(session, endedLeg, reason));
        _conferenceAudioMixer?.AttachRoomPort(session, leg);
        AppendDiagnostic("FSRdp: " + leg.DisplayName + " ist im Raum.");
        UpdateFsRdpButton();
        UpdateFsRdpActiveText();
    }

    private async void OnFsRdpLegEnded(VoIPMediaSession session, FsRdpBridgeLeg leg, string reason)
    {
        // Ignores events from legs that were already removed or replaced, for example legs
        // disposed by EndFsRdpBridgeAsync or RemoveFsRdpLegAsync.
        if (!_fsRdpLegs.TryGetValue(session, out var current) || !ReferenceEquals(current, leg))
        {
            return;
        }

        // Diese Gegenstelle wird nicht erneut zugeschaltet.
        _fsRdpExcluded.Add(session);

        AppendDiagnostic("FSRdp: " + leg.DisplayName + " hat den Raum verlassen: " + reason);
        // A reason starting with a lowercase letter continues a sentence after the leg's name; any
        // other reason is shown on its own.
        SetCallStatus(char.IsLower(reason[0]) ? "FSRdp: " + leg.DisplayName + " " + reason : "FSRdp: " + reason);

        await RemoveFsRdpLegAsync(session, leg);

        // Ohne verbleibende Verbindung zum Raum gibt es keine Brücke mehr.
        if (_fsRdpLegs.Count == 0 && _fsRdpConnecting.Count == 0)
        {
            await EndFsRdpBridgeAsync(null);
        }
    }

    /// <summary>Trennt eine Gegenstelle aus dem Raum und entfernt sie aus der Liste.</summary>
    private async Task RemoveFsRdpLegAsync(VoIPMediaSession session, FsRdpBridgeLeg? expected)
    {
        // With a non-null expected leg, only that exact leg is removed, so a late request cannot
        // remove a newer leg for the same session.
        if (!_fsRdpLegs.TryGetValue(session, out var leg)
            || expected != null && !ReferenceEquals(leg, expected))
        {
            return;
        }

        // The entry is removed and the mixer detached before awaiting disposal, so the UI and
        // audio stop using the leg first.
        _fsRdpLegs.Remove(session);
        _conferenceAudioMixer?.AttachRoomPort(session, null);
        UpdateFsRdpButton();
        UpdateFsRdpActiveText();
        await leg.DisposeAsync();
    }

    private async Task EndFsRdpBridgeAsync(string? status)
    {
        // Returns at once when there is neither a target nor a leg, so calling it repeatedly is
        // harmless.
        if (_fsRdpTarget == null && _fsRdpLegs.Count == 0)
        {
            return;
        }

        // The target and exclusions are cleared first, so a later join includes every call again
        // and pending JoinFollowingLegAsync calls discard their legs.
        _fsRdpTarget = null;
        _fsRdpExcluded.Clear();
        // Legs are copied before clearing so they can be disposed afterwards; their Ended events
        // then find no entry and are ignored.
        var legs = _fsRdpLegs.Values.ToArray();
        foreach (var session in _fsRdpLegs.Keys)
        {
            _conferenceAudioMixer?.AttachRoomPort(session, null);
        }

        _fsRdpLegs.Clear();
        UpdateFsRdpButton();

        if (status != null)
        {
            SetCallStatus(status);
        }

        AppendDiagnostic("FSRdp: Brücke beendet.");
        // Legs are disposed one after another, after the state is already cleared.
        foreach (var leg in legs)
        {
            await leg.DisposeAsync();
        }
    }

    /// <summary>Alle vermittelten, aktiven Konferenzparteien.</summary>
    private List<(VoIPMediaSession Session, string Name)> GetBridgeableCalls()
    {
        // Returns the main call, if active, and every conference leg, skipping whichever session
        // currently belongs to the private call.
        var calls = new List<(VoIPMediaSession, string)>();
        var privateSession = _privateCall?.MediaSession;
        if (_callActive && _mediaSession != null && !ReferenceEquals(_mediaSession, privateSession))
        {
            // Name source order is the primary number, then the current number, then the text
            // "Telefon".
            var number = _primaryCallNumber ?? _currentCallNumber ?? "Telefon";
            calls.Add((_mediaSession, GetFsRdpCallName(number)));
        }

        foreach (var leg in _conferenceLegs.Values)
        {
            if (!ReferenceEquals(leg.MediaSession, privateSession))
            {
                // A contact whose name is blank or equals its number is shown by its formatted
                // number, e.g. name "0301234" with number "0301234" shows
                // DisplayNumber("0301234").
                var name = string.IsNullOrWhiteSpace(leg.Contact.Name) || leg.Contact.Name == leg.Contact.Number
                    ? DisplayNumber(leg.Contact.Number) : leg.Contact.Name;
                calls.Add((leg.MediaSession, name));
            }
        }

        return calls;
    }

    /// <summary>Name des Gesprächspartners für den FSRdp-Namen.</summary>
    private string GetFsRdpCallName(string number)
    {
        // Same rule as for conference legs: the contact's name only when it is present and differs
        // from its number, otherwise the formatted number.
        var entry = FindContact(number);
        return entry != null && !string.IsNullOrWhiteSpace(entry.Name) && entry.Name != entry.Number
            ? entry.Name
            : DisplayNumber(number);
    }
}
