/*
 * Produces the game's sound effects and its spoken announcements. Effects are synthesized as float
 * sample arrays, or read from an embedded recording for captures, then packed into 16-bit mono WAV
 * bytes, cached per Sfx, and played through one SoundPlayer held in a static field. Speech goes
 * through COM voice objects created late through dynamic binding: a default voice and a second
 * voice that can fall back to the first, each looked up once by matching registry token
 * descriptions. Speaking on one voice cuts off the other, and the _spoken counter lets a queued
 * SpeakAfter give up when newer speech arrives.
 */
namespace Chess.UI;

using System.Runtime.InteropServices;

internal static class SoundFx {
    /// <summary>
    /// Sample rate in Hz; Len, every generator's time base and the WAV header derive from it, so
    /// 0.01 s is 441 samples.
    /// </summary>
    private const int Rate = 44_100;

    /// <summary>
    /// Registry token categories searched for voices; CreateVoice takes (category, name fragment)
    /// pairs in priority order.
    /// </summary>
    private const string OneCore = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Speech_OneCore\\Voices";
    private const string Desktop = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Speech\\Voices";

    /// <summary>
    /// Finished WAV bytes per effect, filled on first Play so each sound is built or loaded once.
    /// </summary>
    private static readonly Dictionary<Sfx, byte[]> Cache = new();

    // 播放中的声音必须保持可引用，否则垃圾回收会把它收走，声音就断了。
    // 每一次播放都先关掉上一声再开新的一声。
    private static System.Media.SoundPlayer? _player;

    public static void Play(Sfx sfx) {
        try {
            // Build runs only on a cache miss; a missing embedded resource throws before anything
            // is cached, and the filter below swallows it.
            if (!Cache.TryGetValue(sfx, out var wav)) {
                wav = Build(sfx);
                Cache[sfx] = wav;
            }
            // Stopping first keeps two effects from overlapping before the reference is replaced.
            _player?.Stop();
            _player = new(new MemoryStream(wav));
            _player.Play();
        } catch (Exception exception) when (
            exception is InvalidOperationException or IOException or TimeoutException) { }
    }

    /// <summary>
    /// Null when no matching voice exists; the Tried flags make a failed lookup happen once instead
    /// of on every call.
    /// </summary>
    private static dynamic? _voice;
    private static dynamic? _femaleVoice;
    private static bool _voiceTried;
    private static bool _femaleVoiceTried;

    // 每念一句加一：SpeakAfter 据此知道等待期间有没有新的一句插进来。
    private static int _spoken;

    // 还在等上一句念完的 SpeakAfter 个数。
    private static int _waiting;

    /// <summary>
    /// Interrupts the second voice only if it was already created; bumping _spoken first cancels
    /// any pending SpeakAfter.
    /// </summary>
    public static void Speak(string text) {
        _spoken++;
        Say(Voice(), _femaleVoice, text);
    }

    /// <summary>
    /// FemaleVoice may return the same object as Voice, so Say skips interrupting when both
    /// references match.
    /// </summary>
    public static void Speak(string text, bool black) {
        _spoken++;
        if (black) {
            Say(Voice(), _femaleVoice, text);
        } else {
            Say(FemaleVoice(), _voice, text);
        }
    }

    /// <summary>把这一句挂在上一句念完之后（最多等 4 秒）；其间又念了新的一句就作罢。</summary>
    public static async void SpeakAfter(string text) {
        // Any Speak during the wait changes _spoken, which makes this call drop its text.
        var seq = _spoken;
        _waiting++;
        try {
            // Polls every 40 ms until both voices are idle or about 4000 ms (100 polls) pass; on
            // timeout the text is still spoken unless superseded.
            for (var t = 0; !(t >= 4000 || (!Busy(_voice) && !Busy(_femaleVoice))); t += 40) {
                if (seq != _spoken) { return; }
                await Task.Delay(40);
            }
            if (seq != _spoken) { return; }
        } finally {
            // Runs on every exit path, so Speaking reports true for the whole wait and afterwards
            // depends on the voices' own busy state.
            _waiting--;
        }
        // Always uses the default voice, whichever voice was speaking before.
        Speak(text);
    }

    /// <summary>声音还在响：念的那一句 + 挂起在它后面的下一句。</summary>
    public static bool Speaking => _waiting > 0 || Busy(_voice) || Busy(_femaleVoice);

