/*
 * Holds the user's preferences as one mutable object, together with a static table of eight
 * strength levels and a list of twenty profile art names. Load starts from a default instance and
 * overwrites each property from the string key-value settings store. It parses with the invariant
 * culture, clamps numbers to fixed ranges and migrates an older strength key. Save writes every
 * property back under its key, and booleans travel as "1"/"0" in both directions. Clone and SameAs
 * let a caller snapshot the settings and compare them with edited values, and the Play* properties
 * combine each sound switch with the global mute.
 */
using System.Globalization;

namespace Chess.Data;

/// <summary>
/// 应用设置（方案 AppSettings）：持久化在本地数据库的 settings 键值表里。走子档位 / 提示 / 音效 / 引擎
/// 都是单机的；连线对弈的「昵称」也存在这里——账号是设备自动生成的，可选昵称读得回来。
/// </summary>
public sealed class AppSettings
{
    /// <summary>一共 8 档；<c>AiLevel</c> 是索引。</summary>
    public static readonly StrengthLevel[] Levels =
    [
        new("练气期", 1, 300, false, 20, 0, 140) { Realm = "练气", Motto = "初窥棋道", Sense = "数十步", Plane = "人界", RealmColor = Color.FromArgb(107, 107, 107) },
        new("筑基期", 2, 400, false, 60, 0, 90) { Realm = "筑基", Motto = "棋骨初成", Sense = "数十丈", Plane = "人界", RealmColor = Color.FromArgb(62, 155, 106) },
        new("金丹期", 3, 600, true, 150, 0, 50) { Realm = "金丹", Motto = "棋气凝丹", Sense = "数十里", Plane = "人界", RealmColor = Color.FromArgb(201, 150, 43) },
        new("元婴期", 5, 1000, true, 400, 0, 25) { Realm = "元婴", Motto = "棋魂觉醒", Sense = "百里", Plane = "人界", RealmColor = Color.FromArgb(63, 132, 200) },
        new("化神期", 0, 500, true, 1000, 0, 0) { Realm = "化神", Motto = "神机妙算", Sense = "五百里", Plane = "人界／灵界", RealmColor = Color.FromArgb(134, 80, 196) },
        new("炼虚期", 0, 1000, true, 5000, 0, 0) { Realm = "炼虚", Motto = "虚实无形", Sense = "千里", Plane = "灵界", RealmColor = Color.FromArgb(180, 95, 210) },
        new("合体期", 0, 1500, true, 50000, 0, 0) { Realm = "合体", Motto = "人棋合一", Sense = "数千里", Plane = "灵界", RealmColor = Color.FromArgb(208, 122, 40) },
        new("大乘期", 0, 2000, true, 0, 2000, 0) { Realm = "大乘", Motto = "棋道巅峰", Sense = "数万里", Plane = "灵界", RealmColor = Color.FromArgb(208, 69, 59) },
    ];

    /// <summary>个人信息的「主修」备选：20 个修仙流派。</summary>
    public static readonly string[] Arts =
    ["剑修", "法修", "体修", "神识修", "魂修", "魔修", "鬼修", "毒修", "血修", "阵法修", "符箓修", "傀儡修", "御兽修", "炼丹修", "炼器修", "雷修", "冰火修", "幻术修", "遁术修", "妖修 / 真灵修"];

