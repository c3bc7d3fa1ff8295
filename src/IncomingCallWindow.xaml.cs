/*
 * Shows an incoming-call alert in the top-right corner of the work area and turns the user's
 * choice into one of four events: answer, private answer, join conference or reject. When no call
 * is active, it also listens on the default microphone for a few German words and sends them down
 * the same answer or reject paths as the buttons. Each button handler and CloseSilently set
 * _closedByOwner before closing, so Window_Closed raises RejectRequested only for any other close,
 * such as the title-bar close button. Speech recognition starts deferred after load and is stopped
 * in Window_Closed.
 */
using System.Globalization;
using System.Speech.Recognition;

namespace SoldeRio;

public partial class IncomingCallWindow : System.Windows.Window
{
    /// <summary>
    /// The explicit words "annehmen" and "ablehnen" need less confidence than the short words, so
    /// "ja" at 0.35 is ignored while "annehmen" at 0.35 is acted on.
    /// </summary>
    private const float MinimumShortVoiceConfidence = 0.40f;
    private const float MinimumExplicitVoiceConfidence = 0.28f;
    private readonly bool _voiceControlEnabled;
    private bool _closedByOwner;
    private SpeechRecognitionEngine? _speechRecognizer;
    /// <summary>
    /// Becomes 1 through Interlocked.Exchange on the first accepted voice command, so at most one
    /// command acts even if further results arrive before the window has closed.
    /// </summary>
    private int _voiceCommandHandled;

    public event Action? AnswerRequested;
    public event Action? JoinConferenceRequested;
    public event Action? PrivateAnswerRequested;
    public event Action? RejectRequested;
    /// <summary>Optionale Diagnose-Meldung zur Sprachsteuerung, damit Benutzerprobleme belegbar sind.</summary>
    public event Action<string>? VoiceControlDiagnostic;

