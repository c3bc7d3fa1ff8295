/*
 * Runs a local conference bridge at 8 kHz in 20 ms frames. The constructor starts the microphone,
 * the speaker and a periodic timer. On each tick the mixer takes one microphone frame and one
 * received frame per call, passes the received audio through that call's text decoder, then writes
 * one mix to the speaker and a separate mix to each call's outgoing source. Calls are added with
 * CreateSession and held in a dictionary guarded by _sync, together with the private-call choice,
 * the text transmission queue and the hold music state. Queued text messages are modulated to
 * samples up front and sent one at a time, a frame per tick, in place of normal audio for their
 * recipients. An optional room port per call exchanges frames with the mix.
 */
using System.Collections.Concurrent;
using NAudio.Wave;
using System.Linq;
using SIPSorcery.Media;
using System.Net;
using SIPSorceryMedia.Abstractions;

namespace SoldeRio;

internal sealed class ConferenceAudioMixer : IDisposable
{
    private const int SampleRate = 8000;
    private const int FrameMilliseconds = 20;
    /// <summary>
    /// 8000 × 20 / 1000 = 160 samples per frame; NormalizeFrame forces every buffer passing through
    /// the mix to this length.
    /// </summary>
    private const int SamplesPerFrame = SampleRate * FrameMilliseconds / 1000;

    /// <summary>
    /// _sync guards the channel map, the private session, the text queues, the duplicate filter,
    /// the hold music state and the per-channel flags; the events are raised after it is released.
    /// </summary>
    private readonly object _sync = new();
    private readonly object _mixGate = new();
    private readonly Dictionary<VoIPMediaSession, MixerChannel> _channels = [];
    private readonly Queue<OutgoingTextTransmission> _textTransmissionQueue = [];
    /// <summary>
    /// Together with _receivedMessageOrder, this remembers the most recent 100 decoded message ids;
    /// the queue gives the order in which ids leave the set.
    /// </summary>
    private readonly HashSet<Guid> _receivedMessageIds = [];
    private readonly Queue<Guid> _receivedMessageOrder = [];
    /// <summary>
    /// Written on the capture callback and drained by the mix tick, hence the concurrent queue.
    /// </summary>
    private readonly ConcurrentQueue<short[]> _microphoneFrames = [];
    private readonly WaveIn _microphone;
    private readonly WaveOut _speaker;
    private readonly BufferedWaveProvider _speakerBuffer;
    private readonly System.Threading.Timer _mixTimer;
    /// <summary>
    /// When set, local audio goes only to and comes only from this call, while the other calls keep
    /// hearing each other.
    /// </summary>
    private VoIPMediaSession? _privateSession;
    /// <summary>
    /// The transmission being played out frame by frame; later ones wait in _textTransmissionQueue
    /// until this one completes.
    /// </summary>
    private OutgoingTextTransmission? _activeTextTransmission;
    private bool _manualTextMode;
    private short[]? _holdMusic;
    private int _holdMusicPosition;
    private bool _disposed;

    public event Action<AcousticTextReceived>? TextMessageReceived;
    public event Action<AcousticTextMessage>? TextMessageTransmissionCompleted;
    public event Action<VoIPMediaSession, string>? TextCapabilityDetected;
    public int ChannelCount { get { lock (_sync) return _channels.Count; } }
    /// <summary>
    /// A channel counts once its flag is set, either by SetTextCapability or by any message or
    /// probe decoded from that call.
    /// </summary>
    public int TextCapableChannelCount { get { lock (_sync) return _channels.Values.Count(channel => channel.SupportsAcousticText); } }

