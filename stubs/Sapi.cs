// Stand-in for the Windows speech API that SoundFx reaches through COM (SAPI.SpVoice,
// SAPI.SpObjectTokenCategory). Mono has no COM activation, so there SoundFx gets these classes
// instead: they offer the Mandarin voices SoundFx looks for (Kangkang, Huihui, Yaoyao) and speak
// through espeak-ng ("-v cmn"). The CHESS_ESPEAK environment variable names another command to run.
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Chess.Stubs;

internal static class Sapi
{
    /// <summary>Type.GetTypeFromProgID; where COM activation is not supported, the stand-in classes.</summary>
    public static Type? TypeFromProgID(string progId)
    {
        try { return Type.GetTypeFromProgID(progId); }
        catch (NotImplementedException) { return progId == "SAPI.SpVoice" ? typeof(SpVoice) : typeof(SpObjectTokenCategory); }
    }
}

internal sealed class SpObjectToken(string description, string espeakVoice)
{
    public string EspeakVoice { get; } = espeakVoice;
    public string GetDescription() => description;
}

internal sealed class SpObjectTokens(SpObjectToken[] tokens)
{
    public int Count => tokens.Length;
    public SpObjectToken Item(int index) => tokens[index];
}

/// <summary>Both voice categories SoundFx opens list the same three espeak-ng voices.</summary>
internal sealed class SpObjectTokenCategory
{
    internal static readonly SpObjectToken[] Voices =
    {
        new("Kangkang - 中文（普通话）男声", "cmn"),
        new("Huihui - 中文（普通话）女声", "cmn+f3"),
        new("Yaoyao - 中文（普通话）女声", "cmn+f4"),
    };

    public void SetId(string id, bool createIfNotExist) { }
    public SpObjectTokens EnumerateTokens() => new(Voices);
}

internal sealed class SpVoiceStatus(int runningState)
{
    /// <summary>1 done, 2 speaking (SAPI's SpeechRunState).</summary>
    public int RunningState { get; } = runningState;
}

internal sealed class SpVoice
{
    private const int Async = 1, PurgeBeforeSpeak = 2;
    private Process? _speaking;

    public SpObjectToken Voice { get; set; } = SpObjectTokenCategory.Voices[0];
    /// <summary>SAPI rate, -10 (a third as fast) to 10 (three times as fast).</summary>
    public int Rate { get; set; }
    public SpVoiceStatus Status => new(_speaking is { HasExited: false } ? 2 : 1);

    public void Speak(string text, int flags)
    {
        if ((flags & PurgeBeforeSpeak) != 0 && _speaking is { HasExited: false })
        {
            try { _speaking.Kill(); } catch (InvalidOperationException) { }
        }
        if (text.Length == 0) return;
        int wordsPerMinute = (int)(175 * Math.Pow(3, Rate / 10.0));
        string quoted = "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("CHESS_ESPEAK") ?? "espeak-ng",
            $"-v {Voice.EspeakVoice} -s {wordsPerMinute} {quoted}") { UseShellExecute = false, CreateNoWindow = true };
        try { _speaking = Process.Start(start); }
        // SAPI reports a voice that cannot speak as a COM error, which SoundFx already handles.
        catch (Win32Exception e) { throw new COMException(e.Message); }
        if ((flags & Async) == 0) _speaking!.WaitForExit();
    }
}
