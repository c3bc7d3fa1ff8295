/*
 * Handles several dialer features of the main window. It lets the user choose hold music, saves
 * the choice in the current user's registry, decodes the file off the UI thread and passes the
 * samples to the conference mixer. It builds a recent-calls popup for the destination box from the
 * call history, with one row per number, and mixes in phone-book contacts once the user types a
 * filter. It plays a looping local ringback tone shared by all ringing sessions and offers to save
 * unknown callers as contacts. It checks for updates on a timer or on request and holds any found
 * update until the phone is idle.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using NAudio.Wave;
using FsRdpClient.Core;
using SIPSorcery.Media;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using SIPSorceryMedia.Abstractions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace SoldeRio
{
    public partial class MainWindow : Window
    {
        /// <summary>Liest die gespeicherte Wartemusik aus der Registry; ohne Eintrag gilt
        /// die mitgelieferte Datei, sofern vorhanden.</summary>
        private void LoadHoldMusicSetting()
        {
            // A missing value or a non-string value leaves this null, which selects the bundled
            // file below, but a cleared setting is stored as an empty string; that is not null, so
            // it reaches ApplyHoldMusicPath and becomes silence instead of the bundled file.
            string? saved = null;
            try
            {
                using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistryPath);
                saved = key?.GetValue(@"HoldMusicPath") as string;
            }
            catch (Exception ex)
            {
                AppendDiagnostic("Wartemusik-Einstellung konnte nicht gelesen werden: " + ex.Message);
            }
            ApplyHoldMusicPath(saved ?? (File.Exists(BundledHoldMusicPath) ? BundledHoldMusicPath : null));
        }

        private void ApplyHoldMusicPath(string? path)
        {
            // Blank or whitespace paths are treated as "no music".
            _holdMusicPath = string.IsNullOrWhiteSpace(path) ? null : path;
            // The task is not awaited; overlapping calls are resolved inside PrepareHoldMusicAsync
            // by comparing its snapshot with the current field.
            _ = PrepareHoldMusicAsync();
        }

        /// <summary>Dekodiert die gewählte Datei außerhalb des UI-Threads; misslingt das,
        /// bleiben Wartende in Stille. Wurde _holdMusicPath inzwischen geändert, wird das
        /// Ergebnis verworfen.</summary>
        private async Task PrepareHoldMusicAsync()
        {
            // Snapshot of the path; every later step compares against it to detect a newer
            // selection made while decoding.
            string? path = _holdMusicPath;
            // With a file the tooltip shows its full path, otherwise a hint on when hold music is
            // heard.
            HoldMusicText.ToolTip = path
                ?? "Hören Wartende, während du privat mit einem anklopfenden Anrufer sprichst";
            ClearHoldMusicButton.IsEnabled = path is not null;
            if (path is null)
            {
                ApplyHoldMusic(null);
                HoldMusicText.Text = "keine (Stille)";
                return;
            }

            HoldMusicText.Text = Path.GetFileName(path) + " (wird geladen …)";
            try
            {
                // Decoding runs on the thread pool; the await resumes on the UI thread, so the UI
                // updates below are allowed.
                short[] samples = await Task.Run(() => HoldMusic.Load(path));
                // Another path was chosen during decoding: this result is dropped and the newer
                // call applies its own.
                if (path != _holdMusicPath)
                {
                    return;
                }

                ApplyHoldMusic(samples);
                HoldMusicText.Text = IsBundledHoldMusic(path)
                    ? "mitgelieferte Wartemusik"
                    : Path.GetFileName(path);
                // The length is shown in seconds at 8000 samples per second, rounded by the "0"
                // format; 240000 samples log as 30 s.
                AppendDiagnostic($"Wartemusik geladen: {path} ({samples.Length / 8000d:0} s).");
            }
            catch (Exception ex)
            {
                // A stale failure is ignored too, so it cannot wipe out music loaded for the newer
                // path.
                if (path != _holdMusicPath)
                {
                    return;
                }

                ApplyHoldMusic(null);
                HoldMusicText.Text = Path.GetFileName(path) + " (nicht lesbar)";
                AppendDiagnostic("Wartemusik " + path + " konnte nicht geladen werden: " + ex.Message);
            }
        }

        private static bool IsBundledHoldMusic(string path)
        {
            // GetFullPath resolves relative forms before the case-insensitive comparison, so a
            // differently written path to the same file can still match.
            return string.Equals(Path.GetFullPath(path), BundledHoldMusicPath,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Merkt die dekodierte Wartemusik und reicht sie an einen laufenden Mixer weiter.</summary>
        private void ApplyHoldMusic(short[]? samples)
        {
            // The samples stay in the field even when no mixer runs; the null-conditional call
            // skips the mixer in that case.
            _holdMusicSamples = samples;
            _conferenceAudioMixer?.SetHoldMusic(samples);
        }

        private void ChooseHoldMusic_Click(object sender, RoutedEventArgs e)
        {
            // The dialog opens in the folder of the current file, or of the bundled file when none
            // is set.
            var dialog = new OpenFileDialog
            {
                Title = "Wartemusik auswählen",
                Filter = "Musik (*.mp3;*.wav)|*.mp3;*.wav",
                InitialDirectory = Path.GetDirectoryName(_holdMusicPath ?? BundledHoldMusicPath)
            };
            // ShowDialog returns a nullable bool; a cancelled dialog leaves the setting unchanged.
            if (dialog.ShowDialog(this) == true)
            {
                SaveHoldMusicPath(dialog.FileName);
            }
        }

        private void ClearHoldMusic_Click(object sender, RoutedEventArgs e)
        {
            // Clearing stores an empty string rather than deleting the value, so the next start
            // keeps silence instead of the bundled file.
            SaveHoldMusicPath(null);
        }

        private void SaveHoldMusicPath(string? path)
        {
            try
            {
                using RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath)!;
                // A null path is written as an empty string because a registry string value cannot
                // hold null.
                key.SetValue("HoldMusicPath", path ?? string.Empty, RegistryValueKind.String);
            }
            catch (Exception ex)
            {
                AppendDiagnostic("Wartemusik konnte nicht gespeichert werden: " + ex.Message);
            }
            // The path is applied even if saving failed, so the choice takes effect for the
            // current session.
            ApplyHoldMusicPath(path);
        }

        /// <summary>
        /// One row of the recent-calls popup: Number is dialled when picked, NumberText is shown,
        /// and exactly one of name or number is visible depending on HasName.
        /// </summary>
        private sealed class RecentCallItem(
            string number,
            string numberText,
            string? name,
            string direction,
            string time)
        {
            public string Number { get; } = number;
            public string NumberText { get; } = numberText;
            public string? Name { get; } = name;
            public bool HasName => !string.IsNullOrWhiteSpace(Name);
            public Visibility NameVisibility => HasName ? Visibility.Visible : Visibility.Collapsed;
            public Visibility NumberVisibility => HasName ? Visibility.Collapsed : Visibility.Visible;
            public string Direction { get; } = direction;
            public string Time { get; } = time;
        }

        private void InitializeRecentCalls()
        {
            // An empty list is set first so the list box has a source before the first filtering.
            RecentCallsListBox.ItemsSource = Array.Empty<RecentCallItem>();
            // Any history change drops the cache; GetRecentCalls rebuilds it on its next call.
            CallHistory.Changed += () => _recentCalls = null;

            // Verschieben oder Verlassen des Fensters schließt den Popup.
            LocationChanged += (_, _) => RecentCallsPopup.IsOpen = false;
            // Deactivating the window closes the popup just as moving it does.
            Deactivated += (_, _) => RecentCallsPopup.IsOpen = false;
        }

        /// <summary>Eine Zeile je Nummer aus dem Anrufverlauf; das Ergebnis wird bis zur
        /// nächsten Änderung des Verlaufs zwischengespeichert.</summary>
        private List<RecentCallItem> GetRecentCalls()
        {
            // The cached list is shared; callers only read it or copy it, so it must not be
            // modified.
            if (_recentCalls is not null)
            {
                return _recentCalls;
            }

            // Keeps the first entry per comparable number in the order CallHistory.Load returns
            // them; later calls to the same number are skipped.
            HashSet<string> seen = new(StringComparer.Ordinal);
            var list = new List<RecentCallItem>();
            foreach (CallHistoryEntry entry in CallHistory.Load())
            {
                string number = ComparableNumber(entry.Number);
                // Entries whose comparable number is empty are not listed.
                if (number.Length == 0 || !seen.Add(number))
                {
                    continue;
                }

                // A phone-book name takes precedence over the name stored in the history line.
                string? name = FindContact(entry.Number)?.Name ?? HistoryName(entry);
                list.Add(new RecentCallItem(
                    entry.Number,
                    DisplayNumber(entry.Number),
                    name,
                    entry.Direction == CallHistoryDirection.Incoming ? "←" : "→",
                    entry.StartedAt.ToString("dd.MM.yy HH:mm")));
            }
            // The list is cached until CallHistory.Changed fires.
            _recentCalls = list;
            return list;
        }

        private List<RecentCallItem> GetSearchableCalls()
        {
            List<RecentCallItem> calls = GetRecentCalls();
            // The set starts with all history numbers, so a contact already in the history is not
            // added a second time.
            HashSet<string> seen = new(calls.Select(item => ComparableNumber(item.Number)), StringComparer.Ordinal);
            var result = new List<RecentCallItem>();
            // Contacts are sorted by name, ignoring case under the current culture; each
            // comparable number is added once.
            foreach (ContactEntry contact in _contacts.OrderBy(contact => contact.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                string number = ComparableNumber(contact.Number);
                if (number.Length > 0 && seen.Add(number))
                {
                    // Contact rows use "☎" and "Telefonbuch" in place of direction and time; a
                    // contact whose name equals its number gets no name, so its number shows
                    // instead.
                    result.Add(new RecentCallItem(
                        contact.Number,
                        DisplayNumber(contact.Number),
                        contact.Name == contact.Number ? null : contact.Name,
                        "☎",
                        "Telefonbuch"));
                }
            }
            // History rows come first, then contacts not yet listed.
            return [.. calls, .. result];
        }

        /// <summary>Name aus einer Verlaufszeile, oder null, wenn dort nur die Nummer steht.</summary>
        private static string? HistoryName(CallHistoryEntry entry)
        {
            // The display name is trimmed before the checks below.
            string text = entry.DisplayName.Trim();
            string number = NormalizeDialNumber(entry.Number);

            // Alter Verlauf: Name und Nummer standen verschmolzen im Namen ("Name (Nummer)").
            if (text.EndsWith(')'))
            {
                // For "Name (12345)" with number 12345, open points at " (", the substring from
                // open + 2 with length Length - 1 - open - 2 is "12345", and when it matches the
                // call's number the text is cut to "Name".
                int open = text.LastIndexOf(" (", StringComparison.Ordinal);
                // open > 0 requires some text before the bracket, so a line made only of "(12345)"
                // is not cut.
                if (open > 0 &&
                    ComparableNumber(text.Substring(open + 2, text.Length - 1 - open - 2)) ==
                    ComparableNumber(entry.Number))
                {
                    text = text.Substring(0, open).Trim();
                }
            }

            // Because && binds tighter than ||, the result is null when the text is empty, or when
            // it normalizes to the call's number and contains only dial characters.
            return text.Length == 0 ||
                   NormalizeDialNumber(text) == number && text.All(IsAllowedDialCharacter)
                ? null
                : text;
        }

        private void UpdateRecentCallsFilter(bool open)
        {
            // The search text is the trimmed content of the destination box.
            string filter = DestinationTextBox.Text.Trim();
            string normalizedFilter = NormalizeDialNumber(filter);
            // True when the text contains only dial characters; this turns on number matching and
            // changes the selection and closing rules below.
            bool dialFilter = filter.All(IsAllowedDialCharacter);
            // Without a filter only the history is shown, capped at RecentCallsShownUnfiltered
            // rows; with a filter contacts are searched as well.
            List<RecentCallItem> source = filter.Length == 0 ? GetRecentCalls() : GetSearchableCalls();
            var filtered = (filter.Length == 0
                    ? source.Take(RecentCallsShownUnfiltered).ToList()
                    : source.Where(item =>
                        (item.Name?.Contains(filter, StringComparison.CurrentCultureIgnoreCase) ?? false) ||
                        item.NumberText.Contains(filter, StringComparison.CurrentCultureIgnoreCase) ||
                        item.Number.Contains(filter, StringComparison.CurrentCultureIgnoreCase) ||
                        (dialFilter && normalizedFilter.Length > 0 &&
                            (NormalizeDialNumber(item.Number).Contains(normalizedFilter, StringComparison.Ordinal) ||
                             NormalizeDialNumber(item.NumberText).Contains(normalizedFilter, StringComparison.Ordinal))))
                .ToList());

            RecentCallsListBox.ItemsSource = filtered;
            // Only name searches preselect the first row; for digit input nothing is selected, so
            // Enter does not replace the typed number (see HandleRecentCallsKey).
            RecentCallsListBox.SelectedIndex = filtered.Count > 0 && !dialFilter ? 0 : -1;

            RecentCallsEmptyText.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The empty text tells apart having no calls at all from having no match; for a
            // filtered search source also counts contacts.
            RecentCallsEmptyText.Text = source.Count == 0 ? "Noch keine Telefonate." : "Kein passendes Telefonat.";
            // An explicit open shows the popup even with no rows, so the empty text becomes
            // visible.
            if (open)
            {
                RecentCallsPopup.IsOpen = true;
                return;
            }

            // A dial-only filter with no match closes the popup; a name search with no match keeps
            // it open and shows the empty text.
            if (RecentCallsPopup.IsOpen && filtered.Count == 0 && filter.All(IsAllowedDialCharacter))
            {
                RecentCallsPopup.IsOpen = false;
            }
        }

        private void UpdateRecentCallsAfterTextChange()
        {
            // Skipped while PickRecentCall sets the text, and when the popup field is not assigned
            // yet.
            if (_suppressRecentCallsFilter || RecentCallsPopup is null)
            {
                return;
            }

            // The popup belongs only to a focused destination box while no call is active.
            if (!DestinationTextBox.IsKeyboardFocusWithin || _currentCallNumber is not null)
            {
                RecentCallsPopup.IsOpen = false;
                return;
            }

            // Deleting all text closes the popup instead of showing the unfiltered list.
            if (DestinationTextBox.Text.Trim().Length == 0)
            {
                RecentCallsPopup.IsOpen = false;
                return;
            }

            // The state is read before filtering, because UpdateRecentCallsFilter may close the
            // popup.
            bool wasOpen = RecentCallsPopup.IsOpen;
            UpdateRecentCallsFilter(open: false);
            // Typing opens a closed popup only when there are rows; an open popup is left to the
            // filter's own closing rule.
            if (!wasOpen && RecentCallsListBox.Items.Count > 0)
            {
                RecentCallsPopup.IsOpen = true;
            }
        }

        private void RecentCallsToggle_Click(object sender, RoutedEventArgs e)
        {
            // The toggle works both ways: a second click closes the popup.
            if (RecentCallsPopup.IsOpen)
            {
                RecentCallsPopup.IsOpen = false;
                return;
            }
            // Opening goes through the filter so the rows match the current text.
            UpdateRecentCallsFilter(open: true);
            // Focus goes back to the text box with the caret at the end, so typing continues the
            // filter.
            DestinationTextBox.Focus();
            DestinationTextBox.CaretIndex = DestinationTextBox.Text.Length;
        }

        private void RecentCallsPopup_Opened(object sender, EventArgs e)
        {
            // While the popup is open the toggle ignores mouse hits; Closed gives them back.
            RecentCallsToggle.IsHitTestVisible = false;
        }

        private void RecentCallsPopup_Closed(object sender, EventArgs e)
        {
            RecentCallsToggle.IsHitTestVisible = true;
        }

        private bool HandleRecentCallsKey(Key key)
        {
            // Returns true when the key was used, so the caller can stop further handling; during
            // a call the popup keys are ignored.
            if (_currentCallNumber is not null)
            {
                return false;
            }

            if (!RecentCallsPopup.IsOpen)
            {
                // With the popup closed, only Down and F4 open it.
                if (key == Key.Down || key == Key.F4)
                {
                    UpdateRecentCallsFilter(true);
                    return true;
                }
                return false;
            }

            // Both arrow keys clamp the index, so keys pressed at either end have no effect.
            int count = RecentCallsListBox.Items.Count;
            switch (key)
            {
                case Key.Down:
                    if (count > 0)
                    {
                        // With no selection (-1), Down selects the first row: Min(0, count - 1) =
                        // 0.
                        RecentCallsListBox.SelectedIndex = Math.Min(RecentCallsListBox.SelectedIndex + 1, count - 1);
                        RecentCallsListBox.ScrollIntoView(RecentCallsListBox.SelectedItem);
                        return true;
                    }
                    break;
                case Key.Up:
                    if (count > 0)
                    {
                        // From -1, Up also selects the first row: Max(-2, 0) = 0.
                        RecentCallsListBox.SelectedIndex = Math.Max(RecentCallsListBox.SelectedIndex - 1, 0);
                        RecentCallsListBox.ScrollIntoView(RecentCallsListBox.SelectedItem);
                        return true;
                    }
                    break;
                case Key.Escape:
                // F4 both opens and closes, matching the combo-box habit.
                case Key.F4:
                    RecentCallsPopup.IsOpen = false;
                    return true;
                case Key.Enter:
                    if (RecentCallsListBox.SelectedItem is RecentCallItem item)
                    {
                        PickRecentCall(item);
                        return true;
                    }
                    // Enter without a selection closes the popup and returns false, so the key is
                    // still handled as usual.
                    RecentCallsPopup.IsOpen = false;
                    return false;
            }
            return false;
        }

        private void RecentCallsListBox_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Finds the ListBoxItem under the clicked element; clicks on empty space or the scroll
            // bar find none and are ignored.
            if (ItemsControl.ContainerFromElement(RecentCallsListBox, (DependencyObject)e.OriginalSource)
                    is ListBoxItem { DataContext: RecentCallItem item })
            {
                // Marked handled so the list box does not act on this click as well.
                e.Handled = true;
                PickRecentCall(item);
            }
        }

        private void PickRecentCall(RecentCallItem item)
        {
            // The popup is closed before the text changes.
            RecentCallsPopup.IsOpen = false;
            // The flag stops UpdateRecentCallsAfterTextChange from reopening the popup for this
            // programmatic change; finally resets it even if the assignment throws.
            _suppressRecentCallsFilter = true;
            try
            {
                DestinationTextBox.Text = item.Number;
            }
            finally
            {
                _suppressRecentCallsFilter = false;
            }

            DestinationTextBox.Focus();
            DestinationTextBox.CaretIndex = DestinationTextBox.Text.Length;

            // When FindContact finds nothing, the row's own name is shown next to the number.
            if (FindContact(item.Number) is null && item.Name is not null)
            {
                DestinationContactNameText.Text = item.Name;
                DestinationContactNameText.Visibility = Visibility.Visible;
            }
        }

        // Das Zielfeld nimmt auch Namen zur Suche an; nur Steuerzeichen werden verworfen.
        private void DestinationSearch_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Text with any control character is rejected; all other characters pass.
            e.Handled = e.Text.Any(char.IsControl);
        }

        private void DestinationSearch_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // A missing or non-text clipboard value counts as empty text.
            string clipboardText = e.SourceDataObject.GetData(DataFormats.UnicodeText, true) as string ?? string.Empty;
            // Text with any ASCII digit is treated as a number and passed to the number paste
            // handler.
            if (clipboardText.Any(char.IsAsciiDigit))
            {
                DestinationTextBox_Pasting(sender, e);
                return;
            }

            // Line breaks and tabs become single spaces and empty pieces are dropped:
            // "first\r\n\r\nsecond" becomes "first second".
            string trimmedText = string.Join(' ',
                clipboardText.Split(['\r', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries)).Trim();
            if (trimmedText.Length == 0)
            {
                // Pasting only whitespace or line breaks is cancelled.
                e.CancelCommand();
                return;
            }

            // Only changed text needs replacing; unchanged text goes through the normal paste.
            if (trimmedText != clipboardText && sender is TextBox textBox)
            {
                e.CancelCommand();
                int insertPosition = textBox.SelectionStart;
                // Replaces the current selection with the cleaned text and puts the caret after
                // it.
                textBox.SelectedText = trimmedText;
                textBox.CaretIndex = insertPosition + trimmedText.Length;
            }
        }

        private void StartLocalRingback(VoIPMediaSession session)
        {
            // No tone for the FritzBox profile, which is also assumed when no account is active;
            // the || order means the session is recorded only for other profiles.
            if ((_activeAccount?.Profile ?? SipRouterProfile.FritzBox) == SipRouterProfile.FritzBox ||
                !_ringingSessions.Add(session) || _ringbackOutput is not null)
            {
                return;
            }

            WaveOut? output = null;
            try
            {
                // The tone plays on the device chosen in the speaker box.
                output = new WaveOut
                {
                    DeviceNumber = GetSelectedDeviceIndex(SpeakerComboBox)
                };
                // The bytes hold mono 32-bit floats at RingbackSampleRate, matching
                // CreateRingbackCycle, and the provider repeats them without end.
                output.Init(new LoopingWaveProvider(RingbackSamples,
                    WaveFormat.CreateIeeeFloatWaveFormat(RingbackSampleRate, 1)));
                output.Play();
                // The field is set only after Play succeeds, so a failed start leaves no
                // half-built output behind.
                _ringbackOutput = output;
                AppendDiagnostic("Gegenstelle klingelt ohne eigenen Rufton; lokaler Freiton wird abgespielt.");
            }
            catch (Exception ex)
            {
                // On failure the partly set up output is disposed and only a diagnostic is
                // written.
                output?.Dispose();
                AppendDiagnostic("Freiton nicht abspielbar: " + ex.Message);
            }
        }

        private void StopLocalRingback(VoIPMediaSession session)
        {
            // The shared output stops only when the last ringing session is removed.
            _ringingSessions.Remove(session);
            if (_ringingSessions.Count > 0 || _ringbackOutput is null)
            {
                return;
            }

            WaveOut output = _ringbackOutput;
            // The field is cleared before stopping, so no other code sees an output that is being
            // torn down.
            _ringbackOutput = null;
            try
            {
                // Errors while stopping are ignored so that Dispose always runs.
                output.Stop();
            }
            catch
            {
            }
            output.Dispose();
        }

        // 1 s Ton mit 425 Hz, dann 4 s Pause; der Ton wird weich ein- und ausgeblendet.
        private static byte[] CreateRingbackCycle()
        {
            // The fade lasts 40 samples at each end of the tone.
            const int fadeSamples = 40;
            int toneSamples = RingbackSampleRate;
            const double toneHz = 425;
            // The buffer covers five seconds; samples after the first second stay zero, which
            // makes the four-second pause.
            var samples = new float[RingbackSampleRate * 5];
            for (int i = 0; i < toneSamples; i++)
            {
                // The envelope rises and falls linearly over fadeSamples: at i = 10 it is 10 / 40
                // = 0.25, and in the middle it is capped at 1.
                double envelope = Math.Min(1.0, Math.Min(i, toneSamples - 1 - i) / (double)fadeSamples);
                // Amplitude 0.12 of full scale.
                samples[i] = (float)(0.12 * envelope * Math.Sin(2 * Math.PI * toneHz * i / RingbackSampleRate));
            }

            // At a rate of 8000 the buffer would hold 40000 floats, copied into 160000 bytes in
            // the machine's byte order.
            var bytes = new byte[samples.Length * sizeof(float)];
            Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        // Anrufe mit unbekannter Nummer bieten einen Kontakt an.
        private void OfferAddUnknownCaller(string number)
        {
            // Known contacts, numbers that normalize to nothing and numbers that fail
            // IsValidDialText get no offer.
            if (FindContact(number) is not null || NormalizeDialNumber(number).Length == 0 || !IsValidDialText(number))
            {
                return; // Anonymous, Kurzwahl, Durchwahlnetz: nichts zu speichern.
            }

            // The trimmed number is kept for saving and for the web search button.
            _unknownCallerNumber = number.Trim();
            string? location = CallerLocation.Describe(_unknownCallerNumber);
            UnknownCallerText.Text = location is null
                ? DisplayNumber(_unknownCallerNumber) + " ist nicht im Telefonbuch."
                : DisplayNumber(_unknownCallerNumber) + " (" + location + ") ist nicht im Telefonbuch.";
            // The tooltip repeats the text so it can be read in full if it is cut off.
            UnknownCallerText.ToolTip = UnknownCallerText.Text;
            UnknownCallerNameTextBox.Clear();
            UnknownCallerPanel.Visibility = Visibility.Visible;
            // The window size is updated after the panel becomes visible.
            UpdateWindowSize();
        }

        // Ort nur für Nummern, die nicht im Telefonbuch stehen.
        private string? UnknownCallerLocation(string number)
        {
            // Contacts never get a location, even when one could be found.
            return FindContact(number) is null ? CallerLocation.Describe(number) : null;
        }

        // Nummer im Web nachschlagen.
        private void SearchIncomingNumber_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens when no incoming number is stored.
            if (_incomingCallNumber is { } number)
            {
                SearchNumberOnWeb(number);
            }
        }

        private void SearchUnknownCallerNumber_Click(object sender, RoutedEventArgs e)
        {
            if (_unknownCallerNumber is { } number)
            {
                SearchNumberOnWeb(number);
            }
        }

        // Sternkodes und kurze Nummern lohnen keine Websuche.
        private static bool IsWebSearchableNumber(string number)
        {
            // Valid numbers starting with '*' or with fewer than 6 normalized characters are
            // excluded: "*31#" and "12345" both fail.
            return IsValidDialText(number) && !number.TrimStart().StartsWith('*') &&
                   NormalizeDialNumber(number).Length >= 6;
        }

        private void SearchNumberOnWeb(string number)
        {
            // The national form is the normalized display form of the number.
            string national = NormalizeDialNumber(DisplayNumber(number));
            string comparable = ComparableNumber(number);
            // Both forms are searched only when the comparable form is international and differs:
            // national 030123456 with comparable +4930123456 gives "030123456" OR "+4930123456".
            string query = comparable.StartsWith('+') && comparable != national
                ? $"\"{national}\" OR \"{comparable}\""
                : $"\"{national}\"";
            try
            {
                // EscapeDataString encodes the quotes and spaces; UseShellExecute opens the link
                // in the default browser.
                Process.Start(new ProcessStartInfo("https://www.google.com/search?q=" +
                    Uri.EscapeDataString(query))
                {
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // A browser that fails to start is only logged.
                AppendDiagnostic("Websuche konnte nicht geöffnet werden: " + ex.Message);
            }
        }

        private void HideUnknownCallerPanel()
        {
            // Clearing the number makes later add or search clicks do nothing.
            _unknownCallerNumber = null;
            UnknownCallerNameTextBox.Clear();
            UnknownCallerPanel.Visibility = Visibility.Collapsed;
            UpdateWindowSize();
        }

        private void AddUnknownCaller_Click(object sender, RoutedEventArgs e)
        {
            AddUnknownCaller();
        }

        private void DismissUnknownCaller_Click(object sender, RoutedEventArgs e)
        {
            HideUnknownCallerPanel();
        }

        private void UnknownCallerNameTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter and Escape are marked handled so the text box does not handle them as well.
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                AddUnknownCaller();
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                HideUnknownCallerPanel();
            }
        }

        private void AddUnknownCaller()
        {
            // Without a stored number there is nothing to save, and the panel is just closed.
            if (_unknownCallerNumber is not { } number)
            {
                HideUnknownCallerPanel();
                return;
            }
            string name = UnknownCallerNameTextBox.Text.Trim();
            // An empty name flashes the box and keeps the panel open for input.
            if (name.Length == 0)
            {
                FlashInvalidTextBox(UnknownCallerNameTextBox);
                UnknownCallerNameTextBox.Focus();
                return;
            }

            // Each contact is a subkey named after the normalized number, so saving the same
            // number again overwrites its entry; the number is stored as entered.
            try
            {
                using RegistryKey root = Registry.CurrentUser.CreateSubKey(ContactsRegistryPath)!;
                using RegistryKey key = root.CreateSubKey(NormalizeDialNumber(number))!;
                key.SetValue("Name", name, RegistryValueKind.String);
                key.SetValue("Number", number, RegistryValueKind.String);
            }
            catch (Exception ex)
            {
                // After a failed save the panel stays open so the user can retry.
                MessageBox.Show("Kontakt konnte nicht gespeichert werden: " + ex.Message,
                    "Telefonbuch", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            AppendDiagnostic("Anrufer ins Telefonbuch übernommen.");
            // The contacts are reloaded from the registry so FindContact sees the new entry.
            LoadContacts();
            if (_currentCallNumber is not null)
            {
                // A running call with this number then shows the new name.
                UpdateActiveCallContactDisplay();
            }
            HideUnknownCallerPanel();
            SetCallStatus(name + " wurde ins Telefonbuch übernommen.");
        }

        private static Version InstalledVersion =>
            typeof(MainWindow).Assembly.GetName().Version ?? new Version(0, 0, 0, 0);

        private void StartUpdateChecks()
        {
            // The first check runs after FirstUpdateCheckDelay; the first tick switches the timer
            // to UpdateCheckInterval for all later ticks.
            _updateTimer = new System.Windows.Threading.DispatcherTimer { Interval = FirstUpdateCheckDelay };
            _updateTimer.Tick += async (_, _) =>
            {
                _updateTimer.Interval = UpdateCheckInterval;
                // Fetch errors are caught inside CheckForUpdateAsync, so this async handler does
                // not throw them.
                await CheckForUpdateAsync();
            };
            _updateTimer.Start();
        }

        /// <summary>
        /// Any connected, pending, incoming, waiting or private call, or an active FsRdp bridge,
        /// counts as busy; updates wait until all are gone.
        /// </summary>
        private bool PhoneIsBusy => HasConnectedCalls || HasPendingCalls ||
                                    _incomingCall is not null || _waitingIncomingCall is not null ||
                                    _privateCall is not null || FsRdpBridgeActive;

        private async Task CheckForUpdateAsync()
        {
            // No new check while one is loading or an update is already found or downloaded.
            if (_updateBusy || _pendingUpdate is not null || _downloadedUpdateInstaller is not null)
            {
                return;
            }

            UpdateInfo? update;
            try
            {
                update = await FetchUpdateInfoAsync();
            }
            catch (Exception ex)
            {
                // Kein Popup, nur Protokoll.
                AppLog.Write("UPDATE", "Update-Prüfung fehlgeschlagen: " + ex.GetType().Name + ": " + ex.Message);
                return;
            }

            // A version the user declined is not offered again by the automatic check.
            if (update is null || update.Version <= InstalledVersion || update.Version == _declinedUpdateVersion)
            {
                return;
            }

            AppLog.Write("UPDATE", $"SoldeRio {update.Version} ist verfügbar (installiert: {InstalledVersion}).");
            // The update is remembered; ContinuePendingUpdate waits if the phone is busy.
            _pendingUpdate = update;
            ContinuePendingUpdate();
        }

        // "Nach Update suchen" im Menü: wie die lautlose Prüfung, aber mit Ergebnismeldung.
        private async void CheckForUpdatesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            await CheckForUpdateManuallyAsync();
        }

        private async Task CheckForUpdateManuallyAsync()
        {
            // A running download blocks a second check and only shows a message.
            if (_updateBusy)
            {
                ShowUpdateCheckResult("Ein Update wird gerade geladen.");
                return;
            }

            // An update already found or downloaded is reused without fetching again.
            if (_pendingUpdate is null && _downloadedUpdateInstaller is null)
            {
                UpdateInfo? update;
                try
                {
                    update = await FetchUpdateInfoAsync();
                }
                catch (Exception ex)
                {
                    AppLog.Write("UPDATE", "Manuelle Update-Prüfung fehlgeschlagen: " + ex.GetType().Name + ": " + ex.Message);
                    ShowUpdateCheckResult("Die Update-Prüfung ist fehlgeschlagen:\n" + ex.Message, MessageBoxImage.Warning);
                    return;
                }

                if (update is null || update.Version <= InstalledVersion)
                {
                    ShowUpdateCheckResult($"SoldeRio ist aktuell (Version {InstalledVersion}).");
                    return;
                }

                AppLog.Write("UPDATE", $"SoldeRio {update.Version} ist verfügbar (installiert: {InstalledVersion}, manuell geprüft).");
                // A manual check clears the declined version, so a version turned down before is
                // offered again.
                _declinedUpdateVersion = null;
                _pendingUpdate = update;
            }

            if (PhoneIsBusy)
            {
                // The ! holds: the downloaded installer is null here, so _pendingUpdate was either
                // set before or just assigned above.
                ShowUpdateCheckResult(_downloadedUpdateInstaller is not null
                    ? "Das Update ist bereits geladen und wird nach dem Gespräch installiert."
                    : $"SoldeRio {_pendingUpdate!.Version} ist verfügbar und wird nach dem Gespräch angeboten.");
                return;
            }

            // Continues the same way as the automatic check.
            ContinuePendingUpdate();
        }

        private void ShowUpdateCheckResult(string text, MessageBoxImage image = MessageBoxImage.Information)
        {
            MessageBox.Show(this, text, "SoldeRio-Update",
                MessageBoxButton.OK, image);
        }

        // Setzt ein gemerktes Update fort, sobald das Telefon wieder frei ist.
        private void ContinuePendingUpdate()
        {
            // && binds tighter than ||: it returns when loading, when busy, or when there is
            // neither a found update nor a downloaded installer.
            if (_updateBusy || PhoneIsBusy || _pendingUpdate is null && _downloadedUpdateInstaller is null)
            {
                return;
            }

            // Erst im nächsten Dispatcher-Zyklus fortsetzen; der Besetztstand wird dort erneut geprüft.
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new Action(async () =>
                {
                    // State may have changed by the time the queued action runs, so busy status is
                    // checked again.
                    if (_updateBusy || PhoneIsBusy)
                    {
                        return;
                    }

                    // A downloaded installer takes precedence over offering the found update
                    // again.
                    if (_downloadedUpdateInstaller is not null)
                    {
                        StartUpdateInstaller(_downloadedUpdateInstaller);
                        return;
                    }

                    if (_pendingUpdate is { } update)
                    {
                        await OfferUpdateAsync(update);
                    }
                }));
        }
    }
}
