namespace SoldeRio;

/// <summary>One line of the acoustic chat; Time is already formatted ("HH:mm:ss").</summary>
internal sealed record AcousticMessageViewItem(string Sender, string Text, string Time, bool IsLocal);
