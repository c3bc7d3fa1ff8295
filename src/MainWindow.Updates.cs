using System.IO;
using System.Media;
using System.Net.Http;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Text.Json;
using MessageBox = System.Windows.MessageBox;
using IOPath = System.IO.Path;

namespace SoldeRio;

public partial class MainWindow
{
    private enum ConferenceRowState
    {
        Idle,
        Dialing,
        Connected,
        Held,
        Private
    }

    private struct NativeWindowRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    // --- Auto-Update -------------------------------------------------------

    private async Task<UpdateInfo?> FetchUpdateInfoAsync()
    {
        // One deadline covers the headers and the body read, so a stalled body cannot outlast the
        // 15 seconds either.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        using var http = CreateUpdateHttpClient();
        using var response = await http.GetAsync(
            UpdateManifestUri, HttpCompletionOption.ResponseHeadersRead, cts.Token);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            return null; // Es ist noch kein signiertes Manifest veroeffentlicht.
        response.EnsureSuccessStatusCode();
        // A declared length over 16 KiB is refused before reading; a missing length falls through
        // to the limited read below.
        if (response.Content.Headers.ContentLength is > 16 * 1024)
            throw new InvalidDataException("Das Update-Manifest ist zu groß.");

        // The same 16 KiB cap is enforced while reading, since the header can be absent or
        // understate the body.
        string manifest = await ReadLimitedUtf8Async(
            response.Content, 16 * 1024, cts.Token);
        var signed = FsCSDMO.UpdateManifestSecurity.ParseAndVerifyPinned(
            manifest, "SoldeRio", UpdatePlatform, UpdateSetupFileName, out var version);
        // The signed size is checked before any download starts, so an oversized setup is never
        // fetched.
        if (signed.Size > MaxUpdateDownloadBytes)
            throw new InvalidDataException("Das signierte Update ist zu groß.");

        return new UpdateInfo(version, signed);
    }

    /// <summary>The installed version as shown to the user, e.g. "V1.4.0".</summary>
    private static string ApplicationVersion => "V" + InstalledVersion.ToString(3);

    /// <summary>
    /// Each request is bounded by its caller's cancellation token, so the client itself has no
    /// timeout that could cut a large setup download short.
    /// </summary>
    private static HttpClient CreateUpdateHttpClient()
    {
        var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(SoldeRioAgentPrefix + InstalledVersion.ToString(3));
        return http;
    }

