using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace WelvaRix;

/// <summary>
/// A rounded card with a dark glass fill and a thin coloured rim. The corners outside the
/// rounded path show the parent's background.
/// </summary>
internal sealed class GlassCard : Panel
{
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int Radius { get; set; } = 16;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color AccentRim { get; set; } = ElvaroBrand.Hairline;

    public GlassCard()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw
                 | ControlStyles.SupportsTransparentBackColor
                 | ControlStyles.UserPaint, true);
        DoubleBuffered = true;
        BackColor = Color.Transparent;
        ForeColor = ElvaroBrand.Platinum;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Same half-pixel inset as StatusPill, so the 1px rim stays inside the control.
        var r = new RectangleF(0.5f, 0.5f, Math.Max(2, Width - 2), Math.Max(2, Height - 2));
        using var path = ElvaroBrand.RoundedRect(r, Radius);
        using (var fill = new LinearGradientBrush(new RectangleF(0, 0, Width, Math.Max(1, Height)),
                   Color.FromArgb(17, 25, 46), ElvaroBrand.CardBottom, 90f))
        {
            g.FillPath(fill, path);
        }
        using (var rim = new Pen(AccentRim, 1f))
        {
            g.DrawPath(rim, path);
        }
        base.OnPaint(e);
    }
}
