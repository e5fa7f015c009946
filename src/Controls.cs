using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

/// <summary>
/// The window's own controls paint themselves, double-buffered, and light up while the mouse is
/// over them.
/// </summary>
abstract class PaintedControl : Control
{
    protected bool Hot;

    protected PaintedControl()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
    }

    protected override void OnMouseEnter(EventArgs e) { Hot = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { Hot = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
    protected override void OnPaint(PaintEventArgs e) { Theme.Smooth(e.Graphics); Draw(e.Graphics, ClientRectangle); }
    protected abstract void Draw(Graphics g, Rectangle r);

    /// <summary>A rounded box inside r, filled and outlined.</summary>
    protected static void Box(Graphics g, Rectangle r, float radius, Color fill, Color edge, float width)
    {
        using (GraphicsPath p = Theme.Round(new RectangleF(1f, 1f, r.Width - 3f, r.Height - 3f), radius))
        {
            using (var b = new SolidBrush(fill)) g.FillPath(b, p);
            if (width > 0) using (var pen = new Pen(edge, width)) g.DrawPath(pen, p);
        }
    }
}

/// <summary>A line of text read from its function at paint time, so a repaint shows the current value.</summary>
sealed class TextLine : PaintedControl
{
    private readonly Func<string> text;
    public bool Bold, Link;
    public float Pt = 9f;
    public Func<Color> Colour = () => Theme.Muted;
    public StringAlignment Align = StringAlignment.Near;
    public Color Under = Theme.Panel;

    public TextLine(Func<string> text) { this.text = text; }

    protected override void Draw(Graphics g, Rectangle r)
    {
        g.Clear(Under);
        FontStyle style = (Bold ? FontStyle.Bold : FontStyle.Regular) | (Link && Hot ? FontStyle.Underline : FontStyle.Regular);
        Theme.Text(g, text(), Pt, style, Colour(), r, Align);
    }
}

/// <summary>One of the MODE cards: lit while ROS.Mode is its mode; a click picks it and saves it.</summary>
sealed class ModeCard : PaintedControl
{
    private readonly string mode, title, description;

    public ModeCard(string mode, string title, string description)
    {
        this.mode = mode; this.title = title; this.description = description; Cursor = Cursors.Hand;
    }

    protected override void OnClick(EventArgs e)
    {
        ROS.Mode = mode; ROS.SaveIni();
        if (ROS.Win != null) ROS.Win.Changed();
        base.OnClick(e);
    }

    protected override void Draw(Graphics g, Rectangle r)
    {
        bool on = ROS.Mode == mode;
        g.Clear(Theme.Panel);
        Box(g, r, 10f, on ? Color.FromArgb(70, Theme.Orange) : Hot ? Theme.Line : Theme.Card, on ? Theme.Orange : Theme.Line, on ? 2f : 1f);
        Theme.Text(g, title, 11f, FontStyle.Bold, on ? Theme.OrangeHot : Theme.Cream, new RectangleF(12f, 6f, r.Width - 24f, 26f), StringAlignment.Near);
        Theme.Text(g, description, 8f, FontStyle.Regular, Theme.Muted, new RectangleF(12f, 32f, r.Width - 20f, r.Height - 38f), StringAlignment.Near);
    }
}

/// <summary>The big PLAY button; with an update server and no game yet it reads INSTALL.</summary>
sealed class PlayButton : PaintedControl
{
    public PlayButton() { Cursor = Cursors.Hand; }

    protected override void Draw(Graphics g, Rectangle r)
    {
        g.Clear(Theme.Panel);
        Box(g, r, 14f, Hot ? Theme.OrangeHot : Theme.Orange, Theme.OrangeHot, 0f);
        bool install = ROS.Remote && !File.Exists(ROS.GameExe);
        Theme.Text(g, install ? "INSTALL" : "PLAY", 24f, FontStyle.Bold, Color.White, r, StringAlignment.Center);
    }
}

/// <summary>
/// An ACCOUNTS card, Twitch or TikTok, with its two buttons; Sync reads its state from ROS, and the
/// window's Changed repaints it.
/// </summary>
sealed class AccountCard : PaintedControl
{
    private readonly bool twitch;
    public readonly SmallButton Action = new SmallButton(), Second = new SmallButton { Fill = Theme.Line };
    private string name = "", state = "";
    private Color stateColour = Theme.Muted;

    public AccountCard(bool twitch)
    {
        this.twitch = twitch;
        Action.Fill = twitch ? Theme.Twitch : Theme.Orange;
        Controls.Add(Action); Controls.Add(Second);
    }

    protected override void OnResize(EventArgs e)
    {
        Action.SetBounds(Width - 156, 14, 140, 30); Second.SetBounds(Width - 156, 50, 140, 28);
        base.OnResize(e);
    }

    public void Sync()
    {
        if (twitch)
        {
            Action.Text = ROS.TwitchSignedIn ? "SIGN OUT" : "SIGN IN";
            Second.Text = "TYPE CHANNEL";
            name = ROS.TwitchDisplay.Length > 0 ? ROS.TwitchDisplay : ROS.TwitchChannel.Length > 0 ? ROS.TwitchChannel : "Not connected";
            state = ROS.TwitchNeedsSignIn ? "Your sign-in ran out: sign in again."
                  : ROS.TwitchSignedIn ? "Signed in" : ROS.TwitchChannel.Length > 0 ? "Channel typed by hand (not signed in)" : "Sign in, or type your channel";
            stateColour = ROS.TwitchNeedsSignIn ? Theme.Warn : ROS.TwitchSignedIn ? Theme.Good : Theme.Muted;
        }
        else
        {
            bool on = ROS.TikTok.Length > 0;
            Action.Text = on ? "DISCONNECT" : "CONNECT";
            Second.Text = "CHANGE"; Second.Visible = on;
            name = on ? ROS.TikTok : "Not connected";
            state = ROS.TikFinityUp ? "TikFinity is running" : "TikFinity isn't running";
            stateColour = ROS.TikFinityUp ? Theme.Good : Theme.Warn;
        }
    }

    protected override void Draw(Graphics g, Rectangle r)
    {
        g.Clear(Theme.Panel);
        Box(g, r, 12f, Theme.Card, Theme.Line, 1f);
        Theme.Text(g, twitch ? "Twitch" : "TikTok", 9f, FontStyle.Bold, twitch ? Theme.Twitch : Theme.OrangeHot, new RectangleF(16f, 8f, r.Width - 190f, 22f), StringAlignment.Near);
        Theme.Text(g, name, 13f, FontStyle.Bold, Theme.Cream, new RectangleF(16f, 30f, r.Width - 190f, 28f), StringAlignment.Near);
        Theme.Text(g, state, 8.5f, FontStyle.Regular, stateColour, new RectangleF(16f, 60f, r.Width - 190f, 22f), StringAlignment.Near);
    }
}

sealed class SmallButton : PaintedControl
{
    public Color Fill = Theme.Line;

    public SmallButton() { Cursor = Cursors.Hand; }

    protected override void Draw(Graphics g, Rectangle r)
    {
        g.Clear(Parent is AccountCard ? Theme.Card : Theme.Night);
        Box(g, r, 8f, Hot ? ControlPaint.Light(Fill, 0.3f) : Fill, Fill, 0f);
        Theme.Text(g, Text, 8.5f, FontStyle.Bold, Color.White, r, StringAlignment.Center);
    }
}

/// <summary>A title-bar button: 'x' close, 'm' minimise, 's' the settings cog.</summary>
sealed class GlyphButton : PaintedControl
{
    private readonly char glyph;

    public GlyphButton(char glyph) { this.glyph = glyph; Cursor = Cursors.Hand; }

    protected override void Draw(Graphics g, Rectangle r)
    {
        g.Clear(Hot ? (glyph == 'x' ? Theme.Bad : Theme.Line) : Theme.Night);
        float cx = r.Width / 2f, cy = r.Height / 2f;
        using (var pen = new Pen(Theme.Cream, 1.6f))
        {
            if (glyph == 'x') { g.DrawLine(pen, cx - 6, cy - 6, cx + 6, cy + 6); g.DrawLine(pen, cx - 6, cy + 6, cx + 6, cy - 6); }
            else if (glyph == 'm') g.DrawLine(pen, cx - 6, cy, cx + 6, cy);
            else
            {
                // The cog: a ring with eight teeth.
                g.DrawEllipse(pen, cx - 5, cy - 5, 10, 10);
                for (int i = 0; i < 8; i++)
                {
                    double a = i * Math.PI / 4;
                    g.DrawLine(pen, cx + (float)Math.Cos(a) * 5, cy + (float)Math.Sin(a) * 5, cx + (float)Math.Cos(a) * 8, cy + (float)Math.Sin(a) * 8);
                }
            }
        }
    }
}
