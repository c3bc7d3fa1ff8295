/*
 * Handles the in-call acoustic text chat, the menu overlays (settings, call history, info), window
 * sizing and placement per monitor, dial input filtering and some call-state visuals. Outgoing
 * chat text is validated and queued on the conference audio mixer. Mixer event handlers post their
 * work through Dispatcher.BeginInvoke before they touch controls or the bounded message list. Each
 * overlay handler changes layer Visibility and then calls UpdateWindowSize, which derives Width
 * and Height from the layers that are visible, so any visibility change must be followed by that
 * call. The call history list is rebuilt from CallHistory.Load on every filter edit or change
 * notification, and dial text is restricted by IsAllowedDialCharacter while typing, pasting and
 * validating.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using PhoneNumbers;
using SIPSorcery.Media;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using SIPSorceryMedia.Abstractions;
using WinForms = System.Windows.Forms;

namespace SoldeRio;

    public partial class MainWindow
    {
        /// <summary>
        /// Validates the trimmed chat text and queues it on the conference mixer for audio
        /// transmission. The local echo, the cleared box and the status text only happen after the
        /// mixer accepts the message.
        /// </summary>
        private void SendAcousticMessage()
        {
            string messageText = AcousticMessageTextBox.Text.Trim();
            int byteCount = AcousticTextModem.GetTextByteCount(messageText);
            // The limit is checked against AcousticTextModem.GetTextByteCount rather than the
            // string length. Without a mixer or a connected call, the box flashes exactly as it
            // does for empty or oversized text.
            if (_conferenceAudioMixer is null || !HasConnectedCalls || byteCount == 0 || byteCount > AcousticTextModem.MaximumTextBytes)
            {
                FlashInvalidTextBox(AcousticMessageTextBox);
                AcousticMessageTextBox.Focus();
                return;
            }

            string senderLabel = UsernameTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(senderLabel))
            {
                senderLabel = "SoldeRio";
            }

            // Cuts one UTF-16 char at a time from the end until the UTF-8 size fits. If the limit
            // were 4, "Anna B" (6 bytes) would lose "B" and then the space, giving "Anna". An
            // empty label is 0 bytes and ends the loop.
            while (Encoding.UTF8.GetByteCount(senderLabel) > AcousticTextModem.MaximumSenderBytes)
            {
                senderLabel = senderLabel[..^1];
            }

            // A fresh Guid identifies this message in the diagnostic line below and in the
            // completion event's diagnostic.
            AcousticTextMessage message = new(Guid.NewGuid(), senderLabel, messageText);
            // A null source session marks the message as originating here; the relay path in the
            // receive handler passes the originating session instead. On failure the text stays in
            // the box so the user can resend it.
            if (!_conferenceAudioMixer.QueueTextMessage(message, null))
            {
                AcousticMessageStatusText.Text = "Keine verbundene SoldeRio-Gegenstelle verfügbar.";
                return;
            }

            AddAcousticMessage(senderLabel, messageText, true);
            AcousticMessageTextBox.Clear();
            AcousticMessageStatusText.Text = "Nachricht wird akustisch übertragen – Sprache kurz pausiert.";
            AppendDiagnostic($"AKUSTIK-TEXT: Nachricht {message.Id} mit {byteCount} UTF-8-Bytes wird übertragen.");
        }

        /// <summary>
        /// Raised by the mixer for each decoded message. All handling is posted with BeginInvoke,
        /// so the raising thread does not wait for the UI.
        /// </summary>
        private void ConferenceAudioMixer_TextMessageReceived(AcousticTextReceived received)
        {
            Dispatcher.BeginInvoke(() =>
            {
                // Messages consumed by TryHandleFsRdpInvitation are neither shown in the chat nor
                // relayed.
                if (TryHandleFsRdpInvitation(received))
                {
                    return;
                }

                // The first message that arrives during a connected call turns manual text mode
                // on, both in the flag and in the mixer, so the chat controls appear. Later
                // messages skip this because the flag is already set.
                if (!_manualAcousticTextEnabled && HasConnectedCalls && _conferenceAudioMixer is not null)
                {
                    _manualAcousticTextEnabled = true;
                    _conferenceAudioMixer.SetManualTextMode(true);
                    AppendDiagnostic("AKUSTIK-TEXT: Chat wurde wegen einer eingegangenen Nachricht automatisch eingeblendet.");
                    UpdateAcousticMessageControls();
                }

                // An empty sender falls back to the channel label. The record "with" copy carries
                // the resolved name, so a relayed copy shows the same sender.
                string senderLabel = string.IsNullOrWhiteSpace(received.Message.Sender) ? received.ChannelLabel : received.Message.Sender;
                AcousticTextMessage displayedMessage = received.Message with { Sender = senderLabel };
                AddAcousticMessage(senderLabel, displayedMessage.Text, isLocal: false);
                AcousticMessageStatusText.Text = $"Nachricht von {senderLabel} fehlerfrei empfangen.";
                SetCallStatus($"Neue Akustiknachricht von {senderLabel}.");
                AppendDiagnostic($"AKUSTIK-TEXT: Nachricht {displayedMessage.Id} von {senderLabel} per CRC-32 geprüft und empfangen.");

                // Relays only when the mixer allows relaying from the source session. The
                // originating session is handed to QueueTextMessage, in the same slot that the
                // local send leaves null.
                if (_conferenceAudioMixer?.CanRelayFrom(received.SourceSession) == true &&
                    _conferenceAudioMixer.QueueTextMessage(displayedMessage, received.SourceSession))
                {
                    // Replaces the "received" status set above, so the user sees that the message
                    // was also forwarded.
                    AcousticMessageStatusText.Text = $"Nachricht von {senderLabel} empfangen und an die Konferenz weitergegeben.";
                    AppendDiagnostic($"AKUSTIK-TEXT: Nachricht {displayedMessage.Id} wird an die übrigen Konferenzkanäle weitergegeben.");
                }

                // A tray balloon with a 4000 ms timeout is the only notice while the window is
                // hidden.
                if (!IsVisible && _trayIcon is not null)
                {
                    _trayIcon.ShowBalloonTip(4000, $"SoldeRio-Nachricht von {senderLabel}", displayedMessage.Text, WinForms.ToolTipIcon.Info);
                }
            });
        }

        /// <summary>
        /// Runs when the mixer has finished sending a message; only the status and the diagnostics
        /// change.
        /// </summary>
        private void ConferenceAudioMixer_TextMessageTransmissionCompleted(AcousticTextMessage message)
        {
            Dispatcher.BeginInvoke(() =>
            {
                AcousticMessageStatusText.Text = "Akustische Übertragung beendet.";
                AppendDiagnostic($"AKUSTIK-TEXT: Nachricht {message.Id} vollständig ausgesendet.");
            });
        }

        /// <summary>
        /// Local entries are labelled "Ich" whatever their sender, and are stamped with local time
        /// as HH:mm:ss. At most 20 entries are kept: adding a 21st removes index 0, the oldest.
        /// </summary>
        private void AddAcousticMessage(string sender, string text, bool isLocal)
        {
            _acousticMessages.Add(new AcousticMessageViewItem(isLocal ? "Ich" : sender, text, DateTime.Now.ToString("HH:mm:ss"), isLocal));
            while (_acousticMessages.Count > 20)
            {
                _acousticMessages.RemoveAt(0);
            }

            // Selects and scrolls to the newest entry; the list holds at least one item here
            // because of the Add above.
            AcousticMessageList.SelectedIndex = AcousticMessageList.Items.Count - 1;
            AcousticMessageList.ScrollIntoView(AcousticMessageList.SelectedItem);
        }

        /// <summary>
        /// Does nothing unless a pending conference call exists for the key. Otherwise it sends SIP
        /// CANCEL through the user agent and records the history entry as Cancelled.
        /// </summary>
        private void CancelPendingConferenceCall(string contactKey, string display)
        {
            if (_pendingConferenceCalls.TryGetValue(contactKey, out PendingConferenceCall? pending))
            {
                AppendDiagnostic($"Konferenzanruf an {display} wird vom Benutzer abgebrochen: SIP CANCEL.");
                pending.UserAgent.Cancel();
                CallHistory.Complete(pending.HistoryId, CallHistoryResult.Cancelled);
                SetCallStatus($"Anruf an {pending.Contact.Name} abgebrochen.");
            }
        }

        private void RemoveConferenceLeg(string contactKey)
        {
            // The flag is reset even when no leg matches the key.
            _hangupWithoutTransferAfterFailure = false;

            // Remove with out both takes the leg from the dictionary and yields it, so its history
            // entry is closed as Completed and its media session released exactly once per key.
            if (_conferenceLegs.Remove(contactKey, out ConferenceLeg? leg))
            {
                CallHistory.Complete(leg.HistoryId, CallHistoryResult.Completed);
                ReleaseMixedMediaSession(leg.MediaSession, "Konferenzteilnehmer getrennt");
            }
            // These refreshes run even when nothing was removed, so the aggregate call state and
            // the controls are re-evaluated in every case.
            ContinueOrStopAggregateCall();
            UpdateAggregateCallControls();
            UpdateTrayIcon();
            RefreshConferenceContacts();
        }

        /// <summary>
        /// Opens the button's attached context menu directly below it; without a menu the click is
        /// ignored.
        /// </summary>
        private void HamburgerButton_Click(object sender, RoutedEventArgs e)
        {
            if (HamburgerButton.ContextMenu is null)
            {
                return;
            }

            HamburgerButton.ContextMenu.PlacementTarget = HamburgerButton;
            HamburgerButton.ContextMenu.Placement = PlacementMode.Bottom;
            HamburgerButton.ContextMenu.IsOpen = true;
        }

        private void WindowHeader_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove only works while the left button is down. Clicks that land inside a header
            // button are left alone so those buttons still receive them.
            if (e.LeftButton != MouseButtonState.Pressed || IsInsideButton(e.OriginalSource as DependencyObject))
            {
                return;
            }

            e.Handled = true;
            DragMove();
        }

        /// <summary>
        /// Walks up the visual tree from the clicked element. It returns true at the first Button
        /// ancestor and false for a null start or once the root is passed.
        /// </summary>
        private static bool IsInsideButton(DependencyObject? element)
        {
            while (element is not null)
            {
                if (element is Button)
                {
                    return true;
                }

                element = VisualTreeHelper.GetParent(element);
            }

            return false;
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            HideToTray();
        }

        /// <summary>
        /// Minimizing hides the window instead, leaving only the tray icon.
        /// </summary>
        private void HideToTray()
        {
            Hide();

            // A call architecturally owns its overlay while the main window is hidden.
            if (HasConnectedCalls && _activeCallPopup is not null)
            {
                _activeCallPopup.Show();
            }
        }

        private void ShowSettingsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The work area and the right-edge test are captured before any layer changes, because
            // UpdateWindowSize alters Width.
            Rect workArea = GetCurrentMonitorWorkArea();
            double currentWidth = ActualWidth > 0 ? ActualWidth : Width;
            double right = Left + currentWidth;
            // A window within 24 units of the right edge counts as docked there. With a right edge
            // of 1920, Left 1500 and width 400, the gap is 20, so after widening to 620 Left
            // becomes 1300.
            bool wasAtRightScreenEdge = Math.Abs(workArea.Right - right) <= 24;

            // Settings opens when the conference panel was showing or when settings was hidden. It
            // closes only when settings was already visible and the conference panel was not, so
            // the menu item toggles it.
            bool showSettings = ConferencePanel.Visibility == Visibility.Visible ||
                                SettingsLayer.Visibility != Visibility.Visible;
            ConferencePanel.Visibility = Visibility.Collapsed;
            SettingsLayer.Visibility = showSettings ? Visibility.Visible : Visibility.Collapsed;
            CallHistoryLayer.Visibility = Visibility.Collapsed;
            PhonebookLayer.Visibility = Visibility.Collapsed;
            InfoLayer.Visibility = Visibility.Collapsed;
            if (showSettings)
            {
                // Devices are re-enumerated each time settings opens, so the lists match the
                // current hardware.
                LoadAudioDevices();
                SettingsScrollViewer.ScrollToTop();
            }

            // Resizing must come first because KeepWindowInsideWorkArea uses the new Width.
            UpdateWindowSize();
            KeepWindowInsideWorkArea(workArea, wasAtRightScreenEdge);
        }

        private void CloseSettings_Click(object sender, RoutedEventArgs e)
        {
            SettingsLayer.Visibility = Visibility.Collapsed;
            UpdateWindowSize();
        }

        private void ShowCallHistoryMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Contacts are reloaded first so that FindContact inside ReloadCallHistory resolves
            // names from the current phonebook.
            LoadContacts();
            ReloadCallHistory();
            SettingsLayer.Visibility = Visibility.Collapsed;
            PhonebookLayer.Visibility = Visibility.Collapsed;
            InfoLayer.Visibility = Visibility.Collapsed;
            // Unlike the settings handler, this leaves ConferencePanel alone, so if it is visible
            // UpdateWindowSize keeps the width at 700.
            CallHistoryLayer.Visibility = Visibility.Visible;
            UpdateWindowSize();
        }

        private void CloseCallHistory_Click(object sender, RoutedEventArgs e)
        {
            CloseCallHistory();
        }

        private void CloseCallHistory()
        {
            CallHistoryLayer.Visibility = Visibility.Collapsed;
            UpdateWindowSize();
        }

        private void CallHistoryFilterTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The null check skips reloads that fire before the list box field is assigned, as can
            // happen while the window's XAML is still loading.
            if (CallHistoryListBox is not null)
            {
                ReloadCallHistory();
            }
        }

        /// <summary>
        /// Rebuilds the view items from CallHistory.Load on every call, keeping only entries that
        /// match the filter.
        /// </summary>
        private void ReloadCallHistory()
        {
            // The selected entry's Id is remembered because Clear below drops the selection.
            Guid? selectedId = (CallHistoryListBox.SelectedItem as CallHistoryViewItem)?.Id;
            string filter = CallHistoryFilterTextBox?.Text.Trim() ?? string.Empty;
            string normalizedFilter = NormalizeDialNumber(filter);
            _callHistoryItems.Clear();

            foreach (CallHistoryEntry entry in CallHistory.Load())
            {
                ContactEntry? contact = FindContact(entry.Number);
                CallHistoryViewItem viewItem = CallHistoryViewItem.FromEntry(entry, contact?.Name);
                // An empty filter matches everything. Names and raw numbers match
                // case-insensitively, and digits-only forms match too. For example, filter "030
                // 123" fails against the raw "030123" but normalizes to "030123" and matches.
                bool matches = string.IsNullOrWhiteSpace(filter) ||
                               viewItem.DisplayName.Contains(filter, StringComparison.CurrentCultureIgnoreCase) ||
                               viewItem.Number.Contains(filter, StringComparison.CurrentCultureIgnoreCase) ||
                               (!string.IsNullOrWhiteSpace(normalizedFilter) &&
                                NormalizeDialNumber(viewItem.Number).Contains(normalizedFilter, StringComparison.Ordinal));
                if (matches)
                {
                    _callHistoryItems.Add(viewItem);
                }
            }

            if (selectedId.HasValue)
            {
                // If the previously selected entry was filtered out, FirstOrDefault returns null
                // and the selection is cleared.
                CallHistoryListBox.SelectedItem = _callHistoryItems.FirstOrDefault(item => item.Id == selectedId.Value);
            }
            EmptyCallHistoryText.Text = string.IsNullOrWhiteSpace(filter)
                ? "Noch keine Anrufe vorhanden."
                : "Keine passenden Anrufe gefunden.";
            EmptyCallHistoryText.Visibility = _callHistoryItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void CallHistory_Changed()
        {
            // The change event may arrive on any thread. On the UI thread the list reloads at
            // once; otherwise the reload is posted.
            if (Dispatcher.CheckAccess())
            {
                ReloadCallHistory();
            }
            else
            {
                Dispatcher.BeginInvoke(ReloadCallHistory);
            }
        }

        private void CallHistoryListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            AddHistoryContactButton.IsEnabled = CallHistoryListBox.SelectedItem is CallHistoryViewItem;
        }

        private void AddHistoryContact_Click(object sender, RoutedEventArgs e)
        {
            if (CallHistoryListBox.SelectedItem is not CallHistoryViewItem viewItem)
            {
                return;
            }

            CloseCallHistory();
            // When no name was resolved, the display name equals the number; null is then passed
            // so the phonebook does not prefill the number as the name.
            string? contactName = string.Equals(viewItem.DisplayName, viewItem.Number, StringComparison.OrdinalIgnoreCase)
                ? null
                : viewItem.DisplayName;
            OpenPhonebookForNumber(viewItem.Number, contactName, true);
        }

        private void ClearCallHistory_Click(object sender, RoutedEventArgs e)
        {
            // The dialog defaults to No, so pressing Enter does not clear the history.
            if (MessageBox.Show(
                    "Sollen alle abgeschlossenen Einträge der Anrufhistorie gelöscht werden?",
                    "Anrufhistorie leeren",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question,
                    MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                CallHistory.Clear();
            }
        }

        private void DeleteHistoryEntry_Click(object sender, RoutedEventArgs e)
        {
            // The entry's Guid travels in the clicked button's CommandParameter; other senders are
            // ignored.
            if (sender is Button { CommandParameter: Guid id })
            {
                CallHistory.Delete(id);
            }
        }

        /// <summary>
        /// Puts the number into the destination box and raises a click on CallButton, so the call
        /// goes through the same validation and dialing path as manual dialing.
        /// </summary>
        private void CallFromHistory_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { CommandParameter: string number } || string.IsNullOrWhiteSpace(number))
            {
                return;
            }

            CloseCallHistory();
            DestinationTextBox.Text = number;
            DestinationTextBox.CaretIndex = DestinationTextBox.Text.Length;

            // A disabled CallButton means the current call state forbids dialing, so the user gets
            // a status message instead.
            if (CallButton.IsEnabled)
            {
                CallButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }
            else
            {
                SetCallStatus("Der Anruf kann im aktuellen Gesprächszustand nicht gestartet werden.");
            }
        }

        private void UpdateWindowSize()
        {
            bool showSettings = SettingsLayer.Visibility == Visibility.Visible;
            bool showConferences = ConferencePanel.Visibility == Visibility.Visible;
            bool showCallHistory = CallHistoryLayer.Visibility == Visibility.Visible;
            bool showInfo = InfoLayer.Visibility == Visibility.Visible;
            bool largeLayer = showSettings || showCallHistory || showInfo;
            // The conference panel wins over the other layers: 700 with conferences, 620 for
            // settings, history or info, else 400. PhonebookLayer is not considered here.
            Width = showConferences ? 700 : largeLayer ? 620 : 400;
            // Large layers use a fixed 760. Otherwise the base is 745 with the chat panel or 550
            // without it, plus the measured panels; a chat panel with an unknown-caller panel
            // measuring 64.3 gives 745 + 65 = 810.
            Height = largeLayer
                ? 760
                : (AcousticMessagePanel.Visibility == Visibility.Visible ? 745 : 550)
                    + UnknownCallerPanelHeight()
                    + IncomingCallerDetailsHeight();
        }

        private double IncomingCallerDetailsHeight()
        {
            if (IncomingCallPanel.Visibility != Visibility.Visible)
            {
                return 0;
            }

            // The window grows by exactly the measured height of the panel.
            double availableWidth = IncomingCallPanel.ActualWidth > 0 ? IncomingCallPanel.ActualWidth : double.PositiveInfinity;
            // The height is unconstrained so DesiredSize reflects all wrapped content, and Ceiling
            // rounds it up to a whole unit.
            IncomingCallPanel.Measure(new Size(availableWidth, double.PositiveInfinity));
            return Math.Ceiling(IncomingCallPanel.DesiredSize.Height);
        }

        private double UnknownCallerPanelHeight()
        {
            if (UnknownCallerPanel.Visibility != Visibility.Visible)
            {
                return 0;
            }

            // Unlike the incoming-call panel, this one is measured without a width limit, so the
            // height takes no wrapping into account.
            UnknownCallerPanel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return Math.Ceiling(UnknownCallerPanel.DesiredSize.Height);
        }

        private Rect GetCurrentMonitorWorkArea()
        {
            // Finds the monitor that holds the window's native handle; the WinForms Screen API
            // reports that monitor's geometry in device pixels.
            WinForms.Screen screen = WinForms.Screen.FromHandle(new WindowInteropHelper(this).Handle);
            return GetMonitorWorkArea(screen);
        }

        private Rect GetCursorMonitorWorkArea()
        {
            // Uses the monitor under the mouse pointer instead of the one showing the window.
            WinForms.Screen screen = WinForms.Screen.FromPoint(WinForms.Control.MousePosition);
            return GetMonitorWorkArea(screen);
        }

        /// <summary>
        /// Converts a WinForms working area from device pixels into WPF device-independent units.
        /// </summary>
        private Rect GetMonitorWorkArea(WinForms.Screen screen)
        {
            System.Drawing.Rectangle workingArea = screen.WorkingArea;

            PresentationSource source = PresentationSource.FromVisual(this);
            // Without a composition target, for example before the window has a presentation
            // source, the pixel values are returned unconverted.
            if (source?.CompositionTarget is null)
            {
                return new Rect(
                    workingArea.Left,
                    workingArea.Top,
                    workingArea.Width,
                    workingArea.Height);
            }

            // TransformFromDevice undoes DPI scaling; at 150% a working area 2880 pixels wide
            // becomes 1920 units.
            Matrix transform = source.CompositionTarget.TransformFromDevice;
            Point topLeft = transform.Transform(new Point(workingArea.Left, workingArea.Top));
            Point bottomRight = transform.Transform(new Point(
                workingArea.Right,
                workingArea.Bottom));

            return new Rect(topLeft, bottomRight);
        }

        private void CenterWindowInWorkArea(Rect workArea)
        {
            // Math.Max keeps a window larger than the area from starting left of or above it; a
            // 700-wide window in a 600-wide area gets Left equal to the area's left.
            Left = workArea.Left + Math.Max(0, (workArea.Width - Width) / 2);
            Top = workArea.Top + Math.Max(0, (workArea.Height - Height) / 2);
        }

        private void KeepWindowInsideWorkArea(Rect workArea, bool keepRightEdge)
        {
            // Rechte Kante erhalten oder Fenster in den Arbeitsbereich zurückholen.
            double maximumLeft = Math.Max(workArea.Left, workArea.Right - Width);
            Left = keepRightEdge ? maximumLeft : Math.Clamp(Left, workArea.Left, maximumLeft);
        }

        private void ShowInfoMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the info layer and hides the other overlays except the conference panel; the
            // version text is refreshed on each toggle.
            bool showInfo = InfoLayer.Visibility != Visibility.Visible;
            InfoLayer.Visibility = showInfo ? Visibility.Visible : Visibility.Collapsed;
            SettingsLayer.Visibility = Visibility.Collapsed;
            CallHistoryLayer.Visibility = Visibility.Collapsed;
            PhonebookLayer.Visibility = Visibility.Collapsed;
            InfoVersionText.Text = $"Version {ApplicationVersion}";
            UpdateWindowSize();
        }

        private void CloseInfo_Click(object sender, RoutedEventArgs e)
        {
            InfoLayer.Visibility = Visibility.Collapsed;
            UpdateWindowSize();
        }

        private void ExitMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ConfirmAndExitApplication();
        }

        private void ConfirmAndExitApplication()
        {
            // The wording adds a warning about ending the call when any call is connected or still
            // pending.
            string message = HasConnectedCalls || HasPendingCalls
                ? "SoldeRio wirklich beenden?\n\nDas laufende Gespräch wird beendet, und danach kannst du über SoldeRio nicht mehr angerufen werden, bis du es wieder startest."
                : "SoldeRio wirklich beenden?\n\nDanach kannst du über SoldeRio nicht mehr angerufen werden, bis du es wieder startest.";

            // With the window hidden in the tray, the box is shown without an owner; both forms
            // default to No.
            MessageBoxResult result = IsVisible
                ? MessageBox.Show(this, message, "SoldeRio beenden", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
                : MessageBox.Show(message, "SoldeRio beenden", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            if (result == MessageBoxResult.Yes)
            {
                ExitApplication();
            }
        }

        private void ExitApplication()
        {
            // The flag is set before Close() so it is already true while the window's closing
            // events run.
            _exitRequested = true;
            Close();
        }

        /// <summary>
        /// The button's Tag holds the key. During an active call it is sent as a DTMF event;
        /// otherwise it is appended to the destination number.
        /// </summary>
        private async void DialPadButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: string digit })
            {
                return;
            }

            if (_callActive && _phone is not null)
            {
                // DTMF ist für "#" = 0xB und "*" = 0xA (RFC 4733)
                byte dtmfEvent = digit switch
                {
                    "*" => 10,
                    "#" => 11,
                    _   => byte.Parse(digit)
                };

                // async void has no caller to observe exceptions, so send failures are caught here
                // and only logged.
                try
                {
                    await _phone.SendDtmf(dtmfEvent);
                    AppendDiagnostic($"DTMF gesendet: {digit}");
                }
                catch (Exception ex)
                {
                    AppendDiagnostic($"DTMF-Fehler: {ex.Message}");
                }
            }
            else
            {
                // The caret moves to the end so the next key appends after the new digit.
                DestinationTextBox.Text += digit;
                DestinationTextBox.CaretIndex = DestinationTextBox.Text.Length;
                DestinationTextBox.Focus();
            }
        }

        private void DestinationTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Typed input is rejected if any of its characters is not allowed; empty composition
            // text passes, because All is true for an empty sequence.
            e.Handled = !e.Text.All(IsAllowedDialCharacter);
        }

        private void DestinationTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // HandleRecentCallsKey gets the first chance at every key; anything it handles goes no
            // further.
            if (HandleRecentCallsKey(e.Key))
            {
                e.Handled = true;
                return;
            }

            if (e.Key != Key.Enter && e.Key != Key.Return)
            {
                return;
            }

            // Enter is always swallowed, even when CallButton is disabled and no call starts.
            e.Handled = true;
            if (CallButton.IsEnabled)
            {
                CallButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }
        }

        private void DestinationTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // Pastes without Unicode text are cancelled, including those from a sender that is not
            // a TextBox.
            if (sender is not TextBox textBox ||
                !e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText, true))
            {
                e.CancelCommand();
                return;
            }

            string text = e.SourceDataObject.GetData(DataFormats.UnicodeText, true) as string ?? string.Empty;
            // Pasting "Tel: 030-123" filters to " 030123": letters, ':' and '-' are dropped, the
            // space is kept.
            string filteredText = new(text.Where(IsAllowedDialCharacter).ToArray());
            if (filteredText.Length == 0)
            {
                e.CancelCommand();
                return;
            }

            // Unchanged text is left to the default paste. Changed text cancels it and is inserted
            // by hand in place of the current selection.
            if (filteredText != text)
            {
                e.CancelCommand();
                // SelectionStart is read before SelectedText replaces the selection, so the caret
                // lands just after the inserted text.
                int caretPosition = textBox.SelectionStart;
                textBox.SelectedText = filteredText;
                textBox.CaretIndex = caretPosition + filteredText.Length;
            }
        }

        /// <summary>
        /// Allowed characters are ASCII digits plus '+', '*', '#', space, '/' and parentheses.
        /// </summary>
        private static bool IsAllowedDialCharacter(char character)
        {
            return (character >= '0' && character <= '9') ||
                   character is '+' or '*' or '#' or ' ' or '/' or '(' or ')';
        }

        /// <summary>
        /// Requires non-blank text made only of allowed characters, with at most one '+' and only
        /// in first place: "+49 30" passes, while "49+30" and "++49" fail.
        /// </summary>
        private static bool IsValidDialText(string number)
        {
            string trimmed = number.Trim();
            if (trimmed.Length == 0 || trimmed.Any(character => !IsAllowedDialCharacter(character)))
            {
                return false;
            }

            int firstPlus = trimmed.IndexOf('+');
            return firstPlus < 0 || (firstPlus == 0 && trimmed.LastIndexOf('+') == 0);
        }

        /// <summary>
        /// Keeps only ASCII digits, '*' and '#', restoring a leading '+' only when some of these
        /// remain. "+49 (30) 123" becomes "+4930123", a lone "+" becomes "", and a '+' elsewhere is
        /// dropped.
        /// </summary>
        private static string NormalizeDialNumber(string number)
        {
            string trimmed = number.Trim();
            string dialDigits = new(trimmed.Where(static character =>
                char.IsAsciiDigit(character) || character is '*' or '#').ToArray());
            return trimmed.StartsWith('+') && dialDigits.Length > 0
                ? "+" + dialDigits
                : dialDigits;
        }

        private static bool IsInternalFritzBoxNumber(string? number)
        {
            // Null counts as empty and gives false; "** 610" normalizes to "**610" and gives true.
            return NormalizeDialNumber(number ?? string.Empty).StartsWith("**", StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns the status code of the first line shaped like a SIP status line: "SIP/2.0 180
        /// Ringing" yields 180. Request lines start with the method, not "SIP/", so they are
        /// skipped, and null means no status line was found.
        /// </summary>
        private static int? GetSipFragmentStatusCode(string sipFragment)
        {
            foreach (string line in sipFragment.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
            {
                string[] components = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (components.Length >= 2 &&
                    components[0].StartsWith("SIP/", StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(components[1], out int statusCode))
                {
                    return statusCode;
                }
            }

            return null;
        }

        private void FlashInvalidDestinationNumber()
        {
            FlashInvalidTextBox(DestinationTextBox);
            DestinationTextBox.Focus();
            // Selecting everything lets the next keystrokes replace the invalid number.
            DestinationTextBox.SelectAll();
            SetCallStatus("Bitte eine gültige Rufnummer eingeben.");
        }

        /// <summary>
        /// Replaces the control's background with a new white brush and animates its colour to
        /// light red and back. AutoReverse with two repeats runs 4 × 180 ms = 720 ms, and
        /// FillBehavior.Stop returns the brush to white.
        /// </summary>
        private static void FlashInvalidTextBox(Control textBox)
        {
            SolidColorBrush flashBrush = new(Colors.White);
            textBox.Background = flashBrush;
            flashBrush.BeginAnimation(
                SolidColorBrush.ColorProperty,
                new ColorAnimation(
                    Colors.White,
                    Color.FromRgb(255, 158, 158),
                    TimeSpan.FromMilliseconds(180))
                {
                    AutoReverse = true,
                    RepeatBehavior = new RepeatBehavior(2),
                    FillBehavior = FillBehavior.Stop,
                });
        }

        private void SetHangupPendingVisual(bool pending)
        {
            // Pending shows an amber "Abbrechen" button with a spinning hourglass; otherwise it is
            // a red "Auflegen" button with the phone glyph.
            HangupButton.Background = new SolidColorBrush(
                pending
                    ? Color.FromRgb(225, 172, 23)
                    : Color.FromRgb(209, 60, 60));
            HangupButtonText.Text = pending ? "Abbrechen" : "Auflegen";
            HangupIcon.Text = pending ? "⌛" : "\uE717";
            HangupIcon.FontFamily = new FontFamily(
                pending ? "Segoe UI Symbol" : "Segoe MDL2 Assets");
            // The static 135° tilt uses LayoutTransform while the spin uses RenderTransform, so
            // the two never overwrite each other.
            HangupIcon.LayoutTransform = pending
                ? Transform.Identity
                : new RotateTransform(135);
            HangupIcon.RenderTransformOrigin = new Point(0.5, 0.5);

            if (pending)
            {
                // Each pending call starts a new endless one-second rotation on a fresh transform.
                RotateTransform spin = new();
                HangupIcon.RenderTransform = spin;
                spin.BeginAnimation(
                    RotateTransform.AngleProperty,
                    new DoubleAnimation(
                        0,
                        360,
                        TimeSpan.FromSeconds(1))
                    {
                        RepeatBehavior = RepeatBehavior.Forever,
                    });
            }
            else
            {
                if (HangupIcon.RenderTransform is RotateTransform spin)
                {
                    // Passing null removes the running animation from the old transform before it
                    // is replaced.
                    spin.BeginAnimation(RotateTransform.AngleProperty, null);
                }

                HangupIcon.RenderTransform = Transform.Identity;
            }
        }

        private void StartCallDuration(string number)
        {
            // A new call resets the chat: manual text mode goes off in the flag and in the mixer,
            // and earlier messages and draft text are cleared.
            _manualAcousticTextEnabled = false;
            _conferenceAudioMixer?.SetManualTextMode(false);
            _acousticMessages.Clear();
            AcousticMessageTextBox.Clear();
            AcousticMessageStatusText.Text = "SoldeRio-Akustiknachrichten · 1000 Bit/s · CRC-32";
            _currentCallNumber = number;
            UpdateActiveCallContactDisplay();
            _callDuration.Restart();
            CallDurationText.Visibility = Visibility.Visible;
            // The window is resized after the duration text is shown and before the popup opens.
            UpdateWindowSize();
            ShowActiveCallPopup(GetContactDisplay(number));
            // The duration display is drawn once before the timer starts, so it is current without
            // waiting for the first tick.
            UpdateCallDurationDisplay();
            _callDurationTimer.Start();
            RefreshConferenceContacts();
        }
    }
