using System.Text;

namespace Chess.Core;

/// <summary>
/// 着法记谱：中文纵线记法（炮二平五 / 马8进7 / 前炮退一）与 ICCS 坐标（h2e2）。
/// 红方纵线从红方右手数起用汉字，黑方从黑方右手数起用数字；ICCS 列 a–i 从红方左手起，行 0–9 从红方底线起。
/// </summary>
public static class Notation
{
    const string Numerals = "一二三四五六七八九";
    const string Ordinals = "前中后";

    public static string ToIccs(int move)
    {
        int f = Mv.From(move), t = Mv.To(move);
        return new string(new[] { (char)('a' + Sq.Col(f)), (char)('0' + 9 - Sq.Row(f)), (char)('a' + Sq.Col(t)), (char)('0' + 9 - Sq.Row(t)) });
    }

    /// <summary>解析 ICCS（h2e2，也认 H2-E2）；格式不对返回 0，不检查合法性。</summary>
    public static int ParseIccs(string text)
    {
        var s = text.Trim().Replace("-", "").ToLowerInvariant();
        if (s.Length != 4) return 0;
        int fc = s[0] - 'a', fr = 9 - (s[1] - '0'), tc = s[2] - 'a', tr = 9 - (s[3] - '0');
        if (!Sq.OnBoard(fr, fc) || !Sq.OnBoard(tr, tc) || (fr == tr && fc == tc)) return 0;
        return Mv.Make(Sq.Make(fr, fc), Sq.Make(tr, tc));
    }

    /// <summary>中文或 ICCS 着法，须在该局面下合法；否则返回 0。</summary>
    public static int Parse(Position pos, string text)
    {
        text = text.Trim();
        int iccs = ParseIccs(text);
        if (iccs != 0) return pos.IsLegal(iccs) ? iccs : 0;
        return ParseChinese(pos, Normalize(text));
    }

    /// <summary>红方纵线号（汉字）或黑方纵线号（数字）。</summary>
    static string FileText(int side, int col) => side == Piece.Red ? Numerals[8 - col].ToString() : (col + 1).ToString();

    static string NumberText(int side, int n) => side == Piece.Red ? Numerals[n - 1].ToString() : n.ToString();

    static bool Straight(int type) => type is Piece.King or Piece.Rook or Piece.Cannon or Piece.Pawn;

    // 本方同兵种在某列上的子，从前到后排列（红方前方行号小，黑方前方行号大）。
    static List<int> SameOnFile(Position pos, sbyte piece, int col)
    {
        var list = new List<int>();
        for (int r = 0; r < 10; r++)
            if (pos[Sq.Make(r, col)] == piece) list.Add(Sq.Make(r, col));
        if (piece < 0) list.Reverse();
        return list;
    }

    /// <summary>走法前的局面 pos 下，把 move 写成中文记谱。</summary>
    public static string ToChinese(Position pos, int move)
    {
        int f = Mv.From(move), t = Mv.To(move);
        sbyte pc = pos[f];
        if (pc == 0) return ToIccs(move);
        int side = Piece.SideOf(pc), type = Piece.TypeOf(pc);
        int fr = Sq.Row(f), fc = Sq.Col(f), tr = Sq.Row(t), tc = Sq.Col(t);
        var sb = new StringBuilder(4);
        var same = SameOnFile(pos, pc, fc);
        // 仕相同线时进退方向已能区分，照常写纵线号。
        if (same.Count == 1 || type is Piece.Advisor or Piece.Elephant)
            sb.Append(Piece.NotationName(pc)).Append(FileText(side, fc));
        else
        {
            int idx = same.IndexOf(f);
            string word = same.Count switch
            {
                2 => idx == 0 ? "前" : "后",
                3 => Ordinals[idx].ToString(),
                _ => Numerals[idx].ToString(),
            };
            // 兵卒若另有一条纵线也叠着两个以上，用纵线号代替兵种名以示区别。
            bool otherFile = type == Piece.Pawn && Enumerable.Range(0, 9).Any(c => c != fc && SameOnFile(pos, pc, c).Count > 1);
            sb.Append(word).Append(otherFile ? FileText(side, fc) : Piece.NotationName(pc));
        }
        int forward = side == Piece.Red ? fr - tr : tr - fr;
        if (forward == 0) sb.Append('平').Append(FileText(side, tc));
        else
        {
            sb.Append(forward > 0 ? '进' : '退');
            sb.Append(Straight(type) ? NumberText(side, Math.Abs(forward)) : FileText(side, tc));
        }
        return sb.ToString();
    }

