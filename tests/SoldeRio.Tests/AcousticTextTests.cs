/*
 * Round-trips text messages and a capability probe through AcousticTextModem and
 * AcousticTextDecoder, feeding the samples to the decoder in chunks. The helpers chain the steps:
 * Modulate produces PCM, ThroughALaw can pass it through an A-law codec after a lead-in of
 * silence, and Decode pushes it in cycling chunk sizes and collects every MessageReceived event.
 */
using NAudio.Codecs;

namespace SoldeRio.Tests;

public class AcousticTextTests
{
    [Fact]
    public void SelfTestRunAtStartPasses() => Assert.Equal("OK", AcousticTextModem.RunSelfTest());

    [Fact]
    public void MessageSurvivesALawUnevenChunksAndTimingSkew()
    {
        // The sender is at the 63-byte limit, in two-byte characters.
        var message = new AcousticTextMessage(Guid.NewGuid(), new string('ä', 31) + "x", "Grüße aus dem Büro ✓");
        // Three zero samples come first, and chunks of 160, 41, 97, 13 and 230 samples repeat
        // until the signal runs out, so the chunk edges fall at shifting places within the frame.
        var received = Decode(ThroughALaw(Modulate(message), skew: 3), [160, 41, 97, 13, 230]);
        Assert.Equal([message], received);
    }

    [Fact]
    public void FrameWithOneFlippedBitIsDropped()
    {
        // "A" (0x41) and "C" (0x43) differ in one bit: the text byte of one signal put into the
        // other leaves a frame whose CRC no longer matches.
        var id = Guid.NewGuid();
        var signal = Modulate(new AcousticTextMessage(id, "Anna", "A"));
        var other = Modulate(new AcousticTextMessage(id, "Anna", "C"));
        // With the sender "Anna" this is 640 + 49 × 64 = 3776, and the 64 samples from there are
        // overwritten by those of the other signal.
        var textByteStart = 640 + (16 + 8 + 21 + "Anna".Length) * 64;
        Array.Copy(other, textByteStart, signal, textByteStart, 64);
        Assert.Empty(Decode(signal, [160]));
    }

    [Fact]
    public void QuietCapabilityProbeIsRecognisedAsProbe()
    {
        var received = Decode(ThroughALaw(AcousticTextModem.ModulateCapabilityProbe(), skew: 0), [160]);
        Assert.True(AcousticTextModem.IsCapabilityProbe(Assert.Single(received)));
    }

    [Theory]
    [InlineData("Anna", "")]
    [InlineData("ääääääääääääääääääääääääääääääää", "Hallo")] // 32 × 'ä' is 64 UTF-8 bytes
    public void ModulateRefusesEmptyTextAndOverlongSender(string sender, string text)
    {
        Assert.Throws<ArgumentException>(() => AcousticTextModem.Modulate(new AcousticTextMessage(Guid.NewGuid(), sender, text)));
    }

    private static short[] Modulate(AcousticTextMessage message) => AcousticTextModem.Modulate(message);

    private static short[] ThroughALaw(short[] pcm, int skew)
    {
        // The new array starts zeroed, so the first skew samples are silence ahead of the signal.
        var result = new short[skew + pcm.Length];
        for (var i = 0; i < pcm.Length; i++)
            result[skew + i] = ALawDecoder.ALawToLinearSample(ALawEncoder.LinearToALawSample(pcm[i]));
        return result;
    }

    private static List<AcousticTextMessage> Decode(short[] samples, int[] chunkSizes)
    {
        var received = new List<AcousticTextMessage>();
        var decoder = new AcousticTextDecoder();
        decoder.MessageReceived += received.Add;
        for (int offset = 0, chunk = 0; offset < samples.Length; chunk++)
        {
            // The sizes are taken in turn and wrap around, and the last chunk is cut down to what
            // remains.
            var count = Math.Min(chunkSizes[chunk % chunkSizes.Length], samples.Length - offset);
            decoder.Process(samples.AsSpan(offset, count));
            offset += count;
        }
        return received;
    }
}
