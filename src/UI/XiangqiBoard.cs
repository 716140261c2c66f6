/*
 * Draws an interactive xiangqi board as a Windows Forms control and turns mouse clicks into move
 * requests. Each paint recomputes the cell size and origin from the client size, copies a cached
 * bitmap holding the textured frame, grid and labels, then draws highlights, pieces and timed
 * overlays from the current Position. A click selects a piece of the side to move, collects its
 * destinations from the position's legal moves, and a second click on one of them raises
 * MoveAttempted. The host then applies the move and may call AnimateMove and the Show methods,
 * which stamp start times on one Stopwatch and start a 15 ms timer that repaints until every
 * effect has run out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;
using Chess.Core;

namespace Chess.UI;

internal sealed class XiangqiBoard : Control
{
    /// <summary>
    /// Column labels for Red, indexed by logical column by FileLabel, so the string has to hold one
    /// character for each of the nine columns.
    /// </summary>
    const string RedDigits = "九八七六五四三二一";
    /// <summary>
    /// Resolved once for the type from the first installed font in the list, and used only for the
    /// river inscriptions in DrawBoard.
    /// </summary>
    static readonly string RiverFont = Theme.FirstInstalledFont("STXingkai", "华文行楷", "KaiTi", "楷体", "SimSun");

    Position _position;
    bool _flipped;
    /// <summary>
    /// Encoded move whose two squares get corner brackets in OnPaint; Mv.None hides the marks.
    /// </summary>
    int _lastMove;
    /// <summary>
    /// Encoded move drawn as an arrow by DrawArrow; Mv.None hides it.
    /// </summary>
    int _hintMove;
    /// <summary>
    /// Square of the piece the user picked, or -1 when nothing is selected; it is reset together
    /// with _targets by ClearSelection.
    /// </summary>
    int _selected = -1;
    /// <summary>
    /// Destination squares of the selected piece's legal moves, filled in OnMouseDown; a later
    /// click on one of them becomes a move.
    /// </summary>
    readonly List<int> _targets = new();
    BoardStyle _style = BoardStyle.Wood;
    /// <summary>
    /// Cached drawing of the static board. EnsureBackground rebuilds it when the size or flip state
    /// recorded in the next two fields no longer matches, and the Style setter discards it.
    /// </summary>
    Bitmap _background;
    Size _backgroundSize;
    bool _backgroundFlipped;
    /// <summary>
    /// Cell size in pixels and the pixel position of the top-left grid intersection on screen;
    /// ComputeLayout writes them and every coordinate helper reads them.
    /// </summary>
    float _cell, _ox, _oy;

    public bool Interactive { get; set; } = true;
    public bool ShowLegalMoves { get; set; } = true;
    public bool ShowLastMove { get; set; } = true;

    /// <summary>
    /// Raised with the encoded move when the user clicks a highlighted destination. The control
    /// does not change Position itself, so nothing moves on screen until the handler sets a new
    /// one.
    /// </summary>
    public event Action<int> MoveAttempted;
    /// <summary>
    /// Raised only in EditMode, for any mouse button, with the logical square under the cursor.
    /// </summary>
    public event Action<int, MouseButtons> SquareClicked;

    public XiangqiBoard()
    {
        // Double buffering keeps the 15 ms effect repaints from flickering. ResizeRedraw repaints
        // the whole control after a resize, so the layout and the cached background follow the new
        // size.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
                 | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Window;
    }

    public Position Position
    {
        get => _position;
        // A new position drops the selection because its targets were computed from the old
        // position.
        set { _position = value; ClearSelection(); }
    }

    public bool Flipped
    {
        get => _flipped;
        // The flip changes which square lies under each pixel, so the selection is cleared. The
        // background is rebuilt on the next paint because its recorded flip state no longer
        // matches.
        set { _flipped = value; ClearSelection(); }
    }

    public int LastMove
    {
        get => _lastMove;
        set { _lastMove = value; Invalidate(); }
    }

    public int HintMove
    {
        get => _hintMove;
        set { _hintMove = value; Invalidate(); }
    }

    public BoardStyle Style
    {
        get => _style;
        set
        {
            if (_style == value) return;
            // Only the extra margin reserved around the grid affects layout, so the cell size is
            // recomputed only when the old and new textures reserve different room.
            bool geometryChanged = ExtraRoom(_style) != ExtraRoom(value);
            _style = value;
            if (geometryChanged) ComputeLayout();
            // The cached background was drawn in the old style, so it is discarded here and
            // EnsureBackground redraws it on the next paint.
            _background?.Dispose();
            _background = null;
            Invalidate();
        }
    }

    public bool EditMode { get; set; }
    /// <summary>
    /// Optional filter asked whether the given side may be picked by the user; when it is unset,
    /// the side to move may always be picked.
    /// </summary>
    public Func<int, bool> CanMoveSide { get; set; }

    public void ClearSelection()
    {
        _selected = -1;
        _targets.Clear();
        Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _background?.Dispose();
            // The effect timer belongs to this control and may still be running, so it is disposed
            // together with the cached bitmap.
            _fxTimer.Dispose();
        }
        base.Dispose(disposing);
    }

    static float ExtraRoom(BoardStyle st)
    {
        // Bamboo, slate and imperial styles reserve 0.3 cell more space around the grid for their
        // frames; every other texture reserves none.
        return st.Texture is BoardTexture.Bamboo or BoardTexture.Slate or BoardTexture.Imperial ? 0.3f : 0;
    }

    void ComputeLayout()
    {
        float w = ClientSize.Width, h = ClientSize.Height;
        float extra = ExtraRoom(_style);
        // Fits the grid plus room for frame and labels: 10 + extra cells across and 11 + extra
        // down, never below 8 px. For a 500 by 600 client in wood the cell is min(50, 54.5) = 50;
        // in bamboo it is min(48.5, 53.1) = 48.5.
        _cell = Math.Max(8, Math.Min(w / (10 + extra), h / (11 + extra)));
        // Centres the grid: nine columns span 8 cells and ten rows span 9 cells. With a 500 by 600
        // client and a 50 px cell, _ox = (500 - 400) / 2 = 50 and _oy = (600 - 450) / 2 = 75.
        _ox = (w - 8 * _cell) / 2;
        _oy = (h - 9 * _cell) / 2;
    }

    /// <summary>
    /// Maps a logical square to its pixel centre. When flipped, the board is turned half a round,
    /// so logical row 0 column 0 is drawn where row 9 column 8 would be.
    /// </summary>
    PointF Point(int sq)
    {
        int row = Sq.Row(sq), col = Sq.Col(sq);
        if (_flipped)
        {
            row = 9 - row;
            col = 8 - col;
        }
        return new PointF(_ox + col * _cell, _oy + row * _cell);
    }

    /// <summary>
    /// Screen grid coordinates without any flip. It serves lines and marks that look the same
    /// either way, and fractional rows or columns place text and motifs between intersections.
    /// </summary>
    PointF Grid(float row, float col) => new(_ox + col * _cell, _oy + row * _cell);

    /// <summary>
    /// Returns the logical square under a pixel, or -1. The point is rounded to the nearest
    /// intersection and accepted only within 0.48 cell of it on both axes, leaving a thin dead band
    /// between squares: with a 50 px cell and _ox of 50, x = 125 gives fx = 1.5, which rounds to 2
    /// and lies 0.5 away, so it is rejected.
    /// </summary>
    int HitTest(Point p)
    {
        float fx = (p.X - _ox) / _cell, fy = (p.Y - _oy) / _cell;
        int c = (int)MathF.Round(fx), r = (int)MathF.Round(fy);
        // The bounds check runs on screen row and column; the flip below maps the 10 by 9 grid
        // onto itself, so an on-board screen square is also a valid logical square.
        if (!Sq.OnBoard(r, c) || MathF.Abs(fx - c) > 0.48f || MathF.Abs(fy - r) > 0.48f) return -1;
        if (_flipped)
        {
            r = 9 - r;
            c = 8 - c;
        }
        return Sq.Make(r, c);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (_position == null) return;
        // While a result panel is up, the first click only dismisses it together with the winner
        // glow and checkmate dimming, and is not treated as a board click.
        if (_resultTitle != null)
        {
            _resultTitle = null;
            _resultWinner = _mateSq = -1;
            Invalidate();
            return;
        }
        int sq = HitTest(e.Location);

        // Edit mode skips selection and legality entirely and leaves every action to the
        // SquareClicked handler.
        if (EditMode)
        {
            if (sq >= 0) SquareClicked?.Invoke(sq, e.Button);
            return;
        }

        // A button other than the left one, or a board that is not interactive, cancels the
        // current selection instead of acting.
        if (!Interactive || e.Button != MouseButtons.Left)
        {
            ClearSelection();
            return;
        }
        if (sq < 0)
        {
            ClearSelection();
            return;
        }

        // Tested before the piece test below, so clicking a capture target that holds an enemy
        // piece makes a move instead of selecting that piece. The selection is cleared before the
        // event is raised, so a handler that sets a new Position finds no stale targets.
        if (_selected >= 0 && _targets.Contains(sq))
        {
            int move = Mv.Make(_selected, sq);
            ClearSelection();
            MoveAttempted?.Invoke(move);
            return;
        }

        sbyte piece = _position[sq];
        // A square is selectable only if it holds a piece of the side to move and CanMoveSide
        // allows that side; clicking the square already selected falls to the else branch and
        // deselects it.
        if (piece != Piece.None && Piece.SideOf(piece) == _position.Side
            && (CanMoveSide?.Invoke(_position.Side) ?? true) && sq != _selected)
        {
            _selected = sq;
            _targets.Clear();
            // Targets are filtered from the full legal move list by origin square, so a piece with
            // no legal move is still selected but shows no targets.
            foreach (int m in _position.LegalMoves())
                if (Mv.From(m) == sq) _targets.Add(Mv.To(m));
            Invalidate();
        }
        else
            ClearSelection();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_position == null) return;
        int sq = HitTest(e.Location);
        // Shows a hand cursor where a left click would act: any board square in edit mode,
        // otherwise a target square or a piece the user may pick, mirroring the tests in
        // OnMouseDown.
        bool hand = EditMode ? sq >= 0
                    : Interactive && sq >= 0 && (_targets.Contains(sq)
                    || (_position[sq] != Piece.None && Piece.SideOf(_position[sq]) == _position.Side
                        && (CanMoveSide?.Invoke(_position.Side) ?? true)));
        Cursor = hand ? Cursors.Hand : Cursors.Default;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Recomputed on every paint so the cell size and origin always match the current client
        // size before anything below uses them.
        ComputeLayout();
        Graphics g = e.Graphics;

        long now = _fxClock.ElapsedMilliseconds;
        // During a capture shake, the ShakeMs after the move animation, the whole frame is offset
        // by a random amount that shrinks linearly to zero as _shakeUntil nears. Clearing first
        // keeps the strip uncovered by the shifted background from showing the previous frame.
        if (now < _shakeUntil && _shakeUntil - now <= ShakeMs)
        {
            float amp = Theme.S(3) * (_shakeUntil - now) / ShakeMs;
            g.Clear(BackColor);
            g.TranslateTransform((float)(Random.Shared.NextDouble() * 2 - 1) * amp,
                                 (float)(Random.Shared.NextDouble() * 2 - 1) * amp);
        }

        // Has to follow ComputeLayout, since the board drawing into the bitmap reads _cell, _ox
        // and _oy.
        EnsureBackground();
        g.DrawImageUnscaled(_background, 0, 0);

        // Without a position only the empty board is shown.
        if (_position == null) return;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        // Piece radius is 0.45 cell, leaving a gap of 0.1 cell between neighbouring pieces; the
        // rings, dots and glows below are all scaled from it.
        float r = _cell * 0.45f;

        if (ShowLastMove && _lastMove != Mv.None && !EditMode)
        {
            DrawCorners(g, Point(Mv.From(_lastMove)), r, _style.LastMoveMark);
            DrawCorners(g, Point(Mv.To(_lastMove)), r, _style.LastMoveMark);
        }

        // The red disc is painted before the pieces so it shows as a glow behind the king in
        // check; a negative KingSquare result skips it.
        if (!EditMode && _position.InCheck)
        {
            int kingSq = _position.KingSquare(_position.Side);
            if (kingSq >= 0)
            {
                PointF k = Point(kingSq);
                using var b = new SolidBrush(Color.FromArgb(110, 230, 30, 30));
                g.FillEllipse(b, k.X - r * 1.22f, k.Y - r * 1.22f, r * 2.44f, r * 2.44f);
            }
        }

        // The king flash and the winner glow also belong under the pieces, so both are painted
        // before the piece loop.
        DrawKingFlash(g, r, now);
        DrawWinnerGlow(g, r, now);

        // While animating, hide the piece on the destination square that the animation draws
        bool animating = _animTo >= 0 && now - _animStart < AnimMs;
        // The selected piece is skipped here and redrawn lifted after the loop, so it lies over
        // its neighbours.
        for (int sq = 0; sq < Sq.Count; sq++)
        {
            sbyte piece = _position[sq];
            if (piece == Piece.None || sq == _selected) continue;
            if (animating && sq == _animTo) continue;
            PieceRenderer.Draw(g, Point(sq), r, piece, false, _style);
        }
        // Runs after the piece loop, so the sliding piece and the fading captured piece are
        // painted over the static pieces.
        DrawMoveAnimation(g, r, now);

        // The glow ellipse is 2.36 r across and centred 0.07 r above the square's centre, under
        // the lifted piece drawn next.
        if (_selected >= 0 && _position[_selected] != Piece.None)
        {
            PointF c = Point(_selected);
            using (var b = new SolidBrush(_style.SelectGlow))
                g.FillEllipse(b, c.X - r * 1.18f, c.Y - r * 1.25f, r * 2.36f, r * 2.36f);
            PieceRenderer.Draw(g, c, r, _position[_selected], lifted: true, _style);
        }

        // Empty targets get a dot of 0.13 cell radius; occupied targets, which are captures, get a
        // ring just outside the piece edge at 1.08 r.
        if (ShowLegalMoves)
            foreach (int t in _targets)
            {
                PointF c = Point(t);
                if (_position[t] == Piece.None)
                {
                    float rr = _cell * 0.13f;
                    using var b = new SolidBrush(Color.FromArgb(210, _style.MoveDot));
                    g.FillEllipse(b, c.X - rr, c.Y - rr, 2 * rr, 2 * rr);
                }
                else
                {
                    using var pen = new Pen(Color.FromArgb(220, _style.MoveDot), Math.Max(2f, _cell * 0.06f));
                    g.DrawEllipse(pen, c.X - r * 1.08f, c.Y - r * 1.08f, r * 2.16f, r * 2.16f);
                }
            }

        // The hint arrow is drawn after pieces and targets so it stays visible over them.
        if (_hintMove != Mv.None && !EditMode)
            DrawArrow(g, Point(Mv.From(_hintMove)), Point(Mv.To(_hintMove)), r);

        // Overlays are drawn in this order, each later one covering the earlier: check arrow,
        // checkmate rings, banner, mate name, result panel.
        DrawCheckArrow(g, r, now);
        DrawCheckmate(g, r, now);
        DrawBanner(g, now);
        DrawMateName(g, now);
        DrawResult(g, now);
    }

    // ---------- Animation & effects ----------
    const int AnimMs = 150, FadeMs = 260, ShakeMs = 180, FlashMs = 900, ArrowMs = 1400, BannerMs = 1400, MateMs = 900;
    /// <summary>
    /// Durations on the line above are in milliseconds. FadeMs is longer than AnimMs, so a captured
    /// piece keeps fading after the slide ends, and the shake runs for ShakeMs right after AnimMs.
    /// This one is public so callers can time follow-up steps to the mate name display.
    /// </summary>
    public const int MateNameMs = 1600;

    /// <summary>
    /// Repaints about every 15 ms while an effect is running; its tick handler stops it once
    /// FxActive turns false.
    /// </summary>
    readonly System.Windows.Forms.Timer _fxTimer = new() { Interval = 15 };
    /// <summary>
    /// Single time base for all effects; every start time is stamped from it and FxActive and the
    /// Draw methods compare against it.
    /// </summary>
    readonly Stopwatch _fxClock = Stopwatch.StartNew();
    /// <summary>
    /// Squares of the move being animated; _animTo below zero means no animation is shown.
    /// </summary>
    int _animFrom = -1, _animTo = -1;
    sbyte _animPiece, _animCaptured;
    long _animStart;
    long _shakeUntil = -1;
    /// <summary>
    /// Idle start times are -10000, so now minus start already exceeds every duration and nothing
    /// plays until a Show method stamps a real time.
    /// </summary>
    long _flashStart = -10000;
    int _flashSq = -1;
    long _arrowStart = -10000;
    int _arrowFrom = -1, _arrowTo = -1;
    long _bannerStart = -10000;
    string _banner;
    Color _bannerColor = Color.White;
    /// <summary>
    /// Unlike the other start times this one stays 0 by default, but DrawResult, DrawWinnerGlow and
    /// FxActive also require _resultTitle, which starts null.
    /// </summary>
    long _resultStart;
    string _resultTitle, _resultSubtitle;
    /// <summary>
    /// Side whose pieces glow in DrawWinnerGlow and which picks the title colour; -1 means no
    /// winner.
    /// </summary>
    int _resultWinner = -1;
    long _mateStart = -10000;
    int _mateSq = -1;
    long _mateNameStart = -10000;
    string _mateName, _mateNameEnglish = "";
    /// <summary>
    /// Exposes the current mate name so tests can read it.
    /// </summary>
    internal string MateNameForTest => _mateName;

    /// <summary>
    /// Ensures the tick handler is attached only once, however often StartFx is called.
    /// </summary>
    bool _fxHooked;

    /// <summary>
    /// Called by each effect method after it stamps its start time; restarts the timer and requests
    /// an immediate repaint so the first frame does not wait for a tick.
    /// </summary>
    void StartFx()
    {
        if (!_fxHooked)
        {
            _fxHooked = true;
            _fxTimer.Tick += (_, _) =>
            {
                Invalidate();
                if (!FxActive()) _fxTimer.Stop();
            };
        }
        _fxTimer.Start();
        Invalidate();
    }

    /// <summary>
    /// True while any effect is within its duration. A delayed effect has a start time in the
    /// future, so now minus start is negative and counts as active, which keeps the timer running
    /// through the delay. The result panel keeps it alive for 4000 ms after its start; afterwards
    /// the panel stays drawn but repaints only on demand, so the winner glow stops pulsing.
    /// </summary>
    bool FxActive()
    {
        long now = _fxClock.ElapsedMilliseconds;
        return now - _animStart < FadeMs || now < _shakeUntil || now - _flashStart < FlashMs
               || now - _arrowStart < ArrowMs || now - _bannerStart < BannerMs || now - _mateStart < MateMs
               || now - _mateNameStart < MateNameMs
               || (_resultTitle != null && now - _resultStart < 4000);
    }

    /// <summary>
    /// Puts every effect back to its idle state at once; with start times at -10000, FxActive turns
    /// false and a running timer stops on its next tick.
    /// </summary>
    public void ClearEffects()
    {
        _animTo = _animFrom = -1;
        _shakeUntil = -1;
        _flashSq = _arrowFrom = _arrowTo = _mateSq = -1;
        _banner = _resultTitle = _resultSubtitle = _mateName = null;
        _resultWinner = -1;
        _flashStart = _arrowStart = _bannerStart = _mateStart = _mateNameStart = -10000;
        Invalidate();
    }

    // The position already contains the move; the board plays the animation itself (move + capture fade + shake)
    public void AnimateMove(int from, int to, sbyte piece, sbyte captured, bool shake)
    {
        _animFrom = from;
        _animTo = to;
        _animPiece = piece;
        _animCaptured = captured;
        _animStart = _fxClock.ElapsedMilliseconds;
        // The shake applies only to captures. It ends AnimMs + ShakeMs = 330 ms after the start,
        // and OnPaint shakes only during the last 180 ms of that span.
        if (shake && captured != Piece.None)
            _shakeUntil = _animStart + AnimMs + ShakeMs;
        StartFx();
    }

    // delayMs lags the logic effects by AnimMs so they don't play before the animation finishes
    public void FlashKing(int sq, int delayMs = AnimMs)
    {
        _flashSq = sq;
        // The start lies delayMs ahead; DrawKingFlash ignores negative elapsed time, so by default
        // the flash waits the 150 ms of the move slide.
        _flashStart = _fxClock.ElapsedMilliseconds + delayMs;
        StartFx();
    }

    public void ShowCheckArrow(int from, int to)
    {
        _arrowFrom = from;
        _arrowTo = to;
        // Always delayed by AnimMs, so the check arrow appears once the move slide has finished.
        _arrowStart = _fxClock.ElapsedMilliseconds + AnimMs;
        StartFx();
    }

    public void ShowBanner(string text, Color color, int delayMs = AnimMs)
    {
        _banner = text;
        _bannerColor = color;
        _bannerStart = _fxClock.ElapsedMilliseconds + delayMs;
        StartFx();
    }

    public void ShowCheckmate(int kingSq, int delayMs = AnimMs)
    {
        _mateSq = kingSq;
        _mateStart = _fxClock.ElapsedMilliseconds + delayMs;
        StartFx();
    }

    public void ShowMateName(string name, string english, int delayMs = AnimMs)
    {
        _mateName = name;
        _mateNameEnglish = english;
        _mateNameStart = _fxClock.ElapsedMilliseconds + delayMs;
        StartFx();
    }

    void DrawMateName(Graphics g, long now)
    {
        // Time since the mate name start; negative during the delay, when nothing is drawn.
        long e = now - _mateNameStart;
        if (_mateName == null || e < 0 || e >= MateNameMs) return;
        // Opacity ramps from 0 to 1 over the first 150 ms, holds, then falls linearly over the
        // last 400 ms: at e = 1400 it is (1600 - 1400) / 400 = 0.5, reaching 0 at 1600.
        float fade = e < 1200 ? Math.Clamp(e / 150f, 0, 1) : (MateNameMs - e) / 400f;
        // The name starts 25 percent larger and eases down to normal size over 220 ms; at e = 110
        // the ease is 0.875, giving a scale of about 1.03.
        float scale = 1.25f - 0.25f * EaseOut(e / 220f);
        // Centre of the grid: four cells right of and four and a half cells below the top-left
        // intersection, the middle of the river.
        PointF c = new(_ox + 4 * _cell, _oy + 4.5f * _cell);
        string fontName = Theme.FirstInstalledFont("STXingkai", "华文行楷", "KaiTi", "楷体", "SimSun");
        // Names of up to three characters use a 1.9 cell font, longer ones 1.5 cell, both
        // multiplied by the pop-in scale.
        float bigSize = _cell * (_mateName.Length <= 3 ? 1.9f : 1.5f) * scale;
        using var big = new System.Drawing.Font(fontName, bigSize, FontStyle.Bold, GraphicsUnit.Pixel);
        using var sub = new System.Drawing.Font(Theme.FirstInstalledFont("Georgia", "Segoe UI"), _cell * 0.32f,
                                                 FontStyle.Italic, GraphicsUnit.Pixel);
        using var tag = new System.Drawing.Font(fontName, _cell * 0.42f, FontStyle.Bold, GraphicsUnit.Pixel);

        SizeF sizeBig = g.MeasureString(_mateName, big);
        // The panel is at least 4.6 cells wide plus 0.6 cell padding on each side, and tall enough
        // for the name plus room for the tag line above and the English line below.
        float panelW = Math.Max(sizeBig.Width, _cell * 4.6f) + _cell * 1.2f;
        float panelH = sizeBig.Height + _cell * 1.25f;
        RectangleF panel = new(c.X - panelW / 2, c.Y - panelH / 2, panelW, panelH);
        using (GraphicsPath p = Theme.RoundRect(panel, _cell * 0.35f))
        {
            using var back = new LinearGradientBrush(panel, Color.FromArgb((int)(215 * fade), 60, 18, 10),
                                                     Color.FromArgb((int)(215 * fade), 20, 8, 4), 90);
            g.FillPath(back, p);
            using var edge = new Pen(Color.FromArgb((int)(230 * fade), 230, 185, 90), Math.Max(2f, _cell * 0.06f));
            g.DrawPath(edge, p);
        }
        using var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        // The short tag line fills a 0.55 cell strip along the top of the panel.
        using (var tagBrush = new SolidBrush(Color.FromArgb((int)(220 * fade), 240, 200, 120)))
            g.DrawString("杀 法", tag, tagBrush, new RectangleF(panel.X, panel.Y + _cell * 0.08f, panel.Width,
                                                                _cell * 0.55f), fmt);
        RectangleF nameRect = new(panel.X, panel.Y + _cell * 0.45f, panel.Width, sizeBig.Height);
        // A black copy offset by about 0.05 cell is drawn first as a drop shadow, then the gold
        // gradient text on top of it.
        using (var shade = new SolidBrush(Color.FromArgb((int)(160 * fade), 0, 0, 0)))
            g.DrawString(_mateName, big, shade, new RectangleF(nameRect.X + _cell * 0.05f,
                                                                nameRect.Y + _cell * 0.06f, nameRect.Width,
                                                                nameRect.Height), fmt);
        using (var gold = new LinearGradientBrush(nameRect, Color.FromArgb((int)(255 * fade), 255, 236, 160),
                                                  Color.FromArgb((int)(255 * fade), 214, 150, 40), 90))
            g.DrawString(_mateName, big, gold, nameRect, fmt);
        // The English line along the bottom of the panel is skipped when the English name is
        // empty.
        if (_mateNameEnglish.Length > 0)
            using (var sb = new SolidBrush(Color.FromArgb((int)(200 * fade), 225, 205, 170)))
                g.DrawString(_mateNameEnglish, sub, sb,
                             new RectangleF(panel.X, panel.Bottom - _cell * 0.62f, panel.Width,
                                            _cell * 0.5f), fmt);
    }

    /// <summary>
    /// The panel has no end time of its own; it stays until a click in OnMouseDown or ClearEffects
    /// clears the title.
    /// </summary>
    public void ShowResult(string title, string subtitle, int winner, int delayMs)
    {
        _resultTitle = title;
        _resultSubtitle = subtitle;
        _resultWinner = winner;
        _resultStart = _fxClock.ElapsedMilliseconds + delayMs;
        StartFx();
    }

    /// <summary>
    /// Cubic ease-out with t clamped to 0..1: it moves fast at first and slows to rest, so t = 0.5
    /// already gives 0.875.
    /// </summary>
    static float EaseOut(float t) => 1 - MathF.Pow(1 - Math.Clamp(t, 0, 1), 3);

    void DrawMoveAnimation(Graphics g, float r, long now)
    {
        // The captured piece fades at the destination over FadeMs regardless of the slide; because
        // this runs after the piece loop, once the slide has ended the fading image is drawn over
        // the piece that arrived.
        if (_animTo < 0) return;
        long e = now - _animStart;
        if (_animCaptured != Piece.None && e < FadeMs)
            PieceRenderer.DrawFaded(g, Point(_animTo), r, _animCaptured, 1 - e / (float)FadeMs, _style);
        // The slide is drawn only while the position still holds the animated piece on the
        // destination, so a position replaced during the slide shows no piece that is no longer
        // there.
        if (e < AnimMs && _position != null && _position[_animTo] == _animPiece)
        {
            PointF f = Point(_animFrom), to = Point(_animTo);
            // At e = 75 ms, k = EaseOut(0.5) = 0.875, so the piece is seven eighths of the way
            // across; it is drawn lifted until k reaches 0.95.
            float k = EaseOut(e / (float)AnimMs);
            PieceRenderer.Draw(g, new PointF(f.X + (to.X - f.X) * k, f.Y + (to.Y - f.Y) * k), r,
                               _animPiece, k < 0.95f, _style);
        }
    }

    void DrawKingFlash(Graphics g, float r, long now)
    {
        long e = now - _flashStart;
        if (_flashSq < 0 || e < 0 || e >= FlashMs) return;
        // The sine runs two full periods over FlashMs; clamping its negative halves to zero gives
        // two pulses separated by dark gaps. At e = 112.5 ms the sine is 1, giving full alpha and
        // a ring of 1.6 r.
        float fade = MathF.Max(0, MathF.Sin(e / (float)FlashMs * MathF.PI * 4));
        PointF c = Point(_flashSq);
        float rr = r * (1.25f + 0.35f * fade);
        using var pen = new Pen(Color.FromArgb((int)(220 * fade), 235, 30, 30), Math.Max(2f, _cell * 0.09f));
        g.DrawEllipse(pen, c.X - rr, c.Y - rr, rr * 2, rr * 2);
    }

    void DrawCheckArrow(Graphics g, float r, long now)
    {
        long e = now - _arrowStart;
        if (_arrowFrom < 0 || e < 0 || e >= ArrowMs) return;
        // Full strength for the first 1000 ms, then a linear fade over the last 400 ms.
        float fade = e < ArrowMs - 400 ? 1 : (ArrowMs - e) / 400f;
        PointF from = Point(_arrowFrom), to = Point(_arrowTo);
        float dx = to.X - from.X, dy = to.Y - from.Y;
        float len = MathF.Sqrt(dx * dx + dy * dy);
        // Guards the division below when both squares map to the same point.
        if (len < 1) return;
        // The shaft stops 1.05 r short of the target centre so the arrow head lands at the edge of
        // the checked piece.
        PointF end = new(to.X - dx / len * r * 1.05f, to.Y - dy / len * r * 1.05f);
        using Pen pen = new(Color.FromArgb((int)(200 * fade), 225, 30, 30), _cell * 0.10f);
        pen.StartCap = LineCap.Round;
        pen.CustomEndCap = new AdjustableArrowCap(3.2f, 3.2f, true);
        g.DrawLine(pen, from, end);
    }

    /// <summary>
    /// Same rectangle as the board frame drawn in DrawBoard, used to dim the whole board under the
    /// checkmate effect.
    /// </summary>
    RectangleF FrameRect() => new(_ox - _cell * 0.95f, _oy - _cell * 0.95f, _cell * 9.9f, _cell * 10.9f);

    void DrawCheckmate(Graphics g, float r, long now)
    {
        long e = now - _mateStart;
        if (_mateSq < 0 || e < 0) return;
        // Dimming ramps to full over 400 ms; after MateMs it is kept only while a result panel is
        // shown, so it lasts exactly as long as that panel.
        float dim = Math.Clamp(e / 400f, 0, 1) * (_resultTitle != null || e < MateMs ? 1 : 0);
        if (dim > 0)
            using (SolidBrush b = new(Color.FromArgb((int)(110 * dim), 0, 0, 0)))
            using (GraphicsPath p = Theme.RoundRect(FrameRect(), Theme.S(8)))
                g.FillPath(b, p);
        if (e >= MateMs) return;
        PointF c = Point(_mateSq);
        // Two rings start 180 ms apart and each grows by 4.5 cells over 720 ms while fading; the
        // second finishes at 180 + 720 = 900 ms, which is MateMs.
        for (int i = 0; i < 2; i++)
        {
            float prog = Math.Clamp((e - i * 180) / 720f, 0, 1);
            if (prog <= 0) continue;
            // The rings expand outward from the piece edge while their alpha and glow width shrink
            // with progress.
            float rr = r + prog * _cell * 4.5f;
            int a = (int)(230 * (1 - prog));
            using Pen glow = new(Color.FromArgb(a, 255, 196, 60), _cell * (0.22f * (1 - prog) + 0.04f));
            using Pen halo = new(Color.FromArgb(a, 230, 50, 30), _cell * 0.06f);
            g.DrawEllipse(glow, c.X - rr, c.Y - rr, rr * 2, rr * 2);
            g.DrawEllipse(halo, c.X - rr * .9f, c.Y - rr * .9f, rr * 1.8f, rr * 1.8f);
        }
        // A filled flash of radius 1.8 r fades out over the first 300 ms.
        float flash = 1 - Math.Clamp(e / 300f, 0, 1);
        if (flash > 0)
            using (SolidBrush b = new(Color.FromArgb((int)(160 * flash), 255, 210, 90)))
                g.FillEllipse(b, c.X - r * 1.8f, c.Y - r * 1.8f, r * 3.6f, r * 3.6f);
    }

    void DrawBanner(Graphics g, long now)
    {
        long e = now - _bannerStart;
        if (_banner == null || e < 0 || e >= BannerMs) return;
        float fade = e < BannerMs - 350 ? 1 : (BannerMs - e) / 350f;
        PointF c = new(_ox + 4 * _cell, _oy + 4.5f * _cell);
        // The stamp key is the banner text with trailing full-width or ASCII exclamation marks
        // removed and cut at the first full-width comma. A null result from StampImages selects
        // the text fallback below, which shows the whole banner.
        string text = _banner.TrimEnd('！', '!').Split('，')[0];
        Bitmap stamp = StampImages.Get(text);
        if (stamp != null)
        {
            float appear = EaseOut(e / 180f);
            // The stamp starts at 1.35 times its size and eases to normal over 180 ms.
            float scale = 1.35f - 0.35f * appear;
            // Opacity is the end-of-life fade multiplied by a 120 ms fade-in.
            float alpha = fade * Math.Clamp(e / 120f, 0, 1);
            // The height follows the image's aspect ratio. The capture stamp is drawn smaller than
            // the others.
            float w = _cell * (text == "吃" ? 3.8f : 6.2f) * scale;
            float h = w * stamp.Height / stamp.Width;
            RectangleF dest = new(c.X - w / 2, c.Y - h / 2, w, h);
            using (GraphicsPath halo = new())
            {
                // A soft glow ellipse, 0.3 cell wider and 0.25 cell taller on each side than the
                // image, runs from its tinted centre to fully transparent at the rim.
                halo.AddEllipse(RectangleF.Inflate(dest, _cell * 0.3f, _cell * 0.25f));
                using PathGradientBrush glow = new(halo)
                {
                    CenterColor = Color.FromArgb((int)(170 * alpha), 255, 250, 238),
                    SurroundColors = new[] { Color.FromArgb(0, 255, 250, 238) }
                };
                g.FillPath(glow, halo);
            }
            using var ia = new ImageAttributes();
            // The colour matrix scales only the alpha channel, applying the banner's current
            // opacity to the bitmap.
            ia.SetColorMatrix(new ColorMatrix { Matrix33 = alpha });
            // The interpolation mode is saved and put back because the same Graphics draws the
            // overlays that follow the banner.
            var mode = g.InterpolationMode;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(stamp, System.Drawing.Rectangle.Round(dest), 0, 0, stamp.Width, stamp.Height,
                        GraphicsUnit.Pixel, ia);
            g.InterpolationMode = mode;
            return;
        }
        // The text fallback grows from 70 to 100 percent of a 0.95 cell font over 160 ms.
        float textScale = 0.7f + 0.3f * EaseOut(e / 160f);
        using Font font = new(Theme.FirstInstalledFont("KaiTi", "楷体", "SimSun"), _cell * 0.95f * textScale,
                              FontStyle.Bold, GraphicsUnit.Pixel);
        SizeF size = g.MeasureString(_banner, font);
        // The backing box pads the measured text by half a cell left and right and 0.15 cell above
        // and below.
        RectangleF box = new(c.X - size.Width / 2 - _cell * 0.5f, c.Y - size.Height / 2 - _cell * 0.15f,
                             size.Width + _cell * 1.0f, size.Height + _cell * 0.3f);
        using (GraphicsPath p = Theme.RoundRect(box, _cell * 0.3f))
        {
            using SolidBrush ink = new(Color.FromArgb((int)(170 * fade), 30, 20, 10));
            g.FillPath(ink, p);
        }
        using SolidBrush b = new(Color.FromArgb((int)(255 * fade), _bannerColor));
        using var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.DrawString(_banner, font, b, box, fmt);
    }

    void DrawWinnerGlow(Graphics g, float r, long now)
    {
        // Needs a shown result with a winning side, a position, and the delayed result start
        // reached.
        if (_resultTitle == null || _resultWinner < 0 || _position == null || now < _resultStart) return;
        // The alpha factor pulses between 0.2 and 1.0 with a period of 2π × 300 ms, about 1.9 s,
        // on every piece of the winning side.
        float pulse = 0.6f + 0.4f * MathF.Sin((now - _resultStart) / 300f);
        using SolidBrush b = new(Color.FromArgb((int)(120 * pulse), 255, 200, 60));
        for (int sq = 0; sq < Sq.Count; sq++)
            if (_position[sq] != Piece.None && Piece.SideOf(_position[sq]) == _resultWinner)
            {
                PointF c = Point(sq);
                g.FillEllipse(b, c.X - r * 1.25f, c.Y - r * 1.25f, r * 2.5f, r * 2.5f);
            }
    }

    void DrawResult(Graphics g, long now)
    {
        long e = now - _resultStart;
        if (_resultTitle == null || e < 0) return;
        // Panel and text fade in over 250 ms and then stay.
        float k = Math.Clamp(e / 250f, 0, 1);
        PointF c = new(_ox + 4 * _cell, _oy + 4.5f * _cell);
        using var sub = new Font("Microsoft YaHei UI", _cell * 0.3f, FontStyle.Regular, GraphicsUnit.Pixel);
        float maxW = _cell * 5.4f;
        // A subtitle wider than 5.4 cells makes the panel and the subtitle box 0.42 cell taller so
        // DrawString can wrap it onto a second line; the panel moves up by half that to stay
        // centred.
        float extra = g.MeasureString(_resultSubtitle ?? "", sub).Width > maxW ? _cell * 0.42f : 0f;
        RectangleF panel = new(c.X - _cell * 2.9f, c.Y - _cell * 1.35f - extra / 2f,
                               _cell * 5.8f, _cell * 2.7f + extra);
        using (GraphicsPath p = Theme.RoundRect(panel, _cell * 0.25f))
        {
            using SolidBrush bg = new(Color.FromArgb((int)(235 * k), 255, 250, 240));
            g.FillPath(bg, p);
            using Pen pen = new(Color.FromArgb((int)(255 * k), 200, 150, 60), Math.Max(2f, _cell * 0.05f));
            g.DrawPath(pen, p);
        }
        string fontName = Theme.FirstInstalledFont("KaiTi", "楷体", "SimSun");
        // A Red or Black winner picks that side's colour; any other value, such as -1 for no
        // winner, uses a neutral brown.
        Color titleColor = _resultWinner == Side.Red ? Color.FromArgb(200, 30, 26)
                         : _resultWinner == Side.Black ? Color.FromArgb(30, 30, 30)
                         : Color.FromArgb(120, 90, 40);
        using var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        using (var bigFont = new Font(fontName, _cell * 0.85f, FontStyle.Bold, GraphicsUnit.Pixel))
        {
            using SolidBrush title = new(Color.FromArgb((int)(255 * k), titleColor));
            g.DrawString(_resultTitle, bigFont, title, new RectangleF(panel.X, panel.Y + _cell * 0.15f, panel.Width, _cell * 1.2f), fmt);
        }
        using (SolidBrush subtitleBrush = new(Color.FromArgb((int)(255 * k), 80, 60, 40)))
            g.DrawString(_resultSubtitle ?? "", sub, subtitleBrush,
                         new RectangleF(c.X - maxW / 2f, panel.Y + _cell * 1.3f, maxW, _cell * 0.6f + extra), fmt);
        // The dismissal hint is pushed down by the same extra height so it stays below a wrapped
        // subtitle.
        using (var hint = new Font("Microsoft YaHei UI", _cell * 0.2f, FontStyle.Regular, GraphicsUnit.Pixel))
        using (SolidBrush hintBrush = new(Color.FromArgb((int)(200 * k), 140, 120, 100)))
            g.DrawString("点击棋盘关闭", hint, hintBrush,
                         new RectangleF(panel.X, panel.Y + _cell * 1.95f + extra, panel.Width, _cell * 0.5f), fmt);
    }

    void DrawCorners(Graphics g, PointF c, float r, Color color)
    {
        // Four corner brackets on a square centered at c — highlights the square regardless of the piece
        float a = r * 1.12f, len = r * 0.42f;
        using Pen pen = new(color, Math.Max(2f, _cell * 0.05f)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        // For each corner direction, two arms run back toward the centre, one horizontal and one
        // vertical, each 0.42 r long from a corner point 1.12 r out.
        foreach ((int dx, int dy) in new[] { (-1, -1), (1, -1), (-1, 1), (1, 1) })
        {
            PointF p = new(c.X + dx * a, c.Y + dy * a);
            g.DrawLine(pen, p, new PointF(p.X - dx * len, p.Y));
            g.DrawLine(pen, p, new PointF(p.X, p.Y - dy * len));
        }
    }

    void DrawArrow(Graphics g, PointF a, PointF b, float r)
    {
        float dx = b.X - a.X, dy = b.Y - a.Y;
        float len = MathF.Sqrt(dx * dx + dy * dy);
        if (len < 1) return;
        float ux = dx / len, uy = dy / len;
        // The head stops 0.35 r short of the target centre.
        PointF end = new(b.X - ux * r * 0.35f, b.Y - uy * r * 0.35f);
        // The arrow starts clear of the source piece; the head reaches into the target square
        float gap = Math.Min(r * 1.05f, len - r * 0.35f - _cell * 0.42f);
        // With a 50 px cell, r is 22.5 and adjacent squares lie 50 px apart, so gap = min(23.6, 50
        // - 7.9 - 21) = 21.1; a negative gap on a very short arrow is clamped to 0 and the arrow
        // starts at the source centre.
        PointF start = new(a.X + ux * Math.Max(0, gap), a.Y + uy * Math.Max(0, gap));
        using Pen pen = new(_style.HintArrow, _cell * 0.12f) { StartCap = LineCap.Round };
        pen.CustomEndCap = new AdjustableArrowCap(3.2f, 3.2f, true);
        g.DrawLine(pen, start, end);
    }

    // The grain is drawn once into a bitmap after a resize; each repaint only copies the image.
    void EnsureBackground()
    {
        // The cache is keyed on client size and flip state only; style changes are covered by the
        // Style setter discarding the bitmap.
        if (_background != null && _backgroundSize == ClientSize && _backgroundFlipped == _flipped) return;
        _background?.Dispose();
        // A Bitmap cannot have a zero dimension, so a collapsed control still gets a 1 by 1 image;
        // the unclamped size is recorded so the next comparison against ClientSize still matches.
        Size size = new(Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height));
        _background = new Bitmap(size.Width, size.Height);
        _backgroundSize = ClientSize;
        _backgroundFlipped = _flipped;
        using Graphics g = Graphics.FromImage(_background);
        // DrawBoard relies on the layout that OnPaint computed just before this call.
        DrawBoard(g);
    }

    /// <summary>
    /// Paints the static board: frame shadow, gradient base, texture clipped to the rounded frame,
    /// trim, then grid, marks, river text and coordinate labels. Trims come after the clip is
    /// restored so they may reach past the frame, and the grid goes over everything.
    /// </summary>
    void DrawBoard(Graphics g)
    {
        g.Clear(BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        float cell = _cell;
        BoardStyle st = _style;

        // The frame extends 0.95 cell beyond the outer grid lines on each side: 8 + 1.9 = 9.9
        // cells wide and 9 + 1.9 = 10.9 cells tall.
        RectangleF frameRect = new(_ox - cell * 0.95f, _oy - cell * 0.95f, cell * 9.9f, cell * 10.9f);
        // The shadow is the same rounded rectangle shifted 3 scaled pixels right and 5 down.
        using (GraphicsPath shadow = Theme.RoundRect(new RectangleF(frameRect.X + Theme.S(3),
                   frameRect.Y + Theme.S(5), frameRect.Width, frameRect.Height), Theme.S(8)))
        using (SolidBrush sb = new(st.Shadow))
            g.FillPath(sb, shadow);
        using (GraphicsPath board = Theme.RoundRect(frameRect, Theme.S(8)))
        {
            using (var back = new LinearGradientBrush(frameRect, st.BoardLight, st.BoardDark, 65f))
                g.FillPath(back, board);

            Region oldClip = g.Clip;
            // The texture is clipped to the rounded frame so strokes near the edges do not spill
            // outside it.
            g.SetClip(board);

            // A fixed seed makes every rebuild produce the same texture, so resizing or flipping
            // never reshuffles the grain.
            Random rnd = new(12345);
            if (st.Texture == BoardTexture.Marble)
            {
                // Marble: tonal clouds with occasional veins drawn by a lead line
                for (int i = 0; i < 26; i++)
                {
                    float d = cell * (1.5f + (float)rnd.NextDouble() * 4);
                    float dh = d * (0.35f + (float)rnd.NextDouble() * 0.5f);
                    float dx = frameRect.Left + (float)rnd.NextDouble() * frameRect.Width - d / 2;
                    float dy = frameRect.Top + (float)rnd.NextDouble() * frameRect.Height - dh / 2;
                    using GraphicsPath cloud = new();
                    cloud.AddEllipse(dx, dy, d, dh);
                    // Every third cloud has a white centre, the rest use the grain colour, with
                    // centre alpha 45 to 84 fading to transparent at the rim.
                    using var pg = new PathGradientBrush(cloud)
                    {
                        CenterColor = Color.FromArgb(45 + rnd.Next(40), i % 3 == 0 ? Color.White : st.Grain),
                        SurroundColors = new[] { Color.FromArgb(0, st.Grain) }
                    };
                    g.FillPath(pg, cloud);
                }
                for (int v = 0; v < 14; v++)
                {
                    float x = frameRect.Left + (float)rnd.NextDouble() * frameRect.Width;
                    float y = frameRect.Top + (float)rnd.NextDouble() * frameRect.Height;
                    // Each vein drifts 2 to 5 cells sideways, to the left or right at random, over
                    // 1 to 3.5 cells of length.
                    float wave = cell * (2 + (float)rnd.NextDouble() * 3) * (rnd.Next(2) == 0 ? 1 : -1);
                    float len = cell * (1 + (float)rnd.NextDouble() * 2.5f);
                    using Pen vein = new(Color.FromArgb(80 + rnd.Next(60), st.Grain), 0.6f + (float)rnd.NextDouble() * 1.4f);
                    g.DrawBezier(vein, x, y, x + wave * 0.3f, y + len * 0.6f, x + wave * 0.7f, y + len * 0.2f, x + wave, y + len);
                }
            }
            else if (st.Texture == BoardTexture.Leather)
            {
                DrawLeather(g, frameRect, cell, rnd, st);
            }
            else if (st.Texture == BoardTexture.Metal)
            {
                DrawMetal(g, frameRect, rnd, st);
            }
            else if (st.Texture == BoardTexture.Bamboo)
            {
                DrawBamboo(g, frameRect, cell, rnd, st);
            }
            else if (st.Texture == BoardTexture.Slate)
            {
                DrawSlate(g, frameRect, cell, rnd, st);
            }
            else if (st.Texture == BoardTexture.Imperial)
            {
                DrawIvory(g, frameRect, cell, rnd, st);
            }
            else
            {
                // Default wood: 70 faint grain lines across the full width, each a shallow S curve
                // bending by up to 0.3 cell.
                for (int i = 0; i < 70; i++)
                {
                    float y = frameRect.Top + (float)rnd.NextDouble() * frameRect.Height;
                    float wave = cell * (0.05f + (float)rnd.NextDouble() * 0.25f);
                    using Pen grain = new(Color.FromArgb(14 + rnd.Next(22), st.Grain), 0.6f + (float)rnd.NextDouble() * 1.6f);
                    g.DrawBezier(grain, frameRect.Left, y, frameRect.Left + frameRect.Width * 0.33f, y - wave,
                                 frameRect.Left + frameRect.Width * 0.66f, y + wave,
                                 frameRect.Right, y + (float)(rnd.NextDouble() - 0.5) * wave);
                }
            }
            // The clip is restored before the trims so they can extend beyond the board outline.
            g.Clip = oldClip;

            // Bamboo and imperial draw their own frames; other textures stroke the outline at 0.08
            // cell for wood, 0.11 for marble, 0.20 for slate and 0.14 for the rest, never below 2
            // px.
            if (st.Texture == BoardTexture.Bamboo)
                DrawBambooTrim(g, frameRect, cell, st);
            else if (st.Texture == BoardTexture.Imperial)
                DrawDragonFrame(g, frameRect, cell, st);
            else
            {
                using Pen frame = new(st.Frame, Math.Max(2, cell * (st.Texture == BoardTexture.Wood ? 0.08f
                                    : st.Texture == BoardTexture.Marble ? 0.11f
                                    : st.Texture == BoardTexture.Slate ? 0.20f : 0.14f)));
                g.DrawPath(frame, board);
                if (st.Texture == BoardTexture.Slate)
                    DrawBronzeTrim(g, frameRect, cell, st);
            }
            if (st.Texture == BoardTexture.Leather)
                DrawLeatherTrim(g, frameRect, cell, st);
            if (st.Texture == BoardTexture.Metal)
                DrawMetalTrim(g, frameRect, cell, st);
        }

        Color line = st.Line;
        using Pen thin = new(line, Math.Max(1f, cell * 0.028f));
        using Pen thick = new(line, Math.Max(2f, cell * 0.06f));
        // The thick outer border sits 0.09 cell outside the outermost grid lines.
        float margin = cell * 0.09f;
        g.DrawRectangle(thick, _ox - margin, _oy - margin, 8 * cell + 2 * margin, 9 * cell + 2 * margin);

        // Ten horizontal lines, one per row, across all nine files.
        for (int r = 0; r < 10; r++)
            g.DrawLine(thin, Grid(r, 0), Grid(r, 8));
        for (int c = 0; c < 9; c++)
        {
            // Only the two edge files cross the river; inner files stop at row 4 and resume at row
            // 5, leaving the river band open.
            if (c == 0 || c == 8)
                g.DrawLine(thin, Grid(0, c), Grid(9, c));
            else
            {
                g.DrawLine(thin, Grid(0, c), Grid(4, c));
                g.DrawLine(thin, Grid(5, c), Grid(9, c));
            }
        }
        // Palace diagonals
        g.DrawLine(thin, Grid(0, 3), Grid(2, 5));
        g.DrawLine(thin, Grid(0, 5), Grid(2, 3));
        g.DrawLine(thin, Grid(7, 3), Grid(9, 5));
        g.DrawLine(thin, Grid(7, 5), Grid(9, 3));

        // Cannon points at rows 2 and 7, columns 1 and 7.
        foreach (int mr in new[] { 2, 7 })
            foreach (int mc in new[] { 1, 7 })
                DrawMark(g, thin, mr, mc);
        // Soldier points at rows 3 and 6, on the even columns 0 to 8.
        foreach (int mr in new[] { 3, 6 })
            for (int mc = 0; mc <= 8; mc += 2)
                DrawMark(g, thin, mr, mc);
        // Bamboo gets a translucent band over the river, one cell high between rows 4 and 5.
        if (st.Texture == BoardTexture.Bamboo)
            using (var mist = new SolidBrush(Color.FromArgb(46, st.Leaf)))
                g.FillRectangle(mist, _ox, _oy + 4 * cell, 8 * cell, cell);
        // Imperial gets four cloud motifs on the river's centre line at fixed column positions.
        if (st.Texture == BoardTexture.Imperial)
            foreach (float cx in new[] { 0.45f, 3.6f, 4.4f, 7.55f })
                DrawCloud(g, new PointF(_ox + cx * cell, _oy + 4.5f * cell), cell * 0.32f,
                          Color.FromArgb(120, st.Leaf), Math.Max(1f, cell * 0.03f));

        using (var font = new Font(RiverFont, cell * 0.62f, GraphicsUnit.Pixel))
        using (SolidBrush rb = new(st.River))
        using (var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
        {
            RectangleF left = new(_ox + cell, _oy + 4 * cell, cell * 2.5f, cell);
            RectangleF right = new(_ox + 4.5f * cell, _oy + 4 * cell, cell * 2.5f, cell);
            // The two river inscriptions swap sides when the board is flipped.
            g.DrawString(_flipped ? "汉  界" : "楚  河", font, rb, left, fmt);
            g.DrawString(_flipped ? "楚  河" : "汉  界", font, rb, right, fmt);
        }

        using (var coord = new Font("Microsoft YaHei UI", Math.Max(6, cell * 0.26f), GraphicsUnit.Pixel))
        using (SolidBrush cb = new(st.Coord))
        using (var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
        {
            int bottom = _flipped ? Side.Black : Side.Red; // side shown at the bottom
            for (int c = 0; c < 9; c++)
            {
                // Screen column c shows logical column 8 - c when flipped, matching Point.
                int logicalCol = _flipped ? 8 - c : c;
                // The top row labels the side computed as 1 - bottom. Unflipped, screen column 0
                // is logical 0: the bottom Red label is the first character of RedDigits and the
                // top label is "1". Flipped, the same column is logical 8: the bottom Black label
                // is "9" and the top is RedDigits[8].
                string topLabel = FileLabel(1 - bottom, logicalCol);
                string bottomLabel = FileLabel(bottom, logicalCol);
                float x = _ox + c * cell;
                g.DrawString(topLabel, coord, cb, new RectangleF(x - cell / 2, _oy - cell * 0.92f, cell, cell * 0.4f), fmt);
                g.DrawString(bottomLabel, coord, cb, new RectangleF(x - cell / 2, _oy + 9 * cell + cell * 0.52f, cell, cell * 0.4f), fmt);
            }
        }
    }

    /// <summary>
    /// Red files use one character of RedDigits by column; Black files use the column number plus
    /// one.
    /// </summary>
    static string FileLabel(int side, int col)
    {
        return side == Side.Red ? RedDigits[col].ToString() : (col + 1).ToString();
    }

    static void DrawLeather(Graphics g, RectangleF rect, float cell, Random rnd, BoardStyle st)
    {
        // 140 blotches of 0.3 to 1.9 cells; about a third use a fixed tan colour and the rest the
        // grain colour, all fading to transparent at their rims.
        for (int i = 0; i < 140; i++)
        {
            float d = cell * (0.3f + (float)rnd.NextDouble() * 1.6f);
            float dh = d * (0.5f + (float)rnd.NextDouble() * 0.6f);
            float dx = rect.Left + (float)rnd.NextDouble() * rect.Width - d / 2;
            float dy = rect.Top + (float)rnd.NextDouble() * rect.Height - dh / 2;
            using GraphicsPath cloud = new();
            cloud.AddEllipse(dx, dy, d, dh);
            bool tan = rnd.Next(3) == 0;
            using var pg = new PathGradientBrush(cloud)
            {
                CenterColor = Color.FromArgb(tan ? 40 + rnd.Next(35) : 25 + rnd.Next(30),
                                             tan ? Color.FromArgb(229, 199, 154) : st.Grain),
                SurroundColors = new[] { Color.FromArgb(0, st.Grain) }
            };
            g.FillPath(pg, cloud);
        }
        for (int i = 0; i < 45; i++) // fine striations like a sanded hide
        {
            float x = rect.Left + (float)rnd.NextDouble() * rect.Width;
            float y = rect.Top + (float)rnd.NextDouble() * rect.Height;
            float len = cell * (0.2f + (float)rnd.NextDouble() * 0.9f);
            float a = (float)(rnd.NextDouble() * Math.PI);
            using Pen fiber = new(Color.FromArgb(35 + rnd.Next(40), st.EdgeDark), 0.6f);
            g.DrawLine(fiber, x, y, x + len * MathF.Cos(a), y + len * MathF.Sin(a));
        }
        using GraphicsPath full = new();
        full.AddRectangle(rect);
        // Edge darkening: the path gradient is transparent in the middle and reaches alpha 150 at
        // the rectangle's border, while FocusScales keeps the central 82 by 86 percent fully
        // clear.
        using var shade = new PathGradientBrush(full)
        {
            CenterColor = Color.FromArgb(0, st.EdgeDark),
            SurroundColors = new[] { Color.FromArgb(150, st.EdgeDark) },
            FocusScales = new PointF(0.82f, 0.86f)
        };
        g.FillPath(shade, full);
    }

    static void DrawMetal(Graphics g, RectangleF rect, Random rnd, BoardStyle st)
    {
        // Horizontal brushing streaks — the signature of wire-brushed / sandblasted brass
        float step = 1.5f;
        // One streak per 1.5 px row, starting somewhere in the left 30 percent and ending in the
        // right 30 percent, randomly white or grain coloured.
        for (float y = rect.Top; y < rect.Bottom; y += step)
        {
            using Pen streak = new(rnd.Next(2) == 0
                ? Color.FromArgb(10 + rnd.Next(22), 255, 255, 255)
                : Color.FromArgb(8 + rnd.Next(18), st.Grain), 0.8f);
            float x1 = rect.Left + (float)rnd.NextDouble() * rect.Width * 0.3f;
            float x2 = rect.Right - (float)rnd.NextDouble() * rect.Width * 0.3f;
            g.DrawLine(streak, x1, y, x2, y);
        }
        using var vignette = new LinearGradientBrush(rect, Color.Transparent, Color.Transparent, 35f);
        // Two bright bands, peaking at alpha 55 at 30 percent and alpha 30 at 70 percent of the
        // way along the 35 degree gradient.
        vignette.InterpolationColors = new ColorBlend
        {
            Colors = new[] { Color.FromArgb(0, 255, 255, 255), Color.FromArgb(55, 255, 255, 255),
                             Color.FromArgb(0, 255, 255, 255), Color.FromArgb(30, 255, 255, 255),
                             Color.FromArgb(0, 255, 255, 255) },
            Positions = new[] { 0f, 0.30f, 0.48f, 0.70f, 1f }
        };
        g.FillRectangle(vignette, rect); // a soft bright band running diagonally across the plate
    }

    void DrawMetalTrim(Graphics g, RectangleF rect, float cell, BoardStyle st)
    {
        float inset = cell * 0.14f;
        using (Pen hi = new(Color.FromArgb(150, 255, 255, 255), Math.Max(1f, cell * 0.025f)))
        using (Pen lo = new(Color.FromArgb(160, st.EdgeDark), Math.Max(1f, cell * 0.025f)))
        {
            // The bevel lies half the inset inside the frame: light on the top and left edges,
            // dark on the bottom and right, as if lit from the top-left.
            RectangleF r = RectangleF.Inflate(rect, -inset / 2, -inset / 2);
            g.DrawLine(hi, r.Left, r.Top, r.Right, r.Top);
            g.DrawLine(hi, r.Left, r.Top, r.Left, r.Bottom);
            g.DrawLine(lo, r.Left, r.Bottom, r.Right, r.Bottom);
            g.DrawLine(lo, r.Right, r.Top, r.Right, r.Bottom);
        }
        // Slotted screw heads in the four corners
        float dot = cell * 0.08f, off = cell * 0.24f;
        // Screw heads sit 0.24 cell in from each corner with a 0.08 cell radius; the highlight is
        // offset up-left and a diagonal line marks the slot.
        foreach ((float cx, float cy) in new[] { (rect.Left + off, rect.Top + off), (rect.Right - off, rect.Top + off),
                                                 (rect.Left + off, rect.Bottom - off), (rect.Right - off, rect.Bottom - off) })
        {
            using GraphicsPath face = new();
            face.AddEllipse(cx - dot, cy - dot, 2 * dot, 2 * dot);
            using var rim = new PathGradientBrush(face)
            {
                CenterColor = Color.FromArgb(235, 238, 242),
                SurroundColors = new[] { st.Grain },
                CenterPoint = new PointF(cx - dot * 0.3f, cy - dot * 0.3f)
            };
            g.FillPath(rim, face);
            using Pen pit = new(st.EdgeDark, Math.Max(1f, dot * 0.22f));
            g.DrawEllipse(pit, cx - dot, cy - dot, 2 * dot, 2 * dot);
            using Pen score = new(st.EdgeDark, Math.Max(1f, dot * 0.28f));
            g.DrawLine(score, cx - dot * 0.6f, cy + dot * 0.3f, cx + dot * 0.6f, cy - dot * 0.3f);
        }
    }

    static void DrawIvory(Graphics g, RectangleF rect, float cell, Random rnd, BoardStyle st)
    {
        // Ivory grain: wide, calm, horizontal clouds
        for (int i = 0; i < 30; i++)
        {
            float d = cell * (1.5f + (float)rnd.NextDouble() * 3.5f);
            float dh = d * (0.35f + (float)rnd.NextDouble() * 0.5f);
            float dx = rect.Left + (float)rnd.NextDouble() * rect.Width - d / 2;
            float dy = rect.Top + (float)rnd.NextDouble() * rect.Height - dh / 2;
            using GraphicsPath cloud = new();
            cloud.AddEllipse(dx, dy, d, dh);
            using var pg = new PathGradientBrush(cloud)
            {
                CenterColor = Color.FromArgb(28 + rnd.Next(30), st.Grain),
                SurroundColors = new[] { Color.FromArgb(0, st.Grain) }
            };
            g.FillPath(pg, cloud);
        }
        // Faint fern fronds: each segment sweeps to one side along a spine
        (float nx, float ny, float len, int alpha)[] fronds = { (0.18f, 0.30f, 3.2f, 34), (0.62f, 0.24f, 3.6f, 28),
                                                             (0.12f, 0.72f, 3.4f, 30), (0.58f, 0.78f, 3.8f, 36) };
        // Each frond starts at fraction nx, ny of the rectangle and runs len cells to the right;
        // alpha is its peak opacity.
        foreach ((float nx, float ny, float len, int alpha) in fronds)
        {
            float spine = rect.Top + rect.Height * ny;
            float start = rect.Left + rect.Width * nx, end = start + cell * len;
            for (int vein = 0; vein < 2; vein++)
            {
                // Two veins per frond; the second has a smaller amplitude, 0.37 cell against 0.55,
                // sits 0.15 cell lower and is 8 alpha fainter.
                List<PointF> pts = new() { new PointF(start, spine + cell * 0.35f) };
                float amp = cell * (0.55f - vein * 0.18f);
                int segs = 4 + rnd.Next(3);
                // Odd steps rise by 0.5 to 1.1 times the amplitude and even steps stay near the
                // spine, so the curve zigzags into leaflets; with segs = 4 there are 9 zigzag
                // points plus the two end points.
                for (int s = 0; s <= segs * 2; s++)
                {
                    float t = (float)s / (segs * 2);
                    float sweep = s % 2 == 1 ? amp * (0.5f + (float)rnd.NextDouble() * 0.6f) : amp * 0.15f * (float)rnd.NextDouble();
                    pts.Add(new PointF(start + (end - start) * t, spine - sweep + vein * cell * 0.15f));
                }
                pts.Add(new PointF(end, spine + cell * 0.35f));
                using GraphicsPath frond = new();
                // A curve tension of 0.4 keeps the zigzag tight; closing the figure joins the last
                // point back to the first along the base so the shape can be filled.
                frond.AddCurve(pts.ToArray(), 0.4f);
                frond.CloseFigure();
                // The fill fades from the frond's tint at its top to transparent at its base.
                using var fa = new LinearGradientBrush(
                    new RectangleF(start, spine - amp, end - start, amp + cell * 0.36f),
                    Color.FromArgb(alpha - vein * 8, 120, 110, 90), Color.FromArgb(0, 120, 110, 90), 90f);
                g.FillPath(fa, frond);
            }
        }
    }

    static void DrawCloud(Graphics g, PointF c, float size, Color color, float width)
    {
        using Pen pen = new(color, width) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        (float dx, float dy, float k)[] lobes = { (-0.55f, 0.10f, 0.55f), (0.0f, -0.15f, 0.70f), (0.55f, 0.10f, 0.50f) };
        // Three lobes offset sideways; each draws a large arc and a half-size inner arc to form a
        // curl, and one Bézier underneath adds the trailing wisps.
        foreach ((float dx, float dy, float k) in lobes)
        {
            float rk = size * k, rx = c.X + dx * size, ry = c.Y + dy * size;
            g.DrawArc(pen, rx - rk, ry - rk, rk * 2, rk * 2, 150, 260);      // head curving up-left
            g.DrawArc(pen, rx - rk * 0.5f, ry - rk * 0.5f, rk, rk, 200, 240); // tail inside to the right
        }
        g.DrawBezier(pen, c.X - size * 1.1f, c.Y + size * 0.45f, c.X - size * 0.3f, c.Y + size * 0.65f,
                     c.X + size * 0.4f, c.Y + size * 0.3f, c.X + size * 1.3f, c.Y + size * 0.55f); // wisps flying right
    }

    void DrawDragonFrame(Graphics g, RectangleF rect, float cell, BoardStyle st)
    {
        // Gold band between two grooves, cloud scrolls along the edges, a pearl motif at top and bottom,
        // and dragon figures at the four corners.
        float band = cell * 0.17f, ring = cell * 0.09f;
        RectangleF outer = RectangleF.Inflate(rect, band, band);
        RectangleF inner = RectangleF.Inflate(rect, -ring, -ring);
        using (GraphicsPath gold = new())
        {
            // Alternate fill makes the area inside both rectangles count as outside, so only the
            // ring between outer and inner gets the gold gradient.
            gold.FillMode = FillMode.Alternate;
            gold.AddRectangle(outer);
            gold.AddRectangle(inner);
            using var metal = new LinearGradientBrush(outer, st.EdgeDark, st.Frame, 60f);
            metal.InterpolationColors = new ColorBlend    // brightness alternates like twisted metal wire
            {
                Colors = new[] { st.EdgeDark, st.Frame, st.EdgeDark, st.Frame, st.EdgeDark },
                Positions = new[] { 0f, 0.30f, 0.50f, 0.75f, 1f }
            };
            g.FillPath(metal, gold);
        }
        // inset places motif centres on the middle line of the gold band, which runs from band
        // outside the frame edge to ring inside it.
        float inset = (band - ring) / 2;
        float doff = band + ring;
        Color cloudColor = Color.FromArgb(90, st.PieceRim);
        // Cloud size is 0.28 of band plus ring, 0.26 cell, so about 0.073 cell; the stroke stays
        // at least 0.8 px wide.
        float lw = Math.Max(0.8f, cell * 0.016f), k = doff * 0.28f;
        float mid = rect.X + rect.Width / 2;
        // Clouds repeat every 0.8 cell along the top and bottom edges, starting 0.9 cell from the
        // left and stopping 0.6 cell short of the right.
        for (float x = rect.Left + cell * 0.9f; x < rect.Right - cell * 0.6f; x += cell * 0.8f)
        {
            if (Math.Abs(x - mid) < cell * 1.6f) continue; // keep the middle clear for the pearl motif
            DrawCloud(g, new PointF(x, rect.Top - inset), k, cloudColor, lw);
            DrawCloud(g, new PointF(x, rect.Bottom + inset), k, cloudColor, lw);
        }
        for (float y = rect.Top + cell * 0.9f; y < rect.Bottom - cell * 0.6f; y += cell * 0.8f)
        {
            DrawCloud(g, new PointF(rect.Left - inset, y), k, cloudColor, lw);
            DrawCloud(g, new PointF(rect.Right + inset, y), k, cloudColor, lw);
        }
        using (Pen groove = new(st.PieceRim, Math.Max(1.5f, cell * 0.03f)))
        {
            // Groove rectangles are pulled in by half the pen width so each stroke lies within the
            // band's outer and inner edges.
            RectangleF mo = new(outer.X + groove.Width / 2, outer.Y + groove.Width / 2,
                                outer.Width - groove.Width, outer.Height - groove.Width);
            RectangleF mi = new(inner.X - groove.Width / 2, inner.Y - groove.Width / 2,
                                inner.Width + groove.Width, inner.Height + groove.Width);
            g.DrawRectangle(groove, mo.X, mo.Y, mo.Width, mo.Height);
            g.DrawRectangle(groove, mi.X, mi.Y, mi.Width, mi.Height);
        }
        DrawPearlMotif(g, new PointF(mid, rect.Top - inset), cell, st, false);
        DrawPearlMotif(g, new PointF(mid, rect.Bottom + inset), cell, st, true);
        DrawDragonWing(g, new PointF(rect.Left, rect.Top), 1, 1, cell, st);     // top-left
        DrawDragonWing(g, new PointF(rect.Right, rect.Top), -1, 1, cell, st);   // top-right, mirrored
        DrawDragonClaw(g, new PointF(rect.Left, rect.Bottom), 1, -1, cell, st);   // bottom-left
        DrawDragonClaw(g, new PointF(rect.Right, rect.Bottom), -1, -1, cell, st); // bottom-right
    }

    // A curved dragon body crouching at a frame corner with its head at the corner.
    // Control points are local (corner = origin); the graphics state maps them into board space.
    static void DrawDragonWing(Graphics g, PointF corner, int sx, int sy, float cell, BoardStyle st)
    {
        // Save and Restore keep the transform from leaking into later drawing. Scaling by sx ×
        // cell makes one local unit one cell and mirrors the figure for negative sx or sy, so the
        // same points serve every corner; pen widths are in cells too.
        GraphicsState state = g.Save();
        g.TranslateTransform(corner.X, corner.Y);
        g.ScaleTransform(sx * cell, sy * cell);
        PointF head = new(0.05f, 0.05f);
        PointF[] bodyPoints = { new(0.68f, 0.10f), new(0.60f, 0.38f), new(0.38f, 0.60f), new(0.10f, 0.68f) };

        // Body: an outline through the points, filled with a gold gradient.
        using (GraphicsPath body = new())
        {
            body.AddLine(head, bodyPoints[0]);
            for (int i = 0; i < bodyPoints.Length - 1; i++)
            {
                PointF a = bodyPoints[i], b = bodyPoints[i + 1];
                PointF m = new((a.X + b.X) / 2, (a.Y + b.Y) / 2);
                // Each segment bows toward the head: its control points lie between the segment
                // ends and a point 32 percent of the way from the segment midpoint to the head.
                PointF f = new(m.X + (head.X - m.X) * 0.32f, m.Y + (head.Y - m.Y) * 0.32f);
                body.AddBezier(a, new PointF((a.X + f.X) / 2, (a.Y + f.Y) / 2),
                               new PointF((b.X + f.X) / 2, (b.Y + f.Y) / 2), b);
            }
            body.AddLine(bodyPoints[bodyPoints.Length - 1], head);
            body.CloseFigure();
            using var gold = new LinearGradientBrush(new RectangleF(0, 0, 0.85f, 0.85f),
                                                     st.FrameLight, st.PieceRim, 45f);
            g.FillPath(gold, body);
            using Pen shell = new(st.Line, 0.022f); // ink outline
            g.DrawPath(shell, body);
        }
        using (Pen ridge = new(Color.FromArgb(150, st.Line), 0.010f)) // dorsal midline
            for (int i = 0; i < bodyPoints.Length - 1; i++)
            {
                PointF a = bodyPoints[i], b = bodyPoints[i + 1];
                // Ridge lines run from just off the head to each segment midpoint pulled to 72
                // percent of its distance from the corner.
                PointF mid = new((a.X + b.X) / 2 * 0.72f, (a.Y + b.Y) / 2 * 0.72f);
                g.DrawLine(ridge, new PointF(head.X + 0.08f, head.Y + 0.08f), mid);
            }

        // Spines: curved strokes from the head out to each body point.
        foreach (PointF s in bodyPoints)
        {
            // The control point sits halfway to the body point, nudged sideways by 6 percent of
            // the offset, so each spine curves slightly; the dark stroke goes first and the pale
            // one over it.
            PointF toward = new(s.X * 0.5f + (s.Y - head.Y) * 0.06f, s.Y * 0.5f - (s.X - head.X) * 0.06f);
            using Pen dark = new(st.Line, 0.05f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            using Pen pale = new(st.FrameLight, 0.018f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            g.DrawBezier(dark, head, toward, toward, s);
            g.DrawBezier(pale, head, toward, toward, s);
        }

        // Round knob at the corner
        using (SolidBrush plate = new(st.PieceRim))
            g.FillEllipse(plate, 0.05f - 0.07f, 0.05f - 0.07f, 0.14f, 0.14f);
        using (Pen knobEdge = new(st.Line, 0.020f))
            g.DrawEllipse(knobEdge, 0.05f - 0.07f, 0.05f - 0.07f, 0.14f, 0.14f);

        // A talon 0.1 cell long at the first body point, aimed mostly along the frame edge.
        DrawTalon(g, bodyPoints[0], new PointF(1f, 0.12f), 0.1f, st);
        g.Restore(state);
    }

    // The frame-corner dragon foot: four toes fan out from the heel, each ending in a talon.
    static void DrawDragonClaw(Graphics g, PointF corner, int sx, int sy, float cell, BoardStyle st)
    {
        GraphicsState state = g.Save();
        g.TranslateTransform(corner.X, corner.Y);
        g.ScaleTransform(sx * cell, sy * cell);
        PointF start = new(0.17f, 0.17f);
        // Four toe tips fan out from the heel at (0.17, 0.17) in cell units.
        PointF[] tips = { new(0.60f, 0.13f), new(0.54f, 0.38f), new(0.38f, 0.54f), new(0.13f, 0.60f) };
        foreach (PointF tip in tips)
        {
            float ax = tip.X - start.X, ay = tip.Y - start.Y;
            float m = MathF.Sqrt(ax * ax + ay * ay);
            // The toe bends at a knee pushed 0.04 cell to the side of the straight line, along the
            // unit normal (-ay, ax) / m.
            PointF mid = new(start.X + ax * 0.5f - ay / m * 0.04f, start.Y + ay * 0.5f + ax / m * 0.04f);
            // Three passes from widest to narrowest, ink outline, rim colour and light highlight,
            // so each wider stroke remains as a border round the next.
            foreach ((float width, Color color) in new[] { (0.13f, st.Line), (0.10f, st.PieceRim), (0.035f, st.FrameLight) })
            {
                using Pen pen = new(color, width) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
                g.DrawLine(pen, start, mid);
                using Pen tipPen = new(color, width * 0.75f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
                g.DrawLine(tipPen, mid, tip);
            }
            using Pen detail = new(Color.FromArgb(170, st.Line), 0.012f); // scale lines across the toe
            // Three scale marks across the toe at t = 0.42, 0.59 and 0.76, each shorter further
            // out since size is 0.04 × (1 - 0.4 t).
            for (int i = 1; i <= 3; i++)
            {
                float t = 0.25f + i * 0.17f;
                PointF q = new(start.X + ax * t, start.Y + ay * t);
                float size = 0.04f * (1 - t * 0.4f);
                g.DrawLine(detail, q.X - ay / m * size, q.Y + ax / m * size, q.X + ay / m * size, q.Y - ax / m * size);
            }
            // The talon points along the toe's unit direction, 0.13 cell long.
            DrawTalon(g, tip, new PointF(ax / m, ay / m), 0.13f, st);
        }
        using (GraphicsPath heel = new())
        {
            heel.AddEllipse(start.X - 0.13f, start.Y - 0.13f, 0.26f, 0.26f);
            using var hb = new PathGradientBrush(heel)
            {
                CenterColor = st.FrameLight,
                SurroundColors = new[] { st.PieceRim },
                CenterPoint = new PointF(start.X - 0.04f, start.Y - 0.04f)
            };
            g.FillPath(hb, heel);
            using Pen rim = new(st.Line, 0.022f);
            g.DrawPath(rim, heel);
        }
        using (Pen strike = new(Color.FromArgb(170, st.Line), 0.012f)) // hatch arcs on the heel
            for (int i = 0; i < 3; i++)
                g.DrawArc(strike, start.X - 0.09f + i * 0.06f, start.Y - 0.03f, 0.07f, 0.07f, 200, 140);
        g.Restore(state);
    }

    static void DrawTalon(Graphics g, PointF tip, PointF dir, float len, BoardStyle st)
    {
        // Hooked talon: a curved blade swept along dir
        float px = -dir.Y, py = dir.X; // normal
        float width = len * 0.42f;
        PointF rootL = new(tip.X - px * width / 2, tip.Y - py * width / 2);
        PointF rootR = new(tip.X + px * width / 2, tip.Y + py * width / 2);
        // The hook tip reaches len along dir and 0.45 len to the side, so the blade curves toward
        // the normal.
        PointF hookTip = new(tip.X + dir.X * len + px * len * 0.45f, tip.Y + dir.Y * len + py * len * 0.45f);
        using GraphicsPath blade = new();
        // The outer edge runs from the left root to the hook tip and the inner edge back to the
        // right root, closing into a filled blade.
        blade.AddBezier(rootL, new PointF(rootL.X + dir.X * len * 0.7f, rootL.Y + dir.Y * len * 0.7f),
                        new PointF(hookTip.X - px * len * 0.2f, hookTip.Y - py * len * 0.2f), hookTip);
        blade.AddBezier(hookTip, new PointF(hookTip.X - dir.X * len * 0.25f, hookTip.Y - dir.Y * len * 0.25f),
                        new PointF(rootR.X + dir.X * len * 0.35f, rootR.Y + dir.Y * len * 0.35f), rootR);
        blade.CloseFigure();
        using SolidBrush fill = new(Color.FromArgb(70, 45, 20));
        g.FillPath(fill, blade);
        using Pen highlight = new(Color.FromArgb(160, st.FrameLight), len * 0.08f); // highlight along the blade
        g.DrawBezier(highlight, tip, new PointF(tip.X + dir.X * len * 0.5f, tip.Y + dir.Y * len * 0.5f),
                     new PointF(hookTip.X - px * len * 0.25f - dir.X * len * 0.2f, hookTip.Y - py * len * 0.25f - dir.Y * len * 0.2f),
                     new PointF(hookTip.X - dir.X * len * 0.12f, hookTip.Y - dir.Y * len * 0.12f));
    }

    // Pearl roundel: ten vermilion petals around a pearl disc, flanked by pearl-chain scrolls
    static void DrawPearlMotif(Graphics g, PointF c, float cell, BoardStyle st, bool flip)
    {
        GraphicsState state = g.Save();
        g.TranslateTransform(c.X, c.Y);
        // The bottom motif is turned half a round so it mirrors the top one across the board.
        if (flip) g.RotateTransform(180);
        float rr = cell * 0.13f;
        foreach (int s in new[] { -1, 1 })
        {
            using Pen chain = new(st.PieceRim, Math.Max(1.5f, cell * 0.035f)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            using Pen chainHi = new(st.FrameLight, Math.Max(1f, cell * 0.015f)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            // Each side gets a chain scroll from just outside the pearl to 1.35 cells out; s picks
            // the side.
            PointF p0 = new(s * rr * 1.9f, 0), p1 = new(s * cell * 0.6f, -cell * 0.07f),
                   p2 = new(s * cell * 0.95f, cell * 0.07f), p3 = new(s * cell * 1.35f, 0);
            g.DrawBezier(chain, p0, p1, p2, p3);
            g.DrawBezier(chainHi, p0, p1, p2, p3);
            float lr = cell * 0.045f;
            // A small loop at the inner end of each chain; s sets where the arc starts and which
            // way it sweeps so both sides curl outward.
            g.DrawArc(chain, p0.X - (s > 0 ? 0 : lr * 2), p0.Y - lr, lr * 2, lr * 2, s > 0 ? 90 : -90, 270 * (s > 0 ? 1 : -1));
            g.DrawArc(chainHi, p3.X - lr * 0.7f, p3.Y - lr * 0.7f, lr * 1.4f, lr * 1.4f, 0, 300);
            for (int i = 1; i <= 4; i++)
            {
                float t = i / 5f, u = 1 - t;
                // Evaluates the same cubic Bézier as DrawBezier at t = 0.2, 0.4, 0.6 and 0.8 to
                // place four link marks on the chain.
                float px0 = u * u * u * p0.X + 3 * u * u * t * p1.X + 3 * u * t * t * p2.X + t * t * t * p3.X;
                float py0 = u * u * u * p0.Y + 3 * u * u * t * p1.Y + 3 * u * t * t * p2.Y + t * t * t * p3.Y;
                float lk = cell * 0.03f;
                g.DrawArc(chainHi, px0 - lk, py0 - lk * 0.4f, lk * 2, lk * 2, 200, 140);
            }
        }
        using (SolidBrush red = new(Color.FromArgb(210, 214, 75, 54)))
            for (int i = 0; i < 10; i++)
            {
                // Ten petals at 36 degree steps; each is a triangle whose base lies ±0.32 rad
                // apart at radius rr and whose tip is at 1.6 rr.
                float a = i * MathF.PI / 5;
                g.FillPolygon(red, new[] { new PointF(MathF.Cos(a - 0.32f) * rr, MathF.Sin(a - 0.32f) * rr),
                                           new PointF(MathF.Cos(a) * rr * 1.6f, MathF.Sin(a) * rr * 1.6f),
                                           new PointF(MathF.Cos(a + 0.32f) * rr, MathF.Sin(a + 0.32f) * rr) });
            }
        using (GraphicsPath pearl = new())
        {
            pearl.AddEllipse(-rr, -rr, 2 * rr, 2 * rr);
            using var pg = new PathGradientBrush(pearl)
            {
                CenterColor = Color.FromArgb(255, 250, 225),
                SurroundColors = new[] { st.PieceRim },
                CenterPoint = new PointF(-rr * 0.35f, -rr * 0.35f)
            };
            g.FillPath(pg, pearl);
            using Pen rimPen = new(st.Line, Math.Max(1f, rr * 0.12f));
            g.DrawPath(rimPen, pearl);
        }
        g.Restore(state);
    }

    static void DrawSlate(Graphics g, RectangleF rect, float cell, Random rnd, BoardStyle st)
    {
        // Slate: dark and pale clouds, veins like shale fracture lines
        for (int i = 0; i < 46; i++)
        {
            float dia = cell * (1.2f + (float)rnd.NextDouble() * 3.5f);
            float dh = dia * (0.4f + (float)rnd.NextDouble() * 0.6f);
            float dx = rect.Left + (float)rnd.NextDouble() * rect.Width - dia / 2;
            float dy = rect.Top + (float)rnd.NextDouble() * rect.Height - dh / 2;
            using GraphicsPath cloud = new();
            cloud.AddEllipse(dx, dy, dia, dh);
            // Two of every three clouds use the pale leaf colour, the rest the darker grain colour
            // at a higher alpha.
            bool pale = i % 3 != 0;
            using var pg = new PathGradientBrush(cloud)
            {
                CenterColor = Color.FromArgb(pale ? 55 + rnd.Next(45) : 70 + rnd.Next(50),
                                             pale ? st.Leaf : st.Grain),
                SurroundColors = new[] { Color.FromArgb(0, pale ? st.Leaf : st.Grain) }
            };
            g.FillPath(pg, cloud);
        }
        for (int i = 0; i < 18; i++) // fracture veins
        {
            float x = rect.Left + (float)rnd.NextDouble() * rect.Width;
            float y = rect.Top + (float)rnd.NextDouble() * rect.Height;
            List<PointF> pts = new() { new PointF(x, y) };
            // Each vein is a random walk: a random starting heading, then 3 to 7 segments of 0.25
            // to 0.85 cell, turning by up to 0.6 rad at each step.
            float heading = (float)(rnd.NextDouble() * Math.PI * 2);
            int segs = 3 + rnd.Next(5);
            for (int s = 0; s < segs; s++)
            {
                heading += (float)(rnd.NextDouble() - 0.5) * 1.2f;
                float len = cell * (0.25f + (float)rnd.NextDouble() * 0.6f);
                x += MathF.Cos(heading) * len;
                y += MathF.Sin(heading) * len;
                pts.Add(new PointF(x, y));
            }
            using Pen vein = new(Color.FromArgb(70, st.Grain), 1.6f);
            using Pen hi = new(Color.FromArgb(28 + rnd.Next(40), 150, 142, 132), 0.7f);
            g.DrawLines(vein, pts.ToArray());
            // The highlight copy is shifted 0.6 px up and left of the dark vein.
            g.DrawLines(hi, pts.Select(p => new PointF(p.X - 0.6f, p.Y - 0.6f)).ToArray());
        }
        for (int i = 0; i < 900; i++) // fine stipple, as if the stone were flame-textured
        {
            float x = rect.Left + (float)rnd.NextDouble() * rect.Width;
            float y = rect.Top + (float)rnd.NextDouble() * rect.Height;
            using SolidBrush spec = new(rnd.Next(2) == 0 ? Color.FromArgb(18, 255, 255, 255) : Color.FromArgb(30, 0, 0, 0));
            g.FillRectangle(spec, x, y, 1.2f, 1.2f);
        }
    }

    void DrawBronzeTrim(Graphics g, RectangleF rect, float cell, BoardStyle st)
    {
        // Ink outline plus a beveled inner border, with L-shaped bronze brackets at the corners
        float inset = cell * 0.2f;
        using (Pen ink = new(Color.FromArgb(160, 20, 12, 8), Math.Max(1f, cell * 0.02f)))
        using (GraphicsPath outline = Theme.RoundRect(RectangleF.Inflate(rect, inset * 0.45f, inset * 0.45f), Theme.S(8)))
            g.DrawPath(ink, outline);
        using (Pen bevel = new(Color.FromArgb(200, st.FrameLight), Math.Max(1f, cell * 0.025f)))
        using (GraphicsPath innerEdge = Theme.RoundRect(RectangleF.Inflate(rect, -inset * 0.5f, -inset * 0.5f), Theme.S(6)))
            g.DrawPath(bevel, innerEdge);

        float len = cell * 0.55f, cut = cell * 0.07f;
        foreach ((float cx, float cy, int dirX, int dirY) in new[]
        {
            (rect.Left, rect.Top, 1, 1), (rect.Right, rect.Top, -1, 1),
            (rect.Left, rect.Bottom, 1, -1), (rect.Right, rect.Bottom, -1, -1)
        })
        {
            // L-shaped bracket anchored at the corner, with a triangular gusset inside
            float x0 = cx - dirX * inset * 0.45f, y0 = cy - dirY * inset * 0.45f;
            // Each bracket is anchored 0.45 inset outside its frame corner, on the ink outline;
            // dirX and dirY point back inside the frame.
            using var metal = new LinearGradientBrush(new RectangleF(x0 - len, y0 - len, 2 * len, 2 * len),
                                                      st.FrameLight, st.Line, 45f);
            using GraphicsPath bracket = new();
            // An L with two arms len long and cut thick along the two frame edges meeting at the
            // corner.
            bracket.AddPolygon(new[] { new PointF(x0, y0), new PointF(x0 + dirX * len, y0), new PointF(x0 + dirX * len, y0 + dirY * cut),
                                    new PointF(x0 + dirX * cut, y0 + dirY * cut), new PointF(x0 + dirX * cut, y0 + dirY * len),
                                    new PointF(x0, y0 + dirY * len) });
            g.FillPath(metal, bracket); // flat metal fill
            using GraphicsPath gusset = new();
            gusset.AddPolygon(new[] { new PointF(x0 + dirX * cut, y0 + dirY * cut), new PointF(x0 + dirX * len * 0.45f, y0 + dirY * cut),
                                       new PointF(x0 + dirX * cut, y0 + dirY * len * 0.45f) });
            g.FillPath(metal, gusset);
            using Pen edge = new(Color.FromArgb(180, st.EdgeDark), 1f);
            g.DrawPath(edge, bracket);
        }
    }

    static void DrawBamboo(Graphics g, RectangleF rect, float cell, Random rnd, BoardStyle st)
    {
        // Vertical strips 0.62 cell wide run from the left edge until past the right edge; any
        // overhang is cut by the clip set in DrawBoard.
        float strip = cell * 0.62f;
        int i = 0;
        for (float x = rect.Left; x < rect.Right; x += strip)
        {
            RectangleF band = new(x, rect.Top, strip, rect.Height);
            // About 15 percent of strips are darkened, 40 percent lightened and 45 percent only
            // faintly tinted.
            int tone = rnd.Next(100);
            using (var shade = new SolidBrush(tone < 15 ? Color.FromArgb(40, st.Grain)
                       : tone < 55 ? Color.FromArgb(55, st.BoardLight) : Color.FromArgb(18, st.Grain)))
                g.FillRectangle(shade, band);
            // A highlight at 45 percent of the strip width gives each strip a rounded look.
            using (var sheen = new LinearGradientBrush(band, Color.FromArgb(28, st.Grain), Color.FromArgb(28, st.Grain), 0f))
            {
                sheen.InterpolationColors = new ColorBlend
                {
                    Colors = new[] { Color.FromArgb(34, st.Grain), Color.FromArgb(30, 255, 250, 235), Color.FromArgb(34, st.Grain) },
                    Positions = new[] { 0f, .45f, 1f }
                };
                g.FillRectangle(sheen, band);
            }
            for (int grainCount = 0; grainCount < 7; grainCount++)
            {
                float gx = x + (float)rnd.NextDouble() * strip;
                using Pen grain = new(Color.FromArgb(18 + rnd.Next(22), st.Grain), 0.6f + (float)rnd.NextDouble() * 0.8f);
                float y1 = rect.Top + (float)rnd.NextDouble() * rect.Height * 0.3f;
                float y2 = rect.Bottom - (float)rnd.NextDouble() * rect.Height * 0.3f;
                g.DrawLine(grain, gx, y1, gx, y2);
            }
            using (Pen seam = new(Color.FromArgb(70, st.Frame), Math.Max(1f, cell * 0.012f)))
                g.DrawLine(seam, x, rect.Top, x, rect.Bottom);
            // Node spacing varies per strip between 2.6 and 3.4 cells.
            float nodePitch = cell * (2.6f + (float)rnd.NextDouble() * 0.8f);
            // The first node offset cycles through 0.6, 1.3 and 2.0 cells by strip index so nodes
            // on neighbouring strips do not line up.
            for (float ny = rect.Top + cell * (0.6f + i % 3 * 0.7f); ny < rect.Bottom; ny += nodePitch)
            {
                using Pen nodeDark = new(Color.FromArgb(70, st.Grain), Math.Max(1f, cell * 0.03f));
                using Pen nodeLight = new(Color.FromArgb(70, 255, 248, 228), Math.Max(1f, cell * 0.02f));
                g.DrawLine(nodeDark, x + 1, ny, x + strip - 1, ny);
                g.DrawLine(nodeLight, x + 1, ny + cell * 0.035f, x + strip - 1, ny + cell * 0.035f);
            }
            i++;
        }
    }

    void DrawBambooTrim(Graphics g, RectangleF rect, float cell, BoardStyle st)
    {
        // Frame of four bamboo poles shaded as cylinders, with nodes along their length
        // and a round knob at each corner.
        float pole = cell * 0.28f;

        void Pole(RectangleF r, bool horizontal)
        {
            using GraphicsPath path = Theme.RoundRect(r, pole / 2);
            // The gradient runs across the pole's thickness, at 90 degrees for horizontal poles
            // and 0 for vertical ones, shading it like a cylinder.
            using var cyl = new LinearGradientBrush(r, st.Frame, st.Frame, horizontal ? 90f : 0f);
            cyl.InterpolationColors = new ColorBlend
            {
                Colors = new[] { st.EdgeDark, st.Frame, st.FrameLight, Color.FromArgb(214, 176, 112), st.Frame, st.EdgeDark },
                Positions = new[] { 0f, .18f, .4f, .5f, .78f, 1f }
            };
            g.FillPath(cyl, path);
        }

        // Poles extend half a pole past each corner, so they overlap there; the corner discs drawn
        // later cover the joins.
        Pole(new RectangleF(rect.Left - pole / 2, rect.Top - pole / 2, rect.Width + pole, pole), true);
        Pole(new RectangleF(rect.Left - pole / 2, rect.Bottom - pole / 2, rect.Width + pole, pole), true);
        Pole(new RectangleF(rect.Left - pole / 2, rect.Top - pole / 2, pole, rect.Height + pole), false);
        Pole(new RectangleF(rect.Right - pole / 2, rect.Top - pole / 2, pole, rect.Height + pole), false);

        using Pen nodeDark = new(st.EdgeDark, Math.Max(1f, cell * 0.035f));
        using Pen nodeLight = new(Color.FromArgb(200, st.FrameLight), Math.Max(1f, cell * 0.025f));

        void NodeH(float x, float y)
        {
            g.DrawLine(nodeDark, x, y - pole * 0.5f, x, y + pole * 0.5f);
            g.DrawLine(nodeLight, x + cell * 0.045f, y - pole * 0.45f, x + cell * 0.045f, y + pole * 0.45f);
        }
        void NodeV(float x, float y)
        {
            g.DrawLine(nodeDark, x - pole * 0.5f, y, x + pole * 0.5f, y);
            g.DrawLine(nodeLight, x - pole * 0.45f, y + cell * 0.045f, x + pole * 0.45f, y + cell * 0.045f);
        }

        float pitch = cell * 1.65f;
        // Nodes every 1.65 cells, starting 0.75 pitch from the start of each pole and stopping 0.4
        // pitch short of the far end.
        for (float x = rect.Left + pitch * 0.75f; x < rect.Right - pitch * 0.4f; x += pitch)
        {
            NodeH(x, rect.Top);
            NodeH(x, rect.Bottom);
        }
        for (float y = rect.Top + pitch * 0.75f; y < rect.Bottom - pitch * 0.4f; y += pitch)
        {
            NodeV(rect.Left, y);
            NodeV(rect.Right, y);
        }

        // Corner treatment: a round node with a recessed ring
        float node = pole * 0.62f;
        foreach ((float cx, float cy) in new[] { (rect.Left, rect.Top), (rect.Right, rect.Top),
                                                 (rect.Left, rect.Bottom), (rect.Right, rect.Bottom) })
        {
            using GraphicsPath disc = new();
            disc.AddEllipse(cx - node, cy - node, 2 * node, 2 * node);
            using var sphere = new PathGradientBrush(disc)
            {
                CenterColor = st.FrameLight,
                SurroundColors = new[] { st.Frame },
                CenterPoint = new PointF(cx - node * 0.25f, cy - node * 0.25f)
            };
            g.FillPath(sphere, disc);
            using Pen rim = new(st.EdgeDark, Math.Max(1f, node * 0.18f));
            g.DrawEllipse(rim, cx - node, cy - node, 2 * node, 2 * node);
            // A second ring at 0.45 of the disc radius forms the recess.
            g.DrawEllipse(rim, cx - node * .45f, cy - node * .45f, node * .9f, node * .9f);
        }

        // A bamboo twig with a few leaves off each side
        DrawLeafCluster(g, new PointF(rect.Left + cell * 0.32f, rect.Top + rect.Height * 0.42f), cell, st, false);
        DrawLeafCluster(g, new PointF(rect.Right - cell * 0.32f, rect.Top + rect.Height * 0.6f), cell, st, true);
    }

    static void DrawLeafCluster(Graphics g, PointF stem, float cell, BoardStyle st, bool mirror)
    {
        (float angleDeg, float len, int alpha, bool deep)[] leaves =
        {
            (-70, .85f, 150, true), (-40, .75f, 120, true), (-100, .6f, 110, false), (-15, .55f, 90, false), (60, .7f, 130, true)
        };
        foreach ((float angleDeg, float len, int alpha, bool deep) in leaves)
        {
            // Mirroring reflects each angle across the vertical as 180 - angleDeg, so -70 becomes
            // 250 degrees.
            float a = (mirror ? 180 - angleDeg : angleDeg) * MathF.PI / 180;
            float size = cell * len, w = size * 0.2f;
            PointF tip = new(stem.X + MathF.Cos(a) * size, stem.Y + MathF.Sin(a) * size);
            // The perpendicular offset, 0.2 of the leaf length, sets the leaf's half width at its
            // widest point.
            float px = -MathF.Sin(a) * w, py = MathF.Cos(a) * w;
            PointF mid = new(stem.X + (tip.X - stem.X) * 0.4f, stem.Y + (tip.Y - stem.Y) * 0.4f);
            using GraphicsPath leaf = new();
            // Two Béziers, out along one side and back along the other, meet at stem and tip to
            // close the leaf.
            leaf.AddBezier(stem, new PointF(mid.X + px, mid.Y + py), new PointF(tip.X + px * 0.2f, tip.Y + py * 0.2f), tip);
            leaf.AddBezier(tip, new PointF(tip.X - px * 0.2f, tip.Y - py * 0.2f), new PointF(mid.X - px, mid.Y - py), stem);
            using SolidBrush fill = new(Color.FromArgb(alpha, deep ? st.Line : st.Leaf));
            // Deep leaves use the line colour, the others the leaf colour, each at its own alpha.
            g.FillPath(fill, leaf);
        }
    }

    void DrawLeatherTrim(Graphics g, RectangleF rect, float cell, BoardStyle st)
    {
        // Dashed stitching inside the edge and a brass stud in each corner
        float inset = cell * 0.1f;
        using (Pen rim = new(Color.FromArgb(180, 229, 199, 154), Math.Max(1f, cell * 0.035f)))
        {
            // Dash lengths are in multiples of the pen width: 3.5 widths drawn, then a gap of 2.5.
            rim.DashPattern = new float[] { 3.5f, 2.5f };
            using GraphicsPath inner = Theme.RoundRect(RectangleF.Inflate(rect, -inset, -inset), Theme.S(6));
            g.DrawPath(rim, inner);
        }
        // Studs sit 0.24 cell in from each corner with a 0.08 cell radius, lit from the top-left.
        float dot = cell * 0.08f, off = cell * 0.24f;
        foreach ((float cx, float cy) in new[] { (rect.Left + off, rect.Top + off), (rect.Right - off, rect.Top + off),
                                                 (rect.Left + off, rect.Bottom - off), (rect.Right - off, rect.Bottom - off) })
        {
            using GraphicsPath pin = new();
            pin.AddEllipse(cx - dot, cy - dot, 2 * dot, 2 * dot);
            using var pb = new PathGradientBrush(pin)
            {
                CenterColor = Color.FromArgb(232, 196, 120),
                SurroundColors = new[] { st.Frame },
                CenterPoint = new PointF(cx - dot * .3f, cy - dot * .3f)
            };
            g.FillPath(pb, pin);
            using Pen edge = new(st.EdgeDark, Math.Max(1f, dot * 0.25f));
            g.DrawEllipse(edge, cx - dot, cy - dot, 2 * dot, 2 * dot);
        }
    }

    void DrawMark(Graphics g, Pen pen, int r, int c)
    {
        PointF p = Grid(r, c);
        // Each tick starts 0.07 cell diagonally off the intersection, with two arms 0.17 cell long
        // pointing away from it.
        float o = _cell * 0.07f, len = _cell * 0.17f;
        foreach (int sx in new[] { -1, 1 })
        {
            // On the edge files only the inward half is drawn, so no ticks fall outside the grid.
            if (c == 0 && sx < 0) continue;
            if (c == 8 && sx > 0) continue;
            foreach (int sy in new[] { -1, 1 })
            {
                PointF p0 = new(p.X + sx * o, p.Y + sy * o);
                g.DrawLine(pen, p0, new PointF(p0.X + sx * len, p0.Y));
                g.DrawLine(pen, p0, new PointF(p0.X, p0.Y + sy * len));
            }
        }
    }
}
