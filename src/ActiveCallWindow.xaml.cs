/*
 * Small always-visible call window that shows a number and a duration string set by its owner. On
 * load it places itself at the lower-right of the work area, it can be dragged by a grip, and it
 * raises events for hang-up and for clicks on the call info.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace SoldeRio;

public partial class ActiveCallWindow : Window
{
    public event Action? HangupRequested;
    public event Action? ActivateMainWindowRequested;

    public ActiveCallWindow(string number)
    {
        InitializeComponent();
        NumberText.Text = number;
    }

    public void SetDuration(string duration)
    {
        DurationText.Text = duration;
    }

    public void SetNumber(string number)
    {
        NumberText.Text = number;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        var workArea = SystemParameters.WorkArea;
        // ActualWidth and ActualHeight are only known after layout, so positioning waits for
        // Loaded; 18 pixels keep it off the edge.
        Left = workArea.Right - ActualWidth - 18;
        Top = workArea.Bottom - ActualHeight - 18;
    }

    private void DragGrip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }

    private void CallInfo_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) =>
        ActivateMainWindowRequested?.Invoke();

    private void Hangup_Click(object sender, RoutedEventArgs e) => HangupRequested?.Invoke();
}
