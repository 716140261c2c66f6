/*
 * Supplies the program name, and a window title that joins it with the product version after
 * dropping any "+" suffix.
 */
namespace Chess.UI;

/// <summary>程序名 + 版本号：从程序集版本取。</summary>
internal static class AppInfo {
    public const string Name = "AZ中国象棋";

    /// <summary>
    /// Keeps only the text before the first "+", so "1.4.0+abc" becomes "1.4.0"; a version with no
    /// "+" is returned unchanged.
    /// </summary>
    public static string Version =>
        Application.ProductVersion.Split('+')[0];

    public static string Title => $"{Name} {Version} · AZ引擎 NNUE v5";
}
