// Stand-in for SIPSorcery (SIPSorcery.Media): only the members SoldeRio uses, with SIPSorcery's
// names and signatures. No RTP: a media session only describes its audio; G.711 goes to NAudio.
using System.Net;
using NAudio.Codecs;
using SIPSorcery.Net;
using SIPSorcery.SIP.App;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Media;

public class MediaEndPoints
{
    public IAudioSource? AudioSource { get; set; }

    public IAudioSink? AudioSink { get; set; }
}

public class VoIPMediaSession(MediaEndPoints mediaEndPoint) : IMediaSession
{
    private bool _closed;

    public bool AcceptRtpFromAny { get; set; }

#pragma warning disable CS0067 // Raised when a remote description is negotiated; that needs a SIP stack.
    public event Action<List<AudioFormat>>? OnAudioFormatsNegotiated;
#pragma warning restore CS0067

    public virtual SDP? CreateOffer(IPAddress? connectionAddress) => Describe(connectionAddress);

    /// <summary>No remote offer ever arrives here, so the answer offers the source's formats.</summary>
    public virtual SDP? CreateAnswer(IPAddress? connectionAddress) => Describe(connectionAddress);

    public void Close(string reason)
    {
        if (_closed) return;
        _closed = true;
        mediaEndPoint.AudioSource?.CloseAudio();
        mediaEndPoint.AudioSink?.CloseAudioSink();
    }

    private SDP? Describe(IPAddress? connectionAddress)
    {
        // As in SIPSorcery, there is no description without an audio track, i.e. without formats.
        var formats = mediaEndPoint.AudioSource?.GetAudioSourceFormats() ?? [];
        if (formats.Count == 0) return null;
        // No RTP socket is bound, so without a given address the description names none.
        var address = connectionAddress ?? IPAddress.Any;
        var audio = new SDPMediaAnnouncement { MediaID = "0" };
        audio.ExtraMediaAttributes.AddRange(formats.Select(format =>
            format.Codec == AudioCodecsEnum.PCMA ? "a=rtpmap:8 PCMA/8000" : "a=rtpmap:0 PCMU/8000"));
        return new SDP(address) { Connection = new(address), Media = [audio] };
    }
}

public class AudioEncoder
{
    public AudioEncoder(bool includeOpus = false, bool forceNoAudioEncoding = false)
    {
        if (includeOpus || forceNoAudioEncoding)
            throw new NotSupportedException("This SIPSorcery stand-in codes G.711 (PCMU, PCMA) only.");
    }

    public List<AudioFormat> SupportedFormats { get; } = [new(AudioCodecsEnum.PCMU), new(AudioCodecsEnum.PCMA)];

    public short[] DecodeAudio(byte[] encodedSample, AudioFormat format) => format.Codec == AudioCodecsEnum.PCMA
        ? [.. encodedSample.Select(ALawDecoder.ALawToLinearSample)]
        : [.. encodedSample.Select(MuLawDecoder.MuLawToLinearSample)];
}
