#if NET5_0_OR_GREATER
using System.Runtime.Intrinsics.X86;
#endif

namespace Chess.Engine;

/// <summary>
/// 当前 CPU 的指令集能力。<br/>
/// 用 CPUID 读出指令集，并认出 BMI2 较慢的 AMD 型号。
/// </summary>
public sealed record CpuFeatures(ISet<string> Flags, bool SlowBmi2)
{
    /// <summary>
    /// Names are matched ordinally, so a check must use the exact lowercase spelling the detector
    /// adds, such as "avx512vnni".
    /// </summary>
    public bool Has(string flag) => Flags.Contains(flag);

    /// <summary>构造一份能力声明</summary>
    public static CpuFeatures FromFlags(bool slowBmi2, params string[] flags)
        => new(new HashSet<string>(flags, StringComparer.Ordinal), slowBmi2);

    public static CpuFeatures Current { get; } = Detect();

    // ——— 检测 ———

#if !NET5_0_OR_GREATER
    /// <summary>
    /// .NET Framework 没有 CPUID 内建函数：Linux 上读 /proc/cpuinfo 的 flags 行（名字去掉下划线即与上面一致，
    /// 如 sse4_1、avx512_vnni），Arm 没有 flags 行；读不到时不报任何指令集。
    /// </summary>
    private static CpuFeatures Detect()
    {
        var flags = new HashSet<string>(StringComparer.Ordinal);
        string[] lines;
        try { lines = File.Exists("/proc/cpuinfo") ? File.ReadAllLines("/proc/cpuinfo") : []; }
        catch (IOException) { lines = []; }
        string Field(string name) => lines.FirstOrDefault(l => l.StartsWith(name, StringComparison.Ordinal) && l.Contains(':')) is { } l
            ? l[(l.IndexOf(':') + 1)..].Trim() : "";
        foreach (string f in Field("flags").Split(' ', StringSplitOptions.RemoveEmptyEntries))
            flags.Add(f.Replace("_", ""));
        // 同 CPUID 版：没有 AVX2 就不报 BMI2、AVX-VNNI。
        if (!flags.Contains("avx2")) { flags.Remove("bmi2"); flags.Remove("avxvnni"); }
        bool amd = Field("vendor_id") == "AuthenticAMD";
        int.TryParse(Field("cpu family"), out int family);
        return new CpuFeatures(flags, amd && family is 0x15 or 0x17);
    }
#else
    private static CpuFeatures Detect()
    {
        // Without X86Base no CPUID can be issued, so non-x86 machines report no flags and never
        // slow BMI2.
        if (!X86Base.IsSupported)       // 非 x86
            return new CpuFeatures(new HashSet<string>(StringComparer.Ordinal), false);

        var flags = new HashSet<string>(StringComparer.Ordinal);
        var (_, vb, vc, vd) = X86Base.CpuId(0, 0);
        int maxLeaf = Leaf0Max();

        var (sig, _, leaf1Ecx, _) = X86Base.CpuId(1, 0);
        if (Bit(leaf1Ecx, 0))  flags.Add("sse3");
        if (Bit(leaf1Ecx, 9))  flags.Add("ssse3");
        if (Bit(leaf1Ecx, 19)) flags.Add("sse41");
        if (Bit(leaf1Ecx, 23)) flags.Add("popcnt");

        if (maxLeaf >= 7)
        {
            var (_, b7, c7, _) = X86Base.CpuId(7, 0);
            // Leaf 7 subleaf 1 is read only when the highest leaf is at least 7; AVX-VNNI is bit 4
            // of its EAX.
            int e7 = X86Base.CpuId(7, 1).Eax;
            // The AVX2-class flags are added only when the runtime can use AVX2, so a CPUID bit
            // alone never adds bmi2 or avxvnni.
            if (Avx2.IsSupported)
            {
                flags.Add("avx2");
                if (Bit(b7, 8))  flags.Add("bmi2");
                if (Bit(e7, 4))  flags.Add("avxvnni");
            }
            if (Avx512F.IsSupported)
            {
                (int reg, int bit, string name)[] map =
                {
                    (b7, 16, "avx512f"),      (b7, 17, "avx512dq"),   (b7, 21, "avx512ifma"),
                    (b7, 28, "avx512cd"),     (b7, 30, "avx512bw"),   (b7, 31, "avx512vl"),
                    (c7,  1, "avx512vbmi"),   (c7,  6, "avx512vbmi2"),(c7,  8, "gfni"),
                    (c7,  9, "vaes"),         (c7, 10, "vpclmulqdq"), (c7, 11, "avx512vnni"),
                    (c7, 12, "avx512bitalg"), (c7, 14, "avx512vpopcntdq"),
                };
                foreach (var (reg, bit, name) in map)
                    if (Bit(reg, bit)) flags.Add(name);
            }
        }

        // EBX, EDX, ECX of leaf 0 hold the vendor string in that order; these three words are
        // compared against the AMD vendor.
        bool amd = vb == 0x68747541 && vd == 0x69746E65 && vc == 0x444D4163;
        int family = (sig >> 8) & 0xF;
        // An extended family is added only when the base family is 0xF, e.g. base 0xF plus
        // extended 0x08 gives 0x17.
        if (family == 0xF) family += (sig >> 20) & 0xFF;
        return new CpuFeatures(flags, amd && family is 0x15 or 0x17);   // Bulldozer/Piledriver 与 Zen/Zen 2
    }

    private static int Leaf0Max() => X86Base.CpuId(0, 0).Eax;
    private static bool Bit(int reg, int bit) => ((reg >> bit) & 1) != 0;
#endif

    /// <summary>能力摘要，供显示</summary>
    public string Describe()
    {
        // Fixed order sets the display order; flags outside this list never appear in the summary.
        string[] pick = ["avx512f", "avx512vnni", "avxvnni", "bmi2", "avx2", "sse41", "popcnt"];
        var on = pick.Where(Has).Select(s => s.ToUpperInvariant()).ToList();
        return on.Count == 0
            ? "基础 x86-64"
            : string.Join(" ", on) + (SlowBmi2 ? "（BMI2 较慢）" : "");
    }
}