    // 繁体、异体与全角字符统一成简体半角。
    static string Normalize(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (char ch in s)
        {
            char c = ch switch
            {
                '車' or '俥' or '伡' => '车',
                '馬' or '傌' or '䭾' => '马',
                '砲' or '包' => '炮',
                '帥' => '帅',
                '將' => '将',
                '進' => '进',
                '後' => '后',
                >= '１' and <= '９' => (char)(ch - '１' + '1'),
                _ => ch,
            };
            if (!char.IsWhiteSpace(c)) sb.Append(c);
        }
        return sb.ToString();
    }

    static int TypeOfName(char c) => c switch
    {
        '帅' or '将' => Piece.King,
        '仕' or '士' => Piece.Advisor,
        '相' or '象' => Piece.Elephant,
        '马' => Piece.Knight,
        '车' => Piece.Rook,
        '炮' => Piece.Cannon,
        '兵' or '卒' => Piece.Pawn,
        _ => 0,
    };

    static int NumberOf(char c) => c is >= '1' and <= '9' ? c - '0' : Numerals.IndexOf(c) + 1;

    // 纵线号转列：红方从右数，黑方从左数（红方视角）。
    static int ColOf(int side, int n) => side == Piece.Red ? 9 - n : n - 1;

    static int ParseChinese(Position pos, string s)
    {
        if (s.Length < 4 || s.Length > 5) return 0;
        char act = s[^2];
        int amount = NumberOf(s[^1]);
        if (act is not ('进' or '退' or '平') || amount == 0) return 0;
        string head = s.Substring(0, s.Length - 2);

        // 头部：[前/中/后/一…五] [兵种名] [纵线号]，至少要有兵种名或纵线号之一。
        int ordinal = -1, type = 0, file = 0, i = 0;
        if (Ordinals.IndexOf(head[0]) >= 0) { ordinal = head[0]; i = 1; }
        else if (head.Length > 1 && NumberOf(head[0]) is >= 1 and <= 5 && TypeOfName(head[1]) != 0) { ordinal = head[0]; i = 1; }
        if (i < head.Length && TypeOfName(head[i]) != 0) type = TypeOfName(head[i++]);
        if (i < head.Length && NumberOf(head[i]) != 0) file = NumberOf(head[i++]);
        if (i != head.Length || (type == 0 && file == 0)) return 0;
        if (type == 0) type = Piece.Pawn;
        if (ordinal < 0 && file == 0) return 0;

        int side = pos.Side, found = 0;
        foreach (int m in pos.LegalMoves())
        {
            int f = Mv.From(m), t = Mv.To(m);
            sbyte pc = pos[f];
            if (Piece.TypeOf(pc) != type) continue;
            int fc = Sq.Col(f);
            if (file != 0 && fc != ColOf(side, file)) continue;
            if (ordinal >= 0)
            {
                var same = SameOnFile(pos, pc, fc);
                int idx = same.IndexOf(f), n = same.Count;
                if (n < 2) continue;
                bool ok = ordinal switch
                {
                    '前' => idx == 0,
                    '后' => idx == n - 1,
                    '中' => n == 3 && idx == 1,
                    _ => idx == NumberOf((char)ordinal) - 1,
                };
                if (!ok) continue;
            }
            int forward = side == Piece.Red ? Sq.Row(f) - Sq.Row(t) : Sq.Row(t) - Sq.Row(f);
            int tc = Sq.Col(t);
            bool match = act switch
            {
                '平' => forward == 0 && tc == ColOf(side, amount),
                _ when (act == '进') != (forward > 0) || forward == 0 => false,
                _ => Straight(type) ? tc == fc && Math.Abs(forward) == amount : tc == ColOf(side, amount),
            };
            if (!match) continue;
            // 着法有歧义（如同线双子未写前后）时不猜。
            if (found != 0) return 0;
            found = m;
        }
        return found;
    }
}