    public void SetTextCapability(VoIPMediaSession session, bool supported)
    {
        lock (_sync) if (_channels.TryGetValue(session, out var channel)) channel.SupportsAcousticText = supported;
    }
    public bool SupportsAcousticText(VoIPMediaSession session) { lock (_sync) return _channels.TryGetValue(session, out var channel) && channel.SupportsAcousticText; }
    /// <summary>
    /// Relaying needs manual text mode, no private call, a known source call and at least one other
    /// call to receive the message.
    /// </summary>
    public bool CanRelayFrom(VoIPMediaSession sourceSession) { lock (_sync) return _manualTextMode && _privateSession is null && _channels.ContainsKey(sourceSession) && _channels.Keys.Any(session => !ReferenceEquals(session, sourceSession)); }
    public bool QueueControlMessage(AcousticTextMessage message, VoIPMediaSession recipient)
    {
        // Modulation runs before the lock is taken, so the lock is not held while the samples are
        // built.
        var samples = AcousticTextModem.Modulate(message);
        lock (_sync)
        {
            // Refused for unknown calls, calls not marked as text capable, and, during a private
            // call, any call other than the private one.
            if (!_channels.TryGetValue(recipient, out var channel) || !channel.SupportsAcousticText || (_privateSession is not null && _privateSession != recipient)) return false;
            _textTransmissionQueue.Enqueue(new(message, samples, [recipient], false));
            return true;
        }
    }
    /// <summary>
    /// An empty array counts as no music, and each change restarts playback from the first sample.
    /// </summary>
    public void SetHoldMusic(short[]? samples) { lock (_sync) { _holdMusic = samples is { Length: > 0 } ? samples : null; _holdMusicPosition = 0; } }
    /// <summary>
    /// Wraps around the clip as needed: with a 100-sample clip at position 50, a frame takes
    /// samples 50–99, then 0–99, then 0–9, and leaves the position at 10.
    /// </summary>
    private short[]? TakeHoldMusicFrame() { lock (_sync) { var music = _holdMusic; if (music is null) return null; var frame = new short[SamplesPerFrame]; for (var i = 0; i < frame.Length; i++) { frame[i] = music[_holdMusicPosition]; _holdMusicPosition = (_holdMusicPosition + 1) % music.Length; } return frame; } }
    public bool QueueCapabilityProbe(VoIPMediaSession recipient)
    {
        var samples = AcousticTextModem.ModulateCapabilityProbe();
        lock (_sync)
        {
            if (!_channels.TryGetValue(recipient, out var channel)) return false;
            // Setting this before the probe is queued means a probe that later arrives from this
            // call is not answered with another probe.
            channel.CapabilityProbeSent = true;
            _textTransmissionQueue.Enqueue(new(AcousticTextModem.CreateCapabilityProbe(), samples, [recipient], true));
            return true;
        }
    }
    public void SetManualTextMode(bool enabled) { lock (_sync) _manualTextMode = enabled; }

    public ConferenceAudioMixer(int microphoneDeviceIndex, int speakerDeviceIndex)
    {
        var format = new WaveFormat(SampleRate, 16, 1);
        // When the speaker falls behind, excess samples are dropped instead of growing the delay
        // without limit.
        _speakerBuffer = new BufferedWaveProvider(format) { DiscardOnBufferOverflow = true };
        _speaker = new WaveOut { DeviceNumber = speakerDeviceIndex };
        _speaker.Init(_speakerBuffer);
        _speaker.Play();

        // With 20 ms buffers of 16-bit mono audio, each capture callback normally delivers 320
        // bytes, which is one 160-sample frame.
        _microphone = new WaveIn { DeviceNumber = microphoneDeviceIndex, WaveFormat = format, BufferMilliseconds = FrameMilliseconds, NumberOfBuffers = 3 };
        _microphone.DataAvailable += Microphone_DataAvailable;
        _microphone.StartRecording();
        // The first tick fires after 20 ms and then every 20 ms on pool threads; MixFrameSafe
        // serializes overlapping ticks.
        _mixTimer = new System.Threading.Timer(_ => MixFrameSafe(), null, TimeSpan.FromMilliseconds(FrameMilliseconds), TimeSpan.FromMilliseconds(FrameMilliseconds));
    }