    /// <summary>
    /// An active call switches the layout to conference mode: the conference button is shown, the
    /// answer button reads "Privat" and voice control is off. Height is 185, plus 30 with the voice
    /// panel and 18 with a location line, e.g. no active call with a location gives 215 + 18 = 233.
    /// </summary>
    public IncomingCallWindow(string caller, bool callAlreadyActive = false, string? callerLocation = null)
    {
        InitializeComponent();
        _voiceControlEnabled = !callAlreadyActive;
        CallerText.Text = caller;
        CallerLocationText.Text = callerLocation ?? string.Empty;
        CallerLocationText.Visibility = callerLocation == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        ConferenceButton.Visibility = callAlreadyActive ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        ConferenceColumn.Width = callAlreadyActive ? new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) : new System.Windows.GridLength(0);
        ConferenceGapColumn.Width = callAlreadyActive ? new System.Windows.GridLength(10) : new System.Windows.GridLength(0);
        AnswerButtonText.Text = callAlreadyActive ? "Privat" : "Annehmen";
        VoiceControlPanel.Visibility = _voiceControlEnabled ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        Height = (_voiceControlEnabled ? 215 : 185) + (callerLocation == null ? 0 : 18);
    }

    public void CloseSilently()
    {
        _closedByOwner = true;
        Close();
    }

    /// <summary>
    /// ActualWidth is only known after layout, which is why the window is placed here, 18 pixels in
    /// from the right and top edges of the work area.
    /// </summary>
    private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        var workArea = System.Windows.SystemParameters.WorkArea;
        Left = workArea.Right - ActualWidth - 18;
        Top = workArea.Top + 18;
        Activate();
        if (_voiceControlEnabled)
        {
            // Start after the window has rendered so a slow speech engine
            // cannot make the incoming-call alert appear late.
            Dispatcher.BeginInvoke(new Action(StartSpeechRecognition), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }
    }

    private void Answer_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        _closedByOwner = true;
        // The conference button is visible exactly when callAlreadyActive was passed, so with an
        // active call this button means a private answer.
        if (ConferenceButton.Visibility == System.Windows.Visibility.Visible)
        {
            PrivateAnswerRequested?.Invoke();
        }
        else
        {
            AnswerRequested?.Invoke();
        }
        Close();
    }

    private void Conference_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        _closedByOwner = true;
        JoinConferenceRequested?.Invoke();
        Close();
    }

    private void Reject_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        _closedByOwner = true;
        RejectRequested?.Invoke();
        Close();
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        StopSpeechRecognition();
        // A close without the flag counts as a rejection.
        if (!_closedByOwner) RejectRequested?.Invoke();
    }

    private void StartSpeechRecognition()
    {
        // The deferred call can run after the window has already closed; IsVisible is then false
        // and nothing starts.
        if (!_voiceControlEnabled || !IsVisible) return;

        try
        {
            // An exact de-DE recognizer is preferred, then any German culture.
            var recognizerInfo = SpeechRecognitionEngine.InstalledRecognizers()
                .FirstOrDefault(info => info.Culture.Name.Equals("de-DE", StringComparison.OrdinalIgnoreCase))
                ?? SpeechRecognitionEngine.InstalledRecognizers().FirstOrDefault(info =>
                    info.Culture.TwoLetterISOLanguageName.Equals("de", StringComparison.OrdinalIgnoreCase));

            if (recognizerInfo == null)
            {
                SetVoiceControlUnavailable("Keine deutsche Windows-Spracherkennung installiert.");
                return;
            }

            // Short German affirmatives are easy to confuse with unrelated
            // speech, so only a small, restrictive set of commands is recognized.
            var builder = new GrammarBuilder(new Choices("ja", "okay", "ok", "annehmen", "nein", "ablehnen"))
            {
                Culture = recognizerInfo.Culture
            };
            var recognizer = new SpeechRecognitionEngine(recognizerInfo.Id);
            // Stored at once so a failure from here on, such as a missing default microphone, is
            // still stopped and disposed by the catch.
            _speechRecognizer = recognizer;
            recognizer.LoadGrammar(new Grammar(builder));
            recognizer.SpeechRecognized += SpeechRecognizer_SpeechRecognized;
            recognizer.SetInputToDefaultAudioDevice();
            // Multiple keeps recognizing after each phrase until RecognizeAsyncCancel in
            // StopSpeechRecognition.
            recognizer.RecognizeAsync(RecognizeMode.Multiple);
            VoiceControlDiagnostic?.Invoke($"Sprachsteuerung für neuen Anruf gestartet ({recognizerInfo.Culture.Name}, Windows-Standardmikrofon).");
        }
        catch (Exception ex)
        {
            StopSpeechRecognition();
            SetVoiceControlUnavailable(ex.Message);
        }
    }

    private void SpeechRecognizer_SpeechRecognized(object? sender, SpeechRecognizedEventArgs e)
    {
        // Window state is only changed through the Dispatcher here, and the German culture keeps
        // the lowercasing of the recognized text consistent.
        var command = e.Result.Text.Trim().ToLower(CultureInfo.GetCultureInfo("de-DE"));
        VoiceControlDiagnostic?.Invoke($"Sprachbefehl erkannt: '{command}' (Sicherheit {e.Result.Confidence:P0}).");
        var minimumConfidence = command is "annehmen" or "ablehnen"
            ? MinimumExplicitVoiceConfidence
            : MinimumShortVoiceConfidence;
        if (e.Result.Confidence < minimumConfidence)
        {
            // A low-confidence result only asks for a repeat and leaves _voiceCommandHandled
            // unset, so a clearer later command can still act.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (IsVisible) VoiceControlText.Text = $"„{command}“ gehört – bitte wiederholen";
            }));
            return;
        }
        var accept = command is "ja" or "okay" or "ok" or "annehmen";
        var reject = command is "nein" or "ablehnen";
        // Unknown words return before the flag is touched; Exchange returns the old value, so only
        // the first caller sees 0 and goes on.
        if (!accept && !reject || Interlocked.Exchange(ref _voiceCommandHandled, 1) != 0) return;

        Dispatcher.BeginInvoke(new Action(() =>
        {
            // The window may have closed by a click between queueing and running this action.
            if (!IsVisible) return;
            if (accept) Answer_Click(this, new System.Windows.RoutedEventArgs());
            else Reject_Click(this, new System.Windows.RoutedEventArgs());
        }));
    }

    private void SetVoiceControlUnavailable(string reason)
    {
        VoiceControlText.Text = "Sprachsteuerung nicht verfügbar";
        VoiceControlText.Foreground = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(177, 106, 0));
        VoiceControlDiagnostic?.Invoke("Sprachsteuerung nicht verfügbar: " + reason);
    }

    private void StopSpeechRecognition()
    {
        // The field is cleared before disposing, so a second call, such as the catch in
        // StartSpeechRecognition followed by Window_Closed, finds null and returns.
        var recognizer = _speechRecognizer;
        _speechRecognizer = null;
        if (recognizer == null) return;

        try
        {
            recognizer.SpeechRecognized -= SpeechRecognizer_SpeechRecognized;
            recognizer.RecognizeAsyncCancel();
        }
        catch
        {
            // A dispose below is the final cleanup path.
        }
        finally
        {
            // Dispose runs even when unsubscribing or cancelling throws.
            recognizer.Dispose();
        }
    }
}
