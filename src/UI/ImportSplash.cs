/*
 * Shows a borderless, centred window with a fixed message while the library import runs. ShowNow
 * creates it and draws it immediately.
 */
namespace Chess.UI;

/// <summary>启动时把棋谱/残局导入本地库的等待窗（约十几秒）。</summary>
internal sealed class ImportSplash : Form {
    private ImportSplash() {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true;
        Text = "AZ中国象棋";
        Icon = AppIcon.Create();
        BackColor = Theme.Card;
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = Theme.S(460, 150);
        Padding = Theme.S(24, 20, 24, 20);
        Controls.Add(new Label {
            Dock = DockStyle.Fill, Font = Theme.Font(11), ForeColor = Theme.Text,
            Text = "AZ中国象棋\n\n正在导入古谱、经典名局和经典残局资料（只在首次启动或资料更新后进行，约需十几秒）……",
        });
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        using var pen = new Pen(Theme.Border);
        // DrawRectangle includes the right and bottom edges, so the size is reduced by 1 to keep
        // the one-pixel border inside the form.
        e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
    }

    public static ImportSplash ShowNow() {
        var splash = new ImportSplash();
        splash.Show();
        // Refresh paints right away instead of waiting for queued paint messages.
        splash.Refresh();
        return splash;
    }
}
