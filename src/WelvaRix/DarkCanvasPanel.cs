using System.Drawing.Drawing2D;

namespace WelvaRix;

/// <summary>
/// The window background: a dark vertical gradient with a faint violet glow at the top.
/// </summary>
internal sealed class DarkCanvasPanel : Panel
{
    public DarkCanvasPanel()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw
                 | ControlStyles.UserPaint, true);
        DoubleBuffered = true;
        BackColor = ElvaroBrand.VoidObsidian;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        var rect = ClientRectangle;
        if (rect.Width <= 0 || rect.Height <= 0) return;
        using (var brush = new LinearGradientBrush(rect, Color.FromArgb(12, 16, 34), ElvaroBrand.VoidObsidian, 90f))
        {
            e.Graphics.FillRectangle(brush, rect);
        }
        // The glow is an ellipse twice as wide as the panel, centred above its top edge.
        using var glow = new GraphicsPath();
        glow.AddEllipse(-rect.Width / 2f, -rect.Height / 2f, rect.Width * 2f, rect.Height);
        using var glowBrush = new PathGradientBrush(glow)
        {
            CenterColor = Color.FromArgb(28, ElvaroBrand.HyperViolet),
            SurroundColors = new[] { Color.FromArgb(0, ElvaroBrand.HyperViolet) },
        };
        e.Graphics.FillRectangle(glowBrush, rect);
    }
}