    /// <summary>
    /// Registers a call's channel at once, but the call carries no audio until format negotiation
    /// has set a format on both its source and its sink.
    /// </summary>
    public VoIPMediaSession CreateSession(string label, bool plainSdp = false)
    {
        var source = new MixerAudioSource();
        // Both ends offer only PCMA, which matches the A-law encoding done in MixerAudioSource.
        source.RestrictFormats(f => f.Codec == AudioCodecsEnum.PCMA);
        var sink = new MixerAudioSink();
        sink.RestrictFormats(f => f.Codec == AudioCodecsEnum.PCMA);
        var mediaSession = new SoldeRioVoIPMediaSession(
            new MediaEndPoints { AudioSource = source, AudioSink = sink }, plainSdp)
        {
            AcceptRtpFromAny = true
        };
        mediaSession.OnAudioFormatsNegotiated += formats =>
        {
            // The first negotiated format is used for both directions.
            var format = formats.First();
            source.SetAudioSourceFormat(format);
            sink.SetAudioSinkFormat(format);
        };
        var channel = new MixerChannel(label, source, sink, mediaSession);
        // Decoded messages are tied back to this channel, so that events can report its label and
        // session.
        channel.Decoder.MessageReceived += message => HandleDecodedMessage(channel, message);
        lock (_sync) _channels[mediaSession] = channel;
        return mediaSession;
    }

    /// <summary>
    /// Returns false when manual mode is off or no recipient is left; it does not check whether the
    /// recipients support text.
    /// </summary>
    public bool QueueTextMessage(AcousticTextMessage message, VoIPMediaSession? excludedSession = null)
    {
        var samples = AcousticTextModem.Modulate(message);
        lock (_sync)
        {
            if (!_manualTextMode) return false;
            // During a private call only that call may receive, and only if it is still registered
            // and not excluded; otherwise every call except excludedSession receives.
            var recipients = _privateSession is not null
                ? (!ReferenceEquals(_privateSession, excludedSession) && _channels.ContainsKey(_privateSession) ? new HashSet<VoIPMediaSession> { _privateSession } : [])
                : _channels.Keys.Where(session => !ReferenceEquals(session, excludedSession)).ToHashSet();
            if (recipients.Count == 0) return false;
            _textTransmissionQueue.Enqueue(new(message, samples, recipients, false));
            return true;
        }
    }

    /// <summary>
    /// A null session is ignored, and removing the private call also ends private mode.
    /// </summary>
    public void RemoveSession(VoIPMediaSession? session)
    {
        if (session is null) return;
        MixerChannel? removed = null;
        lock (_sync)
        {
            if (_privateSession == session) _privateSession = null;
            if (_channels.Remove(session, out var channel)) removed = channel;
        }
        // Closing happens after the lock is released; Close only pauses the source, so frames from
        // a tick already in progress are dropped.
        removed?.Source.Close();
    }

    public void AttachRoomPort(VoIPMediaSession session, IRoomAudioPort port)
    {
        lock (_sync)
            if (_channels.TryGetValue(session, out var channel))
                channel.RoomPort = port;
    }

    public void SetPrivateSession(VoIPMediaSession? session)
    {
        lock (_sync) _privateSession = session;
        AppLog.Write("AUDIO-MIXER", session is null ? "Privater Audioraum beendet; lokales Audio ist wieder in der Konferenz." : "Privater Audioraum aktiviert; Konferenzteilnehmer sprechen parallel weiter.");
    }

    private void Microphone_DataAvailable(object? sender, WaveInEventArgs e)
    {
        // An odd trailing byte is not copied, because the division rounds down.
        var frame = new short[e.BytesRecorded / 2];
        Buffer.BlockCopy(e.Buffer, 0, frame, 0, e.BytesRecorded);
        _microphoneFrames.Enqueue(NormalizeFrame(frame));
        // Keeps only the newest four frames (about 80 ms), so capture that runs ahead of the timer
        // cannot build up delay.
        while (_microphoneFrames.Count > 4 && _microphoneFrames.TryDequeue(out _)) { }
    }

    private void MixFrameSafe()
    {
        // A tick that fires while the previous mix still runs waits for it, so two ticks never use
        // the decoders and queues at once.
        lock (_mixGate)
        {
            try { MixFrame(); }
            catch (Exception ex) { AppLog.WriteException("AUDIO-MIXER", ex); }
        }
    }

