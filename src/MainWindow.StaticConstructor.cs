/*
 * Sets up the window's shared static values once, before any instance is created: brushes,
 * timeouts, prebuilt tone sample buffers, the bundled audio path and the update endpoints. The
 * update URIs are built from a base URL that an environment variable can replace.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;

namespace SoldeRio;

public partial class MainWindow : Window
{
    static MainWindow()
    {
        InvalidFieldBrush = new SolidColorBrush(Color.FromRgb(209, 60, 60));
        SoldeRioProbeTimeout = TimeSpan.FromSeconds(4);
        HangupToneDebounce = TimeSpan.FromSeconds(1.5);
        // The tone samples are built once here and reused by every window instance.
        HangupToneSamples = CreateHangupTone();
        CallButtonBrush = new SolidColorBrush(Color.FromRgb(23, 147, 74));
        MergeButtonBrush = new SolidColorBrush(Color.FromRgb(39, 118, 197));
        BundledHoldMusicPath = Path.Combine(AppContext.BaseDirectory, "Assets", "Wartemusik.wav");
        RingbackSamples = CreateRingbackCycle();
        string? baseUrlOverride = Environment.GetEnvironmentVariable("SOLDERIO_UPDATE_BASE_URL");
        // Trimming every trailing slash and then adding one leaves exactly one, so an override
        // ending in "dl//" becomes "dl/" before file names are appended.
        UpdateBaseUrl = !string.IsNullOrEmpty(baseUrlOverride)
            ? baseUrlOverride.TrimEnd('/') + "/"
            : "https://updates.example/SoldeRio/Downloads/";
        // This must come after UpdateBaseUrl is assigned, because both URIs are built from it.
        UpdateManifestUri = new Uri(UpdateBaseUrl + "manifest.json");
        UpdateSetupUri = new Uri(UpdateBaseUrl + UpdateSetupFileName);
        FirstUpdateCheckDelay = TimeSpan.FromSeconds(30);
        UpdateCheckInterval = TimeSpan.FromHours(6);
        PasswordEntropy = Encoding.UTF8.GetBytes("SoldeRio.RegistryPassword.v1");
    }
}