    private static async Task<string> ReadLimitedUtf8Async(HttpContent content, int maxBytes, CancellationToken cancellationToken)
    {
        using var buffer = new MemoryStream();
        await CopyLimitedAsync(content, buffer, maxBytes, null, cancellationToken);
        return System.Text.Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length);
    }

    /// <summary>
    /// Copies the body and stops with InvalidDataException as soon as more than maxBytes arrive,
    /// whatever the headers announced. The progress callback gets the bytes received so far.
    /// </summary>
    private static async Task CopyLimitedAsync(
        HttpContent content, Stream destination, long maxBytes, Action<long>? progress, CancellationToken cancellationToken)
    {
        await using var source = await content.ReadAsStreamAsync(cancellationToken);
        var chunk = new byte[81920];
        long received = 0;
        int read;
        while ((read = await source.ReadAsync(chunk, cancellationToken)) > 0)
        {
            received += read;
            if (received > maxBytes)
                throw new InvalidDataException("Der Update-Server liefert mehr Daten als erlaubt.");
            await destination.WriteAsync(chunk.AsMemory(0, read), cancellationToken);
            progress?.Invoke(received);
        }
    }

    /// <summary>
    /// Asks before downloading. A "no" or a cancelled download is remembered, so the silent check
    /// does not offer that version again; a failed download is only logged and shown, and a later
    /// check offers the version once more. A verified setup is installed once the phone is free.
    /// </summary>
    private async Task OfferUpdateAsync(UpdateInfo update)
    {
        // Busy from the question on, so no second offer starts while the dialog is open.
        _updateBusy = true;
        var answer = MessageBox.Show(this,
            $"SoldeRio {update.Version} ist verfügbar (installiert: {InstalledVersion}).\n\n" +
            "Jetzt herunterladen und installieren? SoldeRio wird dafür beendet.",
            "SoldeRio-Update", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes);
        if (answer != MessageBoxResult.Yes)
        {
            AppLog.Write("UPDATE", $"SoldeRio {update.Version} wurde abgelehnt.");
            _declinedUpdateVersion = update.Version;
            _pendingUpdate = null;
            _updateBusy = false;
            return;
        }

        var installerPath = IOPath.Combine(IOPath.GetTempPath(), $"SoldeRio-{update.Version}-{UpdateSetupFileName}");
        using var cancellation = new CancellationTokenSource();
        var progressWindow = new UpdateProgressWindow(update.Version);
        if (IsVisible)
            progressWindow.Owner = this;
        progressWindow.CancelRequested += (_, _) => cancellation.Cancel();
        progressWindow.Show();
        try
        {
            await DownloadUpdateAsync(update, installerPath, progressWindow.ReportProgress, cancellation.Token);
            _downloadedUpdateInstaller = installerPath;
            AppLog.Write("UPDATE", $"SoldeRio {update.Version} geladen und geprüft: {installerPath}");
        }
        catch (Exception ex)
        {
            try { File.Delete(installerPath); }
            catch (Exception deleteError) { AppLog.Write("UPDATE", "Teildownload nicht löschbar: " + deleteError.Message); }
            if (cancellation.IsCancellationRequested)
            {
                AppLog.Write("UPDATE", $"Download von SoldeRio {update.Version} abgebrochen.");
                _declinedUpdateVersion = update.Version;
            }
            else
            {
                AppLog.Write("UPDATE", "Update-Download fehlgeschlagen: " + ex.GetType().Name + ": " + ex.Message);
                ShowUpdateCheckResult("Das Update konnte nicht geladen werden:\n" + ex.Message, MessageBoxImage.Warning);
            }
        }
        finally
        {
            _pendingUpdate = null;
            _updateBusy = false;
            progressWindow.CloseFromCode();
        }

        ContinuePendingUpdate();
    }

    /// <summary>
    /// Takes no more bytes than the signed size (and never more than MaxUpdateDownloadBytes), then
    /// checks the file on disk against the size and SHA-256 of the signed manifest.
    /// </summary>
    private static async Task DownloadUpdateAsync(
        UpdateInfo update, string installerPath, Action<long, long> progress, CancellationToken cancellationToken)
    {
        long signedSize = update.Manifest.Size;
        using var http = CreateUpdateHttpClient();
        using var response = await http.GetAsync(UpdateSetupUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        await using (var file = File.Create(installerPath))
        {
            await CopyLimitedAsync(response.Content, file, Math.Min(signedSize, MaxUpdateDownloadBytes),
                received => progress(received, signedSize), cancellationToken);
        }

        await using var written = File.OpenRead(installerPath);
        if (written.Length != signedSize)
            throw new InvalidDataException("Die Update-Datei hat nicht die signierte Größe.");
        var hash = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(written, cancellationToken));
        if (!string.Equals(hash, update.Manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Die Prüfsumme der Update-Datei passt nicht zum signierten Manifest.");
    }

    private void StartUpdateInstaller(string installerPath)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(installerPath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // The setup is dropped, so a later check can offer and load it again.
            _downloadedUpdateInstaller = null;
            AppLog.Write("UPDATE", "Update-Installation konnte nicht gestartet werden: " + ex.Message);
            ShowUpdateCheckResult("Das Update konnte nicht gestartet werden:\n" + ex.Message, MessageBoxImage.Warning);
            return;
        }

        AppLog.Write("UPDATE", "Update-Installation gestartet: " + installerPath);
        ExitApplication();
    }
}
