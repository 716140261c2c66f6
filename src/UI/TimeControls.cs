namespace Chess.UI;

/// <summary>计时档位（设置页、新局对话框共用）和计时方式的文字说明。0 表示不限 / 不读秒。</summary>
internal static class TimeControls
{
    public static readonly int[] GameMinutes = [0, 5, 10, 15, 20, 30, 45, 60, 90, 120];
    public static readonly int[] MoveSeconds = [0, 30, 60, 120, 180, 300, 600];
    public static readonly int[] Byoyomis = [0, 10, 20, 30, 60];

    /// <summary>如“每方 30 分钟，每步限 3 分钟，读秒 60 秒”；没有局时就不会进读秒，所以不提读秒。</summary>
    public static string Describe(bool timerOn, int minutes, int moveSeconds, int byoyomi)
    {
        if (!timerOn) return "不计时";
        var parts = new List<string> { minutes > 0 ? $"每方 {minutes} 分钟" : "局时不限" };
        if (moveSeconds > 0) parts.Add("每步限 " + Seconds(moveSeconds));
        if (byoyomi > 0 && minutes > 0) parts.Add($"读秒 {byoyomi} 秒");
        return string.Join("，", parts);
    }

    /// <summary>最接近 value 的档位下标（一样近取前一个）。</summary>
    public static int Nearest(int[] options, int value)
    {
        int best = 0;
        for (int i = 1; i < options.Length; i++)
            if (Math.Abs(options[i] - value) < Math.Abs(options[best] - value)) best = i;
        return best;
    }

    public static void Fill(ComboBox minutes, ComboBox moveSeconds, ComboBox byoyomi)
    {
        Set(minutes, GameMinutes.Select(m => m > 0 ? $"{m} 分钟" : "不限"));
        Set(moveSeconds, MoveSeconds.Select(s => s > 0 ? Seconds(s) : "不限"));
        Set(byoyomi, Byoyomis.Select(s => s > 0 ? $"{s} 秒" : "不读秒"));
    }

    private static void Set(ComboBox box, IEnumerable<string> items)
    {
        box.DropDownStyle = ComboBoxStyle.DropDownList;
        box.Items.Clear();
        box.Items.AddRange(items.Cast<object>().ToArray());
    }

    private static string Seconds(int s) => s % 60 == 0 ? $"{s / 60} 分钟" : $"{s} 秒";
}