    /// <summary>等念完，最多等 <paramref name="maxMs"/> 毫秒。</summary>
    public static async Task WaitQuietAsync(int maxMs, CancellationToken token) {
        // Elapsed time is counted in 40 ms steps, not measured, so the real wait can run longer;
        // cancellation ends the loop without throwing.
        for (var t = 0; t < maxMs && Speaking && !token.IsCancellationRequested; t += 40) {
            try { await Task.Delay(40, token); } catch (TaskCanceledException) { break; }
        }
    }

    private static bool Busy(dynamic? voice) {
        if (voice is null) { return false; }
        try {
            // A COM or binding failure reads as not busy, so callers never wait on a broken voice.
            return (int)voice.Status.RunningState != 1; // 1：已念完
        } catch (Exception exception) when (
            exception is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) {
            return false;
        }
    }

    /// <summary>先打断另一个声音，再用本声音异步念这一句。</summary>
    private static void Say(dynamic? voice, dynamic? other, string text) {
        if (voice is null) { return; }
        try {
            // Interrupts the other voice with an empty utterance; the identity check keeps a
            // shared fallback voice from cutting off its own new sentence.
            if (other is not null && other != voice) {
                other.Speak("", 2);
            }
            // A COMException from either call leaves the game running without sound.
            voice.Speak(Pronounce(text), 3);
        } catch (COMException) {
            // 发音失败不影响棋局，只是没有声音
        }
    }

    /// <summary>把引擎会念错的字换成同音、让引擎念对的字。</summary>
    internal static string Pronounce(string text) => text
        .Replace("重炮", "虫炮")
        .Replace("冷着", "冷招")
        .Replace("白脸将", "白脸匠")
        .Replace("卒", "足")
        .Replace("相", "象")
        .Replace("车", "居");

    private static dynamic? Voice() {
        // Set before any COM work, so a voice that cannot be created yields null later without
        // retrying.
        if (_voiceTried) { return _voice; }
        _voiceTried = true;
        _voice = CreateVoice(
            (OneCore, "Kangkang"),
            (Desktop, "Huihui"),
            (OneCore, "Huihui"));
        return _voice;
    }

    /// <summary>女声；一个都找不到就用 <see cref="Voice"/>。</summary>
    private static dynamic? FemaleVoice() {
        if (_femaleVoiceTried) { return _femaleVoice; }
        _femaleVoiceTried = true;
        // Falls back to the default voice object itself, so both fields can hold one COM instance.
        _femaleVoice = CreateVoice(
            (OneCore, "Yaoyao"),
            (OneCore, "Huihui"),
            (Desktop, "Huihui")) ?? Voice();
        return _femaleVoice;
    }

    private static dynamic? CreateVoice(params (string category, string contains)[] choices) {
        try {
            // A null type means the ProgID is not registered, handled like a failed lookup.
            var type = Stubs.Sapi.TypeFromProgID("SAPI.SpVoice");
            if (type is null) { return null; }
            dynamic? token = null;
            // The first choice whose category holds a token whose description contains the
            // fragment wins; later choices are not searched.
            foreach (var (categoryId, nameContains) in choices) {
                token = FindToken(categoryId, nameContains);
                if (token is not null) { break; }
            }
            if (token is null) { return null; }
            dynamic voice = Activator.CreateInstance(type)!;
            voice.Voice = token;
            voice.Rate = 1;
            return voice;
        } catch (Exception exception) when (
            exception is COMException or InvalidCastException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) {
            return null;
        }
    }

    /// <summary>按描述里是否含 <paramref name="nameContains"/> 找令牌。</summary>
    private static dynamic? FindToken(string categoryId, string nameContains) {
        try {
            var categoryType = Stubs.Sapi.TypeFromProgID("SAPI.SpObjectTokenCategory");
            if (categoryType is null) { return null; }
            dynamic category = Activator.CreateInstance(categoryType)!;
            category.SetId(categoryId, false);
            dynamic tokens = category.EnumerateTokens();
            for (var index = 0; index < tokens.Count; index++) {
                var token = tokens.Item(index);
                // Case-insensitive ordinal substring match; the first matching token in
                // enumeration order is returned.
                if (((string)token.GetDescription()).Contains(nameContains, StringComparison.OrdinalIgnoreCase)) {
                    return token;
                }
            }
        } catch (Exception exception) when (
            exception is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) {
            return null;
        }
        return null;
    }

    /// <summary>
    /// Builds fresh bytes on every call, bypassing Cache.
    /// </summary>
    internal static byte[] Wav(Sfx sfx) => Build(sfx);

