/*
 * Turns a short chat message into 8 kHz PCM audio made of two-tone bits that survive A-law (PCMA)
 * coding, and turns such audio back into a message. Modulate builds a binary frame (version, type,
 * 16-byte id, lengths, UTF-8 sender and text, CRC-32) and sends each bit as eight samples of a
 * 1000 or 2000 Hz sine, after a preamble and a sync word. AcousticTextDecoder takes sample chunks
 * of any size and keeps a sample counter and an eight-sample ring between calls. It searches for
 * the sync word at all eight bit alignments, then collects bytes and passes the finished frame to
 * TryDecodeFrame, which checks lengths, CRC and UTF-8 before MessageReceived is raised.
 * RunSelfTest runs both sides through an A-law round trip, and a quieter capability probe uses the
 * same path with a fixed message that carries no identity.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NAudio.Codecs;

namespace SoldeRio;

/// <summary>
/// Chat message transferred inside the voice stream.
/// </summary>
internal sealed record AcousticTextMessage(Guid Id, string Sender, string Text);

/// <summary>
/// PCMA-compatible modem for a short text message. Every data bit is eight samples of one pure
/// tone. A zero symbol uses 1000 Hz, a one symbol 2000 Hz. A frame consists of a 0x55 preamble,
/// a 64-bit sync word and the CRC-protected message, enclosed by 80 ms of silence on each side.
/// </summary>
internal static class AcousticTextModem
{
    /// <summary>
    /// Together these give 1000 bits per second; at 8000 Hz the 1000 Hz zero tone makes exactly one
    /// cycle per bit and the 2000 Hz one tone two cycles, which the decoder's eight-sample
    /// correlation relies on.
    /// </summary>
    public const int SampleRate = 8000;
    public const int SamplesPerBit = 8;
    /// <summary>
    /// Sender length is stored in one frame byte and text length in a two-byte field; Modulate and
    /// the decoder both enforce these limits.
    /// </summary>
    public const int MaximumSenderBytes = 63;
    public const int MaximumTextBytes = 255;

    internal const byte ProtocolVersion = 1;
    internal const byte TextMessageType = 1;
    /// <summary>
    /// Sent most significant byte first after the preamble; the decoder compares the last 64 bits
    /// of each phase against this value.
    /// </summary>
    internal const ulong SyncWord = 0xD391_C57A_6E2B_8F04;

    private const int Amplitude = 9000;
    private const int CapabilityAmplitude = 1800;
    private const string CapabilitySender = "\u0002SoldeRio";
    private const string CapabilityText = "capability-v1";
    internal const double ZeroFrequency = 1000d;
    internal const double OneFrequency = 2000d;

    /// <summary>
    /// Counts UTF-8 bytes, which the limits apply to, not characters; "äöü" is 6 bytes.
    /// </summary>
    public static int GetTextByteCount(string text) => Encoding.UTF8.GetByteCount(text);

    /// <summary>
    /// Capability packet with no local identity or user text.
    /// </summary>
    public static AcousticTextMessage CreateCapabilityProbe() =>
        new(Guid.Empty, CapabilitySender, CapabilityText);

    /// <summary>
    /// Compares all three fields by value, so only the exact probe counts; any other Id, sender or
    /// text is a normal message.
    /// </summary>
    public static bool IsCapabilityProbe(AcousticTextMessage message) =>
        message.Id == Guid.Empty &&
        message.Sender == CapabilitySender &&
        message.Text == CapabilityText;

    public static short[] ModulateCapabilityProbe() =>
        Modulate(CreateCapabilityProbe(), CapabilityAmplitude);

    /// <summary>
    /// Returns "OK" when every stage passes, otherwise a German text naming the first stage that
    /// failed.
    /// </summary>
    internal static string? RunSelfTest()
    {
        // "123456789" is the standard CRC-32 check input, whose expected result is 0xCBF43926.
        var crc = ComputeCrc32("123456789"u8);
        if (crc != 0xCBF43926) return $"CRC-32-Selbsttest fehlgeschlagen: {crc:X8}";

        var message = new AcousticTextMessage(
            Guid.NewGuid(),
            "Testgerät",
            "SoldeRio-Akustiktest: Grüße äöü ✓");
        var pcm = Modulate(message);
        // The five leading zero samples move the bit windows off multiples of eight: the first bit
        // ends at sample 12, so the decoder has to lock onto phase 5.
        var encodedAndDecoded = new short[pcm.Length + 5]; // Force an arbitrary RTP-like timing skew.
        for (var i = 0; i < pcm.Length; i++)
        {
            // The A-law encode and decode reproduce the quantization loss of a PCMA channel.
            var alaw = ALawEncoder.LinearToALawSample(pcm[i]);
            encodedAndDecoded[i + 5] = ALawDecoder.ALawToLinearSample(alaw);
        }

        AcousticTextMessage? actual = null;
        var decoder = new AcousticTextDecoder();
        decoder.MessageReceived += received => actual = received;
        var offset = 0;
        // The chunk sizes repeat 37, 160, 83, 211, 19, so bit windows and frame bytes straddle
        // Process calls and the state carried between calls is exercised.
        var chunkSizes = new[] { 37, 160, 83, 211, 19 }; // Uneven timestamp/packet boundaries.
        for (var chunkIndex = 0; offset < encodedAndDecoded.Length; chunkIndex++)
        {
            var count = Math.Min(chunkSizes[chunkIndex % chunkSizes.Length], encodedAndDecoded.Length - offset);
            decoder.Process(encodedAndDecoded.AsSpan(offset, count));
            offset += count;
        }

        if (actual is null) return "Der Decoder hat das PCMA-Testsignal nicht erkannt.";
        // Record equality compares Id, Sender and Text by value.
        if (actual != message) return $"Die dekodierte Nachricht weicht ab: {actual}";

        AcousticTextMessage? capability = null;
        var capabilityDecoder = new AcousticTextDecoder();
        capabilityDecoder.MessageReceived += received => capability = received;
        var capabilityPcm = ModulateCapabilityProbe();
        var capabilityPcma = new short[capabilityPcm.Length];
        for (var i = 0; i < capabilityPcm.Length; i++)
        {
            var alaw = ALawEncoder.LinearToALawSample(capabilityPcm[i]);
            capabilityPcma[i] = ALawDecoder.ALawToLinearSample(alaw);
        }

        // The probe goes in unshifted and in one call, so this stage tests the low-amplitude
        // detection threshold.
        capabilityDecoder.Process(capabilityPcma);
        if (capability is null || !IsCapabilityProbe(capability))
            return "Der Decoder hat die leise PCMA-Fähigkeitskennung nicht erkannt.";

        return "OK";
    }

    public static short[] Modulate(AcousticTextMessage message)
    {
        return Modulate(message, Amplitude);
    }

    private static short[] Modulate(AcousticTextMessage message, int amplitude)
    {
        var sender = Encoding.UTF8.GetBytes(message.Sender);
        var text = Encoding.UTF8.GetBytes(message.Text);
        if (sender.Length > MaximumSenderBytes)
            throw new ArgumentException($"Der Absender darf höchstens {MaximumSenderBytes} UTF-8-Bytes lang sein.", nameof(message));
        // Empty text is rejected; the decoder also treats a zero text length as invalid.
        if (text.Length is < 1 or > MaximumTextBytes)
            throw new ArgumentException($"Die Nachricht muss 1 bis {MaximumTextBytes} UTF-8-Bytes lang sein.", nameof(message));

        // The frame is version, type, a 16-byte Id, a sender length byte, a little-endian 16-bit
        // text length, sender bytes from offset 21, the text bytes, then a little-endian CRC-32
        // over everything before it. A 9-byte sender with 5-byte text gives 21 + 9 + 5 + 4 = 39
        // bytes.
        var frame = new byte[1 + 1 + 16 + 1 + 2 + sender.Length + text.Length + 4];
        frame[0] = ProtocolVersion;
        frame[1] = TextMessageType;
        // Guid.TryWriteBytes and new Guid(span) in TryDecodeFrame use the same byte layout, so the
        // Id round-trips.
        message.Id.TryWriteBytes(frame.AsSpan(2, 16));
        frame[18] = (byte)sender.Length;
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(19, 2), (ushort)text.Length);
        sender.CopyTo(frame, 21);
        text.CopyTo(frame, 21 + sender.Length);
        var checksum = ComputeCrc32(frame.AsSpan(0, frame.Length - 4));
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(frame.Length - 4), checksum);

        // 1280 silence samples plus 64 samples per byte for 16 preamble bytes, 8 sync bytes and
        // the frame; the 39-byte example gives 1280 + 63 × 64 = 5312 samples.
        var samples = new List<short>(1280 + (24 + frame.Length) * 64);
        AppendSilence(samples, 80);
        // 0x55 is alternating bits; these 128 bits let the decoder report a carrier, which needs
        // 24 alternations, before the sync word arrives.
        for (var i = 0; i < 16; i++) AppendByte(samples, 0x55, amplitude);
        for (var shift = 56; shift >= 0; shift -= 8) AppendByte(samples, (byte)(SyncWord >> shift), amplitude);
        foreach (var value in frame) AppendByte(samples, value, amplitude);
        AppendSilence(samples, 80);
        return samples.ToArray();
    }

    /// <summary>
    /// Checks in order: at least 25 bytes, version and type, declared lengths against the limits
    /// and the actual length, CRC over all but the last four bytes, then strict UTF-8. Any failure
    /// returns false with message null.
    /// </summary>
    internal static bool TryDecodeFrame(ReadOnlySpan<byte> frame, out AcousticTextMessage? message)
    {
        message = null;
        if (frame.Length < 25 || frame[0] != ProtocolVersion || frame[1] != TextMessageType) return false;
        var senderLength = frame[18];
        var textLength = BinaryPrimitives.ReadUInt16LittleEndian(frame.Slice(19, 2));
        var expectedLength = 1 + 1 + 16 + 1 + 2 + senderLength + textLength + 4;
        if (senderLength > MaximumSenderBytes || textLength == 0 || textLength > MaximumTextBytes) return false;
        if (frame.Length != expectedLength) return false;
        var expectedChecksum = BinaryPrimitives.ReadUInt32LittleEndian(frame.Slice(frame.Length - 4));
        if (expectedChecksum != ComputeCrc32(frame[..^4])) return false;
        try
        {
            // StrictUtf8 throws on malformed byte sequences instead of substituting characters, so
            // such frames are rejected through the catch below.
            var sender = StrictUtf8.GetString(frame.Slice(21, senderLength));
            var text = StrictUtf8.GetString(frame.Slice(21 + senderLength, textLength));
            message = new(new Guid(frame.Slice(2, 16)), sender, text);
            return true;
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reflected CRC-32 (polynomial 0xEDB88320, initial value all ones, final inversion), computed
    /// bit by bit without a table.
    /// </summary>
    internal static uint ComputeCrc32(ReadOnlySpan<byte> data)
    {
        var crc = uint.MaxValue;
        foreach (var value in data)
        {
            crc ^= value;
            for (var bit = 0; bit < 8; bit++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
        }

        return ~crc;
    }

    private static void AppendByte(List<short> samples, byte value, int amplitude)
    {
        // Most significant bit first, matching ConsumeFrameBit, which shifts each bit in from the
        // right.
        for (var bit = 7; bit >= 0; bit--) AppendBit(samples, (value >> bit & 1) != 0, amplitude);
    }

    private static void AppendBit(List<short> samples, bool one, int amplitude)
    {
        var frequency = one ? OneFrequency : ZeroFrequency;
        for (var i = 0; i < SamplesPerBit; i++)
        {
            // The phase restarts for every bit, so each bit begins at sample 0 and covers whole
            // cycles; at amplitude 9000 a zero bit is 0, 6364, 9000, 6364, 0, -6364, -9000, -6364.
            var radians = 2 * Math.PI * frequency * i / SampleRate;
            var sample = (int)Math.Round(Math.Sin(radians) * amplitude);
            samples.Add((short)sample);
        }
    }

    private static void AppendSilence(List<short> samples, int milliseconds)
    {
        // 8000 × 80 / 1000 = 640 samples.
        var count = SampleRate * milliseconds / 1000;
        for (var i = 0; i < count; i++) samples.Add(0);
    }

    /// <summary>
    /// No byte order mark, and throwOnInvalidBytes is set so that invalid input raises
    /// DecoderFallbackException.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
}

/// <summary>
/// Stateful real-time decoder. Until a sync word is found, each of the eight sample phases is
/// evaluated as a possible bit boundary; the phase that matches the sync word then decodes the
/// frame. Process reports whether a frame or a carrier is currently being received.
/// </summary>
internal sealed class AcousticTextDecoder
{
    /// <summary>
    /// Raised synchronously inside Process, once for each frame that passes TryDecodeFrame.
    /// </summary>
    public event Action<AcousticTextMessage>? MessageReceived;
    private const int PhaseCount = 8;
    private const double MinimumToneEnergy = 2.5e7;
    private const double MinimumDominance = 2.2;

    /// <summary>
    /// One sync-search state per bit alignment: phase p treats samples p..p+7, p+8..p+15 and so on
    /// as bit windows.
    /// </summary>
    private readonly PhaseState[] _phases = Enumerable.Range(0, PhaseCount).Select(static _ => new PhaseState()).ToArray();
    /// <summary>
    /// Holds the last eight samples, indexed by absolute sample index modulo 8.
    /// </summary>
    private readonly short[] _sampleRing = new short[AcousticTextModem.SamplesPerBit];
    private readonly List<byte> _frame = [];
    /// <summary>
    /// Absolute count of samples across all Process calls; it drives bit boundaries and suppression
    /// timing.
    /// </summary>
    private long _sampleIndex;
    /// <summary>
    /// Process reports reception while the sample index is below this value, after a preamble run
    /// or a finished frame.
    /// </summary>
    private long _suppressUntilSample;
    /// <summary>
    /// Null while searching for sync; otherwise the phase whose windows supply frame bits.
    /// </summary>
    private int? _activePhase;
    private int _currentByte;
    private int _bitsInCurrentByte;
    private int _expectedFrameLength = -1;

    /// <summary>
    /// Returns true if a frame was being collected, a carrier was flagged or the suppression window
    /// covered any point of this chunk, including the state on entry.
    /// </summary>
    public bool Process(ReadOnlySpan<short> samples)
    {
        var receiving = IsReceivingOrCarrier;
        foreach (var sample in samples)
        {
            // Stored before the boundary check so DetectTone sees a window that ends on this
            // sample.
            _sampleRing[_sampleIndex % _sampleRing.Length] = sample;
            if (_activePhase is not null)
            {
                var phase = _activePhase.Value;
                if (IsDecisionBoundary(phase))
                {
                    var tone = DetectTone();
                    // Confidence is ignored once locked: every boundary yields a bit, and errors
                    // are caught by the header checks and the CRC.
                    ConsumeFrameBit(tone.One ? 1 : 0);
                    receiving = true;
                }
            }
            else
            {
                // Only the phase p with p ≡ sampleIndex + 1 (mod 8) is at a boundary, so each
                // phase is checked once per eight samples; sample 12 checks phase 5.
                for (var phase = 0; phase < PhaseCount; phase++)
                {
                    if (!IsDecisionBoundary(phase)) continue;

                    var tone = DetectTone();
                    var state = _phases[phase];
                    if (!tone.Confident)
                    {
                        // A weak or ambiguous window clears this phase's history; since the sync
                        // word starts with a one bit, it needs 64 consecutive confident bits to
                        // match.
                        state.Reset();
                        continue;
                    }

                    state.SyncBits = (state.SyncBits << 1) | (tone.One ? 1UL : 0UL);
                    state.AlternatingRun = state.HasLastBit && state.LastBit != tone.One ? state.AlternatingRun + 1 : 1;
                    state.LastBit = tone.One;
                    state.HasLastBit = true;
                    // 24 alternations are three preamble bytes; this marks a carrier for the next
                    // 1000 samples (125 ms), even if no sync word follows.
                    if (state.AlternatingRun >= 24)
                    {
                        _suppressUntilSample = Math.Max(_suppressUntilSample, _sampleIndex + 1000);
                        receiving = true;
                    }

                    if (state.SyncBits == AcousticTextModem.SyncWord)
                    {
                        BeginFrame(phase);
                        receiving = true;
                        // From the next sample on, only the locked phase is evaluated.
                        break;
                    }
                }
            }

            if (IsReceivingOrCarrier)
            {
                receiving = true;
            }

            _sampleIndex++;
        }

        return receiving;
    }

    private bool IsReceivingOrCarrier => _activePhase is not null || _sampleIndex < _suppressUntilSample;

    /// <summary>
    /// True when the sample at _sampleIndex ends a full eight-sample window aligned to phase; the
    /// first window of phase p ends at sample p + 7.
    /// </summary>
    private bool IsDecisionBoundary(int phase) =>
        _sampleIndex >= phase + AcousticTextModem.SamplesPerBit - 1 &&
        (_sampleIndex - phase + 1) % AcousticTextModem.SamplesPerBit == 0;

    private ToneDecision DetectTone()
    {
        var zeroEnergy = GetToneEnergy(AcousticTextModem.ZeroFrequency);
        var oneEnergy = GetToneEnergy(AcousticTextModem.OneFrequency);
        var strongest = Math.Max(zeroEnergy, oneEnergy);
        var weakest = Math.Min(zeroEnergy, oneEnergy);
        // A bit is one when 2000 Hz energy wins. Confident needs at least 2.5e7 energy and 2.2
        // times the weaker energy plus one. A clean tone of amplitude A gives about (8A/2)², so
        // 9000 gives about 1.3e9 and the 1800 probe about 5.2e7, and both pass.
        return new(oneEnergy > zeroEnergy, strongest >= MinimumToneEnergy && strongest >= (weakest + 1) * MinimumDominance);
    }

    /// <summary>
    /// Single-bin DFT over the last eight samples, oldest first; the squared magnitude makes the
    /// result independent of the tone's starting phase.
    /// </summary>
    private double GetToneEnergy(double frequency)
    {
        double real = 0;
        double imaginary = 0;
        for (var offset = 0; offset < AcousticTextModem.SamplesPerBit; offset++)
        {
            var absolute = _sampleIndex - AcousticTextModem.SamplesPerBit + 1 + offset;
            // The double modulo keeps the index non-negative even for a negative absolute index.
            var ringIndex = (int)(((absolute % _sampleRing.Length) + _sampleRing.Length) % _sampleRing.Length);
            var radians = 2 * Math.PI * frequency * offset / AcousticTextModem.SampleRate;
            var sample = _sampleRing[ringIndex];
            real += sample * Math.Cos(radians);
            imaginary -= sample * Math.Sin(radians);
        }

        return real * real + imaginary * imaginary;
    }

    private void BeginFrame(int phase)
    {
        _activePhase = phase;
        _frame.Clear();
        _currentByte = 0;
        _bitsInCurrentByte = 0;
        _expectedFrameLength = -1;
    }

    private void ConsumeFrameBit(int bit)
    {
        _currentByte = (_currentByte << 1) | bit;
        _bitsInCurrentByte++;
        if (_bitsInCurrentByte < 8) return;

        _frame.Add((byte)_currentByte);
        _currentByte = 0;
        _bitsInCurrentByte = 0;
        // A wrong first or second byte drops a false sync lock after 8 or 16 bits instead of
        // collecting a whole frame.
        if (_frame.Count == 1 && _frame[0] != AcousticTextModem.ProtocolVersion ||
            _frame.Count == 2 && _frame[1] != AcousticTextModem.TextMessageType)
        {
            ResetReception();
            return;
        }

        if (_frame.Count == 21)
        {
            var senderLength = _frame[18];
            var textLength = _frame[19] | (_frame[20] << 8);
            if (senderLength > AcousticTextModem.MaximumSenderBytes || textLength == 0 ||
                textLength > AcousticTextModem.MaximumTextBytes)
            {
                ResetReception();
                return;
            }

            // A 9-byte sender with 5-byte text gives 21 + 9 + 5 + 4 = 39.
            _expectedFrameLength = 21 + senderLength + textLength + 4;
        }

        if (_expectedFrameLength > 0 && _frame.Count == _expectedFrameLength)
        {
            // A frame that fails TryDecodeFrame is dropped without an event but still starts the
            // suppression below.
            if (AcousticTextModem.TryDecodeFrame(_frame.ToArray(), out var message) && message is not null)
                MessageReceived?.Invoke(message);
            // 800 samples is 100 ms, longer than the 640-sample trailing silence, so reception
            // stays reported through it.
            _suppressUntilSample = _sampleIndex + 800;
            ResetReception();
        }
        else if (_frame.Count > 21 + AcousticTextModem.MaximumSenderBytes + AcousticTextModem.MaximumTextBytes + 4)
        {
            ResetReception();
        }
    }

    private void ResetReception()
    {
        _activePhase = null;
        _frame.Clear();
        _currentByte = 0;
        _bitsInCurrentByte = 0;
        _expectedFrameLength = -1;
        // Every phase starts the next sync search with empty history.
        foreach (var phase in _phases) phase.Reset();
    }

    /// <summary>
    /// Search history for one phase: the last 64 confident bits, the current run of alternating
    /// bits and the previous bit.
    /// </summary>
    private sealed class PhaseState
    {
        public ulong SyncBits { get; set; }
        public int AlternatingRun { get; set; }
        public bool LastBit { get; set; }
        public bool HasLastBit { get; set; }

        public void Reset()
        {
            SyncBits = 0;
            AlternatingRun = 0;
            LastBit = false;
            HasLastBit = false;
        }
    }

    private readonly record struct ToneDecision(bool One, bool Confident);
}
