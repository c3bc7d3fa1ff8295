namespace SoldeRio
{
    /// <summary>
    /// Represents a message received over the acoustic text channel.
    /// </summary>
    internal sealed record AcousticTextReceived(AcousticTextMessage Message, string ChannelLabel, SIPSorcery.Media.VoIPMediaSession SourceSession);
}
