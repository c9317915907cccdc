/*
 * Provides four owner-painted WinForms controls and a row record for a dark dashboard: a status
 * pill with a coloured dot, a two-line telemetry chart, a strip of rounded node chips, and a list
 * box that draws FeedRow cards. The first three set user-paint and double-buffer styles and redraw
 * everything in OnPaint from their own properties or private lists. Each calls Invalidate after a
 * state change. ModernFeedView keeps a private FeedRow list in step with its Items collection,
 * index for index, so that OnDrawItem and SelectedRow can look rows up by the list box index.
 */
using System.ComponentModel;

namespace WelvaRix;

/// <summary>
/// Rounded pill drawn entirely in OnPaint: a filled and outlined shape, a dot with a translucent
/// glow at the left, and Text clipped with an ellipsis to the right of the dot.
/// </summary>
internal sealed class StatusPill : Control
{
    /// <summary>
    /// Hidden from designer serialization so a form's generated code never writes these colours;
    /// the defaults here apply unless code sets them.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color DotColor { get; set; } = ElvaroBrand.OnlineGreen;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color PillFill { get; set; } = Color.FromArgb(14, 24, 42);

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color PillBorder { get; set; } = ElvaroBrand.Hairline;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color LabelColor { get; set; } = ElvaroBrand.Platinum;

    public StatusPill(string text = "")
    {
        // SupportsTransparentBackColor must be set before BackColor becomes Transparent below,
        // since WinForms rejects a transparent back colour on a control without that style.
        SetStyle(ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.SupportsTransparentBackColor
                 | ControlStyles.UserPaint, true);
        Text = text;
        Height = 30;
        Font = ElvaroBrand.UiFont(8.5f, true);
        DoubleBuffered = true;
        BackColor = Color.Transparent;
    }

    /// <summary>
    /// Changes text and dot colour together and repaints; a null border leaves the current
    /// PillBorder as it is rather than resetting it.
    /// </summary>
    public void UpdateState(string text, Color dot, Color? border = null)
    {
        Text = text;
        DotColor = dot;
        if (border is not null) PillBorder = border.Value;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        // Inset by half a pixel and shrunk by two so the anti-aliased 1 px border stays inside the
        // client area, with a 2 by 2 floor. Example: a 120 by 30 control gives a 118 by 28 rect at
        // (0.5, 0.5).
        var r = new RectangleF(0.5f, 0.5f,
            Math.Max(2, Width - 2), Math.Max(2, Height - 2));
        // Half the rect height is passed as the corner size, and the same path is then filled and
        // stroked.
        using var path = ElvaroBrand.RoundedRect(r, r.Height / 2f);
        using (var fill = new SolidBrush(PillFill))
        {
            g.FillPath(fill, path);
        }
        using (var pen = new Pen(PillBorder, 1f))
        {
            g.DrawPath(pen, path);
        }

        // Status dot glow + core.
        var cy = r.Y + r.Height / 2f;
        using (var glow = new SolidBrush(Color.FromArgb(65, DotColor)))
        {
            // Glow (13 px) and core (7 px) share the centre x = 15.5 and y = cy, so the core sits
            // centred in the glow.
            g.FillEllipse(glow, 9f, cy - 6.5f, 13f, 13f);
        }
        using (var core = new SolidBrush(DotColor))
        {
            g.FillEllipse(core, 12f, cy - 3.5f, 7f, 7f);
        }

        // Text starts at x 26, past the glow's right edge at 22, and leaves 8 px at the right; its
        // width has a floor of 10.
        var textRect = new Rectangle(26, 0, Math.Max(10, Width - 34), Height);
        TextRenderer.DrawText(g, Text, Font, textRect, LabelColor,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }
}

// ---------------------------------------------------------------- telemetry

internal sealed class TelemetryWaveChart : Control
{
    /// <summary>
    /// Seeded with ten points each so two curves show before any sample arrives; PushSample lets
    /// each list grow to at most 18.
    /// </summary>
    private readonly List<float> cyanSeries = [28, 34, 30, 38, 32, 42, 36, 46, 40, 48];
    private readonly List<float> violetSeries = [18, 22, 26, 20, 30, 25, 34, 28, 32, 36];