    /// <summary>
    /// Index into Levels. Load clamps it to 0..Levels.Length-1 (0..7), and it is persisted under
    /// the key "AiStrength", not "AiLevel".
    /// </summary>
    public int AiLevel { get; set; } = 3;          // 默认 金丹（见 Levels）
    /// <summary>上一轮开局：FEN，「人机开局」记住了登场盘面；空 = 从原开局。</summary>
    public string AiStart { get; set; } = "";
    /// <summary>开局书开关：仅对现在这盘人机塞到内置开局书头几步生效。</summary>
    public bool AiUseOpenings { get; set; } = true;
    /// <summary>0 = 玩家执红先，1 = 玩家执黑后。</summary>
    public int AiHumanSide { get; set; }
    /// <summary>本轮随机开局的 PGN 头棋；0 = 从原开局。</summary>
    public long AiOpening { get; set; }
    /// <summary>末体拣选开关。</summary>
    public bool AiPickReply { get; set; }
    /// <summary>走子提示开关。</summary>
    public bool ShowHint { get; set; }
    /// <summary>行棋节奏：「AI 是人不是虫子」。</summary>
    public bool HumanManners { get; set; } = true;
    /// <summary>自动升级开关：从弃子 / 内卷角度攒「虚拟经验」，过线就升一档。</summary>
    public bool AutoLevelUp { get; set; } = true;
    /// <summary>走子提示时长（秒）：默认 3，最长 60。</summary>
    public int HintSeconds { get; set; } = 3;
    /// <summary>研究用棋力：外挂引擎算几手（最小 0 = 即时评估）；引擎 / 分析面板读它。</summary>
    public int AnalysisDepth { get; set; } = 16;
    /// <summary>显示合法走法角标开关。</summary>
    public bool ShowLegalMoves { get; set; } = true;
    /// <summary>显示上一步余晖开关。</summary>
    public bool ShowLastMove { get; set; } = true;
    /// <summary>终局报告开关。</summary>
    public bool GameReport { get; set; } = true;
    /// <summary>
    /// Load falls back to an empty string when the key is missing.
    /// </summary>
    public string EnginePath { get; set; } = ""; // 外挂引擎的路径（目录或可执行文件）
    /// <summary>是否使用外挂引擎。</summary>
    public bool UseExternalEngine { get; set; }
    /// <summary>引擎线程数：UCI Threads；默认逻辑核数一半。</summary>
    public int EngineThreads { get; set; } = Math.Max(1, Environment.ProcessorCount / 2);
    /// <summary>引擎哈希表大小（MB）；默认 256。</summary>
    public int EngineHashMb { get; set; } = 256;
    /// <summary>开局书开关。</summary>
    public bool UseBook { get; set; } = true;
    /// <summary>演出档位：0 照常、1 标亮（默认）、2 精简。</summary>
    public int EffectsMode { get; set; } = 1;
    /// <summary>
    /// Playback code should read PlaySounds, PlayVoice and PlayMoveVoice, which also honour Muted,
    /// rather than these raw switches.
    /// </summary>
    public bool SoundOn { get; set; } = true;
    public bool VoiceOn { get; set; } = true; // 「将军！」这类语音（消音开关之外）
    public bool Muted { get; set; }           // 一键消音（把声音和点子音关掉）
    public bool AnnounceMoves { get; set; }   // 报点（每步念棋谱记号）；默认关

    // —— 时限棋 ——
    public bool TimerOn { get; set; } = true;
    /// <summary>
    /// On load GameMinutes is clamped to 0..600, MoveSeconds to 0..3600 and ByoyomiSeconds to
    /// 0..600.
    /// </summary>
    public int GameMinutes { get; set; } = 30;     // 每方本局用时；0 = 不限
    public int MoveSeconds { get; set; } = 180;    // 加棋时（每步加的秒数）；值为三分钟
    public int ByoyomiSeconds { get; set; } = 60;  // 读秒；0 = 不读秒

    // —— 个人信息 + 连线偏好（改成「个人信息」）——
    /// <summary>回显用的昵称（账号真正的身份标 = 设备自动生成的令牌 + 昵称，都在服务器端）。</summary>
    public string NetName { get; set; } = Environment.UserName;
    /// <summary>棋龄（年数）：正数、上限 100；0 = 未填。</summary>
    public int ChessYears { get; set; }
    /// <summary>门派 / 传承：自由文本。</summary>
    public string Sect { get; set; } = "";
    /// <summary>主修：「Arts」备选里的一项。</summary>
    public string MainArt { get; set; } = "";
    /// <summary>个人信息资料卡的一行字：棋龄 + 门派 + 主修，没填的不出现。</summary>
    public static string ProfileText(int years, string sect, string art)
        => string.Join(" · ", new[] { years > 0 ? $"棋龄 {years} 年" : "", sect.Trim(), art.Trim().Length > 0 ? "主修" + art.Trim() : "" }.Where(x => x.Length > 0));
    /// <summary>当前属性名。</summary>
    public string Profile => ProfileText(ChessYears, Sect, MainArt);
    /// <summary>
    /// Stored empty strings are kept as they are here, unlike NetName and NetServer, which fall
    /// back to their defaults when empty.
    /// </summary>
    public string NetAddress { get; set; } = "";          // 打开连线界面时地址栏预填
    /// <summary>
    /// Load clamps a stored port into 1024..65535, so a stored 80 becomes 1024.
    /// </summary>
    public int NetPort { get; set; } = Chess.Net.NetSession.DefaultPort;
    /// <summary>棋盘样式（进连线前自己在棋盘上点选的）：空 = 不改、进房间后听对手的；
    /// 自建房间时用它当房规「双方棋盘样式」。</summary>
    public string NetBoardStyle { get; set; } = "";
    /// <summary>默认服务器：连线界面的下拉框，有 chess.rentetra.us:52301 自动连。</summary>
    public string NetServer { get; set; } = "chess.rentetra.us:52301";

