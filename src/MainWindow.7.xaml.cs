using System.IO;
using System.Media;
using System.Net.Http;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Text.Json;
using Brushes = System.Windows.Media.Brushes;
using Application = System.Windows.Application;
using ComboBox = System.Windows.Controls.ComboBox;
using Forms = System.Windows.Forms;
using MessageBox = System.Windows.MessageBox;
using SoldeRio;
using IOPath = System.IO.Path;
using NAudioWf = NAudio.Wave.WaveFormat;
using UserControl = System.Windows.Controls.UserControl;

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
}