    public TelemetryWaveChart()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.SupportsTransparentBackColor
                 | ControlStyles.UserPaint, true);
        DoubleBuffered = true;
        BackColor = Color.Transparent;
    }

    /// <summary>
    /// Appends one clamped value per series, then drops the oldest points until each list holds at
    /// most 18, so the curves scroll left as samples arrive. Example: 120 is stored as 100 and 0 as
    /// 5.
    /// </summary>
    public void PushSample(float verifyMetric, float workMetric)
    {
        cyanSeries.Add(Math.Clamp(verifyMetric, 5f, 100f));
        violetSeries.Add(Math.Clamp(workMetric, 5f, 100f));
        while (cyanSeries.Count > 18) cyanSeries.RemoveAt(0);
        while (violetSeries.Count > 18) violetSeries.RemoveAt(0);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // Plot area is the client size minus a 4 px margin on each side, floored at 20 px so the
        // scaling stays positive on a tiny control.
        int w = Math.Max(20, Width - 8);
        int h = Math.Max(20, Height - 8);

        using var grid = new Pen(Color.FromArgb(24, 148, 163, 184));
        // Three horizontal lines at quarters and five vertical lines at sixths of the plot area;
        // the outer edges get no line.
        for (int row = 1; row <= 3; row++)
        {
            float yv = 4 + (h * row / 4f);
            g.DrawLine(grid, 4, yv, 4 + w, yv);
        }
        for (int col = 1; col <= 5; col++)
        {
            float xv = 4 + (w * col / 6f);
            g.DrawLine(grid, xv, 4, xv, 4 + h);
        }

        // Violet is drawn first so the cyan curve and its fill paint over it.
        DrawSeries(g, violetSeries, ElvaroBrand.HyperViolet, 32, w, h);
        DrawSeries(g, cyanSeries, ElvaroBrand.CyberCyan, 42, w, h);
    }

    /// <summary>
    /// Scales one series to the plot area on its own and draws a gradient area under it, a wide
    /// translucent glow stroke, a thin line, and a marker on the newest point.
    /// </summary>
    private static void DrawSeries(Graphics g, List<float> values, Color color, int fillAlpha,
        float w, float h)
    {
        // A curve needs two points, and the x step divides by Count - 1, so shorter lists draw
        // nothing.
        if (values.Count < 2) return;
        // The scale top is 15% above the largest value but never below 50, so small series are not
        // stretched to full height. Example: max 48 gives 55.2; max 30 gives 50.
        float max = Math.Max(50f, values.Max() * 1.15f);
        var pts = new PointF[values.Count];
        for (int i = 0; i < values.Count; i++)
        {
            float x = 4 + w * i / (values.Count - 1);
            // Value 0 maps to the baseline 4 + h and a value equal to max maps to 4 + h - (h - 6),
            // which is y 10.
            float y = 4 + h - (values[i] / max) * (h - 6);
            pts[i] = new PointF(x, y);
        }

        using var path = new System.Drawing.Drawing2D.GraphicsPath();
        path.AddCurve(pts, 0.45f);
        // The fill is a clone closed down to the baseline and back, so the stroked path stays an
        // open curve.
        using var fill = (System.Drawing.Drawing2D.GraphicsPath)path.Clone();
        fill.AddLine(pts[^1], new PointF(pts[^1].X, 4 + h));
        fill.AddLine(new PointF(pts[^1].X, 4 + h), new PointF(pts[0].X, 4 + h));
        fill.CloseFigure();
        // Angle 90 runs the gradient top to bottom across the whole control, from fillAlpha to
        // fully transparent.
        using (var brush = new System.Drawing.Drawing2D.LinearGradientBrush(
                   new RectangleF(0, 0, w + 8, h + 8),
                   Color.FromArgb(fillAlpha, color),
                   Color.FromArgb(0, color), 90f))
        {
            g.FillPath(brush, fill);
        }
        using (var glow = new Pen(Color.FromArgb(55, color), 4.5f) { LineJoin = System.Drawing.Drawing2D.LineJoin.Round })
        {
            g.DrawPath(glow, path);
        }
        using (var line = new Pen(color, 1.8f) { LineJoin = System.Drawing.Drawing2D.LineJoin.Round })
        {
            g.DrawPath(line, path);
        }

        // The marker sits on the last point, which is the newest sample PushSample appended.
        var last = pts[^1];
        using (var halo = new SolidBrush(Color.FromArgb(70, color)))
        {
            g.FillEllipse(halo, last.X - 5f, last.Y - 5f, 10f, 10f);
        }
        using (var core = new SolidBrush(ElvaroBrand.Platinum))
        {
            g.FillEllipse(core, last.X - 2.5f, last.Y - 2.5f, 5f, 5f);
        }
    }
}

