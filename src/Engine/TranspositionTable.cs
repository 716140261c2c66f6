/*
 * Stores search results in two parallel ulong arrays, addressed by the low bits of the position
 * key. Slots are grouped in pairs, and both Probe and Store start from the even index. Each
 * entry's key is kept XORed with its packed data, so a slot written half by one thread and half by
 * another fails the key check. Age is set by the caller and packed into every stored entry, and
 * Store uses it when choosing a slot.
 */
namespace Chess.Engine;

using System.Numerics;

/// <summary>
/// 置换表：无锁数据竞争表。
/// 每个条目 = 2 个 ulong：_data 打包 Move(16 位)+Score(16 位)+Depth(8 位)+Flag(2 位)+Age；_keys 存 Key 与 _data 的异或。
/// 并行搜索可能读到不一致条目（不同线程写同一位置），但 Key 校验能识别出来。
/// 替换策略：两格一组；同 key、空、跨代或深度不浅则写第一格，否则写第二格。
/// </summary>
internal sealed class TranspositionTable
{
    /// <summary>
    /// Flags start at 1, so a packed entry with a flag is never zero; Probe relies on a non-zero
    /// data word to tell an occupied slot from a cleared one.
    /// </summary>
    public const int FlagExact = 1;
    public const int FlagLower = 2;
    public const int FlagUpper = 3;

    private ulong[] _keys = [];
    private ulong[] _data = [];
    private ulong _mask;

    public TranspositionTable(int megabytes)
    {
        Resize(megabytes);
    }

    public int Megabytes { get; private set; }

    /// <summary>当前纪元，由调用方设置。</summary>
    public byte Age { get; set; }

    /// <summary>
    /// Each entry takes 16 bytes. The entry count is rounded down to a power of two so that _mask
    /// can select an index. For 3 MB, 196608 entries round up to 262144, which is too large, so the
    /// count halves to 131072.
    /// </summary>
    public void Resize(int megabytes)
    {
        megabytes = Math.Clamp(megabytes, 1, 8192);
        long bytes = (long)megabytes * 1024 * 1024;
        long entries = bytes / 16;
        // 2的幂向下取整
        entries = (long)BitOperations.RoundUpToPowerOf2((ulong)entries);
        if ((long)megabytes * 1024 * 1024 / 16 < entries) entries /= 2;

        _keys = new ulong[entries];
        _data = new ulong[entries];
        _mask = (ulong)(entries - 1);
        Megabytes = megabytes;
    }

    public void Clear()
    {
        Array.Clear(_keys);
        Array.Clear(_data);
    }

    /// <summary>
    /// Layout, from bit 0: move in 16 bits, score as a signed 16-bit value, depth in 8 bits, flag
    /// in 2 bits, age from bit 42. Unpack returns every field except age.
    /// </summary>
    private static ulong Pack(int move, int score, int depth, int flag, byte age)
        => (uint)(ushort)move | ((ulong)(ushort)(short)score << 16) | ((ulong)(byte)depth << 32) | ((ulong)(flag & 0x3) << 40) | ((ulong)age << 42);

    private static TtEntry Unpack(ulong d) => new(
        (int)(d & 0xFFFF),
        (short)(ushort)(d >> 16),
        (int)((d >> 32) & 0xFF),
        (int)((d >> 40) & 0x3));

    private static byte AgeOf(ulong d) => (byte)(d >> 42);
    private static int DepthOf(ulong d) => (int)((d >> 32) & 0xFF);

    /// <summary>按 key 查找。命中返回 true 并填充 entry。</summary>
    public bool Probe(ulong key, out TtEntry entry)
    {
        // Both slots of the pair are checked. A hit needs the recovered key to match and the data
        // to be non-zero.
        ulong i = (key & _mask) & ~1UL; // cluster 对齐到偶数
        for (ulong j = i; j <= i + 1; j++)
        {
            ulong d = _data[j];
            ulong k = _keys[j] ^ d;
            if (k == key && d != 0)
            {
                entry = Unpack(d);
                return true;
            }
        }
        entry = default;
        return false;
    }

    public void Store(ulong key, int move, int score, int depth, int flag)
    {
        ulong i = (key & _mask) & ~1UL;
        ulong slot = i;

        // 优先用已有同 key 的槽位
        ulong d = _data[slot];
        // Only the first slot of the pair is checked for the same key.
        bool sameKey = (_keys[slot] ^ d) == key;

        // 替换策略：已有同 key → 直接覆盖；空 → 直接用；其余择优：同代比深度/不同代择弃
        if (!sameKey && _data[slot] != 0 &&
            AgeOf(_data[slot]) == Age &&
            depth < DepthOf(_data[slot]))
            slot++; // 选第二格
        else if (sameKey && move == 0)
            move = Unpack(d).Move; // 没有新着法时保留旧着法

        // Depth is clamped to 0..255 so that it fits its 8-bit field.
        ulong e = Pack(move, score, Math.Clamp(depth, 0, 255), flag, Age);
        _data[slot] = e;
        _keys[slot] = key ^ e;
    }
}