    private static byte[] Build(Sfx sfx) {
        // 吃子声是嵌入的录音。
        if (sfx == Sfx.Capture) { return Embedded("CaptureSfx.wav"); }
        // A fixed seed makes every noise-based effect identical across runs; both WoodClick calls
        // and the Drum generator draw from this one rng in sequence.
        var rng = new Random(7);
        var samples = sfx switch {
            // 落子声：两次木头敲击叠在一起。
            Sfx.Move => Finish(Overlay(
                WoodClick(rng, 1.0, 1.0),
                WoodClick(rng, 0.30, 1.06),
                offset: 0.034), 0.8),
            Sfx.Alert => Mix(Len(0.22), (t, _) => t is >= 0.07 and <= 0.12 or >= 0.19
                ? 0
                : Sine(t, 1250) * 0.45),
            // 鼓：三响，最后一响拖得更长。
            Sfx.Drum => Mix(Len(0.75), (t, _) => {
                var sample = 0.0;
                foreach (var offset in new[] { 0.0, 0.2, 0.4 }) {
                    if (t >= offset) {
                        // Each hit starts at its offset; the frequency passed to Sine drops from
                        // 95 by 45 per second of the hit's age, so 0.1 s in it is 90.5, and the
                        // hit decays with tau 0.14 s, or 0.28 s for the last one.
                        sample += (Sine(t - offset, 95 - 45 * (t - offset)) * 0.9 + Noise(rng) * 0.25)
                            * Env(t - offset, offset == 0.4 ? 0.28 : 0.14);
                    }
                }
                // Scales the overlapping hits down; Mix still clamps anything beyond ±1.
                return sample * 0.8;
            }),
            Sfx.GameOver => Tones([660, 523, 392], 0.16, 0.40),
            Sfx.Victory => Tones([523, 659, 784, 1047], 0.12, 0.50, 0.35),
            _ => Mix(Len(0.04), (t, _) => Sine(t, 1000) * Env(t, 0.015) * 0.5),
        };
        return ToWav(samples);
    }

    /// <summary>一次落子的轻响。</summary>
    /// <param name="gain">音量。</param>
    /// <param name="pitch">音高倍数。</param>
    private static float[] WoodClick(Random rng, double gain, double pitch) {
        // 0.09 s is 3969 samples for both the noise burst and the finished click.
        var len = Len(0.09);
        var wood = new float[len];
        for (var i = 0; i < len; i++) {
            // Noise with a 1.2 ms decay, mostly gone within a few milliseconds.
            wood[i] = (float)(Noise(rng) * Env(i / (double)Rate, 0.0012));
        }
        // Band-limits the burst around 2600 Hz times pitch with Q 1.1.
        wood = BandPass(wood, 2600 * pitch, 1.1);
        (double hz, double tau, double amp)[] modes = [
            (330, 0.016, 0.40),
            (720, 0.012, 1.00),
            (1180, 0.009, 0.60),
            (1930, 0.006, 0.45),
            (2870, 0.004, 0.30),
        ];
        var click = new float[len];
        for (var i = 0; i < len; i++) {
            var t = i / (double)Rate;
            var sample = wood[i] * 3.0;
            // Five decaying sine partials, all shifted by pitch, the higher ones fading faster.
            foreach (var (hz, tau, amp) in modes) {
                sample += amp * Sine(t, hz * pitch) * Env(t, tau);
            }
            // The Math.Min term is a 0.4 ms linear attack, about 18 samples, that avoids a step at
            // the start.
            click[i] = (float)(sample * gain * Math.Min(1, t / 0.0004));
        }
        return click;
    }