// -------------------------------------------------------------------- orbs

internal sealed class ConsensusOrbStrip : Control
{
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Esp32Active { get; set; }

    /// <summary>
    /// Each role is matched by case-insensitive substring against the keys windows, pi and tablet;
    /// a match turns that chip amber.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string[] OfflineRoles { get; set; } = [];

    /// <summary>
    /// When false, three chips are shown instead of four and the third label reads TAB instead of
    /// ANDR.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool ShowEsp32Witness { get; set; } = true;

    public ConsensusOrbStrip()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.SupportsTransparentBackColor
                 | ControlStyles.UserPaint, true);
        Height = 36;
        DoubleBuffered = true;
        BackColor = Color.Transparent;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        // Each tuple is key, label, accent colour and a flag exempting the entry from the offline
        // check; only the fourth entry sets it, and its colour comes from Esp32Active instead.
        var nodes = ShowEsp32Witness
            ? new[]
            {
                ("windows", "WIN", ElvaroBrand.CyberCyan, false),
                ("pi", "PI 5", ElvaroBrand.HyperViolet, false),
                ("tablet", "ANDR", ElvaroBrand.OnlineGreen, false),
                ("esp32", "CYD", Esp32Active ? ElvaroBrand.OnlineGreen : ElvaroBrand.Gunmetal, true),
            }
            : new[]
            {
                ("windows", "WIN", ElvaroBrand.CyberCyan, false),
                ("pi", "PI 5", ElvaroBrand.HyperViolet, false),
                ("tablet", "TAB", ElvaroBrand.OnlineGreen, false),
            };
        int gap = 6;
        // Width left after the gaps is shared equally with a 54 px floor, so chips can be clipped
        // at the right on a narrow control. Example: 300 px and four chips give (300 - 18) / 4 =
        // 70.
        int w = Math.Max(54, (Width - gap * (nodes.Length - 1)) / nodes.Length);
        for (int i = 0; i < nodes.Length; i++)
        {
            // Amber replaces the chip's own colour when any offline role contains its key.
            var accent = !nodes[i].Item4
                         && OfflineRoles.Any(r => r.Contains(nodes[i].Item1, StringComparison.OrdinalIgnoreCase))
                ? ElvaroBrand.HazardAmber : nodes[i].Item3;
            var r = new RectangleF(i * (w + gap), 3, w, Height - 6);
            using var path = ElvaroBrand.RoundedRect(r, r.Height / 2f);
            using (var bg = new SolidBrush(Color.FromArgb(15, 23, 42)))
            {
                g.FillPath(bg, path);
            }
            using (var pen = new Pen(Color.FromArgb(90, accent), 1f))
            {
                g.DrawPath(pen, path);
            }
            float cy = r.Y + r.Height / 2f;
            using (var glow = new SolidBrush(Color.FromArgb(70, accent)))
            {
                g.FillEllipse(glow, r.X + 7f, cy - 6f, 12f, 12f);
            }
            using (var core = new SolidBrush(accent))
            {
                g.FillEllipse(core, r.X + 10f, cy - 3f, 6f, 6f);
            }
            // Label starts 22 px in, past the 12 px glow drawn at r.X + 7.
            var textRect = new Rectangle((int)r.X + 22, (int)r.Y, (int)r.Width - 24, (int)r.Height);
            TextRenderer.DrawText(g, nodes[i].Item2, ElvaroBrand.UiFont(7.6f, true), textRect,
                ElvaroBrand.Platinum, TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
        }
    }
}

