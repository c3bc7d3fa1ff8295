/*
 * Handles SIP registration and a registry-backed phone book for the main window, and derives
 * call-control state from shared call flags. Register reads the fields, builds a SipAccount and
 * creates one SIPTransport with a UDP channel, the phone's user agent and a registration agent.
 * The agent's events are posted to the UI thread and dropped unless they come from the agent still
 * stored in _registrationAgent. On the first success the login is written under HKCU with the
 * password DPAPI-protected, and LoadCredentials reads it back and re-encrypts plaintext. Contacts
 * are registry subkeys named by the normalized number; LoadContacts rebuilds the sorted _contacts
 * list and every view that shows contact names. The remaining methods recompute buttons, panels
 * and window size from flags such as _registered, _callActive and _conferenceLegs.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Media;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using PhoneNumbers;
using SIPSorcery.Media;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;

namespace SoldeRio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Register is enabled only while neither registered nor an attempt is running, and Unregister
    /// only while registered and idle, so both are disabled during an attempt; enabled buttons turn
    /// green or red, disabled ones grey. It returns quietly while either button is still null.
    /// </summary>
    private void UpdateRegistrationButtons()
    {
        if (RegisterButton is null || UnregisterButton is null)
        {
            return;
        }

        RegisterButton.IsEnabled = !_registered && !_registrationInProgress;
        RegisterButton.Background = new SolidColorBrush(RegisterButton.IsEnabled
            ? Color.FromRgb(25, 150, 75) : Color.FromRgb(173, 179, 187));
        UnregisterButton.IsEnabled = _registered && !_registrationInProgress;
        UnregisterButton.Background = new SolidColorBrush(UnregisterButton.IsEnabled
            ? Color.FromRgb(209, 60, 60) : Color.FromRgb(173, 179, 187));
    }

    private void SetCallStatus(string text) => CallStatusText.Text = text;

    private void RegisterButton_Click(object sender, RoutedEventArgs e) => Register();

    /// <summary>
    /// Builds the account from the profile and the fields, creates the SIP transport and the phone's
    /// user agent, and starts the registration; its outcome arrives through the agent's events.
    /// </summary>
    private void Register()
    {
        // A click while registered or while an attempt is running does nothing, so a second
        // transport and agent are never started on top of the first.
        if (_registered || _registrationInProgress)
        {
            return;
        }

        var server = ServerTextBox.Text.Trim();
        var username = UsernameTextBox.Text.Trim();
        var password = PasswordInput.Password;
        // Every empty field is flashed before returning, not just the first one; the password is
        // checked untrimmed while server and username are trimmed.
        if (server.Length == 0) FlashInvalidTextBox(ServerTextBox);
        if (username.Length == 0) FlashInvalidTextBox(UsernameTextBox);
        if (password.Length == 0) FlashInvalidTextBox(PasswordInput);
        if (server.Length == 0 || username.Length == 0 || password.Length == 0)
        {
            SetCallStatus("Bitte Server, Benutzername und Kennwort eintragen.");
            return;
        }

        // A transport left from an earlier attempt is released first, so only one exists.
        if (_sipTransport is not null)
        {
            ShutdownSip();
        }

        var account = new SipAccount(_routerProfile, server, username, AuthUsernameTextBox.Text, password);
        // The flag is raised before anything can throw; the catch below clears it again, so a
        // failed start leaves the window able to register once more.
        _registrationInProgress = true;
        SetRegistrationState(false, $"Anmeldung {SipRouterProfiles.ToPhrase(account.Profile)} …", WpfObjectFactory.FrozenBrush(225, 172, 23));
        AppendDiagnostic($"Anmeldung als {username} bei {server} ({SipRouterProfiles.DisplayName(account.Profile)}).");
        // Only a hint for the diagnostics, so the registration does not wait for the lookup.
        _ = WarnIfServerOutsideLanAsync(account);

        try
        {
            var transport = new SIPTransport();
            _sipTransport = transport;
            // Binding to IPAddress.Any with port 0 lets the operating system choose the local
            // address and a free port for the single UDP channel.
            transport.AddSIPChannel(new SIPUDPChannel(new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0)));
            // Every request and response announces the acoustic text capability.
            transport.CustomiseRequestHeader = (_, _, request) => AddAcousticTextCapability(request.Header, false);
            transport.CustomiseResponseHeader = (_, _, response) => AddAcousticTextCapability(response.Header, true);
            transport.SIPTransportRequestReceived += HandleSipTransportRequestReceived;
            // The user agent is built on this same transport, so calls use the channel the
            // registration runs on.
            _phone = CreatePrimaryUserAgent(transport);
            // These are set before Start, so later code such as UnregisterButton_Click already
            // sees the account of this attempt.
            _effectiveSipServer = account.Server;
            _activeAccount = account;

            var registration = SipRouterProfiles.CreateStandardRegistration(transport, account, RegistrationExpirySeconds);
            // Handlers are posted through Dispatcher.BeginInvoke so they touch the window on the
            // UI thread whichever thread raises the event; the closures capture this agent and
            // account so the handlers can tell a stale agent from the current one.
            registration.RegistrationSuccessful += (_, _) =>
                Dispatcher.BeginInvoke(() => OnRegistrationSucceeded(registration, account));
            // A final failure passes final: true and a temporary one final: false; only the final
            // case may release the SIP objects.
            registration.RegistrationFailed += (_, response, error) =>
                Dispatcher.BeginInvoke(() => OnRegistrationFailed(registration, account, response, error, final: true));
            registration.RegistrationTemporaryFailure += (_, response, error) =>
                Dispatcher.BeginInvoke(() => OnRegistrationFailed(registration, account, response, error, final: false));
            // Stored before Start, so the ReferenceEquals checks in the posted handlers already
            // find this agent.
            _registrationAgent = registration;
            registration.Start();
        }
        catch (Exception ex)
        {
            // Any exception while setting up undoes the partial state: the flag is cleared,
            // ShutdownSip releases what was created, and both status texts report the error.
            AppendDiagnostic($"SIP konnte nicht gestartet werden: {ex.GetType().Name}: {ex.Message}");
            _registrationInProgress = false;
            ShutdownSip();
            SetRegistrationState(false, "Nicht angemeldet", WpfObjectFactory.FrozenBrush(209, 60, 60));
            SetCallStatus($"SIP konnte nicht gestartet werden: {ex.Message}");
        }
    }

    /// <summary>
    /// The FRITZ!Box and Speedport profiles expect the router in the local network; a server that
    /// resolves to no private address is only reported in the diagnostics.
    /// </summary>
    private async Task WarnIfServerOutsideLanAsync(SipAccount account)
    {
        // The Provider profile returns at once, since only the router profiles expect a server
        // inside the local network.
        if (account.Profile == SipRouterProfile.Provider)
        {
            return;
        }

        try
        {
            // The domain of the account is resolved, not the raw server text. The caller starts
            // this from the UI thread and discards the task, so the continuation after the await
            // runs on the dispatcher and any exception must be caught here.
            var addresses = await System.Net.Dns.GetHostAddressesAsync(account.Domain);
            // The warning is written when no resolved address passes IsPrivateAddress; an empty
            // address list also triggers it, because Any on an empty sequence is false.
            if (!addresses.Any(IsPrivateAddress))
            {
                AppendDiagnostic($"{account.Domain} liegt nicht im lokalen Netz ({string.Join(", ", addresses.Select(address => address.ToString()))}). " +
                                 SipRouterProfiles.TimeoutHint(account.Profile));
            }
        }
        catch (Exception ex)
        {
            // A failed lookup only ends up in the diagnostics and does not affect the
            // registration.
            AppendDiagnostic($"{account.Domain} ließ sich nicht auflösen: {ex.Message}");
        }
    }

    private void OnRegistrationSucceeded(SIPRegistrationUserAgent registration, SipAccount account)
    {
        // Events of an agent that was replaced or stopped meanwhile are ignored.
        if (!ReferenceEquals(registration, _registrationAgent))
        {
            return;
        }

        // Success ends the attempt, so both buttons can become usable again through the state
        // update below.
        _registrationInProgress = false;
        // The agent reports every renewal; the login is saved on the first success only.
        if (!_registered)
        {
            AppendDiagnostic($"Registrierung erfolgreich: {account.Username}@{account.Domain}.");
            // Credentials are written only after the registrar has accepted them, so a login that
            // was refused is not saved by this handler.
            SaveCredentials(account.Server, account.Username, account.Password);
            SetCallStatus("Bereit für Anrufe.");
        }

        // Runs for every reported success, including renewals, refreshing the status text and its
        // green colour.
        SetRegistrationState(true, $"Angemeldet {SipRouterProfiles.AtPhrase(account.Profile)}", WpfObjectFactory.FrozenBrush(23, 147, 74));
    }

    /// <summary>
    /// A response means the registrar refused; none means it did not answer in time. After a final
    /// failure the SIP objects are released unless calls still run on them.
    /// </summary>
    private void OnRegistrationFailed(SIPRegistrationUserAgent registration, SipAccount account, SIPResponse? response, string error, bool final)
    {
        // Same stale-agent check as on success: a failure from an agent that has since been
        // replaced or stopped changes nothing.
        if (!ReferenceEquals(registration, _registrationAgent))
        {
            return;
        }

        _registrationInProgress = false;
        var profile = account.Profile;
        AppendDiagnostic($"Registrierung {SipRouterProfiles.ToPhrase(profile)} fehlgeschlagen: {FormatResponse(response)}; {error}");
        // The status wording depends on whether a response arrived: none gives "Keine Antwort …",
        // a response gives "… lehnt die Anmeldung ab".
        var text = response is null
            ? $"Keine Antwort {SipRouterProfiles.FromPhrase(profile)}"
            : $"{SipRouterProfiles.Nominative(profile)} lehnt die Anmeldung ab";
        // Only a final failure with neither connected nor pending calls shuts SIP down; a
        // temporary failure leaves the agent in place, and running calls keep the transport they
        // use.
        if (final && !HasConnectedCalls && !HasPendingCalls)
        {
            ShutdownSip();
        }

        SetRegistrationState(false, text, WpfObjectFactory.FrozenBrush(209, 60, 60));
        // Without a response the user sees the profile's timeout hint; with one, the formatted
        // response and a prompt to check username and password.
        SetCallStatus(response is null
            ? SipRouterProfiles.TimeoutHint(profile)
            : $"{text}: {FormatResponse(response)}. Benutzername und Kennwort prüfen.");
    }

    private void UnregisterButton_Click(object sender, RoutedEventArgs e)
    {
        // The profile is read before ShutdownSip runs, falling back to the selected profile when
        // no account was ever started.
        var profile = _activeAccount?.Profile ?? _routerProfile;
        ShutdownSip(unregister: true);
        SetRegistrationState(false, $"Abgemeldet {SipRouterProfiles.FromPhrase(profile)}", WpfObjectFactory.FrozenBrush(209, 60, 60));
        SetCallStatus("Abgemeldet.");
    }

    private void RouterProfileComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns while the hint text does not exist yet, so an early selection event during
        // window setup changes nothing.
        if (RouterProfileHintText is null)
        {
            return;
        }

        var previousProfile = _routerProfile;
        _routerProfile = SipRouterProfiles.Parse((RouterProfileComboBox.SelectedItem as ComboBoxItem)?.Tag as string);
        var currentServer = ServerTextBox.Text.Trim();
        // The server field is replaced only when it is empty or still holds the previous profile's
        // default (compared case-insensitively), so a server the user typed survives a profile
        // switch.
        if (currentServer.Length == 0 ||
            string.Equals(currentServer, SipRouterProfiles.DefaultServer(previousProfile), StringComparison.OrdinalIgnoreCase))
        {
            ServerTextBox.Text = SipRouterProfiles.DefaultServer(_routerProfile);
        }

        ApplyRouterProfileToUi();
    }

    private void SelectRouterProfile(SipRouterProfile profile)
    {
        // The item whose Tag equals the registry value is chosen with ordinal comparison,
        // otherwise the first item. A changed selection raises
        // RouterProfileComboBox_SelectionChanged, which updates _routerProfile and the server
        // default.
        var tag = SipRouterProfiles.ToRegistryValue(profile);
        RouterProfileComboBox.SelectedItem = RouterProfileComboBox.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => string.Equals(item.Tag as string, tag, StringComparison.Ordinal))
            ?? RouterProfileComboBox.Items[0];
    }

    private void ApplyRouterProfileToUi()
    {
        Title = $"SoldeRio {ApplicationVersion} – {SipRouterProfiles.WindowTitleSuffix(_routerProfile)}";
        ServerLabel.Text = $"{SipRouterProfiles.DisplayName(_routerProfile)}:";
        // The separate authentication username is shown only for the Provider profile.
        var authVisibility = _routerProfile == SipRouterProfile.Provider ? Visibility.Visible : Visibility.Collapsed;
        AuthUsernameLabel.Visibility = authVisibility;
        AuthUsernameTextBox.Visibility = authVisibility;
        RouterProfileHintText.Text = SipRouterProfiles.SetupHint(_routerProfile);
    }

    private bool LoadCredentials()
    {
        try
        {
            // The key is opened writable because a plaintext password found below is rewritten in
            // place; a missing key means nothing was saved and returns false.
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath, true);
            if (key is null)
            {
                return false;
            }

            var server = key.GetValue("Server") as string ?? string.Empty;
            var username = key.GetValue("Username") as string ?? string.Empty;
            var storedPassword = key.GetValue("Password") as string ?? string.Empty;
            // The profile is selected before the server text is set, so a stored server overwrites
            // the profile default, while a blank stored server leaves that default in the box.
            SelectRouterProfile(SipRouterProfiles.Parse(key.GetValue("RouterProfile") as string));
            AuthUsernameTextBox.Text = key.GetValue("AuthUsername") as string ?? string.Empty;

            ServerTextBox.Text = string.IsNullOrWhiteSpace(server) ? ServerTextBox.Text : server;
            UsernameTextBox.Text = string.IsNullOrWhiteSpace(username) ? UsernameTextBox.Text : username;
            // UnprotectPassword returns an unprefixed value unchanged; corrupt protected data
            // throws and lands in the catch, which returns false after the fields read so far were
            // already filled.
            PasswordInput.Password = UnprotectPassword(storedPassword);

            // GetStoredDeviceIndex gives -1 when no integer was stored for a device.
            MicrophoneComboBox.SelectedValue = GetStoredDeviceIndex(key, "MicrophoneDevice");
            SpeakerComboBox.SelectedValue = GetStoredDeviceIndex(key, "SpeakerDevice");
            RingtoneSpeakerComboBox.SelectedValue = GetStoredDeviceIndex(key, "RingtoneSpeakerDevice");
            var ringtonePattern = key.GetValue("RingtonePattern") as string ?? Ringtones.DefaultKey;
            RingtonePatternComboBox.SelectedItem = RingtonePatternComboBox.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(item => string.Equals(item.Tag as string, ringtonePattern, StringComparison.Ordinal))
                ?? RingtonePatternComboBox.Items[0];
            // A missing or non-integer volume becomes 50, and the value is clamped to 0..100, so a
            // stored 150 shows as 100.
            var ringtoneVolume = key.GetValue("RingtoneVolume") as int? ?? 50;
            RingtoneVolumeSlider.Value = Math.Clamp(ringtoneVolume, 0, 100);

            // A non-empty password without the prefix is treated as plaintext and rewritten in
            // protected form; the field already holds it decrypted, so nothing else changes.
            if (!string.IsNullOrEmpty(storedPassword) &&
                !storedPassword.StartsWith(ProtectedPasswordPrefix, StringComparison.Ordinal))
            {
                key.SetValue("Password", ProtectPassword(storedPassword), RegistryValueKind.String);
                AppendDiagnostic("Das bisher im Klartext gespeicherte SIP-Kennwort wurde mit Windows-DPAPI verschlüsselt.");
            }

            // True only when server, username and the raw stored password are all non-blank,
            // telling the caller that a complete login exists.
            return !string.IsNullOrWhiteSpace(server) &&
                   !string.IsNullOrWhiteSpace(username) &&
                   !string.IsNullOrWhiteSpace(storedPassword);
        }
        catch (Exception ex)
        {
            AppendDiagnostic($"Gespeicherte Zugangsdaten konnten nicht geladen werden: {ex.Message}");
            return false;
        }
    }

    private void SaveCredentials(string server, string username, string password)
    {
        try
        {
            // CreateSubKey opens the key or creates it, so the first save needs no prior setup.
            using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
            // The profile written is the one selected at save time, read from _routerProfile.
            key.SetValue("RouterProfile", SipRouterProfiles.ToRegistryValue(_routerProfile), RegistryValueKind.String);
            key.SetValue("Server", server, RegistryValueKind.String);
            key.SetValue("Username", username, RegistryValueKind.String);
            key.SetValue("AuthUsername", AuthUsernameTextBox.Text.Trim(), RegistryValueKind.String);
            key.SetValue("Password", ProtectPassword(password), RegistryValueKind.String);
            AppendDiagnostic($"Zugangsdaten wurden unter HKCU\\Software\\SoldeRio gespeichert; das SIP-Kennwort ist mit Windows-DPAPI geschützt.");
        }
        catch (Exception ex)
        {
            AppendDiagnostic($"Zugangsdaten konnten nicht gespeichert werden: {ex.Message}");
        }
    }

    /// <summary>
    /// UTF-8 bytes are encrypted with DPAPI in CurrentUser scope plus PasswordEntropy, so only the
    /// same Windows user can decrypt them; Base64 makes the result fit a string value, and the
    /// prefix marks it as protected for UnprotectPassword and the migration in LoadCredentials.
    /// </summary>
    private static string ProtectPassword(string password)
    {
        var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), PasswordEntropy, DataProtectionScope.CurrentUser);
        return ProtectedPasswordPrefix + Convert.ToBase64String(protectedBytes);
    }

    private static string UnprotectPassword(string storedPassword)
    {
        // Empty and unprefixed values are returned as stored; these are plaintext passwords
        // written before protection was used.
        if (string.IsNullOrEmpty(storedPassword) ||
            !storedPassword.StartsWith(ProtectedPasswordPrefix, StringComparison.Ordinal))
        {
            return storedPassword;
        }

        // The prefix is cut off, the rest Base64-decoded and decrypted with the same entropy and
        // scope; invalid Base64 or data from another user throws to the caller.
        var encryptedBytes = Convert.FromBase64String(storedPassword[ProtectedPasswordPrefix.Length..]);
        var plainBytes = ProtectedData.Unprotect(encryptedBytes, PasswordEntropy, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(plainBytes);
    }

    private static int GetStoredDeviceIndex(RegistryKey key, string valueName)
    {
        // Only a value that reads back as int counts (a DWORD written earlier); any other type or
        // a missing value gives -1.
        return key.GetValue(valueName) is int storedDeviceIndex
            ? storedDeviceIndex
            : -1;
    }

    private void LoadContacts()
    {
        // The list is cleared before the try, so after a registry error it may stay empty or
        // partial, yet the views below are still refreshed from it.
        _contacts.Clear();

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(ContactsRegistryPath);
            if (key is not null)
            {
                foreach (var subKeyName in key.GetSubKeyNames())
                {
                    // Each subkey is one contact and its name is the contact key. A missing Number
                    // falls back to the subkey name, and entries without a name are skipped.
                    using var contactKey = key.OpenSubKey(subKeyName);
                    var name = contactKey?.GetValue("Name") as string ?? string.Empty;
                    var number = contactKey?.GetValue("Number") as string ?? subKeyName;
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        continue;
                    }

                    _contacts.Add(new ContactEntry(subKeyName, name, number));
                }
            }

            // Sorted by name with the current culture, ignoring case, which is the order the phone
            // book list shows.
            _contacts.Sort((left, right) => StringComparer.CurrentCultureIgnoreCase.Compare(left.Name, right.Name));
        }
        catch (Exception ex)
        {
            AppendDiagnostic($"Telefonbuch konnte nicht geladen werden: {ex.Message}");
        }

        // The recent calls show phone book names, so their cache is rebuilt with the new ones.
        _recentCalls = null;
        RefreshPhonebookContacts();
        RefreshConferenceContacts();
        // The label is refreshed only once the control exists, so the destination field matches
        // the reloaded names.
        if (DestinationContactNameText is not null)
        {
            UpdateDestinationContactLabel(FindContact(DestinationTextBox.Text));
        }
    }

    private void ContactFilterTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        RefreshPhonebookContacts();
    }

    private void RefreshPhonebookContacts()
    {
        if (ContactsListBox is null)
        {
            return;
        }

        // An empty filter keeps every contact. Otherwise name and number match by case-insensitive
        // substring, and the normalized filter also matches the stored key, so a number typed in
        // another format can still be found when both normalize alike.
        var filter = ContactFilterTextBox?.Text.Trim() ?? string.Empty;
        var normalizedFilter = NormalizeDialNumber(filter);
        var filtered = _contacts.Where(contact =>
            string.IsNullOrWhiteSpace(filter) ||
            contact.Name.Contains(filter, StringComparison.CurrentCultureIgnoreCase) ||
            contact.Number.Contains(filter, StringComparison.CurrentCultureIgnoreCase) ||
            (!string.IsNullOrWhiteSpace(normalizedFilter) &&
             contact.Key.Contains(normalizedFilter, StringComparison.Ordinal)));

        // The ListBox receives a fresh snapshot list; later changes to _contacts show only after
        // another refresh.
        ContactsListBox.ItemsSource = null;
        ContactsListBox.ItemsSource = filtered.ToList();
    }

    private string GetContactDisplay(string number)
    {
        var contact = FindContact(number);
        // A known contact shows its Display text; an unknown number goes through DisplayNumber.
        return contact?.Display ?? DisplayNumber(number);
    }

    private ContactEntry? FindContact(string number)
    {
        // The exact normalized key is tried first; it matches the subkey name the contact was
        // saved under.
        var key = NormalizeDialNumber(number);
        var exact = _contacts.FirstOrDefault(item => item.Key == key);
        if (exact is not null)
        {
            return exact;
        }

        // The fallback compares both sides in international form: if HomeCountryCode is 49,
        // "0301234" and "+49301234" both become "+49301234" and match.
        var comparable = ComparableNumber(number);
        // An empty comparable form returns null, so blank input never matches a contact whose
        // number also reduces to nothing.
        return comparable.Length == 0
            ? null
            : _contacts.FirstOrDefault(item => ComparableNumber(item.Number) == comparable);
    }

    private static string ComparableNumber(string number)
    {
        var key = NormalizeDialNumber(number);
        // A leading '+' is already international and is kept as is.
        if (key.StartsWith('+'))
        {
            return key;
        }

        // "00" followed by a digit becomes '+': "0049301234" turns into "+49301234". A bare "00"
        // is too short and stays unchanged.
        if (key.Length > 2 && key.StartsWith("00", StringComparison.Ordinal) && char.IsAsciiDigit(key[2]))
        {
            return '+' + key[2..];
        }

        // A single leading zero followed by a digit is a national number and gets the home country
        // code: "0301234" becomes "+" + HomeCountryCode + "301234". Anything else, such as "1234",
        // stays as normalized.
        if (key.Length > 1 && key[0] == '0' && char.IsAsciiDigit(key[1]))
        {
            return "+" + HomeCountryCode + key[1..];
        }

        return key;
    }

    /// <summary>
    /// The reverse of ComparableNumber for display: only numbers entered in international form ('+'
    /// or "00") and inside +49 are shown with a national leading zero, e.g. "+49301234" becomes
    /// "0301234". Everything else is shown trimmed, as typed.
    /// </summary>
    private static string DisplayNumber(string number)
    {
        var key = NormalizeDialNumber(number);
        var wasInternational = key.StartsWith('+') || key.StartsWith("00", StringComparison.Ordinal);
        var comparable = ComparableNumber(number);
        var region = "+" + HomeCountryCode;
        // "0049301234" with HomeCountryCode 49 is international and becomes "0301234"; a bare
        // "+49" has no digits past the region and is shown trimmed; "0301234" was typed nationally
        // and is shown trimmed as well.
        return !wasInternational || !comparable.StartsWith(region, StringComparison.Ordinal) || comparable.Length <= region.Length
            ? number.Trim()
            : '0' + comparable[region.Length..];
    }

    private void UpdateActiveCallContactDisplay()
    {
        if (_currentCallNumber is null)
        {
            return;
        }

        var contact = FindContact(_currentCallNumber);
        // Writing the number raises DestinationTextBox_TextChanged when the text differs; the
        // explicit label update below covers the case where it is unchanged.
        DestinationTextBox.Text = _currentCallNumber;
        UpdateDestinationContactLabel(contact);
        // For unknown numbers the same label shows the location from CallerLocation.Describe, when
        // it returns one, instead of staying collapsed.
        if (contact is null)
        {
            var location = CallerLocation.Describe(_currentCallNumber);
            if (location is not null)
            {
                DestinationContactNameText.Text = location;
                DestinationContactNameText.Visibility = Visibility.Visible;
            }
        }

        // The call popup, if open, shows the contact name or the display form of the number.
        _activeCallPopup?.SetNumber(GetContactDisplay(_currentCallNumber));
    }

    private void DestinationTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (DestinationContactNameText is null)
        {
            return;
        }

        // Every edit re-checks the phone book and updates the recent calls list for the new text.
        UpdateDestinationContactLabel(FindContact(DestinationTextBox.Text));
        UpdateRecentCallsAfterTextChange();
    }

    private void UpdateDestinationContactLabel(ContactEntry? contact)
    {
        DestinationContactNameText.Text = contact?.Name ?? string.Empty;
        DestinationContactNameText.Visibility = contact is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ShowPhonebookMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // The other overlay layers are hidden and the window resized before the phone book opens,
        // so only one layer is visible.
        SettingsLayer.Visibility = Visibility.Collapsed;
        CallHistoryLayer.Visibility = Visibility.Collapsed;
        InfoLayer.Visibility = Visibility.Collapsed;
        UpdateWindowSize();
        OpenPhonebook_Click(sender, e);
    }

    private void OpenPhonebook_Click(object sender, RoutedEventArgs e)
    {
        // During a call the caller's number is preferred over whatever is typed in the destination
        // field.
        var number = (_currentCallNumber ?? DestinationTextBox.Text).Trim();
        OpenPhonebookForNumber(number);
    }

    private void OpenPhonebookForNumber(string number, string? suggestedName = null, bool closeAfterSave = false)
    {
        // Clearing the filter first means the reload below lists every contact, so an existing
        // entry can be selected.
        ContactFilterTextBox.Clear();
        LoadContacts();
        _closePhonebookAfterSave = closeAfterSave;
        var trimmedNumber = number.Trim();
        // A number that normalizes to empty skips the lookup and opens a blank new contact
        // instead.
        var existingContact = NormalizeDialNumber(trimmedNumber).Length == 0
            ? null
            : FindContact(trimmedNumber);

        PhonebookLayer.Visibility = Visibility.Visible;
        if (existingContact is not null)
        {
            SetContactEditMode(false);
            // Setting SelectedItem raises ContactsListBox_SelectionChanged, which fills the edit
            // fields and _selectedContactKey for editing.
            ContactsListBox.SelectedItem = existingContact;
            ContactsListBox.ScrollIntoView(existingContact);
        }
        else
        {
            SetContactEditMode(true);
            ContactsListBox.SelectedItem = null;
            // A null key makes SaveContact_Click treat the entry as new.
            _selectedContactKey = null;
            ContactNameTextBox.Text = suggestedName?.Trim() ?? string.Empty;
            ContactNumberTextBox.Text = trimmedNumber;
            ContactNameTextBox.Focus();
            ContactNameTextBox.SelectAll();
        }
    }

    private void ClosePhonebook_Click(object sender, RoutedEventArgs e)
    {
        ClosePhonebook();
    }

    private void ClosePhonebook()
    {
        PhonebookLayer.Visibility = Visibility.Collapsed;
        // The close-after-save request is reset, so it does not carry over to the next opening of
        // the phone book.
        _closePhonebookAfterSave = false;
    }

    private void NewContact_Click(object sender, RoutedEventArgs e)
    {
        SetContactEditMode(true);
        ContactsListBox.SelectedItem = null;
        _selectedContactKey = null;
        ContactNameTextBox.Clear();
        // The new entry is prefilled with the caller's or the typed number, as in
        // OpenPhonebook_Click.
        ContactNumberTextBox.Text = (_currentCallNumber ?? DestinationTextBox.Text).Trim();
        ContactNameTextBox.Focus();
    }

    private void ContactsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection is ignored, so the fields keep their contents when code sets
        // SelectedItem to null for a new entry.
        if (ContactsListBox.SelectedItem is not ContactEntry contact)
        {
            return;
        }

        SetContactEditMode(false);
        _selectedContactKey = contact.Key;
        ContactNameTextBox.Text = contact.Name;
        ContactNumberTextBox.Text = contact.Number;
    }

    private void SetContactEditMode(bool isNew)
    {
        // New and Delete are hidden while a new contact is being entered and shown while an
        // existing one is selected.
        var visibility = isNew ? Visibility.Collapsed : Visibility.Visible;
        NewContactButton.Visibility = visibility;
        DeleteContactButton.Visibility = visibility;
    }

    private void ContactsListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ContactsListBox.SelectedItem is not ContactEntry contact)
        {
            return;
        }

        // A double click only copies the number into the destination field, with the caret at the
        // end; it does not dial.
        DestinationTextBox.Text = contact.Number;
        ClosePhonebook();
        DestinationTextBox.Focus();
        DestinationTextBox.CaretIndex = DestinationTextBox.Text.Length;
    }

    private void CallFromPhonebook_Click(object sender, RoutedEventArgs e)
    {
        // The button's CommandParameter must be a non-blank string holding the number to dial.
        if (sender is not Button { CommandParameter: string number } ||
            string.IsNullOrWhiteSpace(number))
        {
            return;
        }

        ClosePhonebook();
        DestinationTextBox.Text = number;
        DestinationTextBox.CaretIndex = DestinationTextBox.Text.Length;
        if (CallButton.IsEnabled)
        {
            // Dialing goes through CallButton's click event, so the same checks as a manual call
            // apply; a disabled button only gets a status message.
            CallButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }
        else
        {
            SetCallStatus("Der Anruf kann im aktuellen Gesprächszustand nicht gestartet werden.");
        }
    }

    private void SaveContact_Click(object sender, RoutedEventArgs e)
    {
        var name = ContactNameTextBox.Text.Trim();
        var number = ContactNumberTextBox.Text.Trim();
        var key = NormalizeDialNumber(number);

        var nameIsValid = !string.IsNullOrWhiteSpace(name);
        // The number must normalize to something non-empty and pass IsValidDialText.
        var numberIsValid = !string.IsNullOrWhiteSpace(key) && IsValidDialText(number);
        if (!nameIsValid || !numberIsValid)
        {
            if (!nameIsValid)
            {
                FlashInvalidTextBox(ContactNameTextBox);
            }

            if (!numberIsValid)
            {
                FlashInvalidTextBox(ContactNumberTextBox);
            }

            // Both invalid fields flash, but focus goes to the name field first when both are
            // wrong.
            var firstInvalidTextBox = !nameIsValid ? ContactNameTextBox : ContactNumberTextBox;
            firstInvalidTextBox.Focus();
            firstInvalidTextBox.SelectAll();
            return;
        }

        // Captured before _selectedContactKey is overwritten below, since that decides how the
        // form looks after saving.
        var isNewContact = _selectedContactKey is null;
        try
        {
            using var root = Registry.CurrentUser.CreateSubKey(ContactsRegistryPath);
            // When an edit changes the normalized number, the old subkey is deleted before the new
            // one is written. Because the subkey name is the key, saving a number another contact
            // already uses overwrites that contact.
            if (_selectedContactKey is not null && _selectedContactKey != key)
            {
                root.DeleteSubKeyTree(_selectedContactKey, false);
            }

            using var contactKey = root.CreateSubKey(key);
            contactKey.SetValue("Name", name, RegistryValueKind.String);
            contactKey.SetValue("Number", number, RegistryValueKind.String);
            _selectedContactKey = key;
            // The reload replaces the list items, so the selection is restored below from
            // _contacts.
            LoadContacts();
            if (_currentCallNumber is not null)
            {
                // The current call's label and popup are refreshed, so a name just saved for the
                // caller shows at once.
                UpdateActiveCallContactDisplay();
            }
            if (_closePhonebookAfterSave)
            {
                ClosePhonebook();
                return;
            }

            // After a new contact the form is emptied for the next entry; after an edit the saved
            // contact is selected again.
            if (isNewContact)
            {
                ContactsListBox.SelectedItem = null;
                _selectedContactKey = null;
                ContactNameTextBox.Clear();
                ContactNumberTextBox.Clear();
                SetContactEditMode(true);
                ContactNameTextBox.Focus();
                return;
            }

            var savedContact = _contacts.FirstOrDefault(item => item.Key == key);
            ContactsListBox.SelectedItem = savedContact;
            // If the saved contact cannot be found in the reloaded list, the form falls back to
            // new-entry mode.
            SetContactEditMode(savedContact is null);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Kontakt konnte nicht gespeichert werden: {ex.Message}", "Telefonbuch", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void DeleteContact_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedContactKey is null)
        {
            return;
        }

        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(ContactsRegistryPath);
            // Passing false means an already missing subkey does not throw.
            key.DeleteSubKeyTree(_selectedContactKey, false);
            _selectedContactKey = null;
            ContactNameTextBox.Clear();
            ContactNumberTextBox.Clear();
            SetContactEditMode(true);
            LoadContacts();
            if (_currentCallNumber is not null)
            {
                UpdateActiveCallContactDisplay();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Kontakt konnte nicht gelöscht werden: {ex.Message}", "Telefonbuch", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ToggleConference_Click(object sender, RoutedEventArgs e)
    {
        SetConferencePanelVisible(ConferencePanel.Visibility != Visibility.Visible);
    }

    private void SetConferencePanelVisible(bool show)
    {
        // Returns when the panel is already in the wanted state, so the window is neither resized
        // nor moved.
        if ((ConferencePanel.Visibility == Visibility.Visible) == show)
        {
            return;
        }

        var workArea = GetCurrentMonitorWorkArea();
        // ActualWidth is used once the window is laid out, otherwise the requested Width.
        var fixedWidth = ActualWidth > 0 ? ActualWidth : Width;
        var fixedRight = Left + fixedWidth;
        // The right edge counts as pinned within 24 units: with a work area ending at 1920, Left
        // 1500 and width 410, the edge is at 1910, 10 away, so KeepWindowInsideWorkArea keeps the
        // window aligned to the right after resizing.
        var wasPinnedToRightEdge = Math.Abs(workArea.Right - fixedRight) <= 24;

        ConferencePanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        UpdateWindowSize();
        KeepWindowInsideWorkArea(workArea, wasPinnedToRightEdge);
        if (show)
        {
            RefreshConferenceContacts();
        }
    }

    /// <summary>
    /// Connected means the main call is active or at least one conference leg exists.
    /// </summary>
    private bool HasConnectedCalls => _callActive || _conferenceLegs.Count > 0;

    /// <summary>
    /// Pending means the main call or any conference leg is still being dialed.
    /// </summary>
    private bool HasPendingCalls => _callPending || _conferenceDialing.Count > 0;

    private void UpdateAggregateCallControls()
    {
        var mergePrivateCall = CanMergePrivateCall;
        // The call button serves either to merge a private call or to start a call while
        // registered, idle and with no attended transfer running.
        CallButton.IsEnabled = mergePrivateCall ||
                               (_registered && !_callActive && !_callPending && !_attendedTransferInProgress);
        UpdateCallButtonMode(mergePrivateCall);
        // Hang-up is disabled during an attended transfer and while a private call exists.
        HangupButton.IsEnabled = (HasConnectedCalls || HasPendingCalls) && !_attendedTransferInProgress && _privateCall is null;

        ChatToggleButton.Visibility = HasConnectedCalls ? Visibility.Visible : Visibility.Collapsed;
        // When the last connected call ends, manual text mode is switched off in the flag and in
        // the mixer, so the next call starts without it.
        if (!HasConnectedCalls && _manualAcousticTextEnabled)
        {
            _manualAcousticTextEnabled = false;
            _conferenceAudioMixer?.SetManualTextMode(false);
        }

        UpdateAcousticMessageControls();
        UpdateActiveCallBackground();
        SyncFsRdpBridge();
        ContinuePendingUpdate();
    }

    private void UpdateAcousticMessageControls()
    {
        // The manual chat needs the flag, a connected call and a mixer all at once.
        var manualChatReady = _manualAcousticTextEnabled && HasConnectedCalls && _conferenceAudioMixer is not null;
        var newVisibility = manualChatReady ? Visibility.Visible : Visibility.Collapsed;
        var visibilityChanged = AcousticMessagePanel.Visibility != newVisibility;
        AcousticMessagePanel.Visibility = newVisibility;
        AcousticMessageTextBox.IsEnabled = manualChatReady;
        ChatToggleButton.Background = new SolidColorBrush(manualChatReady
            ? Color.FromRgb(220, 238, 255)
            : Color.FromRgb(242, 246, 250));
        ChatToggleButton.BorderBrush = new SolidColorBrush(manualChatReady
            ? Color.FromRgb(39, 118, 197)
            : Color.FromRgb(200, 211, 223));
        ChatToggleButton.ToolTip = manualChatReady
            ? "Akustischen Chat ausblenden"
            : "Chat nach sprachlicher Absprache manuell einblenden";

        var textByteCount = AcousticTextModem.GetTextByteCount(AcousticMessageTextBox.Text.Trim());
        // Send is enabled only when the trimmed text encodes to between 1 and MaximumTextBytes
        // bytes.
        SendAcousticMessageButton.IsEnabled = manualChatReady && textByteCount > 0 && textByteCount <= AcousticTextModem.MaximumTextBytes;
        // The window is resized only when the panel actually appeared or disappeared.
        if (visibilityChanged)
        {
            UpdateWindowSize();
        }
    }

    private void ChatToggleButton_Click(object sender, RoutedEventArgs e)
    {
        // Without a connected call or a mixer the toggle does nothing, matching the button being
        // hidden.
        if (!HasConnectedCalls || _conferenceAudioMixer is null)
        {
            return;
        }

        _manualAcousticTextEnabled = !_manualAcousticTextEnabled;
        // The mixer is switched together with the flag, so the UI state and the audio mode stay in
        // step.
        _conferenceAudioMixer.SetManualTextMode(_manualAcousticTextEnabled);
        AcousticMessageStatusText.Text = _manualAcousticTextEnabled
            ? "Chat manuell aktiviert · Textsignale sind für alle Gesprächsteilnehmer hörbar."
            : "Chat ausgeblendet.";
        AppendDiagnostic("AKUSTIK-TEXT: manueller Chat wurde " +
                         $"{(_manualAcousticTextEnabled ? "aktiviert" : "deaktiviert")}.");
        UpdateAcousticMessageControls();
        if (_manualAcousticTextEnabled)
        {
            AcousticMessageTextBox.Focus();
        }
    }

    private void UpdateActiveCallBackground()
    {
        // A private call alone also counts as an open call for the background colour.
        var hasOpenCall = HasConnectedCalls || _privateCall is not null;
        // The brush is replaced only when the state changes.
        if (_activeCallBackgroundVisible == hasOpenCall)
        {
            return;
        }

        _activeCallBackgroundVisible = hasOpenCall;
        MainContentArea.Background = new SolidColorBrush(hasOpenCall
            ? Color.FromRgb(234, 244, 223)
            : Color.FromRgb(243, 246, 250));
    }

    private void ContinueOrStopAggregateCall()
    {
        // When no call is connected but a private call exists, it is merged back into the
        // conference before deciding whether anything is left.
        if (!HasConnectedCalls && _privateCall is not null)
        {
            MergePrivateCallIntoConference(true);
        }

        if (!HasConnectedCalls)
        {
            // Call timing stops only when no connected call remains after the merge attempt.
            StopCallDuration();
            return;
        }

        // If the main call has ended but conference legs remain, the first leg in the collection's
        // enumeration order becomes the number shown for the call.
        if (!_callActive && _conferenceLegs.Count > 0)
        {
            var first = _conferenceLegs.Values.First();
            _currentCallNumber = first.Contact.Number;
            UpdateActiveCallContactDisplay();
        }
    }

}
