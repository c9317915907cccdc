using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace WelvaRix;

/// <summary>
/// An on/off switch drawn as a pill with a round knob. A click only raises Click; the owner
/// decides the new state and sets Checked.
/// </summary>
internal sealed class PillToggle : Control
{
    private bool isChecked;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Checked
    {
        get => isChecked;
        set { isChecked = value; Invalidate(); }
    }

    public PillToggle()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.SupportsTransparentBackColor
                 | ControlStyles.UserPaint, true);
        DoubleBuffered = true;
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        Size = new Size(46, 22);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var r = new RectangleF(0.5f, 0.5f, Math.Max(2, Width - 2), Math.Max(2, Height - 2));
        using (var path = ElvaroBrand.RoundedRect(r, r.Height / 2f))
        using (var fill = new SolidBrush(isChecked ? Color.FromArgb(70, ElvaroBrand.OnlineGreen) : ElvaroBrand.InputWell))
        using (var pen = new Pen(isChecked ? ElvaroBrand.OnlineGreen : ElvaroBrand.Hairline, 1f))
        {
            g.FillPath(fill, path);
            g.DrawPath(pen, path);
        }
        // The knob is 4px smaller than the track height and sits at the right end when on.
        float knob = r.Height - 4f;
        float x = isChecked ? r.Right - knob - 2f : r.X + 2f;
        using var knobBrush = new SolidBrush(isChecked ? ElvaroBrand.OnlineGreen : ElvaroBrand.Gunmetal);
        g.FillEllipse(knobBrush, x, r.Y + 2f, knob, knob);
    }
}
