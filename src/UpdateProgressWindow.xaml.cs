/*
 * Shows the download progress of an update and turns any close by the user into a CancelRequested
 * event, so the window stays open until its owner calls CloseFromCode.
 */
using System;
using System.Windows;

namespace SoldeRio;

public partial class UpdateProgressWindow : Window
{
    private bool _closingFromCode;

    public UpdateProgressWindow(Version version)
    {
        InitializeComponent();
        TitleText.Text = $"SoldeRio {version} wird heruntergeladen …";
    }

    public event EventHandler? CancelRequested;

    public void ReportProgress(long bytesReceived, long totalBytes)
    {
        // The received bytes as a share of the total, clamped to 0–100: 5 MB of 20 MB gives 25 %,
        // and an unknown total of 0 shows 0 %.
        var percent = totalBytes > 0
            ? Math.Clamp(bytesReceived * 100d / totalBytes, 0d, 100d)
            : 0d;
        DownloadProgress.IsIndeterminate = false;
        DownloadProgress.Value = percent;
        ProgressText.Text = $"{FormatMegabytes(bytesReceived)} von {FormatMegabytes(totalBytes)} ({percent:F0} %)";
    }

    public void CloseFromCode()
    {
        _closingFromCode = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => RequestCancel();

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_closingFromCode)
            return;
        // The close is refused, so the owner decides when the window actually goes.
        e.Cancel = true;
        RequestCancel();
    }

    private void RequestCancel()
    {
        ProgressText.Text = "Wird abgebrochen …";
        CancelRequested?.Invoke(this, EventArgs.Empty);
    }

    private static string FormatMegabytes(long bytes) =>
        $"{bytes / 1024d / 1024d:F1} MB";
}