    // —— 持久化（进程启动时一次性读回来，改了就立刻写回去）——
    public static AppSettings Load(ChessDb db)
    {
        // Starting from a fresh instance means any missing or unparsable key keeps its property
        // initializer's value.
        var s = new AppSettings();
        // A missing key (null) or text that fails an invariant-culture integer parse returns the
        // fallback.
        static int Int(ChessDb db, string key, int fallback)
            => int.TryParse(db.GetSetting(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : fallback;
        // Only the exact string "1" reads as true, and any other stored text reads as false. A
        // missing key returns the fallback, which matches Save writing "1"/"0".
        static bool Bool(ChessDb db, string key, bool fallback)
            => db.GetSetting(key) is { } v ? v == "1" : fallback;

        // 行棋强度：旧设置 AiLevel 的档位索引换算成现在的修仙境界档位下标。
        int[] oldToNew = [1, 3, 5, 6];
        // The new key "AiStrength" wins when present. Otherwise an old "AiLevel" value 0..3 maps
        // through oldToNew, so an old 2 becomes index 5, and an out-of-range old 9 is clamped to 3
        // and becomes 6. An unparsable old value uses 1 and becomes 3.
        var level = db.GetSetting("AiStrength") is not null ? Int(db, "AiStrength", s.AiLevel)
            : db.GetSetting("AiLevel") is not null ? oldToNew[Math.Clamp(Int(db, "AiLevel", 1), 0, oldToNew.Length - 1)]
            : s.AiLevel;
        // This final clamp also covers an out-of-range "AiStrength", so a stored 12 becomes 7.
        s.AiLevel = Math.Clamp(level, 0, Levels.Length - 1);
        s.HumanManners = Bool(db, "HumanManners", s.HumanManners);
        s.AutoLevelUp = Bool(db, "AutoLevelUp", s.AutoLevelUp);
        // Only 0 (red, moves first) and 1 (black) are allowed, so any other number is pushed to
        // the nearer end.
        s.AiHumanSide = Math.Clamp(Int(db, "AiHumanSide", s.AiHumanSide), 0, 1);
        // Unlike the numeric keys, a stored empty string is accepted as is and means the original
        // opening position.
        s.AiStart = db.GetSetting("AiStart") ?? s.AiStart;
        s.AiUseOpenings = Bool(db, "AiUseOpenings", s.AiUseOpenings);
        s.AiPickReply = Bool(db, "AiPickReply", s.AiPickReply);
        // This is parsed as a 64-bit value, and a missing or bad value gives 0, which means no
        // random opening.
        s.AiOpening = long.TryParse(db.GetSetting("AiOpening"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var op) ? op : 0;
        // The lower bound is 1, not 0, so a stored 0 loads as a one-second hint.
        s.HintSeconds = Math.Clamp(Int(db, "HintSeconds", s.HintSeconds), 1, 60);
        // Zero is allowed and means an instant evaluation, while values above 60 are cut to 60.
        s.AnalysisDepth = Math.Clamp(Int(db, "AnalysisDepth", s.AnalysisDepth), 0, 60);
        s.ShowLegalMoves = Bool(db, "ShowLegalMoves", s.ShowLegalMoves);
        s.ShowLastMove = Bool(db, "ShowLastMove", s.ShowLastMove);
        s.GameReport = Bool(db, "GameReport", s.GameReport);
        s.EnginePath = db.GetSetting("EnginePath") ?? "";
        s.UseExternalEngine = Bool(db, "UseExternalEngine", s.UseExternalEngine);
        // Threads are kept in 1..256, and the hash size in 16..16384 MB.
        s.EngineThreads = Math.Clamp(Int(db, "EngineThreads", s.EngineThreads), 1, 256);
        s.EngineHashMb = Math.Clamp(Int(db, "EngineHashMb", s.EngineHashMb), 16, 16384);
        s.UseBook = Bool(db, "UseBook", s.UseBook);
        s.EffectsMode = Math.Clamp(Int(db, "EffectsMode", s.EffectsMode), 0, 2);
        s.SoundOn = Bool(db, "SoundOn", s.SoundOn);
        s.VoiceOn = Bool(db, "VoiceOn", s.VoiceOn);
        s.Muted = Bool(db, "Muted", s.Muted);
        s.AnnounceMoves = Bool(db, "AnnounceMoves", s.AnnounceMoves);
        s.TimerOn = Bool(db, "TimerOn", s.TimerOn);
        s.GameMinutes = Math.Clamp(Int(db, "GameMinutes", s.GameMinutes), 0, 600);
        s.MoveSeconds = Math.Clamp(Int(db, "MoveSeconds", s.MoveSeconds), 0, 3600);
        s.ByoyomiSeconds = Math.Clamp(Int(db, "ByoyomiSeconds", s.ByoyomiSeconds), 0, 600);
        // A stored empty name is ignored, so the account falls back to the OS user name.
        s.NetName = db.GetSetting("NetName") is { Length: > 0 } nn ? nn : s.NetName;
        // The fallback is the literal 0 (not filled in), and the clamp keeps 0..100.
        s.ChessYears = Math.Clamp(Int(db, "ChessYears", 0), 0, 100);
        s.Sect = db.GetSetting("Sect") ?? "";
        s.MainArt = db.GetSetting("MainArt") ?? "";
        s.NetAddress = db.GetSetting("NetAddress") ?? "";
        s.NetBoardStyle = db.GetSetting("NetBoardStyle") ?? "";
        // A port below 1024, such as 80, loads as 1024.
        s.NetPort = Math.Clamp(Int(db, "NetPort", s.NetPort), 1024, 65535);
        // As with NetName, an empty stored server string falls back to the built-in default.
        s.NetServer = db.GetSetting("NetServer") is { Length: > 0 } ns ? ns : s.NetServer;
        return s;
    }

    /// <summary>当前全部设置的快照：预览 = 把快照复原、再把界面上改了的值叠上去。</summary>
    public AppSettings Clone() => (AppSettings)MemberwiseClone();

    /// <summary>看值是否和另一份快照一样。</summary>
    public bool SameAs(AppSettings other)
        => typeof(AppSettings).GetProperties().Where(p => p.CanRead && p.CanWrite).All(p => Equals(p.GetValue(this), p.GetValue(other)));

    /// <summary>
    /// Writes every key on each call with no clamping, so out-of-range values survive until the
    /// next Load clamps them. Integers use the invariant culture so that Load's invariant parse
    /// reads them back unchanged.
    /// </summary>
    public void Save(ChessDb db)
    {
        // AiLevel is stored under "AiStrength". Because the old "AiLevel" key is never written,
        // the migration branch in Load stops applying after the first save.
        db.SetSetting("AiStrength", AiLevel.ToString(CultureInfo.InvariantCulture));
        db.SetSetting("HumanManners", HumanManners ? "1" : "0");
        db.SetSetting("AutoLevelUp", AutoLevelUp ? "1" : "0");
        db.SetSetting("AiHumanSide", AiHumanSide.ToString(CultureInfo.InvariantCulture));
        db.SetSetting("AiStart", AiStart);
        db.SetSetting("AiOpening", AiOpening.ToString(CultureInfo.InvariantCulture));
        db.SetSetting("AiUseOpenings", AiUseOpenings ? "1" : "0");
        db.SetSetting("AiPickReply", AiPickReply ? "1" : "0");
        db.SetSetting("HintSeconds", HintSeconds.ToString(CultureInfo.InvariantCulture));
        db.SetSetting("AnalysisDepth", AnalysisDepth.ToString(CultureInfo.InvariantCulture));
        db.SetSetting("ShowLegalMoves", ShowLegalMoves ? "1" : "0");
        db.SetSetting("ShowLastMove", ShowLastMove ? "1" : "0");
        db.SetSetting("GameReport", GameReport ? "1" : "0");
        db.SetSetting("EnginePath", EnginePath);
        db.SetSetting("UseExternalEngine", UseExternalEngine ? "1" : "0");
        db.SetSetting("EngineThreads", EngineThreads.ToString(CultureInfo.InvariantCulture));
        db.SetSetting("EngineHashMb", EngineHashMb.ToString(CultureInfo.InvariantCulture));
        db.SetSetting("UseBook", UseBook ? "1" : "0");
        db.SetSetting("EffectsMode", EffectsMode.ToString(CultureInfo.InvariantCulture));
        db.SetSetting("SoundOn", SoundOn ? "1" : "0");
        db.SetSetting("VoiceOn", VoiceOn ? "1" : "0");
        db.SetSetting("Muted", Muted ? "1" : "0");
        db.SetSetting("AnnounceMoves", AnnounceMoves ? "1" : "0");
        db.SetSetting("TimerOn", TimerOn ? "1" : "0");
        db.SetSetting("GameMinutes", GameMinutes.ToString(CultureInfo.InvariantCulture));
        db.SetSetting("MoveSeconds", MoveSeconds.ToString(CultureInfo.InvariantCulture));
        db.SetSetting("ByoyomiSeconds", ByoyomiSeconds.ToString(CultureInfo.InvariantCulture));
        db.SetSetting("NetName", NetName);
        db.SetSetting("ChessYears", ChessYears.ToString(CultureInfo.InvariantCulture));
        db.SetSetting("Sect", Sect);
        db.SetSetting("MainArt", MainArt);
        db.SetSetting("NetAddress", NetAddress);
        db.SetSetting("NetBoardStyle", NetBoardStyle);
        db.SetSetting("NetPort", NetPort.ToString(CultureInfo.InvariantCulture));
        db.SetSetting("NetServer", NetServer);
    }

    /// <summary>
    /// Muted overrides each individual switch. For example, SoundOn true with Muted true gives
    /// false.
    /// </summary>
    public bool PlaySounds => SoundOn && !Muted;
    public bool PlayVoice => VoiceOn && !Muted;
    public bool PlayMoveVoice => AnnounceMoves && !Muted;

}
