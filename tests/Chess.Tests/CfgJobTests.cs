using System.Diagnostics;
using Chess.Data;
using Chess.Engine;
using Chess.UI;

namespace Chess.Tests;

public partial class JobTests
{
    [Fact]
    public void ExternalEngine_SetInSettings_FallsBackThenAnswersOverUci() => WithMain((form, _) =>
    {
        var told = new List<string>();
        var answer = PaperBox.AnswerForTest!;
        // Wraps the current answerer, so boxes are still answered while every message is also
        // recorded.
        PaperBox.AnswerForTest = (title, message) => { told.Add(message); return answer(title, message); };
        var play = form.PlayForTest;
        var page = form.SettingsForTest;
        // The engine path box is the text box that shares a parent with the 自动检测 button.
        var path = All(page).OfType<TextBox>().Single(t => t.Parent!.Controls.OfType<Button>().Any(b => b.Text == "自动检测"));
        var save = All(page).OfType<Button>().Single(b => b.Text == "保存返回");

        form.ClickNavForTest("设置");
        path.Text = "/no/such/engine";
        All(page).OfType<RadioButton>().Single(r => r.Text.StartsWith("外部引擎")).Checked = true;
        Click(save);
        // The path is missing, yet the computer must still reply at ply 2. The user is told why
        // the external engine was not used.
        form.SetComputerForTest(false, true);
        play.PlayLocalMove(Iccs("h2e2"));
        Assert.True(Pump(() => play.Game.Current.Ply == 2));
        Assert.Contains(told, m => m.Contains("引擎路径不存在：/no/such/engine"));

        form.ClickNavForTest("设置");
        path.Text = RepoFile("stubs");
        // One engine thread, so only one review engine is warmed beside the playing one.
        All(page).OfType<NumericUpDown>().Single(n => n.Maximum == 256).Value = 1;
        Click(save);
        play.PlayLocalMove(Iccs("h0g2"));
        // The longer wait allows the external engine to start before it answers.
        Assert.True(Pump(() => play.Game.Current.Ply == 4, 30000));
        Assert.Contains("Fairy-Stockfish", play.StatusTextForTest);
    });

    [Fact]
    public async Task EngineHost_CallersDuringAStartShareOneEngine()
    {
        using var host = new EngineHost(new AppSettings { UseExternalEngine = true, EnginePath = RepoFile("stubs"), EngineThreads = 1, EngineHashMb = 16 });
        // Both calls are made before either finishes, so the host must hand the same engine to
        // both rather than start two.
        var engines = await Task.WhenAll(host.EnsureAsync(), host.EnsureAsync());
        Assert.IsType<UciEngine>(engines[0]);
        Assert.Same(engines[0], engines[1]);
    }

    [Fact]
    public void Settings_SavedChangesReloadAndUnsavedOnesAreAskedAbout() => WithMain((form, db) =>
    {
        var page = form.SettingsForTest;
        form.ClickNavForTest("设置");
        page.SetAiForTest(1, 5, 2);
        page.SaveNowForTest("棋友甲");
        // Saving also leaves the settings page for the play page.
        Assert.Equal("人人对弈", form.SelectedNavForTest);
        var saved = AppSettings.Load(db);
        Assert.Equal(("棋友甲", 1, 5, 10), (saved.NetName, saved.AiHumanSide, saved.AiLevel, saved.GameMinutes));

        // Leaving with an unsaved change asks first; “不保存” drops it.
        form.ClickNavForTest("设置");
        page.SetAiForTest(0, 5, 2);
        string? asked = null;
        // Answer 1 is the second button, 不保存. The change is dropped: the stored side stays 1 and
        // the page is no longer dirty.
        PaperBox.AnswerForTest = (title, _) => { asked = title; return 1; };
        form.ClickNavForTest("棋谱修炼");
        Assert.Equal(("设置", "棋谱修炼"), (asked, form.SelectedNavForTest));
        Assert.Equal(1, AppSettings.Load(db).AiHumanSide);
        Assert.False(page.IsDirty);
    });

    [Fact]
    public void Voice_ReadsMovesAloudInEachSidesVoiceOnceSwitchedOn() => WithMain((form, _) =>
    {
        string log = Path.Combine(Path.GetTempPath(), "espeak-" + Guid.NewGuid().ToString("N"));
        File.WriteAllText(log + ".sh", "#!/bin/sh\necho \"$*\" >> " + log + "\n");
        Process.Start("chmod", "+x " + log + ".sh")!.WaitForExit();
        Environment.SetEnvironmentVariable("CHESS_ESPEAK", log + ".sh");
        try
        {
            var toggles = All(form).OfType<ToggleSwitch>().ToList();
            toggles.Single(t => t.Text == "声音").Checked = true;
            toggles.Single(t => t.Text == "语音播报").Checked = true;
            var play = form.PlayForTest;
            play.PlayLocalMove(Iccs("h2e2"));
            // Waits until the first call is logged and speaking has ended before playing the next
            // move.
            Assert.True(Pump(() => File.Exists(log) && !SoundFx.Speaking, 5000));
            play.PlayLocalMove(Iccs("h7e7"));
            Assert.True(Pump(() => File.ReadAllLines(log).Length == 2 && !SoundFx.Speaking, 5000));
            string[] calls = File.ReadAllLines(log);
            // Red's move is read in a cmn+f voice and black's in plain cmn, with the spoken move
            // last on each line.
            Assert.StartsWith("-v cmn+f", calls[0]);
            Assert.EndsWith(" 炮二平五", calls[0]);
            Assert.StartsWith("-v cmn ", calls[1]);
            Assert.EndsWith(" 炮八平五", calls[1]);
        }
        finally
        {
            // Cleared even on failure, so later tests run the default command.
            Environment.SetEnvironmentVariable("CHESS_ESPEAK", null);
        }
    });

    [Fact]
    public void HelpAndAbout_OpenWithTheirContent() => WithMain((form, _) =>
    {
        var icons = All(form).OfType<IconButton>().ToList();
        string Texts(Form dialog) => string.Join("\n", All(dialog).OfType<Label>().Select(l => l.Text));
        string help = "", about = "";
        ClickWithDialog<HelpDialog>(icons.Single(b => b.Glyph == "\uE897"), d => { help = Texts(d); d.Close(); });
        ClickWithDialog<AboutDialog>(icons.Single(b => b.Glyph == "\uE946"), d => { about = Texts(d); d.Close(); });
        // Every page in the side bar has its topic.
        foreach (var nav in icons.Where(b => b.Kind == ButtonKind.Nav && b.Text.Length > 0))
            Assert.Contains(nav.Text, help);
        Assert.Contains("版本 " + AppInfo.Version, about);
        Assert.Contains("当前引擎：AZ引擎", about);
    });
}
