/*
 * Builds two small forms: a help window that turns a static topic table into pairs of title and
 * body labels inside a scrolling panel, and an about box that shows the app name, version and the
 * engine name passed in. Both forms end with the same bottom bar from CloseBar. Its single button
 * is both the accept and cancel button of the form, so Enter, Esc and a click all close the form
 * with DialogResult.Cancel.
 */
namespace Chess.UI;

/// <summary>帮助：各页面、顶栏按钮和开关是做什么的。</summary>
internal sealed class HelpDialog : Form
{
    /// <summary>
    /// Each entry becomes a bold title label followed by a body label. Array order is the order on
    /// screen, because the constructor adds the entries reversed to make up for top docking.
    /// </summary>
    private static readonly (string Title, string Text)[] Topics =
    [
        ("顶栏", "“开始对局”开钟开下；“保存对局”把当前对局存进“棋谱修炼”；“棋局调整”对局中改动局面后接着下。"
            + "“棋局分析”让 AI 持续分析当前局面，“显示着法”在棋盘上用箭头提示；“电脑红方”“电脑黑方”让电脑执这一方，两个都开就是电脑自战。"
            + "右边是语音播报、声音、帮助、关于和退出。"),
        ("人人对弈", "两人在同一台电脑上对下。“新局”选开局局面（标准开局、让子局或摆好的局面）和计时；"
            + "可以悔棋、翻转棋盘、暂停、提和、认输，←/→/Home/End 翻看着法，“回放”从头演示。"
            + "在任意一步走出不同的着法就生成变招，着法上可写注释；“导出棋谱”存成 PGN。"),
        ("人机对战", "和电脑对下。棋力、执子方、开局和引擎在“设置 → 人机对战”里选；“立即走棋”让电脑马上走。"
            + "电脑执红时可以指定先手开局，执黑时可以在红方走完开局后给它挑应对。"),
        ("对局工具", "“局面推演”在棋盘上随意试走（两方都能走，不写进棋谱），AI 会算出每一步之后的形势和最佳变化；"
            + "“漏招分析”逐步复算整盘棋，找出疑问手、失误、败着和错失的良机；“棋局点评”总结双方的表现。"),
        ("网络棋战", "Internet对战：主机点“创建房间”得到 6 位房间号，发给好友；好友输入房间号点“加入对局”即可开始，"
            + "其他人输入同一个房间号点“观战”可以看棋、聊天。局域网里也可以用“直连：创建 / 直连：加入”不经服务器直接连。"),
        ("棋盘摆谱", "摆残局、让子局或任意局面：选中棋子点到棋盘上，右键拿掉，选好轮到哪方走；局面不合规时会说出哪里不对。"
            + "摆好的局面可以存进局面库，也可以直接从这个局面开局。"),
        ("棋谱修炼", "保存过的对局。双击打开回看；可导入 / 导出通用 PGN 棋谱（中文、ICCS 着法均可）。"),
        ("开局布阵", "常见布局的起手着法。载入后从开局的最后一步继续对弈；也可以把当前对局存成开局。"),
        ("古谱功法", "《橘中秘》《梅花谱》《适情雅趣》等古谱，按谱名分组，逐步回放并看注释、变招。可从 PGN 或东萍 DhtmlXQ 文件 / 文件夹导入更多。"),
        ("经典名局", "近代名手、名家专集、历届大赛的名局，记录对局时间、双方棋手和出处。可按棋手、赛事、开局搜索，也可以导入自己的棋谱。"),
        ("残局破阵", "江湖排局、实用残局、名家残局。“试下”从残局开始和电脑对弈，“网络对战”带到网络棋战页和好友下，“查看着法”逐步拆解原谱。"),
        ("飞刀陷阱", "开局陷阱（飞刀）与应对。载入后逐步演练，AI 点评每一着；也可以导入或添加自己的研究。"),
        ("基本杀法", "常用杀法和取材于古谱的四～八步杀，红先胜。“试下”自己找杀、电脑防守；“查看着法”看答案；“存入棋谱”存到“棋谱修炼”复盘。"),
        ("设置", "我的信息、计时、人机对战、特效与声音、显示、引擎和数据备份。改好后点“保存返回”生效；“取消返回”放弃这次的修改。"),
    ];

    public HelpDialog()
    {
        SimpleDialog.Dress(this, "帮助");
        // 帮助窗可以拉大、最大化。
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        ClientSize = Theme.S(720, 600);

        var page = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = Theme.S(18, 8, 18, 8), BackColor = PaperTheme.Card };
        var heading = Theme.Font(12, FontStyle.Bold);
        // Width used for wrapping is the client width less the panel's horizontal padding and one
        // vertical scrollbar. Text measured here still fits after AutoScroll shows the scrollbar.
        int width = ClientSize.Width - page.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth;
        // 停靠按加入的倒序排，所以倒着加：每条先加正文、再加标题。
        foreach (var (title, body) in Topics.Reverse())
        {
            // Height is measured once, at construction, against that fixed width with word wrap,
            // plus a small margin. Resizing or maximising the window does not measure again, so
            // each body label keeps this height.
            int height = TextRenderer.MeasureText(body, Font, new Size(width, 0), TextFormatFlags.WordBreak).Height + Theme.S(12);
            page.Controls.Add(new Label { Dock = DockStyle.Top, Height = height, Text = body, ForeColor = PaperTheme.Ink });
            page.Controls.Add(new Label { Dock = DockStyle.Top, Height = Theme.S(30), Text = title, Font = heading, ForeColor = PaperTheme.Seal, TextAlign = ContentAlignment.BottomLeft });
        }
        // The close bar is added after the page, so it is docked first and claims the bottom
        // strip, and the fill panel takes what is left.
        Controls.Add(page);
        Controls.Add(CloseBar(this));
    }

    /// <summary>底部只有“关闭”的按钮条。</summary>
    internal static Control CloseBar(Form form)
    {
        var bar = SimpleDialog.ButtonRow();
        // DialogResult.Cancel makes a click close the modal form without any handler.
        var close = new PaperButton("关闭", primary: true) { Margin = Padding.Empty, DialogResult = DialogResult.Cancel };
        bar.Controls.Add(close);
        // The chained assignment puts the same button in both slots, so Enter and Esc both act as
        // 关闭.
        form.AcceptButton = form.CancelButton = close;
        return bar;
    }
}

/// <summary>关于：程序名、版本和正在用的引擎。</summary>
internal sealed class AboutDialog : Form
{
    public AboutDialog(string engineName)
    {
        SimpleDialog.Dress(this, "关于");
        ClientSize = Theme.S(460, 300);

        var info = new Label
        {
            Dock = DockStyle.Fill,
            Padding = Theme.S(24, 8, 24, 8),
            ForeColor = PaperTheme.Ink,
            Text = $"版本 {AppInfo.Version}\n\n当前引擎：{engineName}\n\n"
                 + "中国象棋对弈与研习：人人、人机、网络对战，开局库、古谱、名局、残局和杀法，漏招分析与棋局点评。",
        };
        // The name label docks to the top. It is added after the fill label, so it takes the top
        // strip and the info text fills the space between it and the close bar.
        var name = new Label
        {
            Dock = DockStyle.Top,
            Height = Theme.S(72),
            Padding = Theme.S(22, 18, 22, 0),
            Text = AppInfo.Name,
            Font = PaperTheme.KaiTi(Theme.S(30)),
            ForeColor = PaperTheme.Seal,
        };
        Controls.Add(info);
        Controls.Add(name);
        Controls.Add(HelpDialog.CloseBar(this));
    }
}
