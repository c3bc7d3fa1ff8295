// Stand-in for SIPSorcery (SIPSorceryMedia.Abstractions): only the members SoldeRio uses, with
// SIPSorcery's names and signatures. The NuGet registry here does not serve SIPSorcery.
namespace SIPSorceryMedia.Abstractions;

/// <summary>
/// Only two codecs here, while SIPSorcery's enum also lists others, G722 and OPUS among them.
/// </summary>
public enum AudioCodecsEnum
{
    PCMU,
    PCMA
}

public enum AudioSamplingRatesEnum
{
    Rate8KHz = 8000
}

public struct AudioFormat
{
    /// <summary>
    /// This stub keeps only the codec and has an internal constructor, while SIPSorcery's public
    /// constructors also set the format ID, clock rate and channel count.
    /// </summary>
    internal AudioFormat(AudioCodecsEnum codec) => Codec = codec;

    public AudioCodecsEnum Codec { get; }
}

public class EncodedAudioFrame
{
    public EncodedAudioFrame(int index, AudioFormat audioFormat, uint durationMilliSeconds, byte[] encodedAudio)
        => (AudioFormat, EncodedAudio) = (audioFormat, encodedAudio);

    public AudioFormat AudioFormat { get; }

    public byte[] EncodedAudio { get; }
}

public delegate void EncodedSampleDelegate(uint durationRtpUnits, byte[] sample);

public delegate void RawAudioSampleDelegate(AudioSamplingRatesEnum samplingRate, uint durationMilliseconds, short[] sample);

public delegate void SourceErrorDelegate(string errorMessage);

public interface IAudioSource
{
    event EncodedSampleDelegate? OnAudioSourceEncodedSample;
    event Action<EncodedAudioFrame>? OnAudioSourceEncodedFrameReady;
    event RawAudioSampleDelegate? OnAudioSourceRawSample;
    event SourceErrorDelegate? OnAudioSourceError;

    Task PauseAudio();
    Task ResumeAudio();
    Task StartAudio();
    Task CloseAudio();
    List<AudioFormat> GetAudioSourceFormats();
    void SetAudioSourceFormat(AudioFormat audioFormat);
    void RestrictFormats(Func<AudioFormat, bool> filter);
    void ExternalAudioSourceRawSample(AudioSamplingRatesEnum samplingRate, uint durationMilliseconds, short[] sample);
    bool HasEncodedAudioSubscribers();
    bool IsAudioSourcePaused();
}

public interface IAudioSink
{
    event SourceErrorDelegate? OnAudioSinkError;

    List<AudioFormat> GetAudioSinkFormats();
    void SetAudioSinkFormat(AudioFormat audioFormat);
    void GotAudioRtp(System.Net.IPEndPoint remoteEndPoint, uint ssrc, uint seqnum, uint timestamp, int payloadID, bool marker, byte[] payload);
    void GotEncodedMediaFrame(EncodedAudioFrame encodedMediaFrame);
    void RestrictFormats(Func<AudioFormat, bool> filter);
    Task PauseAudioSink();
    Task ResumeAudioSink();
    Task StartAudioSink();
    Task CloseAudioSink();
}
