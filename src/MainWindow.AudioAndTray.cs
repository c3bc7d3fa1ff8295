/*
 * Handles the window's call-duration display, the popups for active and incoming calls, ringtone
 * and audio-device testing, the tray icon, the main window's restore behaviour and SIP shutdown
 * for MainWindow. Device choices and ringtone settings are written to the current user's registry
 * each time the user changes them after loading is done. Incoming calls raise an
 * IncomingCallWindow whose buttons clear `_incomingPopup` before routing to the answer or reject
 * paths, while StopIncomingAlert tears the ringtone and popup down. Closing the window only hides
 * it to the tray unless `_exitRequested` is set. In that case ShutdownSip ends every call leg and
 * resets all SIP state before the tray icon is disposed.
 */
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Speech.Recognition;
using System.Speech.Synthesis;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FsRdpClient.Core;
using DrawingIcon = System.Drawing.Icon;
using DrawingColor = System.Drawing.Color;
using Drawing2D = System.Drawing.Drawing2D;
using Imaging = System.Drawing.Imaging;
using NAudio.Wave;
using Microsoft.Win32;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using SIPSorceryMedia.Abstractions;

namespace SoldeRio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns the call UI to its idle state: switches off manual acoustic text, hides the chat and
    /// message panels, stops and zeroes the duration clock, closes the active-call popup and
    /// refreshes the conference contacts.
    /// </summary>
    private void StopCallDuration()
    {
        _manualAcousticTextEnabled = false;
        _conferenceAudioMixer?.SetManualTextMode(false);
        ChatToggleButton.Visibility = Visibility.Collapsed;
        AcousticMessagePanel.Visibility = Visibility.Collapsed;
        // The number is captured before the field is cleared so it can still be put back into the
        // destination box below.
        var previousCallNumber = _currentCallNumber;
        _currentCallNumber = null;
        _callDurationTimer.Stop();
        _callDuration.Reset();
        CallDurationText.Text = "00:00:00";
        CallDurationText.Visibility = Visibility.Collapsed;
        UpdateWindowSize();
        if (_activeCallPopup is ActiveCallWindow popup)
        {
            // The field is cleared before Close so the popup's Closed handler finds its
            // ReferenceEquals check false and leaves the field alone.
            _activeCallPopup = null;
            popup.Close();
        }

        // Keep the number of the previous call visible after hangup so it
        // can be dialled again immediately.
        if (!string.IsNullOrWhiteSpace(previousCallNumber))
        {
            DestinationTextBox.Text = previousCallNumber;
            // Moves the caret to the end of the restored number so that typing continues after it.
            DestinationTextBox.CaretIndex = DestinationTextBox.Text.Length;
        }
        RefreshConferenceContacts();
    }

    /// <summary>
    /// Formats the stopwatch as hours:minutes:seconds and pushes the same text to the popup. For
    /// example, 3725 seconds gives 01:02:05. Hours come from TotalHours, so they keep counting past
    /// 24 instead of wrapping.
    /// </summary>
    private void UpdateCallDurationDisplay()
    {
        var elapsed = _callDuration.Elapsed;
        var formatted = elapsed.TotalHours >= 100
            ? $"{(int)elapsed.TotalHours}:{elapsed.Minutes:00}:{elapsed.Seconds:00}"
            : $"{(int)elapsed.TotalHours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}";
        CallDurationText.Text = formatted;
        _activeCallPopup?.SetDuration(formatted);
    }

    /// <summary>
    /// Only one active-call popup exists at a time, because any earlier one is closed first. The
    /// popup is created for every call but is shown only when the main window is hidden or
    /// minimised.
    /// </summary>
    private void ShowActiveCallPopup(string number)
    {
        _activeCallPopup?.Close();
        var popup = new ActiveCallWindow(number);
        _activeCallPopup = popup;
        popup.ActivateMainWindowRequested += ShowMainWindow;
        popup.HangupRequested += () =>
        {
            // Hangup from the popup is forwarded only while a private, connected or pending call
            // exists. This keeps a late click from running the hangup handler with nothing to end.
            if (_privateCall is not null || HasConnectedCalls || HasPendingCalls)
            {
                HangupButton_Click(popup, new RoutedEventArgs());
            }
        };
        popup.Closed += (_, _) =>
        {
            // A popup that was replaced by a newer one may close later, and this check keeps it
            // from clearing the field that now holds its successor.
            if (ReferenceEquals(_activeCallPopup, popup))
            {
                _activeCallPopup = null;
            }
        };
        if (!IsVisible || WindowState == WindowState.Minimized)
        {
            popup.Show();
        }
    }

    /// <summary>
    /// Thread-safe logging entry point. Calls from other threads are re-queued onto the UI
    /// dispatcher with BeginInvoke and return at once. On the UI thread the message goes to AppLog
    /// and to the diagnostics box with a millisecond timestamp.
    /// </summary>
    private void AppendDiagnostic(string message)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => AppendDiagnostic(message));
            return;
        }

        AppLog.Write("DIAG", message);
        DiagnosticsTextBox.AppendText($"[{DateTime.Now:HH:mm:ss.fff}] {message}{Environment.NewLine}");
        // Keeps the newest entry in view.
        DiagnosticsTextBox.ScrollToEnd();
    }

    /// <summary>
    /// Gives readable log text when no SIP response arrived.
    /// </summary>
    private static string FormatResponse(SIPResponse? response)
        => response is null ? "keine SIP-Antwort" : response.ShortDescription;

    /// <summary>
    /// Joins all contact headers with " | " for one-line diagnostics, or gives a placeholder when
    /// the list is null.
    /// </summary>
    private static string FormatContacts(IEnumerable<SIPContactHeader>? contacts)
        => contacts is null ? "(keine)" : string.Join(" | ", contacts.Select(x => x.ToString()));

    private static bool IsPrivateAddress(System.Net.IPAddress address)
    {
        if (System.Net.IPAddress.IsLoopback(address))
        {
            return true;
        }

        var bytes = address.GetAddressBytes();
        if (bytes.Length != 4)
        {
            return false;
        }

        return bytes[0] == 10
            || bytes[0] == 127
            || (bytes[0] == 192 && bytes[1] == 168)
            || (bytes[0] == 172 && bytes[1] is >= 16 and <= 31);
    }

    private void CopyDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        // Leaves the clipboard untouched when there is nothing to copy.
        if (!string.IsNullOrWhiteSpace(DiagnosticsTextBox.Text))
        {
            Clipboard.SetText(DiagnosticsTextBox.Text);
        }
    }

    private void ClearDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        DiagnosticsTextBox.Clear();
    }

    /// <summary>
    /// Rebuilds the input and output device lists from NAudio's WaveIn and WaveOut device numbers.
    /// Entry -1 stands for the Windows default device. A previous selection is kept only when that
    /// index still exists, and otherwise the box falls back to -1.
    /// </summary>
    private void LoadAudioDevices()
    {
        var previousMicrophone = GetSelectedDeviceIndex(MicrophoneComboBox);
        var previousSpeaker = GetSelectedDeviceIndex(SpeakerComboBox);
        var previousRingtoneSpeaker = GetSelectedDeviceIndex(RingtoneSpeakerComboBox);
        var microphones = new List<AudioDeviceOption> { new(-1, "Windows-Standardgerät") };
        for (var index = 0; index < WaveIn.DeviceCount; index++)
        {
            microphones.Add(new AudioDeviceOption(index, WaveIn.GetCapabilities(index).ProductName));
        }

        var speakers = new List<AudioDeviceOption> { new(-1, "Windows-Standardgerät") };
        for (var index = 0; index < WaveOut.DeviceCount; index++)
        {
            speakers.Add(new AudioDeviceOption(index, WaveOut.GetCapabilities(index).ProductName));
        }

        MicrophoneComboBox.ItemsSource = microphones;
        SpeakerComboBox.ItemsSource = speakers;
        // The speaker and ringtone boxes share one list instance, so both always offer the same
        // outputs.
        RingtoneSpeakerComboBox.ItemsSource = speakers;
        MicrophoneComboBox.SelectedValue = microphones.Any(x => x.Index == previousMicrophone)
            ? previousMicrophone
            : -1;
        SpeakerComboBox.SelectedValue = speakers.Any(x => x.Index == previousSpeaker)
            ? previousSpeaker
            : -1;
        RingtoneSpeakerComboBox.SelectedValue = speakers.Any(x => x.Index == previousRingtoneSpeaker)
            ? previousRingtoneSpeaker
            : -1;

        // LoadAudioDevices can run early in the window constructor, before
        // XAML wiring has finished and before DiagnosticsTextBox exists.
        if (DiagnosticsTextBox is not null)
        {
            // The counts subtract one to leave out the default-device entry.
            AppendDiagnostic($"Audiogeräte aktualisiert: {microphones.Count - 1} Eingänge, {speakers.Count - 1} Ausgänge.");
        }
    }

    private static int GetSelectedDeviceIndex(ComboBox comboBox)
    {
        // Any missing or non-int SelectedValue is treated as the default device, -1.
        return comboBox.SelectedValue is int index ? index : -1;
    }

    private void AudioDeviceSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Until settings have been loaded, selection changes, including those caused by
        // LoadAudioDevices assigning SelectedValue, are not written back to the registry.
        if (!_audioSettingsLoaded)
        {
            return;
        }

        SaveAudioSettings();
    }

    private void RingtoneVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The null check covers the slider raising ValueChanged before the label element exists.
        // The label shows the rounded percentage, such as 49.6 giving "50 %".
        if (RingtoneVolumeText is not null)
        {
            RingtoneVolumeText.Text = $"{Math.Round(e.NewValue):0} %";
        }

        if (_audioSettingsLoaded)
        {
            SaveAudioSettings();
        }
    }

    /// <summary>
    /// Writes all three device indices (with -1 for the default), the ringtone key and the rounded
    /// volume under RegistryPath in the current user's hive. Any failure is only logged, so
    /// changing a selection never throws to the UI.
    /// </summary>
    private void SaveAudioSettings()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
            key.SetValue("MicrophoneDevice", GetSelectedDeviceIndex(MicrophoneComboBox), RegistryValueKind.DWord);
            key.SetValue("SpeakerDevice", GetSelectedDeviceIndex(SpeakerComboBox), RegistryValueKind.DWord);
            key.SetValue("RingtoneSpeakerDevice", GetSelectedDeviceIndex(RingtoneSpeakerComboBox), RegistryValueKind.DWord);
            key.SetValue("RingtonePattern", GetSelectedRingtoneKey(), RegistryValueKind.String);
            key.SetValue("RingtoneVolume", (int)Math.Round(RingtoneVolumeSlider.Value), RegistryValueKind.DWord);
        }
        catch (Exception ex)
        {
            AppendDiagnostic($"Audiogeräte-Auswahl konnte nicht gespeichert werden: {ex.Message}");
        }
    }

    /// <summary>
    /// async void event handler, so exceptions are caught here and logged instead of escaping to
    /// the dispatcher.
    /// </summary>
    private async void TestSpeaker_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await PlayLocalTestToneAsync(
                GetSelectedDeviceIndex(SpeakerComboBox),
                TestSpeakerButton,
                750d);
        }
        catch (Exception ex)
        {
            AppendDiagnostic($"Lautsprechertest fehlgeschlagen: {ex.Message}");
        }
    }

    private async void TestRingtone_Click(object sender, RoutedEventArgs e)
    {
        // No try block is needed here because PlayRingtonePreviewAsync catches and logs its own
        // exceptions.
        await PlayRingtonePreviewAsync(
            GetSelectedDeviceIndex(RingtoneSpeakerComboBox),
            TestRingtoneButton);
    }

    /// <summary>
    /// Plays a 1.2-second mono sine at the given frequency and a low gain on the chosen output. The
    /// button stays disabled for that time so the test cannot overlap itself. The finally block
    /// re-enables it even if Init or Play throws.
    /// </summary>
    private static async Task PlayLocalTestToneAsync(
        int deviceIndex,
        Button button,
        double frequency)
    {
        button.IsEnabled = false;
        using var output = new WaveOut { DeviceNumber = deviceIndex };
        try
        {
            var generator = new NAudio.Wave.SampleProviders.SignalGenerator(
                HangupToneSampleRate,
                1)
            {
                Frequency = frequency,
                Gain = 0.12,
                Type = NAudio.Wave.SampleProviders.SignalGeneratorType.Sin
            };
            output.Init(generator);
            output.Play();
            await Task.Delay(TimeSpan.FromSeconds(1.2));
        }
        finally
        {
            output.Stop();
            button.IsEnabled = true;
        }
    }

    /// <summary>
    /// Loops one ringtone cycle on the chosen device for two cycles, capped at six seconds. For
    /// example, a 2-second cycle plays for 4 seconds and a 4-second cycle plays for 6.
    /// </summary>
    private async Task PlayRingtonePreviewAsync(int deviceIndex, Button button)
    {
        var ringtoneKey = GetSelectedRingtoneKey();
        button.IsEnabled = false;
        using var output = new WaveOut { DeviceNumber = deviceIndex };
        try
        {
            var cycle = Ringtones.GetCycleBytes(ringtoneKey, GetRingtoneGain());
            output.Init(new LoopingWaveProvider(cycle, Ringtones.Format));
            output.Play();
            // Cycle length in seconds equals the byte count divided by the format's bytes per
            // second.
            var seconds = cycle.Length / (double)Ringtones.Format.AverageBytesPerSecond;
            await Task.Delay(TimeSpan.FromSeconds(Math.Min(seconds * 2, 6)));
        }
        catch (Exception ex)
        {
            AppendDiagnostic($"Klingeltontest fehlgeschlagen: {ex.Message}");
        }
        finally
        {
            output.Stop();
            button.IsEnabled = true;
        }
    }

    /// <summary>
    /// Falls back to Ringtones.DefaultKey when no item is selected or the item has no string Tag.
    /// </summary>
    private string GetSelectedRingtoneKey()
        => (RingtonePatternComboBox.SelectedItem as ComboBoxItem)?.Tag as string ?? Ringtones.DefaultKey;

    /// <summary>
    /// Maps the 0–100 slider onto a gain of 0–0.30. For example, 50 % gives 0.15.
    /// </summary>
    private double GetRingtoneGain()
        => 0.30 * RingtoneVolumeSlider.Value / 100d;

    private async void TestMicrophone_Click(object sender, RoutedEventArgs e)
    {
        // `_microphoneTestInput` doubles as a running flag, so a second click during the
        // five-second test does nothing.
        if (_microphoneTestInput is not null)
        {
            return;
        }

        TestMicrophoneButton.IsEnabled = false;
        MicrophoneLevelBar.Value = 0;
        // Records 16 kHz, 16-bit mono audio in 50 ms buffers, which gives 1600 bytes per buffer.
        var input = new WaveIn
        {
            DeviceNumber = GetSelectedDeviceIndex(MicrophoneComboBox),
            WaveFormat = new WaveFormat(16000, 16, 1),
            BufferMilliseconds = 50
        };
        _microphoneTestInput = input;
        input.DataAvailable += (_, args) =>
        {
            var peak = 0;
            // Scans little-endian 16-bit samples. The index + 1 check skips an odd trailing byte.
            for (var index = 0; index + 1 < args.BytesRecorded; index += 2)
            {
                // The sample is widened to int before Math.Abs, so -32768 becomes 32768 instead of
                // overflowing Int16.
                var sample = Math.Abs((int)BitConverter.ToInt16(args.Buffer, index));
                peak = Math.Max(peak, sample);
            }

            // Scales the peak by 140 % and caps it at 100, so the bar is full from a peak of about
            // 23406. For example, a peak of 16384 gives 70.
            var level = Math.Min(100, peak / 32768d * 140d);
            // The meter is updated through the dispatcher so the assignment runs on the UI thread.
            Dispatcher.BeginInvoke(() => MicrophoneLevelBar.Value = level);
        };

        try
        {
            input.StartRecording();
            await Task.Delay(TimeSpan.FromSeconds(5));
        }
        catch (Exception ex)
        {
            AppendDiagnostic($"Mikrofontest fehlgeschlagen: {ex.Message}");
        }
        finally
        {
            // The finally block always releases the device and clears the running flag, even when
            // StartRecording throws.
            input.StopRecording();
            input.Dispose();
            _microphoneTestInput = null;
            MicrophoneLevelBar.Value = 0;
            TestMicrophoneButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Uses the selected item's Tag as an AudioCodecsEnum name and falls back to PCMU when the tag
    /// is missing or does not parse.
    /// </summary>
    private AudioCodecsEnum GetSelectedCodec()
        => Enum.TryParse(
               (CodecComboBox.SelectedItem as ComboBoxItem)?.Tag as string,
               out AudioCodecsEnum codec) ? codec : AudioCodecsEnum.PCMU;

    /// <summary>
    /// Shows the incoming-call popup and starts a looping ringtone. When no call is active, the
    /// ringtone gain is cut to 35 %, for example from 0.15 to 0.0525. The diagnostic text ties this
    /// lower level to voice control. A ringtone failure is only logged and leaves the popup open.
    /// </summary>
    private void StartIncomingAlert(
        string caller,
        bool callAlreadyActive = false,
        string? callerLocation = null)
    {
        // Ensures that only one popup and one ringtone output exist at a time.
        StopIncomingAlert();
        _incomingPopup = new IncomingCallWindow(caller, callAlreadyActive, callerLocation);
        var popup = _incomingPopup;
        popup.AnswerRequested += () =>
        {
            // Each handler clears `_incomingPopup` before acting, so a later StopIncomingAlert
            // does not also close this popup silently.
            _incomingPopup = null;
            _ = AnswerIncomingCallAsync();
        };
        popup.JoinConferenceRequested += () =>
        {
            _incomingPopup = null;
            _ = AnswerWaitingCallAsConferenceAsync();
        };
        popup.PrivateAnswerRequested += () =>
        {
            _incomingPopup = null;
            _ = AnswerWaitingCallPrivatelyAsync();
        };
        popup.RejectRequested += () =>
        {
            _incomingPopup = null;
            // When a call was already active, the ringing call is the waiting one, so rejection
            // goes to the waiting-call path instead of the primary incoming call.
            if (callAlreadyActive)
            {
                RejectWaitingIncomingCall();
            }
            else
            {
                RejectIncomingCall();
            }
        };
        popup.VoiceControlDiagnostic += AppendDiagnostic;
        popup.Show();
        try
        {
            var ringtoneOutputDevice = GetSelectedDeviceIndex(RingtoneSpeakerComboBox);
            var ringtoneKey = GetSelectedRingtoneKey();
            var cycle = Ringtones.GetCycleBytes(
                ringtoneKey,
                GetRingtoneGain() * (callAlreadyActive ? 1.0 : 0.35));
            _ringtoneOutput = new WaveOut { DeviceNumber = ringtoneOutputDevice };
            _ringtoneOutput.Init(new LoopingWaveProvider(cycle, Ringtones.Format));
            _ringtoneOutput.Play();
            var duckNote = callAlreadyActive ? string.Empty : " (für Sprachsteuerung abgesenkt)";
            AppendDiagnostic($"Klingelton '{ringtoneKey}' auf Wiedergabegerät {ringtoneOutputDevice} gestartet{duckNote}.");
        }
        catch (Exception ex)
        {
            AppendDiagnostic($"Klingelton konnte nicht gestartet werden: {ex.Message}");
        }
    }

    /// <summary>
    /// Idempotent teardown of the ringtone and the popup, which can be called whether or not an
    /// alert is running.
    /// </summary>
    private void StopIncomingAlert()
    {
        if (_ringtoneOutput is not null)
        {
            try
            {
                _ringtoneOutput.Stop();
                _ringtoneOutput.Dispose();
            }
            catch
            {
                // Different audio stacks can report an already closed device during shutdown.
            }

            _ringtoneOutput = null;
        }

        if (_incomingPopup is not null)
        {
            // The field is cleared before CloseSilently, so any callback raised while the popup
            // closes sees no current popup.
            var popup = _incomingPopup;
            _incomingPopup = null;
            popup.CloseSilently();
        }
    }


    private void InitialiseTrayIcon()
    {
        // The tray menu's WinForms handlers call into WPF through Dispatcher.Invoke, so the window
        // methods run on the UI thread.
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("FS SIP öffnen", null, (_, _) =>
        {
            Dispatcher.Invoke(ShowMainWindow);
        });
        menu.Items.Add("Beenden", null, (_, _) =>
        {
            Dispatcher.Invoke(ConfirmAndExitApplication);
        });

        _trayIcon = new System.Windows.Forms.NotifyIcon
        {
            ContextMenuStrip = menu,
            Visible = true
        };
        _trayIcon.MouseClick += (_, e) =>
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                Dispatcher.Invoke(ShowMainWindow);
            }
        };
        _trayIcon.DoubleClick += (_, _) => Dispatcher.Invoke(ShowMainWindow);
        // Sets the first status icon and tooltip at once, before any registration or call state
        // change.
        UpdateTrayIcon();
    }

    /// <summary>
    /// Brings the main window back in its normal state on the monitor under the cursor and
    /// activates it. The active-call popup is hidden because the main window now shows the call.
    /// </summary>
    private void ShowMainWindow()
    {
        ShowActivated = true;
        // Show the logical window in its normal state first. If Windows left
        // the native window hidden/minimised, RestoreMainWindowFromNativeMinimize
        // explicitly asks it to restore before activation.
        WindowState = WindowState.Normal;
        UpdateWindowSize();
        Show();
        RestoreMainWindowFromNativeMinimize();

        // The work area is captured once so that both the immediate pass and the deferred pass
        // centre the window on the same monitor.
        var targetWorkArea = GetCursorMonitorWorkArea();
        CenterWindowInWorkArea(targetWorkArea);
        Activate();
        if (_activeCallPopup?.IsVisible == true)
        {
            _activeCallPopup.Hide();
        }

        // Some shell-initiated activations finish asynchronously. Re-check
        // both the WPF and native states after the tray toggle has returned.
        Dispatcher.BeginInvoke(() =>
        {
            if (!IsVisible)
            {
                return;
            }

            RestoreMainWindowFromNativeMinimize();
            UpdateWindowSize();
            CenterWindowInWorkArea(targetWorkArea);
            Activate();
            Focus();
            AppendMainWindowRestoreDiagnostic();
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Restores the native window through ShowWindow and then sets the WPF state again so both
    /// layers agree on Normal.
    /// </summary>
    private void RestoreMainWindowFromNativeMinimize()
    {
        var handle = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
        ShowWindow(handle, 9);
        WindowState = WindowState.Normal;
    }

    /// <summary>
    /// Logs native state (iconic flag and pixel size from GetWindowRect) next to the WPF state and
    /// geometry, which makes mismatches between the two visible. The size text falls back when
    /// GetWindowRect fails.
    /// </summary>
    private void AppendMainWindowRestoreDiagnostic()
    {
        var handle = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
        var nativeMinimized = IsIconic(handle);
        var nativeRectangle = GetWindowRect(handle, out var rect)
            ? $"{rect.Right - rect.Left}x{rect.Bottom - rect.Top} px"
            : "nicht ermittelbar";
        AppendDiagnostic(
            $"Hauptfenster aktiviert: WPF-Zustand={WindowState}, " +
            $"nativ minimiert={nativeMinimized}, Größe={nativeRectangle}, " +
            $"Position=({Left:0},{Top:0}), WPF-Größe={Width:0}x{Height:0}.");
    }

    /// <summary>
    /// Creates the message pump and native window needed for the tray icon while
    /// keeping SoldeRio out of the taskbar at Windows logon. Windows initially
    /// shows a minimized process window even when close-to-tray is used.
    /// Briefly make the native window transparent and visible to materialise
    /// the hidden HWND, then hide it without changing WPF's normal window state
    /// or property values. Clicking the tray icon later calls ShowMainWindow,
    /// which restores the native window as usual.
    /// </summary>
    internal void StartInBackground()
    {
        ShowActivated = false;
        ShowInTaskbar = false;
        var originalOpacity = Opacity;
        Opacity = 0;
        WindowState = WindowState.Normal;
        Show();
        Hide();
        // Opacity and taskbar visibility are restored after Hide so that a later ShowMainWindow
        // shows an ordinary window.
        Opacity = originalOpacity;
        WindowState = WindowState.Normal;
        ShowInTaskbar = true;
        ShowActivated = true;
        AppendDiagnostic("Autostart: SoldeRio läuft zunächst ohne Hauptfenster im Infobereich.");
    }

    internal void ActivateFromSecondInstance()
    {
        ShowMainWindow();
        // Setting and clearing Topmost brings the window to the front of the z-order without
        // leaving it pinned above other windows.
        Topmost = true;
        Topmost = false;
        Focus();
    }

    /// <summary>
    /// Picks the tray colour and tooltip by priority: a connected call first, then a registered
    /// account, then not registered. It does nothing before InitialiseTrayIcon has created the
    /// icon.
    /// </summary>
    private void UpdateTrayIcon()
    {
        if (_trayIcon is null)
        {
            return;
        }

        DrawingColor statusColor;
        string statusText;
        if (HasConnectedCalls)
        {
            statusColor = DrawingColor.FromArgb(23, 147, 74);
            statusText = "FS SIP – Gespräch läuft";
        }
        else if (_registered)
        {
            statusColor = DrawingColor.FromArgb(230, 170, 25);
            statusText = "FS SIP – Bereit für Anrufe";
        }
        else
        {
            statusColor = DrawingColor.FromArgb(209, 60, 60);
            statusText = "FS SIP – Nicht angemeldet";
        }

        var newIcon = CreateTrayIcon(statusColor);
        var oldIcon = _trayIconImage;
        _trayIconImage = newIcon;
        _trayIcon.Icon = newIcon;
        _trayIcon.Text = statusText;
        // The old icon is disposed only after the tray holds the new one, so the tray never refers
        // to a disposed icon.
        oldIcon?.Dispose();
    }

    /// <summary>
    /// Draws the executable's associated icon scaled to 32×32 and overlays a status dot in the
    /// bottom-right corner. With no process path only the dot is drawn.
    /// </summary>
    private static DrawingIcon CreateTrayIcon(DrawingColor statusColor)
    {
        using var bitmap = new System.Drawing.Bitmap(32, 32, Imaging.PixelFormat.Format32bppArgb);
        using var graphics = System.Drawing.Graphics.FromImage(bitmap);
        graphics.Clear(DrawingColor.Transparent);
        graphics.CompositingQuality = Drawing2D.CompositingQuality.HighQuality;
        graphics.InterpolationMode = Drawing2D.InterpolationMode.HighQualityBicubic;
        graphics.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = Drawing2D.PixelOffsetMode.HighQuality;

        var executablePath = Environment.ProcessPath;
        using var icon = string.IsNullOrWhiteSpace(executablePath)
            ? null
            : DrawingIcon.ExtractAssociatedIcon(executablePath);
        if (icon is not null)
        {
            using var applicationImage = icon.ToBitmap();
            graphics.DrawImage(applicationImage, new System.Drawing.Rectangle(0, 0, 32, 32));
        }

        // A white halo keeps the status dot readable against the
        // application icon.
        using var haloBrush = new System.Drawing.SolidBrush(DrawingColor.White);
        using var statusBrush = new System.Drawing.SolidBrush(statusColor);
        // The 13-pixel halo at 19,19 and the 9-pixel dot at 21,21 share a centre, which leaves a
        // 2-pixel white ring that reaches the icon's edge.
        graphics.FillEllipse(haloBrush, 19, 19, 13, 13);
        graphics.FillEllipse(statusBrush, 21, 21, 9, 9);

        // GetHicon creates a native handle, and the returned clone is a separate Icon. This lets
        // DestroyIcon release the handle in every path, including failures.
        var iconHandle = bitmap.GetHicon();
        try
        {
            using var temporaryIcon = DrawingIcon.FromHandle(iconHandle);
            return (DrawingIcon)temporaryIcon.Clone();
        }
        finally
        {
            DestroyIcon(iconHandle);
        }
    }

    /// <summary>
    /// Ends every call leg, writes each to CallHistory with a result that fits its state, then
    /// stops registration and the transport. In order: the waiting call is rejected busy, the
    /// private call is hung up, conference legs are hung up, pending conference calls are
    /// cancelled, and then the primary call is hung up, cancelled or rejected. The `unregister`
    /// flag is passed to the registration agent's Stop.
    /// </summary>
    private void ShutdownSip(bool unregister = false)
    {
        try
        {
            if (_waitingIncomingCall is not null)
            {
                _waitingIncomingCall.ServerAgent.Reject(
                    SIPResponseStatusCodesEnum.BusyHere,
                    "Anwendung wird beendet");
                CallHistory.Complete(
                    _waitingIncomingCall.HistoryId,
                    CallHistoryResult.Rejected);
                _waitingIncomingCall = null;
            }
            if (_privateCall is not null)
            {
                _privateCall.UserAgent.Hangup();
                CallHistory.Complete(
                    _privateCall.HistoryId,
                    CallHistoryResult.Completed);
                ReleaseMixedMediaSession(
                    _privateCall.MediaSession,
                    "Anwendung wird beendet");
                _privateCall = null;
            }
            // ToArray iterates over a snapshot, so changes to the dictionary during the loop
            // cannot break enumeration.
            foreach (var leg in _conferenceLegs.Values.ToArray())
            {
                leg.UserAgent.Hangup();
                CallHistory.Complete(leg.HistoryId, CallHistoryResult.Completed);
                ReleaseMixedMediaSession(
                    leg.MediaSession,
                    "Anwendung wird beendet");
            }
            _conferenceLegs.Clear();
            _conferenceDialing.Clear();
            foreach (var pendingCall in _pendingConferenceCalls.Values.ToArray())
            {
                pendingCall.UserAgent.Cancel();
                CallHistory.Complete(
                    pendingCall.HistoryId,
                    CallHistoryResult.Cancelled);
            }
            _pendingConferenceCalls.Clear();
            // Only one branch runs for the primary call: an active call is hung up, otherwise a
            // pending outgoing call is cancelled, otherwise an unanswered incoming call is
            // rejected.
            if (_phone?.IsCallActive == true)
            {
                _phone.Hangup();
                CallHistory.Complete(
                    _primaryCallHistoryId,
                    CallHistoryResult.Completed);
            }
            else if (_callPending)
            {
                _phone?.Cancel();
                CallHistory.Complete(
                    _primaryCallHistoryId,
                    CallHistoryResult.Cancelled);
            }
            else if (_incomingCall is not null)
            {
                _incomingCall.Reject(
                    SIPResponseStatusCodesEnum.BusyHere,
                    "Anwendung wird beendet");
                CallHistory.Complete(
                    _primaryCallHistoryId,
                    CallHistoryResult.Rejected);
            }
            _primaryCallHistoryId = null;
            _registrationAgent?.Stop(unregister);
            if (_sipTransport is not null)
            {
                // The handler is detached before Shutdown so no further requests reach this
                // window.
                _sipTransport.SIPTransportRequestReceived -=
                    HandleSipTransportRequestReceived;
            }
            _sipTransport?.Shutdown();
        }
        catch
        {
            // The process is terminating; errors must not prevent closure.
        }
        finally
        {
            // The finally block resets all call and registration state even when a step above
            // threw, leaving the window idle and ready for a fresh SIP start.
            _registered = false;
            _callPending = false;
            _callActive = false;
            _primaryCallNumber = null;
            StopCallDuration();
            _incomingCall = null;
            _activeIncomingCall = null;
            ReleaseMixedMediaSession(_mediaSession, "SIP wird beendet");
            // The bridge is ended without waiting for it, so shutdown does not block on it.
            _ = EndFsRdpBridgeAsync(null);
            _conferenceAudioMixer?.Dispose();
            _conferenceAudioMixer = null;
            _registrationAgent = null;
            _phone = null;
            _sipTransport = null;
            _effectiveSipServer = null;
            _activeAccount = null;
            UpdateActiveCallBackground();
        }
    }

    /// <summary>
    /// Without `_exitRequested`, closing is cancelled and the window only hides to the tray. A real
    /// exit stops the ringtone, detaches the history handler, shuts SIP down and removes the tray
    /// icon.
    /// </summary>
    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (!_exitRequested)
        {
            e.Cancel = true;
            HideToTray();
            return;
        }

        StopIncomingAlert();
        CallHistory.Changed -= CallHistory_Changed;
        ShutdownSip();
        if (_trayIcon is not null)
        {
            // Hiding the icon before Dispose removes it from the notification area.
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            _trayIcon = null;
        }
        _trayIconImage?.Dispose();
        _trayIconImage = null;
    }

    /// <summary>
    /// Minimising sends the window to the tray. Restoring a visible window hides the active-call
    /// popup, because that popup is only meant for when the main window is out of view.
    /// </summary>
    private void Window_StateChanged(object? sender, EventArgs e)
    {
        if (WindowState == WindowState.Minimized)
        {
            HideToTray();
        }
        else if (IsVisible && _activeCallPopup?.IsVisible == true)
        {
            _activeCallPopup.Hide();
        }
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        var style = GetWindowLongPtr(handle, GwlStyle);
        // The minimise-box bit is ORed into the existing style, so all other style bits stay as
        // they were.
        SetWindowLongPtr(handle, GwlStyle, style | WsMinimizeBox);
    }
}
