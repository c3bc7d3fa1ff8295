using System.Windows.Media;

namespace SoldeRio;

internal static class WpfObjectFactory
{
    /// <summary>
    /// A frozen brush is read-only and can be shared between windows and threads.
    /// </summary>
    public static SolidColorBrush FrozenBrush(byte red, byte green, byte blue)
    {
        var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
        brush.Freeze();
        return brush;
    }
}
