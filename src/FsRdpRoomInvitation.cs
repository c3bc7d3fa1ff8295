using NAudio.Wave;

namespace SoldeRio;

/// <summary>
/// The data a participant needs to ask for a desktop collaboration session in
/// a room, built into a text message with <see cref="Format" />.
/// </summary>
internal sealed record FsRdpRoomInvitation(
    string RoomId,
    string ServerHost,
    int MainPort,
    string? WebViewerBaseUrl)
{
    public const string Prefix = "#FSRdpClient:ConnectToRoom:";
    public string Format()
    {
        var withoutViewer = new System.Text.StringBuilder(Prefix)
            .Append(RoomId)
            .Append(";server=")
            .Append(ServerHost);
        // Port 8888 is left out of the text, which keeps the invitation shorter.
        if (MainPort != 8888)
            withoutViewer.Append(':').Append(MainPort);

        string invitation = WebViewerBaseUrl is null
            ? withoutViewer.ToString()
            : $"{withoutViewer};web={WebViewerBaseUrl}";

        // The text channel carries at most 255 bytes. If the viewer address
        // makes it longer, the invitation stays complete by leaving it out.
        return AcousticTextModem.GetTextByteCount(invitation) > AcousticTextModem.MaximumTextBytes
            ? withoutViewer.ToString()
            : invitation;
    }
}
/// <summary>
/// Incoming-call cadences, as audio buffers that are played back in a loop.
/// </summary>
internal static class Ringtones
{
    /// <summary>The sample rate every cadence is rendered at.</summary>
    public const int SampleRate = 44100;
    /// <summary>The profile every installation starts with.</summary>
    public const string DefaultKey = "Classic";
    /// <summary>The shared sample format of every built-in cadence.</summary>
    public static WaveFormat Format { get; } = WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, 1);

    private static readonly Dictionary<string, float[]> Cache = new();

    /// <summary>
    /// One cycle of a cadence, rendered once per key and shared read-only
    /// between all consumers.
    /// </summary>
    public static float[] GetCycle(string key)
    {
        // Rendering happens inside the lock, so two callers asking for the same key never render
        // it twice; a slow first render blocks other keys too.
        lock (Cache)
        {
            if (!Cache.TryGetValue(key, out var cycle))
            {
                // Each cycle is scaled so its peak magnitude is 1, and callers set loudness only
                // through the gain.
                cycle = Normalise(Render(key));
                Cache[key] = cycle;
            }
            return cycle;
        }
    }

    /// <summary>
    /// <see cref="GetCycle" /> as IEEE float samples at the given gain, the
    /// representation <see cref="LoopingWaveProvider" /> plays back.
    /// </summary>
    public static byte[] GetCycleBytes(string key, double gain)
    {
        var cycle = GetCycle(key);
        // Four bytes per sample matches the IEEE float format in Format; a 1-second cycle of 44100
        // samples becomes 176400 bytes.
        var bytes = new byte[cycle.Length * 4];
        // The cached cycle is shared, so gain goes into a copy and never changes it.
        var scaled = new float[cycle.Length];
        for (int i = 0; i < cycle.Length; i++)
            scaled[i] = (float)(cycle[i] * gain);
        Buffer.BlockCopy(scaled, 0, bytes, 0, bytes.Length);
        return bytes;
    }

    /// <summary>
    /// Any unknown key, including DefaultKey, falls through to the last C5/E5 two-tone cadence.
    /// </summary>
    private static float[] Render(string key) => key switch
    {
        "BellGerman" => BellRhythm(5, [(0, 1)], strikesPerSecond: 25, GermanBells),
        "BellDoubleRing" => BellRhythm(3, [(0, 0.4), (0.6, 0.4)], strikesPerSecond: 25, LightBells),
        "BellOffice" => BellRhythm(4.2, [(0, 1.6)], strikesPerSecond: 18, [OfficeBell]),
        "BellShort" => BellRhythm(3, [(0, 0.18), (0.36, 0.18), (0.72, 0.18)], strikesPerSecond: 25, LightBells),
        // An upward C-major arpeggio with a breath of silence between its
        // two runs, sounded on a marimba.
        "MelodyRise" => Melody(3, Timbre.Marimba, 0.17,
            Note(67), Note(72), Note(76), Note(79), Rest(), Note(67), Note(72), Note(76), Note(79)),
        "MelodyCascade" => Melody(3.2, Timbre.Marimba, 0.14,
            Note(86), Note(83), Note(79), Note(74), Note(76), Note(79), Rest(), Rest(),
            Note(86), Note(83), Note(79), Note(74), Note(76), Note(79)),
        "Chime" => Melody(3.6, Timbre.Chime, 0.62, Note(76), Note(72)),
        // A bright D-major arpeggio in pulsing electronic tones, pausing
        // between its two runs.
        "MelodyMorning" => Melody(3, Timbre.Electronic, 0.12,
            Note(86), Note(81), Note(86), Note(90), Rest(), Rest(), Note(86), Note(81), Note(86), Note(90)),
        // Three quick beeps of C6, twice.
        "DigitalPulse" => Melody(2.4, Timbre.Electronic, 0.11,
            Note(84), Note(84), Note(84), Rest(), Rest(), Note(84), Note(84), Note(84)),
        "Double" => TwoTone(660, 880, 250, 180),
        "Bright" => TwoTone(880, 1046.5, 350, 250),
        "Soft" => TwoTone(392, 523.25, 900, 650),
        "Short" => TwoTone(740, 740, 180, 600),
        "Rotary" => TwoTone(425, 475, 1000, 1800),
        "AnalogDouble" => TwoTone(440, 520, 380, 170),
        // Rapid ring with a rising second tone.
        "OfficeBell" => TwoTone(600, 750, 520, 360),
        "DectClassic" => TwoTone(950, 1180, 190, 130),
        "LongDistance" => TwoTone(425, 425, 1250, 2400),
        _ => TwoTone(523.25, 659.25, 650, 550),
    };

    private static float[] TwoTone(double first, double second, int onMs, int offMs)
    {
        int on = Samples(onMs / 1000d);
        int off = Samples(offMs / 1000d);
        // The layout is tone, pause, tone, pause; Double is 250+180 ms twice, giving 2 x
        // (11025+7938) = 37926 samples.
        var buffer = new float[2 * (on + off)];
        AddSine(buffer, 0, on, first);
        AddSine(buffer, on + off, on, second);
        return buffer;
    }

    /// <summary>
    /// A tone with 5 ms of attack and release, against the faint pops a
    /// loop's discontinuity would otherwise add.
    /// </summary>
    private static void AddSine(float[] buffer, int start, int length, double frequency)
    {
        int fade = Samples(5 / 1000d);
        for (int i = 0; i < length; i++)
        {
            // The ramp rises over the first 220 samples and falls over the last 220; tones shorter
            // than 440 samples never reach full level.
            double edge = Math.Min(1, (double)Math.Min(i, length - 1 - i) / fade);
            buffer[start + i] += (float)(edge * Math.Sin(2 * Math.PI * frequency * i / SampleRate));
        }
    }

    /// <summary>Struck bells in a cadence: several times a second while a
    /// burst lasts, silence in between.</summary>
    private static float[] BellRhythm(double cycleSeconds, (double At, double For)[] bursts, double strikesPerSecond, Bell[] bells)
    {
        var buffer = new float[Samples(cycleSeconds)];
        var strikes = new List<(int Sample, int Bell)>();
        int total = 0;
        // Strikes alternate between bells across all bursts; at 25 per second a 1-second burst
        // gives 25 strikes, shared between two bells.
        foreach (var (at, span) in bursts)
            for (double t = at; t < at + span; t += 1 / strikesPerSecond)
                strikes.Add((Samples(t), total++ % bells.Length));

        // A fixed seed makes the strike noise identical on every render.
        var random = new Random(4711);
        for (int bell = 0; bell < bells.Length; bell++)
        {
            var partials = bells[bell].Partials;
            var envelopes = new double[partials.Length];
            var decays = partials.Select(p => Math.Exp(-1 / (p.DecaySeconds * SampleRate))).ToArray();
            // Due samples rise only when a burst's start is not earlier than the previous one,
            // which holds for every cadence here.
            var due = strikes.Where(s => s.Bell == bell).Select(s => s.Sample).ToList();
            int next = 0;
            int blow = 0;
            for (int i = 0; i < buffer.Length; i++)
            {
                if (next < due.Count && due[next] == i)
                {
                    for (int p = 0; p < envelopes.Length; p++)
                        envelopes[p] = Math.Min(1, envelopes[p] * 0.7 + 0.45);
                    // Each strike adds 1.5 ms, about 66 samples, of noise as the hammer's contact
                    // sound.
                    blow = Samples(0.0015);
                    next++;
                }
                double value = 0;
                for (int p = 0; p < envelopes.Length; p++)
                {
                    var (hz, level, _) = partials[p];
                    value += envelopes[p] * level * Math.Sin(2 * Math.PI * hz * i / SampleRate);
                    // The per-sample factor exp(-1/(decay*44100)) brings a partial to 1/e after
                    // its decay time.
                    envelopes[p] *= decays[p];
                }
                if (blow > 0)
                {
                    value += 0.25 * (random.NextDouble() * 2 - 1);
                    blow--;
                }
                buffer[i] += (float)value;
            }
        }
        return buffer;
    }

    /// <summary>A bell as partial frequencies, their relative amplitudes and
    /// their decay times in seconds.</summary>
    private sealed record Bell(params (double Hz, double Level, double DecaySeconds)[] Partials);

    private static readonly Bell[] GermanBells =
    [
        new((1180, 1, 0.3), (2730, 0.45, 0.16), (4950, 0.22, 0.07), (590, 0.18, 0.4)),
        new((1335, 1, 0.28), (3060, 0.4, 0.14), (5480, 0.2, 0.06), (668, 0.15, 0.4)),
    ];

    private static readonly Bell[] LightBells =
    [
        new((1560, 1, 0.22), (3620, 0.4, 0.12), (6400, 0.18, 0.05)),
        new((1720, 1, 0.2), (3980, 0.38, 0.11), (7050, 0.16, 0.05)),
    ];

    /// <summary>An office bell, its upper partials decaying faster than its
    /// lower ones.</summary>
    private static readonly Bell OfficeBell =
        new((890, 1, 0.55), (2140, 0.5, 0.28), (3870, 0.28, 0.12), (5710, 0.12, 0.06));

    private static int Samples(double seconds) => (int)Math.Round(seconds * SampleRate);

    private static float[] Normalise(float[] buffer)
    {
        float peak = 0;
        foreach (float v in buffer) peak = Math.Max(peak, Math.Abs(v));
        // An all-silent buffer is returned unchanged instead of being divided by zero.
        if (peak > 0)
            for (int i = 0; i < buffer.Length; i++) buffer[i] /= peak;
        return buffer;
    }

    // `null` is a step of silence in a melody.
    private static int? Note(int midi) => midi;
    private static int? Rest() => null;

    private static float[] Melody(double cycleSeconds, Timbre timbre, double stepSeconds, params int?[] notes)
    {
        var buffer = new float[Samples(cycleSeconds)];
        for (var i = 0; i < notes.Length; i++)
        {
            if (notes[i] is not { } midi) continue;
            // This is equal temperament from A4 = 440 Hz at MIDI 69, so note 72 is about 523.25
            // Hz.
            double frequency = 440 * Math.Pow(2, (midi - 69) / 12.0);
            AddNote(buffer, Samples(i * stepSeconds), frequency, stepSeconds, timbre);
        }
        return buffer;
    }

    /// <summary>
    /// The partials of a note -- frequency ratio, amplitude, decay time in
    /// seconds -- with an envelope per instrument.
    /// </summary>
    private static void AddNote(float[] buffer, int start, double frequency, double stepSeconds, Timbre timbre)
    {
        (double Hz, double Level, double Decay)[] partials = timbre switch
        {
            Timbre.Marimba => [(1, 1, 0.45), (3.93, 0.35, 0.07), (9.2, 0.08, 0.02)],
            Timbre.Chime => [(1, 1, 1.6), (2.76, 0.45, 0.9), (5.4, 0.25, 0.45), (8.93, 0.1, 0.2)],
            _ => [(1, 1, 10), (2, 0.25, 10), (3, 0.12, 10)],
        };
        // Electronic notes sound for 80% of a step, which leaves a gap between beeps; the other
        // timbres ring past their step and overlap the next note.
        int sounding = timbre == Timbre.Electronic
            ? Samples(stepSeconds * 0.8)
            : Math.Min(buffer.Length - start, Samples(timbre == Timbre.Chime ? 2.8 : 0.9));
        int attack = Samples(timbre == Timbre.Electronic ? 0.008 : 0.003);
        int release = Samples(0.02);
        // The bound on start + i also cuts electronic notes off at the end of the cycle.
        for (int i = 0; i < sounding && start + i < buffer.Length; i++)
        {
            double seconds = (double)i / SampleRate;
            double level = Math.Min(1, (double)i / attack);
            level *= timbre == Timbre.Electronic ? Math.Min(1, (double)(sounding - 1 - i) / release)
                                                 : Math.Min(1, (double)(sounding - 1 - i) / Samples(0.05));
            double sample = 0;
            foreach (var (hz, gain, decay) in partials)
                sample += gain * Math.Exp(-seconds / decay) * Math.Sin(2 * Math.PI * frequency * hz * seconds);
            buffer[start + i] += (float)(level * sample);
        }
    }

    private enum Timbre { Marimba, Chime, Electronic }
}
