using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;

namespace WelvaRix;

/// <summary>
/// A rounded input well around a borderless TextBox (Inner). Text and ReadOnly pass through to
/// Inner, and the placeholder shows while Inner is empty.
/// </summary>
internal sealed class PillInput : Control
{
    private readonly Label placeholderLabel;

    public TextBox Inner { get; }

    public PillInput(string placeholder, bool password = false, bool multiline = false, bool mono = false)
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.SupportsTransparentBackColor
                 | ControlStyles.ResizeRedraw
                 | ControlStyles.UserPaint, true);
        DoubleBuffered = true;
        BackColor = Color.Transparent;
        var font = mono ? ElvaroBrand.MonoFont(9.5f) : ElvaroBrand.UiFont(9.5f);
        Inner = new TextBox
        {
            BorderStyle = BorderStyle.None,
            BackColor = ElvaroBrand.InputWell,
            ForeColor = ElvaroBrand.Platinum,
            Font = font,
            Multiline = multiline,
            UseSystemPasswordChar = password,
            ScrollBars = multiline ? ScrollBars.Vertical : ScrollBars.None,
        };
        placeholderLabel = new Label
        {
            Text = placeholder,
            Font = font,
            ForeColor = ElvaroBrand.Gunmetal,
            BackColor = ElvaroBrand.InputWell,
            AutoEllipsis = true,
            Cursor = Cursors.IBeam,
        };
        // A click on the placeholder goes to the text box under it.
        placeholderLabel.Click += (_, _) => Inner.Focus();
        Inner.TextChanged += (_, _) => { placeholderLabel.Visible = Inner.TextLength == 0; OnTextChanged(EventArgs.Empty); };
        Inner.GotFocus += (_, _) => Invalidate();
        Inner.LostFocus += (_, _) => Invalidate();
        Controls.Add(placeholderLabel);
        Controls.Add(Inner);
        placeholderLabel.BringToFront();
        Size = new Size(200, 40);
    }

    [AllowNull]
    public override string Text
    {
        get => Inner.Text;
        set => Inner.Text = value ?? "";
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool ReadOnly
    {
        get => Inner.ReadOnly;
        set { Inner.ReadOnly = value; Inner.BackColor = ElvaroBrand.InputWell; }
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        // Single-line text is centred vertically with 14px on each side; multiline text fills
        // the well inside a 12px margin.
        if (Inner.Multiline)
        {
            Inner.SetBounds(12, 10, Math.Max(10, Width - 24), Math.Max(10, Height - 20));
            placeholderLabel.SetBounds(12, 10, Math.Max(10, Width - 24), Inner.Font.Height + 2);
        }
        else
        {
            int h = Inner.PreferredHeight;
            int top = Math.Max(0, (Height - h) / 2);
            Inner.SetBounds(14, top, Math.Max(10, Width - 28), h);
            placeholderLabel.SetBounds(14, top, Math.Max(10, Width - 28), h);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var r = new RectangleF(0.5f, 0.5f, Math.Max(2, Width - 2), Math.Max(2, Height - 2));
        // Multiline wells get softer corners than the full pill of a one-line input.
        using var path = ElvaroBrand.RoundedRect(r, Inner.Multiline ? 12f : r.Height / 2f);
        using (var fill = new SolidBrush(ElvaroBrand.InputWell))
        {
            g.FillPath(fill, path);
        }
        using var pen = new Pen(Inner.Focused ? Color.FromArgb(140, ElvaroBrand.CyberCyan) : ElvaroBrand.Hairline, 1f);
        g.DrawPath(pen, path);
    }
}
