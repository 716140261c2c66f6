using System.Text;

namespace Chess.Core;

/// <summary>
/// 象棋 PGN：[标签 "值"] 头，着法区带回合号、{注释}、( 变招 ) 与结果。
/// 写出用中文着法；读入中文、ICCS 均可。非标准开局写 FEN / SetUp 标签。
/// </summary>
public static class Pgn
{
    static readonly string[] Roster = { "Event", "Site", "Date", "Round", "Red", "RedTeam", "Black", "BlackTeam", "Result" };
    static readonly string[] Results = { "1-0", "0-1", "1/2-1/2", "*" };

    public static string Write(Game game)
    {
        var sb = new StringBuilder();
        var keys = Roster.Where(game.Headers.ContainsKey)
            .Concat(game.Headers.Keys.Where(k => !Roster.Contains(k)))
            .Where(k => k is not ("FEN" or "SetUp"));
        foreach (var key in keys) Tag(sb, key, game.Headers[key]);
        if (!game.IsStandardStart)
        {
            Tag(sb, "SetUp", "1");
            Tag(sb, "FEN", game.StartFen);
        }
        sb.Append('\n');
        if (game.Root.Comment.Length > 0) sb.Append(Comment(game.Root.Comment)).Append('\n');
        var moves = new StringBuilder();
        WriteLine(game, game.Root, moves, true);
        string result = game.Headers.TryGetValue("Result", out var r) && Results.Contains(r) ? r : "*";
        moves.Append(result);
        sb.Append(moves).Append('\n');
        return sb.ToString();
    }

    static void Tag(StringBuilder sb, string key, string value) =>
        sb.Append('[').Append(key).Append(" \"").Append(value.Replace("\\", "\\\\").Replace("\"", "\\\"")).Append("\"]\n");

    static string Comment(string text) => "{" + text.Replace("}", "）") + "}";

    // 写出 parent 之下的主变；每个分叉处先写主着，再把其余子节点写成括号变招。
    static void WriteLine(Game game, MoveNode parent, StringBuilder sb, bool needNumber)
    {
        for (var at = parent; at.Children.Count > 0;)
        {
            var main = at.Children[0];
            WriteMove(game, main, sb, needNumber);
            needNumber = main.Comment.Length > 0 || at.Children.Count > 1;
            for (int i = 1; i < at.Children.Count; i++)
            {
                sb.Append("( ");
                WriteMove(game, at.Children[i], sb, true);
                WriteLine(game, at.Children[i], sb, at.Children[i].Comment.Length > 0);
                sb.Append(") ");
            }
            at = main;
        }
    }

    static void WriteMove(Game game, MoveNode node, StringBuilder sb, bool needNumber)
    {
        if (game.IsRedMove(node)) sb.Append(game.MoveNumber(node)).Append(". ");
        else if (needNumber) sb.Append(game.MoveNumber(node)).Append("... ");
        sb.Append(node.Notation).Append(' ');
        if (node.Comment.Length > 0) sb.Append(Comment(node.Comment)).Append(' ');
    }

    /// <summary>读一局 PGN；格式或着法有误抛 FormatException。</summary>
    public static Game Read(string text)
    {
        var headers = new List<(string, string)>();
        int i = 0;
        // 标签区
        while (true)
        {
            while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
            if (i >= text.Length || text[i] != '[') break;
            int end = text.IndexOf(']', i);
            while (end > 0 && Unbalanced(text, i, end)) end = text.IndexOf(']', end + 1);
            if (end < 0) throw new FormatException("标签缺少 ]。");
            string body = text.Substring(i + 1, end - i - 1).Trim();
            int q = body.IndexOf('"');
            if (q <= 0 || !body.EndsWith("\"") || body.Length - 1 == q) throw new FormatException($"无法识别的标签：[{body}]");
            headers.Add((body.Substring(0, q).Trim(), body.Substring(q + 1, body.Length - q - 2).Replace("\\\"", "\"").Replace("\\\\", "\\")));
            i = end + 1;
        }

        string? fen = headers.Where(h => h.Item1 == "FEN").Select(h => h.Item2).LastOrDefault();
        Game game;
        try { game = new Game(string.IsNullOrWhiteSpace(fen) ? null : fen); }
        catch (FormatException ex) { throw new FormatException("FEN 有误：" + ex.Message); }
        foreach (var (k, v) in headers) game.Headers[k] = v;

        var variations = new Stack<MoveNode>();
        while (i < text.Length)
        {
            char c = text[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '{')
            {
                int end = text.IndexOf('}', i);
                if (end < 0) throw new FormatException("注释缺少 }。");
                string comment = text.Substring(i + 1, end - i - 1).Trim();
                var node = game.Current;
                node.Comment = node.Comment.Length > 0 ? node.Comment + "\n" + comment : comment;
                i = end + 1;
                continue;
            }
            if (c == ';')
            {
                while (i < text.Length && text[i] != '\n') i++;
                continue;
            }
            if (c == '(')
            {
                if (game.Current.Parent == null) throw new FormatException("变招前没有着法。");
                variations.Push(game.Current);
                game.Back();
                i++;
                continue;
            }
            if (c == ')')
            {
                if (variations.Count == 0) throw new FormatException("多余的 )。");
                game.GoTo(variations.Pop());
                i++;
                continue;
            }
            int start = i;
            while (i < text.Length && !char.IsWhiteSpace(text[i]) && text[i] is not ('{' or '(' or ')' or ';')) i++;
            string token = text.Substring(start, i - start);
            if (Results.Contains(token)) continue;
            if (token[0] == '$') continue;
            // 回合号可能与着法连写，如“1.炮二平五”。
            token = token.TrimStart("0123456789".ToCharArray()).TrimStart('.', '。', '、');
            if (token.Length == 0) continue;
            int move = Notation.Parse(game.Position, token.TrimEnd('!', '?', '+', '#'));
            if (move == 0 || !game.Play(move))
                throw new FormatException($"第 {game.Current.Ply + 1} 步着法无法识别或不合法：{token}");
        }
        if (variations.Count > 0) throw new FormatException("变招缺少 )。");
        game.ToStart();
        game.SavedPgn = Write(game);
        return game;
    }

    // 标签值里引号内的 ] 不算结束。
    static bool Unbalanced(string text, int start, int end)
    {
        bool inQuote = false;
        for (int k = start; k < end; k++)
        {
            if (text[k] == '\\') { k++; continue; }
            if (text[k] == '"') inQuote = !inQuote;
        }
        return inQuote;
    }

    /// <summary>给文件名、标题用的棋局名：赛事名，或“红方 对 黑方”；都没有返回 null。</summary>
    public static string? DisplayName(Game game)
    {
        if (game.Headers.TryGetValue("Event", out var ev) && ev.Trim().Length > 0) return ev.Trim();
        game.Headers.TryGetValue("Red", out var red);
        game.Headers.TryGetValue("Black", out var black);
        if (string.IsNullOrWhiteSpace(red) && string.IsNullOrWhiteSpace(black)) return null;
        return $"{(string.IsNullOrWhiteSpace(red) ? "红方" : red!.Trim())} 对 {(string.IsNullOrWhiteSpace(black) ? "黑方" : black!.Trim())}";
    }
}
