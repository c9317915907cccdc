using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace WelvaRix;

/// <summary>
/// A rounded pill button in one of the four PillVariant looks, brighter under the mouse and
/// greyed out while disabled.
/// </summary>
internal sealed class PillButton : Control
{
    private PillVariant variant;
    private bool hover;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public PillVariant Variant
    {
        get => variant;
        set { variant = value; Invalidate(); }
    }

    public PillButton(string text, PillVariant variant)
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.SupportsTransparentBackColor
                 | ControlStyles.ResizeRedraw
                 | ControlStyles.UserPaint, true);
        DoubleBuffered = true;
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        Font = ElvaroBrand.UiFont(9f, true);
        Size = new Size(120, 36);
        Text = text;
        this.variant = variant;
    }

    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var r = new RectangleF(0.5f, 0.5f, Math.Max(2, Width - 2), Math.Max(2, Height - 2));
        // Each variant is (fill, rim, text). Ghost is a hairline outline with no solid fill, and
        // Danger a red outline on a red tint.
        var (fill, rim, text) = variant switch
        {
            PillVariant.PrimaryViolet => (ElvaroBrand.HyperViolet, Color.FromArgb(170, 150, 255), Color.White),
            PillVariant.CyberCyan => (Color.FromArgb(0, 150, 170), ElvaroBrand.CyberCyan, Color.White),
            PillVariant.Danger => (Color.FromArgb(60, ElvaroBrand.DangerRed), ElvaroBrand.DangerRed, ElvaroBrand.DangerRed),
            _ => (Color.FromArgb(16, 24, 42), ElvaroBrand.Hairline, ElvaroBrand.Platinum),
        };
        if (!Enabled)
        {
            fill = Color.FromArgb(24, 30, 44);
            rim = ElvaroBrand.Hairline;
            text = ElvaroBrand.Gunmetal;
        }
        else if (hover)
        {
            fill = ControlPaint.Light(fill, 0.25f);
        }
        using (var path = ElvaroBrand.RoundedRect(r, r.Height / 2f))
        using (var brush = new SolidBrush(fill))
        using (var pen = new Pen(rim, 1f))
        {
            g.FillPath(brush, path);
            g.DrawPath(pen, path);
        }
        TextRenderer.DrawText(g, Text, Font, ClientRectangle, text,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }
}
