using System.Threading;
using System.Windows;

namespace SoldeRio;

/// <summary>
/// Starts the main window, at logon only into the tray. SoldeRio runs once per session: a second
/// start asks the running program to show its window and ends.
/// </summary>
public partial class App : System.Windows.Application
{
    /// <summary>Start argument for the start at logon.</summary>
    private const string AutostartArgument = "--autostart";
    private const string ActivationEventName = "SoldeRio.ActivateRunningInstance";
    // Both are kept for the program's lifetime: the named event marks the running instance, and
    // the registered wait listens for later starts.
    private EventWaitHandle? _activation;
    private RegisteredWaitHandle? _activationWait;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _activation = new EventWaitHandle(false, EventResetMode.AutoReset, ActivationEventName, out var firstInstance);
        if (!firstInstance)
        {
            _activation.Set();
            Shutdown();
            return;
        }

        var window = new MainWindow();
        MainWindow = window;
        // The signal arrives on a thread-pool thread; the window is activated on its own thread.
        _activationWait = ThreadPool.RegisterWaitForSingleObject(
            _activation,
            (_, _) => Dispatcher.InvokeAsync(window.ActivateFromSecondInstance),
            null,
            Timeout.Infinite,
            executeOnlyOnce: false);
        if (e.Args.Contains(AutostartArgument, StringComparer.OrdinalIgnoreCase))
        {
            window.StartInBackground();
        }
        else
        {
            window.Show();
        }
    }
}
