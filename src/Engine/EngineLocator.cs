/*
 * Chooses an external engine program and its weights file. Resolve either takes a given file, or
 * scans a folder and its direct subfolders, maps each file name to an entry of Builds, sorts
 * runnable builds first and then by rank, and pairs the winner with the nearest weights file.
 * AutoDetect applies Resolve to each of DefaultRoots and keeps the first root whose pick can run.
 */
using System.Runtime.InteropServices;

namespace Chess.Engine;

/// <summary>
/// 找外置引擎：给一个文件就用它；给一个目录就在其中（及下一层子目录）找文件名含 pikafish 的程序，
/// 按文件名里的指令集层次挑本机 CPU 能跑的最好一版；权重 pikafish.nnue 在程序所在目录及上两级目录里找。
/// </summary>
public static class EngineLocator
{
    /// <summary>由好到差：文件名里的标记、层次名、需要的指令集（null = 需要 Arm64）。</summary>
    private static readonly (string Token, string Arch, string[]? Needs)[] Builds =
    {
        ("vnni512", "vnni512", ["avx512vnni", "avx512bw"]),
        ("avx512", "avx512", ["avx512f", "avx512bw"]),
        ("avxvnni", "avxvnni", ["avxvnni", "bmi2"]),
        ("bmi2", "bmi2", ["bmi2"]),
        ("avx2", "avx2", ["avx2"]),
        ("sse41", "sse41-popcnt", ["sse41", "popcnt"]),
        ("", "universal", []),
        ("armv8", "armv8", null),
        ("x86-64", "x86-64", []),
    };

    private const string EvalName = "pikafish.nnue";

    private static bool IsWindows => Path.DirectorySeparatorChar == '\\';

    public static EngineLocation? Resolve(string path, CpuFeatures cpu)
    {
        // Strips whitespace and quote marks; a path pasted with quotes would otherwise fail both
        // existence checks.
        path = path.Trim().Trim('"');
        // A file given directly is used whatever its name. In a folder, true sorts before false
        // under OrderByDescending, so a runnable build always beats a better-ranked one the CPU
        // cannot run.
        string? exe = File.Exists(path) ? Path.GetFullPath(path)
            : Directory.Exists(path) ? Programs(Path.GetFullPath(path))
                .OrderByDescending(f => Supported(Build(f), cpu)).ThenBy(f => Rank(Build(f), cpu)).FirstOrDefault()
            : null;
        if (exe is null) return null;
        var build = Build(exe);
        return new EngineLocation(exe, FindEvalFile(exe), build.Arch, Supported(build, cpu));
    }

    /// <summary>在默认位置里找第一个本机能跑的引擎，返回设给“引擎路径”的目录。</summary>
    public static (string Path, EngineLocation Location)? AutoDetect(CpuFeatures cpu)
    {
        foreach (string root in DefaultRoots())
            if (Resolve(root, cpu) is { Supported: true } location)
                return (root, location);
        return null;
    }

    /// <summary>程序目录及其上级目录下存在的 AI、engines 文件夹。</summary>
    public static IEnumerable<string> DefaultRoots()
    {
        // Without the trailing separator, GetDirectoryName would return the folder itself instead
        // of its parent.
        string home = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        var bases = new[] { home, Path.GetDirectoryName(home) }.Where(b => !string.IsNullOrEmpty(b));
        return bases.SelectMany(b => new[] { Path.Combine(b!, "AI"), Path.Combine(b!, "engines") })
                    .Where(Directory.Exists).Distinct();
    }

    private static IEnumerable<string> Programs(string dir)
    {
        IEnumerable<string> Files(string d)
        {
            // An unreadable folder yields no files instead of aborting the scan.
            try { return Directory.GetFiles(d); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
        }
        IEnumerable<string> subdirs;
        try { subdirs = Directory.GetDirectories(dir); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { subdirs = []; }
        // Windows 上是 .exe，其他系统上的可执行文件没有扩展名。
        return Files(dir).Concat(subdirs.SelectMany(Files))
            .Where(f => Path.GetFileName(f).IndexOf("pikafish", StringComparison.OrdinalIgnoreCase) >= 0
                        && Path.GetExtension(f).Equals(IsWindows ? ".exe" : "", StringComparison.OrdinalIgnoreCase));
    }

    private static (string Token, string Arch, string[]? Needs) Build(string exe)
    {
        string name = Path.GetFileNameWithoutExtension(exe).ToLowerInvariant();
        // Tokens are tried in table order and the first one contained wins, so vnni512 is checked
        // before avx512; a name with no token falls back to the universal entry.
        foreach (var b in Builds)
            if (b.Token.Length > 0 && name.Contains(b.Token)) return b;
        return Builds.First(b => b.Arch == "universal");
    }

    private static double Rank((string Token, string Arch, string[]? Needs) build, CpuFeatures cpu)
    {
        // The rank is the table position. With slow BMI2 the bmi2 entry moves from 3 to 4.5, after
        // avx2 at 4 and before sse41-popcnt at 5.
        int i = Array.IndexOf(Builds, build);
        // AMD Zen 1/2 上 BMI2 指令很慢，BMI2 版排到 AVX2 版之后。
        return build.Arch == "bmi2" && cpu.SlowBmi2 ? i + 1.5 : i;
    }

    private static bool Supported((string Token, string Arch, string[]? Needs) build, CpuFeatures cpu)
    {
        bool arm = RuntimeInformation.ProcessArchitecture == Architecture.Arm64;
        // Universal runs anywhere and armv8 only in an Arm64 process. Every other entry needs a
        // non-Arm64 process with all listed features, so x86-64, with an empty list, runs on any
        // such process.
        return build.Arch == "universal" || (build.Needs is null ? arm : !arm && build.Needs.All(cpu.Has));
    }

    private static string? FindEvalFile(string exe)
    {
        string? dir = Path.GetDirectoryName(exe);
        // Checks the program's folder, then its parent, then its grandparent, and returns the
        // first match.
        for (int up = 0; up < 3 && dir != null; up++, dir = Path.GetDirectoryName(dir))
            if (File.Exists(Path.Combine(dir, EvalName))) return Path.Combine(dir, EvalName);
        return null;
    }
}
