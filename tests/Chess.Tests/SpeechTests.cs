using System.Diagnostics;
using System.Text;
using Chess.UI;

namespace Chess.Tests;

public class SpeechTests
{
    [Fact]
    public async Task MovesAreSpokenThroughEspeakInEachSidesVoice()
    {
        // A recording script stands in for espeak-ng and writes down each call's arguments.
        string log = Path.Combine(Path.GetTempPath(), "espeak-" + Guid.NewGuid().ToString("N"));
        File.WriteAllText(log + ".sh", "#!/bin/sh\necho \"$*\" >> " + log + "\n");
        Process.Start("chmod", "+x " + log + ".sh")!.WaitForExit();
        Environment.SetEnvironmentVariable("CHESS_ESPEAK", log + ".sh");
        try
        {
            SoundFx.Speak("车二进一", black: false);
            await SoundFx.WaitQuietAsync(5000, CancellationToken.None);
            SoundFx.Speak("卒7进1", black: true);
            await SoundFx.WaitQuietAsync(5000, CancellationToken.None);
        }
        finally
        {
            Environment.SetEnvironmentVariable("CHESS_ESPEAK", null);
        }
        string[] calls = File.ReadAllLines(log);
        // Red speaks in a female voice, Black in the male one; 车 and 卒 are said as 居 and 足.
        Assert.Contains(calls, c => c.StartsWith("-v cmn+f") && c.EndsWith(" 居二进一"));
        Assert.Contains(calls, c => c.StartsWith("-v cmn ") && c.EndsWith(" 足7进1"));
    }

    [Fact]
    public void EverySoundIsAWave()
    {
        foreach (Sfx sfx in Enum.GetValues(typeof(Sfx)))
        {
            byte[] wav = SoundFx.Wav(sfx);
            Assert.Equal("RIFF", Encoding.ASCII.GetString(wav, 0, 4));
            Assert.Equal("WAVE", Encoding.ASCII.GetString(wav, 8, 4));
        }
    }
}
