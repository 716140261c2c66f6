/*
 * Defines immutable colour-and-texture profiles for the board and pieces, seven shared built-in
 * instances, and helpers that map between those profiles, their names and a settings dropdown. All
 * lists the built-ins in display order and backs ByName, FillCombo and NameAt. A dropdown index
 * becomes a name through NameAt, where index 0 gives an empty string. A name becomes a style again
 * through ByName, which gives null for that empty name or any unknown one. Title turns a
 * built-in's name into its longer caption and falls back to Name for anything else.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Chess.UI;

/// <summary>
/// Board + piece texture profile. Built-ins carry hand-tuned colours.
/// </summary>
internal sealed class BoardStyle
{
    /// <summary>
    /// Every required member must be set in each object initializer or the compiler rejects it; the
    /// extended palette further down is optional. Name is the key that ByName, FillCombo and Title
    /// match with exact, case-sensitive equality, so renaming a built-in changes which setting
    /// selects it and drops its Title caption to the fallback.
    /// </summary>
    public required string Name { get; init; }
    /// <summary>
    /// In each built-in, BoardLight's red, green and blue are all at or above BoardDark's.
    /// </summary>
    public required Color BoardLight { get; init; }
    public required Color BoardDark { get; init; }
    /// <summary>
    /// The texture is chosen separately from the style: Jade uses Marble and Dragon uses Imperial.
    /// </summary>
    public required BoardTexture Texture { get; init; }

    /// <summary>grain ink (wood grain / river jade streaks / marble veins)</summary>
    public required Color Grain { get; init; }

    /// <summary>playing-field border</summary>
    public required Color Frame { get; init; }
    public required Color Line { get; init; }
    public required Color River { get; init; }
    public required Color Coord { get; init; }
    /// <summary>
    /// Four-argument colours take alpha first, so Wood's Shadow (45, 60, 40, 20) has alpha 45 of
    /// 255. Three-argument colours are fully opaque.
    /// </summary>
    public required Color Shadow { get; init; }
    /// <summary>
    /// Slate and Dragon repeat these shared values in RedPieceCenter and RedPieceEdge and add
    /// separate black-side tones.
    /// </summary>
    public required Color PieceCenter { get; init; }
    public required Color PieceEdge { get; init; }
    public required Color PieceRim { get; init; }
    public required Color PieceShadow { get; init; }
    public required Color RedInk { get; init; }
    public required Color BlackInk { get; init; }
    /// <summary>
    /// Wood, Leather, Bamboo and Slate give the rings alpha below 255 (190, 190/180, 190, 170).
    /// Jade, Metal and Dragon give opaque rings.
    /// </summary>
    public required Color RedRing { get; init; }
    public required Color BlackRing { get; init; }

    /// <summary>extended palette — default Empty/fixed values apply where a style sets none</summary>
    public Color EdgeDark { get; init; } = Color.Empty;

    /// <summary>
    /// Color.Empty reports IsEmpty and has alpha 0, which tells "not set" apart from a real colour.
    /// Wood and Jade set none of these six, and Leather and Metal set only EdgeDark. Slate, Dragon
    /// and Bamboo also set FrameLight and Leaf, and only Slate and Dragon set the four per-side
    /// piece colours.
    /// </summary>
    public Color FrameLight { get; init; } = Color.Empty;
    public Color Leaf { get; init; } = Color.Empty;
    public Color RedPieceCenter { get; init; } = Color.Empty;
    public Color RedPieceEdge { get; init; } = Color.Empty;
    public Color BlackPieceCenter { get; init; } = Color.Empty;
    public Color BlackPieceEdge { get; init; } = Color.Empty;
    /// <summary>
    /// These four highlights have fixed defaults instead of Empty, so every style has a usable
    /// value; only Slate and Dragon override them. SelectGlow and HintArrow carry their own alpha
    /// (90 and 185).
    /// </summary>
    public Color SelectGlow { get; init; } = Color.FromArgb(90, 22, 119, 255);
    public Color MoveDot { get; init; } = Color.FromArgb(34, 150, 80);
    public Color LastMoveMark { get; init; } = Color.FromArgb(60, 120, 230);
    public Color HintArrow { get; init; } = Color.FromArgb(185, 22, 119, 255);

    /// <summary>
    /// The built-ins are shared static instances with init-only properties, so their colours cannot
    /// be changed after construction, and ByName hands out these same objects.
    /// </summary>
    public static readonly BoardStyle Wood = new()
    {
        Name = "木纹",
        BoardLight = Color.FromArgb(238, 204, 146), BoardDark = Color.FromArgb(214, 166, 100), Texture = BoardTexture.Wood,
        Grain = Color.FromArgb(140, 90, 40),
        Frame = Color.FromArgb(118, 70, 28), Line = Color.FromArgb(96, 56, 22), River = Color.FromArgb(120, 66, 22),
        Coord = Color.FromArgb(105, 62, 26), Shadow = Color.FromArgb(45, 60, 40, 20),
        PieceCenter = Color.FromArgb(254, 240, 208), PieceEdge = Color.FromArgb(220, 172, 108), PieceRim = Color.FromArgb(150, 98, 42), PieceShadow = Color.FromArgb(60, 30, 0),
        RedInk = Color.FromArgb(196, 30, 26), BlackInk = Color.FromArgb(30, 30, 30),
        RedRing = Color.FromArgb(190, 196, 30, 26), BlackRing = Color.FromArgb(190, 30, 30, 30)
    };

    /// <summary>冰种青玉（和田玉）</summary>
    public static readonly BoardStyle Jade = new()
    {
        Name = "冰种青玉",
        BoardLight = Color.FromArgb(234, 245, 242), BoardDark = Color.FromArgb(217, 239, 235), Texture = BoardTexture.Marble,
        Grain = Color.FromArgb(187, 221, 216),
        Frame = Color.FromArgb(32, 84, 89), Line = Color.FromArgb(25, 56, 60), River = Color.FromArgb(23, 58, 61),
        Coord = Color.FromArgb(25, 56, 60), Shadow = Color.FromArgb(40, 20, 60, 64),
        PieceCenter = Color.FromArgb(250, 251, 247), PieceEdge = Color.FromArgb(222, 228, 220), PieceRim = Color.FromArgb(132, 150, 146), PieceShadow = Color.FromArgb(20, 50, 52),
        RedInk = Color.FromArgb(179, 38, 30), BlackInk = Color.FromArgb(23, 41, 43),
        RedRing = Color.FromArgb(169, 78, 61), BlackRing = Color.FromArgb(65, 99, 101)
    };

    /// <summary>复古牛皮 · 岁月留痕</summary>
    public static readonly BoardStyle Leather = new()
    {
        Name = "复古牛皮",
        BoardLight = Color.FromArgb(214, 177, 124), BoardDark = Color.FromArgb(199, 154, 99), Texture = BoardTexture.Leather,
        Grain = Color.FromArgb(168, 117, 67),
        EdgeDark = Color.FromArgb(67, 39, 22),
        Frame = Color.FromArgb(107, 67, 40), Line = Color.FromArgb(91, 57, 35), River = Color.FromArgb(74, 40, 24),
        Coord = Color.FromArgb(91, 57, 35), Shadow = Color.FromArgb(70, 67, 39, 22),
        PieceCenter = Color.FromArgb(245, 222, 184), PieceEdge = Color.FromArgb(222, 190, 140), PieceRim = Color.FromArgb(117, 75, 43), PieceShadow = Color.FromArgb(107, 67, 40),
        RedInk = Color.FromArgb(163, 71, 50), BlackInk = Color.FromArgb(46, 33, 25),
        RedRing = Color.FromArgb(190, 163, 71, 50), BlackRing = Color.FromArgb(180, 46, 33, 25)
    };

    /// <summary>金属 · 寒铁飞刀</summary>
    public static readonly BoardStyle Metal = new()
    {
        Name = "金属",
        BoardLight = Color.FromArgb(198, 203, 209), BoardDark = Color.FromArgb(150, 156, 165), Texture = BoardTexture.Metal,
        Grain = Color.FromArgb(75, 85, 99),
        EdgeDark = Color.FromArgb(31, 41, 55),
        Frame = Color.FromArgb(68, 74, 82), Line = Color.FromArgb(47, 52, 58), River = Color.FromArgb(47, 52, 58),
        Coord = Color.FromArgb(47, 52, 58), Shadow = Color.FromArgb(70, 15, 20, 28),
        PieceCenter = Color.FromArgb(246, 248, 250), PieceEdge = Color.FromArgb(150, 157, 166), PieceRim = Color.FromArgb(75, 85, 99), PieceShadow = Color.FromArgb(15, 20, 28),
        RedInk = Color.FromArgb(177, 58, 46), BlackInk = Color.FromArgb(30, 37, 43),
        RedRing = Color.FromArgb(185, 28, 28), BlackRing = Color.FromArgb(31, 41, 55)
    };

    /// <summary>玄铁鎏金</summary>
    public static readonly BoardStyle Slate = new()
    {
        Name = "玄铁鎏金",
        BoardLight = Color.FromArgb(70, 68, 65), BoardDark = Color.FromArgb(58, 58, 58), Texture = BoardTexture.Slate,
        Grain = Color.FromArgb(40, 38, 37),
        EdgeDark = Color.FromArgb(143, 101, 56), FrameLight = Color.FromArgb(184, 135, 77), Leaf = Color.FromArgb(85, 81, 77),
        Frame = Color.FromArgb(74, 47, 31), Line = Color.FromArgb(201, 169, 107), River = Color.FromArgb(214, 183, 125),
        Coord = Color.FromArgb(201, 169, 107), Shadow = Color.FromArgb(90, 8, 7, 6),
        PieceCenter = Color.FromArgb(187, 64, 48), PieceEdge = Color.FromArgb(89, 12, 12), RedPieceCenter = Color.FromArgb(187, 64, 48), RedPieceEdge = Color.FromArgb(89, 12, 12),
        BlackPieceCenter = Color.FromArgb(81, 73, 67), BlackPieceEdge = Color.FromArgb(13, 12, 11),
        PieceRim = Color.FromArgb(201, 169, 107), PieceShadow = Color.FromArgb(8, 7, 6),
        RedInk = Color.FromArgb(240, 199, 123), BlackInk = Color.FromArgb(240, 199, 123),
        RedRing = Color.FromArgb(170, 201, 169, 107), BlackRing = Color.FromArgb(170, 201, 169, 107),
        SelectGlow = Color.FromArgb(120, 227, 181, 76), MoveDot = Color.FromArgb(115, 169, 122),
        LastMoveMark = Color.FromArgb(109, 164, 201), HintArrow = Color.FromArgb(210, 217, 164, 65)
    };

    /// <summary>九龙盘金</summary>
    public static readonly BoardStyle Dragon = new()
    {
        Name = "九龙盘金",
        BoardLight = Color.FromArgb(255, 245, 227), BoardDark = Color.FromArgb(247, 237, 214), Texture = BoardTexture.Imperial,
        Grain = Color.FromArgb(223, 201, 167),
        EdgeDark = Color.FromArgb(42, 36, 24), FrameLight = Color.FromArgb(241, 209, 141), Leaf = Color.FromArgb(216, 186, 138),
        Frame = Color.FromArgb(90, 64, 35), Line = Color.FromArgb(167, 101, 44), River = Color.FromArgb(136, 69, 31),
        Coord = Color.FromArgb(167, 101, 44), Shadow = Color.FromArgb(90, 42, 36, 24),
        PieceCenter = Color.FromArgb(214, 75, 54), PieceEdge = Color.FromArgb(106, 19, 15), RedPieceCenter = Color.FromArgb(214, 75, 54), RedPieceEdge = Color.FromArgb(106, 19, 15),
        BlackPieceCenter = Color.FromArgb(85, 70, 49), BlackPieceEdge = Color.FromArgb(16, 14, 10),
        PieceRim = Color.FromArgb(212, 165, 86), PieceShadow = Color.FromArgb(42, 36, 24),
        RedInk = Color.FromArgb(241, 209, 141), BlackInk = Color.FromArgb(241, 209, 141),
        RedRing = Color.FromArgb(151, 112, 60), BlackRing = Color.FromArgb(151, 112, 60),
        SelectGlow = Color.FromArgb(120, 229, 180, 69), MoveDot = Color.FromArgb(112, 165, 123),
        LastMoveMark = Color.FromArgb(101, 157, 204), HintArrow = Color.FromArgb(215, 198, 154, 66)
    };

    /// <summary>竹韵清风 · 水墨</summary>
    public static readonly BoardStyle Bamboo = new()
    {
        Name = "竹韵清风",
        BoardLight = Color.FromArgb(244, 226, 190), BoardDark = Color.FromArgb(233, 211, 167), Texture = BoardTexture.Bamboo,
        Grain = Color.FromArgb(215, 174, 114),
        EdgeDark = Color.FromArgb(74, 53, 30), FrameLight = Color.FromArgb(183, 139, 80), Leaf = Color.FromArgb(167, 192, 143),
        Frame = Color.FromArgb(107, 79, 45), Line = Color.FromArgb(46, 74, 50), River = Color.FromArgb(48, 64, 43),
        Coord = Color.FromArgb(46, 74, 50), Shadow = Color.FromArgb(60, 107, 79, 45),
        PieceCenter = Color.FromArgb(255, 241, 209), PieceEdge = Color.FromArgb(232, 211, 165), PieceRim = Color.FromArgb(155, 112, 61), PieceShadow = Color.FromArgb(128, 99, 65),
        RedInk = Color.FromArgb(182, 58, 46), BlackInk = Color.FromArgb(32, 59, 42),
        RedRing = Color.FromArgb(190, 182, 58, 46), BlackRing = Color.FromArgb(190, 32, 59, 42)
    };

    /// <summary>One-line label shown when this skin is active, e.g. "檀木清韵 · 楚汉棋枰".</summary>
    public string Title => Name switch
    {
        "木纹" => "檀木清韵 · 楚汉棋枰",
        "玄铁鎏金" => "玄铁鎏金 · 赤焰棋局",
        "冰种青玉" => "冰种青玉 · 碧落仙枰",
        "九龙盘金" => "九龙盘金 · 帝王棋局",
        "竹韵清风" => "竹韵清风 · 水墨竹林",
        "复古牛皮" => "复古牛皮 · 岁月留痕",
        "金属" => "寒铁飞刀 · 金属棋盘",
        _ => Name
    };

    /// <summary>The 7 built-ins in display order.</summary>
    public static BoardStyle[] All => new[] { Wood, Slate, Jade, Dragon, Bamboo, Leather, Metal };

    /// <summary>
    /// Searches a freshly built All array for the first exact name match and returns null when none
    /// matches. All allocates a new array on each access. Its order fixes the dropdown positions
    /// used by FillCombo and NameAt.
    /// </summary>
    public static BoardStyle ByName(string name) => All.FirstOrDefault(s => s.Name == name);

    /// <summary>Fill a style dropdown: index 0 = "auto" (auto-follow engine tier), then the 7 built-ins.</summary>
    public static void FillCombo(ComboBox box, string settingName)
    {
        box.Items.Clear();
        // This auto entry at index 0 shifts every built-in down by one, which NameAt undoes with
        // index - 1. NameAt(7) gives Metal's name, while NameAt(0) or any index outside 1 to 7
        // gives an empty string.
        box.Items.Add("按电脑棋力（默认）");
        foreach (var s in All)
            box.Items.Add(s.Title);
        // FindIndex returns a position in All: Wood's name gives 0, so the box selects 1, and
        // Metal's gives 6, so it selects 7. A null, empty or unknown settingName gives -1.
        int i = Array.FindIndex(All, s => s.Name == settingName);
        box.SelectedIndex = i >= 0 ? i + 1 : 0; // "" / unknown → auto
    }

    /// <summary>Combo index → style name; index 0 ("auto") → "".</summary>
    public static string NameAt(int index) => index is >= 1 and <= 7 ? All[index - 1].Name : "";
}