    private static byte[] Embedded(string name) {
        using var stream = typeof(SoundFx).Assembly.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException("缺少嵌入资源 " + name);
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    /// <summary>把 b 叠在 a 的 offset 秒处。</summary>
    private static float[] Overlay(float[] a, float[] b, double offset) {
        var gap = Len(offset);
        // For Move both clicks are 3969 samples and the gap is Len(0.034) = 1499, giving 5468
        // samples with b added onto a where they overlap.
        var total = new float[Math.Max(a.Length, gap + b.Length)];
        a.CopyTo(total, 0);
        for (var i = 0; i < b.Length; i++) {
            total[gap + i] += b[i];
        }
        return total;
    }

    /// <summary>RBJ cookbook 的恒定 0 dB 峰值带通。</summary>
    private static float[] BandPass(float[] x, double hz, double q) {
        // Biquad band-pass coefficients normalized by a0; b1 is zero, so only b0 and b2 weigh past
        // inputs.
        var w0 = 2 * Math.PI * hz / Rate;
        var alpha = Math.Sin(w0) / (2 * q);
        var a0 = 1 + alpha;
        var b0 = alpha / a0;
        var b2 = -alpha / a0;
        var a1 = -2 * Math.Cos(w0) / a0;
        var a2 = (1 - alpha) / a0;
        var y = new float[x.Length];
        double xz1 = 0, xz2 = 0, yz1 = 0, yz2 = 0;
        for (var i = 0; i < x.Length; i++) {
            var value = b0 * x[i] + b2 * xz2 - a1 * yz1 - a2 * yz2;
            xz2 = xz1;
            xz1 = x[i];
            yz2 = yz1;
            yz1 = value;
            y[i] = (float)value;
        }
        return y;
    }

    /// <summary>归一化到 <paramref name="peak"/>，末尾最多 441 个采样线性淡出。</summary>
    private static float[] Finish(float[] s, double peak) {
        // Example: peak 0.8 with largest magnitude 2.4 divides each sample by 3; all-zero input
        // skips scaling.
        var m = s.Max(v => Math.Abs(v));
        if (m > 0) {
            for (var i = 0; i < s.Length; i++) {
                s[i] = (float)(s[i] / m * peak);
            }
        }
        const int ramp = 441;
        var n = Math.Min(s.Length, ramp);
        for (var i = 0; i < n; i++) {
            // The last sample is multiplied by 0 and the one 440 back by 440/441, a 10 ms fade;
            // shorter arrays fade over their full length.
            s[s.Length - 1 - i] *= i / (float)n;
        }
        return s;
    }

    private static int Len(double seconds) => (int)(seconds * Rate);

    private static double Sine(double t, double hz) =>
        Math.Sin(2 * Math.PI * hz * t);

    private static double Noise(Random rng) => rng.NextDouble() * 2 - 1;

    private static double Env(double t, double tau) =>
        t < 0 ? 0 : Math.Exp(-t / tau);

    /// <summary>逐个采样合成并限幅，末尾最多 441 个采样线性淡出。</summary>
    private static float[] Mix(int n, Func<double, int, double> f) {
        var s = new float[n];
        for (var i = 0; i < n; i++) {
            // The generator receives time in seconds and the sample index; clamping keeps the
            // 16-bit conversion in range.
            s[i] = (float)Math.Clamp(f(i / (double)Rate, i), -1, 1);
        }
        const int ramp = 441;
        var count = Math.Min(n, ramp);
        for (var i = 0; i < count; i++) {
            s[n - 1 - i] *= i / (float)count;
        }
        return s;
    }

    /// <summary>一串音；<paramref name="lastHold"/> 只延长末尾那个。</summary>
    private static float[] Tones(double[] freqs, double each, double gain, double lastHold = 0d) =>
        Mix(Len(each * freqs.Length + lastHold + 0.05), (t, _) => {
            // Clamping keeps the trailing 0.05 s and lastHold on the last tone. Victory lasts 4 ×
            // 0.12 + 0.35 + 0.05 = 0.88 s; at t = 0.5, i is 3, u is 0.14 and dur is 0.47.
            var i = Math.Min(freqs.Length - 1, (int)(t / each));
            var u = t - (i * each);
            var dur = i == freqs.Length - 1 ? each + lastHold : each;
            // Only the last tone can exceed its duration, during the trailing 0.05 s, which stays
            // silent.
            if (u > dur) { return 0; }
            // 10 ms attack and 40 ms release per tone; at the example above both factors are 1.
            var fade = Math.Min(1, u / 0.010) * Math.Min(1, (dur - u) / 0.040);
            // Adds the octave at 30 % level; using global t keeps each sine's phase continuous.
            return (Sine(t, freqs[i]) + 0.3 * Sine(t, freqs[i] * 2)) * gain * fade;
        });

    private static byte[] ToWav(float[] samples) {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        var dataBytes = samples.Length * 2;
        writer.Write("RIFF"u8.ToArray());
        // RIFF size covers everything after this field: the 36 remaining header bytes plus data.
        writer.Write(36 + dataBytes);
        writer.Write("WAVE"u8.ToArray());
        writer.Write("fmt "u8.ToArray());
        // 16-byte fmt chunk: PCM format 1, one channel, rate, byte rate Rate × 2, block align 2,
        // 16 bits.
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(Rate);
        writer.Write(Rate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8.ToArray());
        writer.Write(dataBytes);
        foreach (var sample in samples) {
            // Scaling by 32000 maps ±1 to ±32000, within the short range for what Mix and Finish
            // produce.
            writer.Write((short)(sample * 32000));
        }
        writer.Flush();
        return stream.ToArray();
    }
}
