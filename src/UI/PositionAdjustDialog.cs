/*
 * Hosts a SetupPage in a dialog sized to the screen, preloaded with the current position for
 * editing. When the page asks to start, the dialog records the FEN and side to move and closes
 * with OK. Saved-position changes are passed on through the dialog's own event, so the parent can
 * refresh its opening library.
 */
using Chess.Core;
using Chess.Data;
using Chess.Engine;

namespace Chess.UI;
internal sealed class PositionAdjustDialog : Form
{

    private readonly SetupPage _setup;
    public string Fen { get; private set; }
    public int Mode { get; private set; }   // 行棋方
    public event Action? SavedPositionsChanged; // 留档/删留档成功时告知父窗口刷新开局库
    /// <summary>留档测试用：暴露内置的 SetupPage，供探针触发「保存当前局面」。</summary>
    internal SetupPage SetupForTest => _setup;
    public PositionAdjustDialog(ChessDb db, Func<Position> currentPosition,
        (string group, string sub)? net = null)   // 局域网「调整条件」对话框传入
    {
        Text = "棋局调整";
        Icon = AppIcon.Create();
        StartPosition = FormStartPosition.CenterParent; AutoScaleMode = AutoScaleMode.None; ShowInTaskbar = false; MinimizeBox = false;
        BackColor = Theme.Window; Padding = Theme.S(16, 10, 16, 14);
        // 默认约 1440×980，不超出屏幕工作区。
        var screen = (Screen.PrimaryScreen?.WorkingArea) ?? new Rectangle(0, 0, Theme.S(1500), Theme.S(1000));
        // Each side is capped at the working area minus a 40 margin. For example, a 1366-wide area
        // at scale 1 gives min(1440, 1326) = 1326. The fallback rectangle is used only when there
        // is no primary screen.
        Size = new Size(Math.Min(Theme.S(1440), screen.Width - Theme.S(40)), Math.Min(Theme.S(980), screen.Height - Theme.S(40)));
        MinimumSize = Theme.S(1000, 720);
        _setup = new SetupPage(db, currentPosition) { Dock = DockStyle.Fill };   // 不再套页眉
        // currentPosition is read once here for the initial load, and SetupPage also receives the
        // delegate.
        _setup.LoadForEdit(currentPosition().ToFen(), net);                       // 打开即载入当前局面
        // Fen and Mode are set before DialogResult and Close, so a caller sees them once
        // ShowDialog returns OK. On any other close they stay unset.
        _setup.StartRequested += (fen, mode) => { Fen = fen; Mode = mode; DialogResult = DialogResult.OK; Close(); };
        _setup.SavedPositionsChanged += () => SavedPositionsChanged?.Invoke();   // 串到 SetupPage（留档/删留档）
        Controls.Add(_setup);
    }
}