    /// <summary>
    /// Builds one 20 ms frame. It reads a snapshot of the shared state, decodes each call,
    /// exchanges frames with room ports, picks the text frame, then writes the speaker and per-call
    /// mixes before raising the completion event.
    /// </summary>
    private void MixFrame()
    {
        if (_disposed) return;
        // When no microphone frame is ready, silence is used, so ticks never wait for capture.
        var localSamples = _microphoneFrames.TryDequeue(out var localFrame) ? NormalizeFrame(localFrame) : new short[SamplesPerFrame];
        MixerChannel[] channels;
        VoIPMediaSession? privateSession;
        lock (_sync)
        {
            // A copy is taken so that the rest of the tick runs without the lock; a call removed
            // during the tick is still mixed this once.
            channels = [.. _channels.Values];
            privateSession = _privateSession;
        }
        if (channels.Length == 0) return;

        var normalized = new Dictionary<MixerChannel, short[]>();
        foreach (var channel in channels)
        {
            var remote = channel.Sink.TryTakeFrame(out var received)
                ? NormalizeFrame(received) : new short[SamplesPerFrame];
            // When the decoder reports that this frame was text, silence takes its place, so the
            // modem tones are not forwarded to other calls or the speaker.
            var consumedText = channel.Decoder.Process(remote);
            normalized[channel] = consumedText ? new short[SamplesPerFrame] : remote;
        }

        var roomFrames = new Dictionary<MixerChannel, short[]>();
        foreach (var channel in channels)
        {
            // Calls with a room port send their cleaned frame to the room and receive the room's
            // frame back for their own mix.
            if (channel.RoomPort is not { } port) continue;
            port.SubmitPhoneFrame(normalized[channel]);
            roomFrames[channel] = NormalizeFrame(port.TakeRoomFrame());
        }
        var roomBridged = roomFrames.Count > 0;

        short[]? textFrame = null;
        var textTransmissionComplete = false;
        OutgoingTextTransmission? transmission;
        lock (_sync)
        {
            // The next queued transmission starts only after the current one has sent its last
            // frame, so messages never overlap.
            if (_activeTextTransmission is null && _textTransmissionQueue.Count > 0) _activeTextTransmission = _textTransmissionQueue.Dequeue();
            transmission = _activeTextTransmission;
            if (transmission is not null)
            {
                textFrame = transmission.TakeFrame(SamplesPerFrame);
                // The frame that empties the transmission is zero-padded by TakeFrame and still
                // sent on this tick.
                if (transmission.IsComplete)
                {
                    _activeTextTransmission = null;
                    textTransmissionComplete = true;
                }
            }
        }

        var privateChannel = privateSession is null ? null : channels.FirstOrDefault(channel => channel.Session == privateSession);
        var capabilityProbe = transmission?.IsCapabilityProbe == true;
        // Hold music plays only in a private call with exactly two calls present, so the single
        // call left outside hears it.
        var holdMusic = privateChannel is not null && channels.Length == 2 ? TakeHoldMusicFrame() : null;
        // The speaker is silent while a text message (not a probe) is being sent, or when a room
        // is bridged and there is no private call; a private call hears only the private caller,
        // and otherwise all calls are mixed.
        var speakerFrame = textFrame is not null && !capabilityProbe
            ? new short[SamplesPerFrame]
            : privateChannel is null
                ? roomBridged ? new short[SamplesPerFrame] : Mix(normalized.Values)
                : Mix([normalized[privateChannel]]);
        var speakerBytes = new byte[speakerFrame.Length * 2];
        Buffer.BlockCopy(speakerFrame, 0, speakerBytes, 0, speakerBytes.Length);
        _speakerBuffer.AddSamples(speakerBytes, 0, speakerBytes.Length);

        foreach (var recipient in channels)
        {
            // Text recipients get the text frame; while a text message (not a probe) is sent,
            // every other call gets silence. The private call hears only the microphone. The
            // others hear the microphone (only when nothing is private or bridged), every other
            // call except the private call and except pairs where both sides have room ports,
            // their own room frame, and hold music.
            var mixed = textFrame is not null && transmission is not null && transmission.Recipients.Contains(recipient.Session)
                ? textFrame
                : textFrame is not null && !capabilityProbe
                ? new short[SamplesPerFrame]
                : Mix(recipient == privateChannel
                    ? [localSamples]
                    : (privateChannel is null && !roomBridged ? new[] { localSamples } : [])
                        .Concat(normalized.Where(pair => pair.Key != recipient && pair.Key != privateChannel && (!roomFrames.ContainsKey(recipient) || !roomFrames.ContainsKey(pair.Key))).Select(pair => pair.Value))
                        .Concat(roomFrames.TryGetValue(recipient, out var roomFrame) ? [roomFrame] : [])
                        .Concat(holdMusic is not null ? [holdMusic] : []));
            recipient.Source.ExternalAudioSourceRawSample(AudioSamplingRatesEnum.Rate8KHz, FrameMilliseconds, mixed);
        }
        // Raised only after the last frame has been handed to the sources, and never for
        // capability probes.
        if (textTransmissionComplete && transmission is { IsCapabilityProbe: false }) TextMessageTransmissionCompleted?.Invoke(transmission.Message);
    }