// -------------------------------------------------------------------- feed

internal sealed record FeedRow(
    string Id,
    string Badge,
    Color BadgeColor,
    string Title,
    string Subtitle,
    string RightTop,
    string RightBottom,
    Color RightColor);

/// <summary>
/// Owner-drawn list box showing FeedRow cards; Items holds only row Ids while rows at the same
/// index supplies everything drawn, so both must change together.
/// </summary>
internal sealed class ModernFeedView : ListBox
{
    /// <summary>
    /// When false, selection is neither drawn nor restored by SetRows, though the base list box
    /// still tracks SelectedIndex.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Selectable { get; set; }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string EmptyText { get; set; } = "No entries yet.";

    private readonly List<FeedRow> rows = [];
    /// <summary>
    /// -1 means no row under the mouse, which is also what IndexFromPoint returns off the items.
    /// </summary>
    private int hoverIndex = -1;
    /// <summary>
    /// Set by OnPaint and cleared at the start of every message, so WndProc can tell whether the
    /// base raised OnPaint for it.
    /// </summary>
    private bool paintRaised;

    public ModernFeedView()
    {
        DrawMode = DrawMode.OwnerDrawFixed;
        ItemHeight = 54;
        BorderStyle = BorderStyle.None;
        BackColor = ElvaroBrand.CardBottom;
        ForeColor = ElvaroBrand.Platinum;
        IntegralHeight = false;
        DoubleBuffered = true;
    }

    /// <summary>
    /// Null when nothing is selected or the index falls outside rows.
    /// </summary>
    public FeedRow? SelectedRow
        => SelectedIndex >= 0 && SelectedIndex < rows.Count ? rows[SelectedIndex] : null;

    public int RowCount => rows.Count;

    /// <summary>
    /// Replaces all rows inside one BeginUpdate/EndUpdate and, when Selectable, reselects the row
    /// whose Id matches the previous selection; if it is gone, clearing Items leaves nothing
    /// selected.
    /// </summary>
    public void SetRows(IEnumerable<FeedRow> newRows)
    {
        var prevId = SelectedRow?.Id;
        BeginUpdate();
        rows.Clear();
        Items.Clear();
        foreach (var row in newRows)
        {
            rows.Add(row);
            // Duplicate Ids are accepted; FindIndex then restores the first match.
            Items.Add(row.Id);
        }
        if (Selectable && prevId is not null)
        {
            int idx = rows.FindIndex(r => r.Id == prevId);
            if (idx >= 0) SelectedIndex = idx;
        }
        EndUpdate();
        Invalidate();
    }

