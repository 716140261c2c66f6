/*
 * Loads an optional quantised network and evaluates with it. NnueStack keeps one accumulator per
 * ply: Reset fills the bottom layer from the whole board, Push copies the current layer up and
 * applies the moved and captured pieces' weights, Pop steps back, and Evaluate reads only the top.
 * Each Push or PushNull must be matched by a Pop, and depth is fixed by maxPly.
 */
using Chess.Core;

namespace Chess.Engine;

/// <summary>
/// NNUE 权重（本程序自有格式 v5）：1260 个“子·格”输入（己方 7 兵种、对方 7 兵种 × 90 格，按视角翻转）→
/// 每个视角 H 个隐藏单元（截断 ReLU）→ 两个视角拼接后线性输出。程序目录下有 nnue.bin 才加载，否则为 null，
/// 搜索改用手写评估。
/// 文件：int32 H；int16[1260·H] 输入权重；int16[H] 偏置；int16[2H] 输出权重；int32 输出偏置（小端）。
/// </summary>
public sealed class NnueNetwork
{
    internal const int Inputs = 14 * Sq.Count, QA = 255, QB = 64, Scale = 400;

    internal readonly int Hidden;
    internal readonly short[] Weights, Bias, OutWeights;
    internal readonly int OutBias;

    private NnueNetwork(BinaryReader r)
    {
        Hidden = r.ReadInt32();
        // A size outside 1 to 4096 throws InvalidDataException, which Load catches before
        // returning null.
        if (Hidden <= 0 || Hidden > 4096) throw new InvalidDataException();
        Weights = ReadShorts(r, Inputs * Hidden);
        Bias = ReadShorts(r, Hidden);
        OutWeights = ReadShorts(r, 2 * Hidden);
        OutBias = r.ReadInt32();
    }

    private static short[] ReadShorts(BinaryReader r, int n)
    {
        var a = new short[n];
        for (int i = 0; i < n; i++) a[i] = r.ReadInt16();
        return a;
    }

    /// <summary>
    /// Loaded once at type initialisation; a missing or unreadable file leaves it null.
    /// </summary>
    public static NnueNetwork? Default { get; } = Load(Path.Combine(AppContext.BaseDirectory, "nnue.bin"));

    private static NnueNetwork? Load(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            using var r = new BinaryReader(File.OpenRead(path));
            return new NnueNetwork(r);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>某子在某格对 <paramref name="side"/> 视角的输入序号。</summary>
    internal static int Feature(int side, sbyte piece, int sq)
    {
        // Own pieces take kinds 0 to 6 and enemy pieces 7 to 13, and Black's view flips rows. For
        // example, a red rook on square 81 seen by Black is kind 11 at square 0, input 990.
        int kind = Piece.TypeOf(piece) - 1 + (Piece.SideOf(piece) == side ? 0 : 7);
        int s = side == Piece.Red ? sq : Sq.Make(9 - Sq.Row(sq), Sq.Col(sq));
        return kind * Sq.Count + s;
    }
}

/// <summary>搜索线上逐层增量维护的累加器栈。</summary>
public sealed class NnueStack
{
    private readonly NnueNetwork _net;
    private readonly int[][] _acc;   // 每层 [红视角 H | 黑视角 H]
    private int _top;

    public NnueStack(NnueNetwork net, int maxPly)
    {
        _net = net;
        _acc = new int[maxPly + 1][];
        for (int i = 0; i < _acc.Length; i++) _acc[i] = new int[2 * net.Hidden];
    }

    public void Reset(Position pos)
    {
        _top = 0;
        int h = _net.Hidden;
        var acc = _acc[0];
        // Both halves start from the bias before every piece on the board is added.
        for (int side = 0; side < 2; side++)
            Array.Copy(_net.Bias, 0, acc, side * h, h);
        for (int sq = 0; sq < Sq.Count; sq++)
            if (pos[sq] != 0) Update(acc, pos[sq], sq, 1);
    }

    public void Push(Position pos, sbyte piece, int from, int to, sbyte captured)
    {
        var acc = Next();
        Update(acc, piece, from, -1);
        Update(acc, piece, to, 1);
        // The captured piece is removed at the destination square, where it stood.
        if (captured != 0) Update(acc, captured, to, -1);
    }

    public void PushNull() => Next();

    public void Pop() => _top--;

    public int Evaluate(int sideToMove)
    {
        int h = _net.Hidden;
        var acc = _acc[_top];
        long sum = 0;
        for (int i = 0; i < h; i++)
        {
            // The mover's half always pairs with the first H output weights, so one network serves
            // both sides.
            sum += Math.Clamp(acc[sideToMove * h + i], 0, NnueNetwork.QA) * _net.OutWeights[i];
            sum += Math.Clamp(acc[(sideToMove ^ 1) * h + i], 0, NnueNetwork.QA) * _net.OutWeights[h + i];
        }
        // QA times QB is 16320, so a raw total of 16320 becomes 400.
        return (int)((sum + _net.OutBias) * NnueNetwork.Scale / (NnueNetwork.QA * NnueNetwork.QB));
    }

    private int[] Next()
    {
        // Copying first lets the move's changes land on a fresh layer while the one below stays
        // intact for Pop.
        Array.Copy(_acc[_top], _acc[_top + 1], _acc[_top].Length);
        return _acc[++_top];
    }

    private void Update(int[] acc, sbyte piece, int sq, int sign)
    {
        int h = _net.Hidden;
        for (int side = 0; side < 2; side++)
        {
            int w = NnueNetwork.Feature(side, piece, sq) * h;
            for (int i = 0; i < h; i++) acc[side * h + i] += sign * _net.Weights[w + i];
        }
    }
}