    private void HandleDecodedMessage(MixerChannel channel, AcousticTextMessage message)
    {
        // Any decoded message or probe marks the call as text capable.
        MarkTextCapabilityDetected(channel);
        if (AcousticTextModem.IsCapabilityProbe(message))
        {
            AppLog.Write("AUDIO-MIXER-CAPABILITY", channel.Label + ": gültige leise SoldeRio-Kennung empfangen.");
            bool shouldAnswer;
            // Each side answers a probe only if it has not sent one itself, so one exchange ends
            // after a single reply.
            lock (_sync) shouldAnswer = !channel.CapabilityProbeSent;
            if (shouldAnswer) QueueCapabilityProbe(channel.Session);
            return;
        }
        lock (_sync)
        {
            // A repeated id within the remembered window is dropped silently; probes never enter
            // this filter.
            if (!_receivedMessageIds.Add(message.Id)) return;
            _receivedMessageOrder.Enqueue(message.Id);
            while (_receivedMessageOrder.Count > 100) _receivedMessageIds.Remove(_receivedMessageOrder.Dequeue());
        }
        TextMessageReceived?.Invoke(new(message, channel.Label, channel.Session));
    }

    private void MarkTextCapabilityDetected(MixerChannel channel)
    {
        bool changed;
        lock (_sync)
        {
            changed = !channel.SupportsAcousticText;
            channel.SupportsAcousticText = true;
        }
        // Raised only on the change from unsupported to supported, outside the lock.
        if (changed) TextCapabilityDetected?.Invoke(channel.Session, channel.Label);
    }

    /// <summary>
    /// Averages the sources: frames holding 1000 and 3000 at one sample index give 2000 there. With
    /// no sources the result is silence.
    /// </summary>
    private static short[] Mix(IEnumerable<short[]> sources)
    {
        var materialized = sources.ToArray();
        var output = new short[SamplesPerFrame];
        if (materialized.Length == 0) return output;
        var gain = 1.0 / Math.Max(1, materialized.Length);
        for (var sample = 0; sample < output.Length; sample++)
        {
            double sum = 0;
            foreach (var source in materialized) sum += source[sample] * gain;
            // The cast to int truncates toward zero before the value is clamped to the short
            // range.
            output[sample] = (short)Math.Clamp((int)sum, short.MinValue, short.MaxValue);
        }
        return output;
    }

    /// <summary>
    /// Returns the input itself when it already has 160 samples; otherwise it returns a copy
    /// truncated or zero-padded to 160.
    /// </summary>
    private static short[] NormalizeFrame(short[] input)
    {
        if (input.Length == SamplesPerFrame) return input;
        var output = new short[SamplesPerFrame];
        Array.Copy(input, output, Math.Min(input.Length, output.Length));
        return output;
    }