    /// <summary>
    /// Inserts one newly verified row at the top and enforces a cap, without
    /// rebuilding (or briefly clearing) the whole rail that the operator may be reading.
    /// </summary>
    public void PrependRow(FeedRow row, int maxRows = 100)
    {
        BeginUpdate();
        rows.Insert(0, row);
        Items.Insert(0, row.Id);
        // Trims from the end, so the oldest rows go first; a maxRows of 0 or less removes the new
        // row as well.
        while (rows.Count > maxRows)
        {
            rows.RemoveAt(rows.Count - 1);
            Items.RemoveAt(Items.Count - 1);
        }
        EndUpdate();
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        int idx = IndexFromPoint(e.Location);
        // Repaints only when the hovered index changes, not on every mouse move.
        if (idx != hoverIndex)
        {
            hoverIndex = idx;
            Invalidate();
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        hoverIndex = -1;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void WndProc(ref Message m)
    {
        paintRaised = false;
        base.WndProc(ref m);
        // A natively painted list box (no UserPaint) does not raise OnPaint for WM_PAINT (0x000F),
        // so with no rows OnPaint is called here, once the list has painted, for the empty text.
        // Where the base raised it already, as Mono does, it is not drawn twice.
        if (m.Msg == 0x000F && !paintRaised && rows.Count == 0)
        {
            using var g = CreateGraphics();
            OnPaint(new PaintEventArgs(g, ClientRectangle));
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        paintRaised = true;
        base.OnPaint(e);
        if (rows.Count == 0)
        {
            TextRenderer.DrawText(e.Graphics, EmptyText, ElvaroBrand.UiFont(9.2f), ClientRectangle,
                ElvaroBrand.Gunmetal, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        // Skips indices that have no matching row instead of throwing.
        if (e.Index < 0 || e.Index >= rows.Count) return;
        var r = rows[e.Index];
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        // Clears the full item bounds first, since the inset card leaves the row's edges and
        // corners uncovered.
        using (var bg = new SolidBrush(BackColor))
        {
            g.FillRectangle(bg, e.Bounds);
        }

        bool selected = Selectable && (e.State & DrawItemState.Selected) != 0;
        bool hover = e.Index == hoverIndex;
        // Card is inset 2 px left, 4 right and 3 top and bottom; with ItemHeight 54 it is 48 px
        // tall.
        var card = new RectangleF(e.Bounds.X + 2, e.Bounds.Y + 3,
            Math.Max(10, e.Bounds.Width - 6), e.Bounds.Height - 6);
        using (var path = ElvaroBrand.RoundedRect(card, 12f))
        using (var bg = new SolidBrush(selected ? Color.FromArgb(20, 38, 64)
                       : hover ? ElvaroBrand.CardHover : Color.FromArgb(14, 21, 38)))
        {
            g.FillPath(bg, path);
            using var pen = new Pen(selected ? ElvaroBrand.CyberCyan : Color.FromArgb(30, 44, 70),
                selected ? 1.25f : 1f);
            g.DrawPath(pen, path);
        }

        // Badge pill.
        var badge = new RectangleF(card.X + 10, card.Y + (card.Height - 22) / 2f, 84, 22);
        // Badge is 84 by 22, 10 px from the card's left and centred vertically; in a 48 px card it
        // sits 13 px down.
        using (var bPath = ElvaroBrand.RoundedRect(badge, 11f))
        using (var bg = new SolidBrush(Color.FromArgb(32, r.BadgeColor)))
        using (var pen = new Pen(Color.FromArgb(120, r.BadgeColor), 1f))
        {
            g.FillPath(bg, bPath);
            g.DrawPath(pen, bPath);
        }
        TextRenderer.DrawText(g, r.Badge, ElvaroBrand.UiFont(7.2f, true),
            Rectangle.Round(badge), r.BadgeColor,
            TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);

        // Right column.
        int rightW = 112;
        // The right column is 112 px wide and ends 10 px inside the card, with its two lines at 7
        // and 25 px down.
        var rightTop = new Rectangle((int)card.Right - rightW - 10, (int)card.Y + 7, rightW, 18);
        var rightBot = new Rectangle((int)card.Right - rightW - 10, (int)card.Y + 25, rightW, 16);
        TextRenderer.DrawText(g, r.RightTop, ElvaroBrand.UiFont(8.8f, true), rightTop,
            r.RightColor, TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(g, r.RightBottom, ElvaroBrand.UiFont(7.8f), rightBot,
            ElvaroBrand.Gunmetal, TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.EndEllipsis);

        // Texts.
        int textLeft = (int)badge.Right + 10;
        // Title and subtitle fill the gap between badge and right column less 8 px, with a 40 px
        // floor, so on a narrow list they can overlap the right column.
        int textWidth = Math.Max(40, rightTop.Left - textLeft - 8);
        TextRenderer.DrawText(g, r.Title, ElvaroBrand.UiFont(9f, true),
            new Rectangle(textLeft, (int)card.Y + 6, textWidth, 19),
            ElvaroBrand.Platinum, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(g, r.Subtitle, ElvaroBrand.UiFont(8f),
            new Rectangle(textLeft, (int)card.Y + 25, textWidth, 16),
            ElvaroBrand.Titanium, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }
}