    /// <summary>
    /// Disposal is one-way. The timer is stopped first and MixFrame returns early once _disposed is
    /// set; then the devices are stopped, and under the lock every source is closed and all queued
    /// text is dropped.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _mixTimer.Dispose();
        _microphone.StopRecording();
        _microphone.Dispose();
        _speaker.Stop();
        _speaker.Dispose();
        lock (_sync)
        {
            foreach (var channel in _channels.Values) channel.Source.Close();
            _channels.Clear();
            _textTransmissionQueue.Clear();
            _activeTextTransmission = null;
        }
    }

    /// <summary>
    /// Per-call state. The flags and RoomPort are changed under the mixer's _sync lock, while Sink
    /// and Decoder are used only by the mix tick.
    /// </summary>
    private sealed class MixerChannel(string label, MixerAudioSource source, MixerAudioSink sink, VoIPMediaSession session)
    {
        public string Label { get; } = label;
        public MixerAudioSource Source { get; } = source;
        public MixerAudioSink Sink { get; } = sink;
        public VoIPMediaSession Session { get; } = session;
        public AcousticTextDecoder Decoder { get; } = new();
        public bool SupportsAcousticText { get; set; }
        public bool CapabilityProbeSent { get; set; }
        public IRoomAudioPort? RoomPort { get; set; }
    }

    /// <summary>
    /// Changes each offer and answer this session builds: plain sessions get a minimal SDP, and all
    /// others announce the acoustic text capability.
    /// </summary>
    private sealed class SoldeRioVoIPMediaSession : VoIPMediaSession
    {
        private readonly bool _plainSdp;

        private const string ToolAttribute = "a=tool:SoldeRio-AcousticText/1";
        private const string CapabilityAttribute = "a=x-solderio-acoustic-text:1";
        private const string PtimeAttribute = "a=ptime:20";

        public SoldeRioVoIPMediaSession(MediaEndPoints mediaEndPoints, bool plainSdp)
            : base(mediaEndPoints)
        {
            _plainSdp = plainSdp;
        }

        public override SIPSorcery.Net.SDP? CreateOffer(IPAddress? connectionAddress)
        {
            return Finish(base.CreateOffer(connectionAddress));
        }

        public override SIPSorcery.Net.SDP? CreateAnswer(IPAddress? connectionAddress)
        {
            return Finish(base.CreateAnswer(connectionAddress));
        }

        private SIPSorcery.Net.SDP? Finish(SIPSorcery.Net.SDP? sdp)
        {
            return _plainSdp ? MakePlain(sdp) : AddCapabilityAttributes(sdp);
        }

        /// <summary>
        /// Replaces the username and session name, uses the connection address as the origin
        /// address when there is one, and for each media section removes the media id and SSRC
        /// attributes and adds a 20 ms packet time once.
        /// </summary>
        private static SIPSorcery.Net.SDP? MakePlain(SIPSorcery.Net.SDP? sdp)
        {
            if (sdp is null)
                return sdp;

            sdp.Username = "SoldeRio";
            sdp.SessionName = "SoldeRio";
            var audioConnectionAddress = sdp.Connection?.ConnectionAddress;
            if (!string.IsNullOrWhiteSpace(audioConnectionAddress))
                sdp.AddressOrHost = audioConnectionAddress;

            foreach (var media in sdp.Media)
            {
                media.MediaID = null;
                media.SsrcAttributes.Clear();
                // The case-insensitive check keeps repeated offers or answers from adding the
                // attribute twice.
                if (!media.ExtraMediaAttributes.Contains(PtimeAttribute, StringComparer.OrdinalIgnoreCase))
                    media.ExtraMediaAttributes.Add(PtimeAttribute);
            }

            return sdp;
        }

        /// <summary>
        /// Adds the two session attributes once each, even when the same description passes through
        /// here more than once.
        /// </summary>
        private static SIPSorcery.Net.SDP? AddCapabilityAttributes(SIPSorcery.Net.SDP? sdp)
        {
            if (sdp is null)
                return sdp;

            if (!sdp.ExtraSessionAttributes.Contains(ToolAttribute, StringComparer.OrdinalIgnoreCase))
                sdp.ExtraSessionAttributes.Add(ToolAttribute);

            if (!sdp.ExtraSessionAttributes.Contains(CapabilityAttribute, StringComparer.OrdinalIgnoreCase))
                sdp.ExtraSessionAttributes.Add(CapabilityAttribute);

            return sdp;
        }
    }

    /// <summary>
    /// Plays one modulated message in fixed-size pieces and tracks how far playback has got.
    /// </summary>
    private sealed class OutgoingTextTransmission(AcousticTextMessage message, short[] samples, HashSet<VoIPMediaSession> recipients, bool isCapabilityProbe)
    {
        private readonly short[] _samples = samples;
        private int _sampleOffset;

        public AcousticTextMessage Message { get; } = message;
        public HashSet<VoIPMediaSession> Recipients { get; } = recipients;
        public bool IsCapabilityProbe { get; } = isCapabilityProbe;
        public bool IsComplete => _sampleOffset >= _samples.Length;

        /// <summary>
        /// Copies the next samples and zero-pads the rest: 400 samples give frames of 160, 160 and
        /// 80 plus 80 zeros, and IsComplete becomes true after the third. An empty message
        /// completes after one frame of silence.
        /// </summary>
        public short[] TakeFrame(int sampleCount)
        {
            var frame = new short[sampleCount];
            var count = Math.Min(sampleCount, _samples.Length - _sampleOffset);
            if (count > 0)
            {
                Array.Copy(_samples, _sampleOffset, frame, 0, count);
                _sampleOffset += count;
            }
            return frame;
        }
    }

    /// <summary>
    /// Outgoing audio for one call. The mix tick pushes 160-sample frames into it, and it encodes
    /// them to one A-law byte per sample for the media session.
    /// </summary>
    private sealed class MixerAudioSource : IAudioSource
    {
        private readonly AudioEncoder _encoder = new(includeOpus: false, forceNoAudioEncoding: false);
        private List<AudioFormat> _formats;
        private AudioFormat? _selectedFormat;
        private bool _paused;

        public event EncodedSampleDelegate? OnAudioSourceEncodedSample;
        public event Action<EncodedAudioFrame>? OnAudioSourceEncodedFrameReady;
        public event RawAudioSampleDelegate? OnAudioSourceRawSample;
        public event SourceErrorDelegate? OnAudioSourceError;

        public MixerAudioSource()
        {
            _formats = [.. _encoder.SupportedFormats];
        }

        public List<AudioFormat> GetAudioSourceFormats() => [.. _formats];

        public void RestrictFormats(Func<AudioFormat, bool> filter)
        {
            _formats = _formats.Where(filter).ToList();
        }

        public void SetAudioSourceFormat(AudioFormat audioFormat) => _selectedFormat = audioFormat;

        public bool HasEncodedAudioSubscribers()
            => OnAudioSourceEncodedSample is not null || OnAudioSourceEncodedFrameReady is not null;

        public bool IsAudioSourcePaused() => _paused;

        public Task StartAudio()
        {
            _paused = false;
            return Task.CompletedTask;
        }

        public Task PauseAudio()
        {
            _paused = true;
            return Task.CompletedTask;
        }

        public Task ResumeAudio()
        {
            _paused = false;
            return Task.CompletedTask;
        }

        public Task CloseAudio()
        {
            _paused = true;
            return Task.CompletedTask;
        }

        public void Close() => _paused = true;

        /// <summary>
        /// Frames are dropped while paused or closed, and before a format has been negotiated.
        /// </summary>
        public void ExternalAudioSourceRawSample(AudioSamplingRatesEnum samplingRate, uint durationMilliseconds, short[] sample)
        {
            if (_paused || _selectedFormat is not { } format)
                return;

            try
            {
                var encoded = new byte[sample.Length];
                for (var index = 0; index < sample.Length; index++)
                    encoded[index] = LinearToALaw(sample[index]);
                // Listeners get the raw samples first; encoded listeners then take priority over
                // frame listeners, so only one of those two events fires.
                OnAudioSourceRawSample?.Invoke(samplingRate, durationMilliseconds, sample);
                if (OnAudioSourceEncodedSample is not null)
                    OnAudioSourceEncodedSample((uint)encoded.Length, encoded);
                else
                    OnAudioSourceEncodedFrameReady?.Invoke(new(0, format, durationMilliseconds, encoded));
            }
            catch (Exception ex)
            {
                // Encoding failures are reported through the error event instead of thrown back
                // into the mix tick.
                OnAudioSourceError?.Invoke(ex.Message);
            }
        }

        /// <summary>
        /// Takes the sign, uses the magnitude clamped at 0x7F7B, and packs a 3-bit exponent with a
        /// 4-bit mantissa. For 1000 the exponent scan stops at 0x200, giving exponent 2 and
        /// mantissa (1000 &gt;&gt; 5) &amp; 15 = 15, so 0x2F before the final XOR.
        /// </summary>
        private static byte LinearToALaw(short pcm)
        {
            var sample = (int)pcm;
            var sign = (sample & 0x8000) >> 8;
            if (sign != 0) sample = -sample;
            sample = Math.Min(sample, 0x7F7B);
            if (sample >= 256)
            {
                var exponent = 7;
                // Moves the mask down from 0x4000 until it hits the highest set bit; values of 256
                // or more always stop at an exponent of 1 or higher.
                for (var mask = 0x4000; (sample & mask) == 0 && exponent > 0; exponent--, mask >>= 1) { }
                var mantissa = (sample >> (exponent + 3)) & 0x0F;
                return (byte)((sign | (exponent << 4) | mantissa) ^ 0xD5);
            }
            // Magnitudes below 256 use exponent 0 and keep bits 4–7 as the mantissa.
            return (byte)((sign | (sample >> 4)) ^ 0xD5);
        }
    }

    /// <summary>
    /// Incoming audio for one call. Received payloads are decoded to PCM frames and queued until
    /// the mix tick takes one per tick.
    /// </summary>
    private sealed class MixerAudioSink : IAudioSink
    {
        private readonly AudioEncoder _encoder = new(includeOpus: false, forceNoAudioEncoding: false);
        private readonly ConcurrentQueue<short[]> _frames = [];
        private List<AudioFormat> _formats;
        private AudioFormat? _selectedFormat;

        public event SourceErrorDelegate? OnAudioSinkError;

        public MixerAudioSink()
        {
            _formats = [.. _encoder.SupportedFormats];
        }

        public List<AudioFormat> GetAudioSinkFormats() => [.. _formats];

        public void RestrictFormats(Func<AudioFormat, bool> filter)
        {
            _formats = _formats.Where(filter).ToList();
        }

        public void SetAudioSinkFormat(AudioFormat audioFormat) => _selectedFormat = audioFormat;

        public void GotAudioRtp(IPEndPoint remoteEndPoint, uint ssrc, uint seqnum, uint timestamp, int payloadID, bool marker, byte[] payload)
        {
            // RTP payloads are decoded with the negotiated format and dropped if none is set yet,
            // while encoded frames carry their own format.
            DecodeAndQueue(payload, _selectedFormat);
        }

        public void GotEncodedMediaFrame(EncodedAudioFrame encodedMediaFrame)
        {
            DecodeAndQueue(encodedMediaFrame.EncodedAudio, encodedMediaFrame.AudioFormat);
        }

        private void DecodeAndQueue(byte[] encodedAudio, AudioFormat? format)
        {
            if (format is not { } selectedFormat)
                return;
            try
            {
                _frames.Enqueue(_encoder.DecodeAudio(encodedAudio, selectedFormat));
                // Keeps at most six frames and drops the oldest, which limits the delay when
                // packets arrive faster than the ticks.
                while (_frames.Count > 6 && _frames.TryDequeue(out _)) { }
            }
            catch (Exception ex) { OnAudioSinkError?.Invoke(ex.Message); }
        }
        /// <summary>
        /// Fails when nothing has arrived since the last tick; the mixer then uses silence for this
        /// call.
        /// </summary>
        public bool TryTakeFrame(out short[] frame) => _frames.TryDequeue(out frame!);
        public Task StartAudioSink() => Task.CompletedTask;
        public Task PauseAudioSink() => Task.CompletedTask;
        public Task ResumeAudioSink() => Task.CompletedTask;
        /// <summary>
        /// Closing drops every queued frame.
        /// </summary>
        public Task CloseAudioSink() { while (_frames.TryDequeue(out _)) { } return Task.CompletedTask; }
    }
}
