/*
 * Builds the launcher's borderless main window: a pre-painted background bitmap, mode cards, a
 * play button, account cards and a footer of status lines, all placed at fixed coordinates. Most
 * on-screen text is given as lambdas over shared `ROS` state, so the window keeps no copies of its
 * own and redraws them twice a second, or right away through `Changed` after an account edit.
 * Account buttons open small modal dialogs that write back through `ROS` setters. Twitch sign-in
 * runs the device-code flow, with a background thread polling while a modal dialog shows the code.
 * The settings menu is rebuilt on each open so its labels match the current state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Fixed-size window with no system frame; it draws its own title strip and handles dragging and
/// its own close, minimise and settings glyphs.
/// </summary>
internal sealed class LauncherWindow : Form
{
    /// <summary>
    /// Layout is in client pixels for a 1120 x 690 window; TitleH is both the draggable strip
    /// height and the glyph button height, and PanelTop is where the rounded control panel starts.
    /// </summary>
    private const int W = 1120, H = 690, TitleH = 38, PanelTop = 352;
    private readonly Image hero;
    private readonly Image wordmark;
    private Bitmap background;
    /// <summary>
    /// Every control placed through `Add`; the refresh timer and `Changed` invalidate exactly this
    /// list so their lambda-driven text is recomputed.
    /// </summary>
    private readonly List<Control> live = new List<Control>();
    private readonly AccountCard twitchCard;
    private readonly AccountCard tiktokCard;
    /// <summary>
    /// One menu instance reused for every open; `BuildSettings` clears and refills it each time.
    /// </summary>
    private readonly ContextMenuStrip settings = new ContextMenuStrip { Font = new Font("Segoe UI", 10f) };

    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr h, int msg, int w, int l);

    public LauncherWindow()
    {
        hero = ROS.Resource("hero.jpg"); wordmark = ROS.Resource("wordmark.png");
        twitchCard = new AccountCard(true); tiktokCard = new AccountCard(false);

        Text = "Rockets on Stream";
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(W, H);
        BackColor = Theme.Night; DoubleBuffered = true;
        // Painted once here and blitted on every background paint, so the costly hero scaling and
        // gradients are not redone per frame.
        background = PaintBackground();

        Add(new TextLine(() => "MODE") { Bold = true, Pt = 10f, Colour = () => Theme.OrangeHot }, 48, 366, 200, 22);
        Add(new ModeCard("STREAM", "STREAM", "1920 x 1080 window for OBS or Streamlabs"), 48, 392, 150, 84);
        Add(new ModeCard("LIVE", "LIVE", "The game reading your chat, your screen size"), 206, 392, 150, 84);
        Add(new ModeCard("PRACTICE", "PRACTICE", "Bots + Chat Simulator, nothing leaves this PC"), 364, 392, 150, 84);

        var play = new PlayButton(); play.Click += (s, e) => ROS.Play();
        Add(play, 48, 488, 466, 82);
        Add(new TextLine(() => ROS.StatusText) { Colour = () => ROS.StatusColour, Align = StringAlignment.Center }, 48, 576, 466, 22);
        Add(new TextLine(() => ROS.Mode == "PRACTICE" ? "Practice needs no accounts." : "Chat from: " + ROS.Targets()) { Align = StringAlignment.Center, Pt = 8.5f }, 48, 600, 466, 20);

        Add(new TextLine(() => "ACCOUNTS") { Bold = true, Pt = 10f, Colour = () => Theme.OrangeHot }, 560, 366, 200, 22);
        Add(twitchCard, 560, 392, 512, 92); Add(tiktokCard, 560, 492, 512, 92);
        // Action toggles: signed in means sign out, otherwise start sign-in; `Changed` then
        // refreshes both cards and all text.
        twitchCard.Action.Click += (s, e) => { if (ROS.TwitchSignedIn) ROS.SignOutTwitch(); else TwitchSignIn(); Changed(); };
        twitchCard.Second.Click += (s, e) => AskChannel();
        // An empty TikTok handle counts as not connected, so clearing it with "" is how disconnect
        // works.
        tiktokCard.Action.Click += (s, e) => { if (ROS.TikTok.Length > 0) ROS.SetTikTok(""); else AskTikTok(); Changed(); };
        tiktokCard.Second.Click += (s, e) => AskTikTok();
        Add(new TextLine(() => "TikTok chat comes in through TikFinity (settings menu has the link).") { Pt = 8.5f }, 562, 592, 510, 20);

        Add(new TextLine(() => "Launcher " + ROS.Version + "    " + ROS.BuildLine()) { Pt = 8.5f, Under = Theme.Night }, 28, 658, 300, 22);
        var checkAll = new SmallButton { Text = "CHECK FOR UPDATES", Fill = Theme.Line }; checkAll.Cursor = Cursors.Hand;
        checkAll.Click += (s, e) => ROS.CheckAllClicked();
        Add(checkAll, 330, 654, 168, 30);
        var update = new TextLine(() => ROS.UpdateText) { Pt = 8.5f, Under = Theme.Night, Link = true, Colour = () => ROS.UpdateColour };
        update.Cursor = Cursors.Hand; update.Click += (s, e) => ROS.UpdateClicked();
        Add(update, 506, 658, 220, 22);
        Add(new TextLine(() => ROS.TwitchSignedIn ? "Signed in with Twitch as " + (ROS.TwitchDisplay.Length > 0 ? ROS.TwitchDisplay : ROS.TwitchChannel) : "Not signed in") { Pt = 8.5f, Under = Theme.Night, Align = StringAlignment.Far }, 600, 658, 330, 22);
        var site = new TextLine(() => "valmelix.com") { Pt = 8.5f, Under = Theme.Night, Link = true, Colour = () => Theme.Sky, Align = StringAlignment.Far };
        site.Cursor = Cursors.Hand; site.Click += (s, e) => ROS.Open("https://valmelix.com/");
        Add(site, 950, 658, 142, 22);

        var close = new GlyphButton('x'); close.Click += (s, e) => Close(); Add(close, W - 46, 0, 46, TitleH);
        var mini = new GlyphButton('m'); mini.Click += (s, e) => WindowState = FormWindowState.Minimized; Add(mini, W - 92, 0, 46, TitleH);
        var cog = new GlyphButton('s');
        cog.Click += (s, e) => { BuildSettings(); settings.Show(cog, new Point(0, TitleH)); };
        Add(cog, W - 138, 0, 46, TitleH);

        // Left press inside the top TitleH pixels releases mouse capture and sends
        // WM_NCLBUTTONDOWN with HTCAPTION, so Windows drags the frameless window as if its caption
        // were grabbed.
        MouseDown += (s, e) =>
        {
            if (e.Button == MouseButtons.Left && e.Y < TitleH) { ReleaseCapture(); SendMessage(Handle, 0xA1, 2, 0); }
        };
        Changed();
        // The 500 ms timer is the only thing that picks up `ROS` state changes made without a
        // `Changed` call, such as status or update text.
        var tick = new System.Windows.Forms.Timer { Interval = 500 };
        tick.Tick += (s, e) => { foreach (var c in live) c.Invalidate(); };
        tick.Start();
    }

    /// <summary>
    /// Sets bounds, parents the control to the form and records it in `live`; any control added
    /// another way is not refreshed by the timer or `Changed`.
    /// </summary>
    private void Add(Control c, int x, int y, int w, int h) { c.SetBounds(x, y, w, h); Controls.Add(c); live.Add(c); }

    /// <summary>
    /// Safe to call from any thread: before the handle exists it syncs the cards directly, because
    /// BeginInvoke would throw without a handle; afterwards the sync and repaint are queued to the
    /// UI thread, and exceptions from a closing form are swallowed.
    /// </summary>
    public void Changed()
    {
        if (!IsHandleCreated) { twitchCard.Sync(); tiktokCard.Sync(); return; }
        try { BeginInvoke((MethodInvoker)(() => { twitchCard.Sync(); tiktokCard.Sync(); foreach (var c in live) c.Invalidate(); })); }
        catch (Exception) { }
    }

    private Bitmap PaintBackground()
    {
        var b = new Bitmap(W, H);
        using (Graphics g = Graphics.FromImage(b))
        {
            Theme.Smooth(g); g.Clear(Theme.Night);
            Rectangle heroArea = new Rectangle(0, TitleH, W, 354);
            if (hero != null)
            {
                // Cover-fit scale: the larger ratio makes the image fill the area and crops the
                // excess. A 1920x1080 hero gives s = max(1120/1920, 354/1080) = 0.583, so the
                // source crop is 1920 wide and about 607 high, taken from y = 43 (4% down) rather
                // than centred vertically.
                float s = Math.Max((float)heroArea.Width / hero.Width, (float)heroArea.Height / hero.Height);
                float sw = heroArea.Width / s, sh = heroArea.Height / s;
                g.DrawImage(hero, heroArea, new RectangleF((hero.Width - sw) / 2f, hero.Height * 0.04f, sw, sh), GraphicsUnit.Pixel);
            }
            // The brush rectangle is a little larger than the filled area so the gradient's
            // wrap-around at its edges falls outside the fill; the fade runs top to bottom from
            // clear to Night over the hero's last 150 pixels.
            using (var fade = new LinearGradientBrush(new Rectangle(0, heroArea.Bottom - 152, W, 154), Color.FromArgb(0, Theme.Night), Theme.Night, 90f))
                g.FillRectangle(fade, 0, heroArea.Bottom - 150, W, 151);
            // Horizontal shade, darkest at the left edge, behind the wordmark so it stays readable
            // over the photo.
            using (var spot = new LinearGradientBrush(new Rectangle(-1, TitleH, 562, heroArea.Height), Color.FromArgb(150, Theme.Night), Color.FromArgb(0, Theme.Night), 0f))
                g.FillRectangle(spot, 0, TitleH, 560, heroArea.Height);
            // Width fixed at 440 and height scaled by the image's aspect ratio.
            if (wordmark != null) g.DrawImage(wordmark, 34f, 56f, 440f, 440f * wordmark.Height / wordmark.Width);
            // Panel spans x 24 to 1096 and y 352 to 646 (690 - 352 - 44 tall), with 16 px rounded
            // corners.
            using (GraphicsPath panel = Theme.Round(new RectangleF(24f, PanelTop, W - 48, H - PanelTop - 44), 16f))
            {
                using (var pb = new SolidBrush(Color.FromArgb(245, Theme.Panel))) g.FillPath(pb, panel);
                using (var pen = new Pen(Color.FromArgb(150, Theme.Line), 1.2f)) g.DrawPath(pen, panel);
            }
            // Divider at x 537, between the left column (ending at 514) and the accounts column
            // (starting at 560).
            using (var line = new Pen(Theme.Line)) g.DrawLine(line, 537, PanelTop + 18, 537, H - 64);
            using (var bar = new SolidBrush(Color.FromArgb(235, Theme.Night))) g.FillRectangle(bar, 0, 0, W, TitleH);
            if (Icon != null) g.DrawIcon(new Icon(Icon, 20, 20), new Rectangle(12, 9, 20, 20));
            Theme.Text(g, "Rockets on Stream", 10f, FontStyle.Bold, Theme.Cream, new RectangleF(40f, 0f, 400f, TitleH), StringAlignment.Near);
        }
        return b;
    }

    /// <summary>
    /// Replaces the default background fill with the cached bitmap; with DoubleBuffered this avoids
    /// flicker when live controls repaint.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        e.Graphics.DrawImageUnscaled(background, 0, 0);
    }

    /// <summary>
    /// Shared look for the small modal dialogs, centred on this window; callers own the form and
    /// must dispose it.
    /// </summary>
    private Form Dialog(string title, int h)
    {
        return new Form { Text = title, Icon = Icon, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false,
            MinimizeBox = false, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(440, h), BackColor = Theme.Panel, ForeColor = Theme.Cream, Font = new Font("Segoe UI", 10f) };
    }

    private Button Btn(Form f, string text, Color back, int x, int y, int w)
    {
        var b = new Button { Text = text, FlatStyle = FlatStyle.Flat, BackColor = back, ForeColor = Color.White, Font = new Font("Segoe UI", 10f, FontStyle.Bold) };
        b.FlatAppearance.BorderSize = 0; b.SetBounds(x, y, w, 34); f.Controls.Add(b); return b;
    }

    /// <summary>
    /// Returns the box text as typed, untrimmed, on Save, and null on Cancel or when the dialog is
    /// closed, so callers can tell a cancel from an empty entry. The text is read before the
    /// `using` disposes the form.
    /// </summary>
    private string Ask(string title, string prompt, string current)
    {
        var f = Dialog(title, 170);
        f.Controls.Add(new Label { Text = prompt, Left = 18, Top = 14, Width = 404, Height = 44 });
        var box = new TextBox { Left = 18, Top = 62, Width = 404, Text = current, BackColor = Theme.Card, ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
        f.Controls.Add(box);
        var ok = Btn(f, "Save", Theme.Orange, 238, 116, 90); ok.DialogResult = DialogResult.OK; f.AcceptButton = ok;
        var cancel = Btn(f, "Cancel", Theme.Line, 334, 116, 88); cancel.DialogResult = DialogResult.Cancel; f.CancelButton = cancel;
        using (f) return f.ShowDialog(this) == DialogResult.OK ? box.Text : null;
    }

    private void AskChannel()
    {
        string v = Ask("Twitch channel", "The Twitch channel whose chat the game reads (no sign-in needed to read chat).", ROS.TwitchChannel);
        // `Changed` runs even after a cancel; it only refreshes the display.
        if (v != null) ROS.SetManualChannel(v); Changed();
    }

    private void AskTikTok()
    {
        string v = Ask("Connect TikTok", "Your TikTok @handle. Live chat comes in through TikFinity (keep it running while you're live).", ROS.TikTok);
        if (v != null) ROS.SetTikTok(v); Changed();
    }

    private void AskClientId()
    {
        string v = Ask("Twitch Client ID", "The Lab's Twitch app Client ID (dev.twitch.tv/console, Client Type Public). Not a secret.", ROS.ClientId);
        // The ID is trimmed before saving; an empty result counts as cleared, and `TwitchSignIn`
        // then falls back to asking for a channel name.
        if (v != null) { ROS.ClientId = v.Trim(); ROS.SaveIni(); ROS.Say(ROS.ClientId.Length > 0 ? "Twitch Client ID saved." : "Twitch Client ID cleared.", Theme.Cream); }
    }

    /// <summary>
    /// Device-code sign-in: request a code, show it and open the verification page, then poll on a
    /// worker thread until approval, failure, expiry or cancel.
    /// </summary>
    private void TwitchSignIn()
    {
        if (ROS.ClientId.Length == 0)
        {
            var r = MessageBox.Show(this,
                "Sign in with Twitch isn't set up yet: it needs the Lab's Twitch app Client ID (UserSubmit registers it at dev.twitch.tv; settings menu > Twitch Client ID).\r\n\r\nType your channel name instead for now?",
                "Sign in with Twitch", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (r == DialogResult.Yes) AskChannel();
            return;
        }
        // Any status other than 200 stops here; the message prefers the transport error and falls
        // back to the JSON "message" field.
        ROS.TwitchResult start = ROS.StartDevice();
        if (start.Status != 200)
        {
            string msg = start.Error ?? ROS.S(start.Json, "message");
            MessageBox.Show(this, "Twitch didn't start the sign-in: " + msg, "Sign in with Twitch", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            ROS.Log("twitch device start failed: " + msg); return;
        }
        string device = ROS.S(start.Json, "device_code"), code = ROS.S(start.Json, "user_code"), uri = ROS.S(start.Json, "verification_uri");
        int interval = 5, expires = 1800; int.TryParse(ROS.S(start.Json, "interval"), out interval); int.TryParse(ROS.S(start.Json, "expires_in"), out expires);
        // TryParse leaves 0 on failure, so a missing or tiny interval falls back to 5 seconds of
        // polling delay.
        if (interval < 2) interval = 5;

        var f = Dialog("Sign in with Twitch", 250);
        f.Controls.Add(new Label { Text = "Approve the sign-in on Twitch. Your code:", Left = 18, Top = 16, Width = 404, Height = 22 });
        f.Controls.Add(new Label { Text = code, Left = 18, Top = 44, Width = 404, Height = 56, Font = new Font("Consolas", 28f, FontStyle.Bold), ForeColor = Theme.Twitch, TextAlign = ContentAlignment.MiddleCenter });
        var state = new Label { Text = "Waiting for Twitch...", Left = 18, Top = 108, Width = 404, Height = 40, ForeColor = Theme.Muted };
        f.Controls.Add(state);
        var open = Btn(f, "Open Twitch", Theme.Twitch, 18, 196, 170);
        open.Click += (s, e) => ROS.Open(uri);
        var copy = Btn(f, "Copy code", Theme.Line, 196, 196, 110);
        copy.Click += (s, e) => { try { Clipboard.SetText(code); } catch (Exception) { } };
        var cancel = Btn(f, "Cancel", Theme.Line, 314, 196, 108); cancel.DialogResult = DialogResult.Cancel; f.CancelButton = cancel;
        ROS.Open(uri);

        // Shared with the poller; set after the dialog closes so the thread leaves at its next
        // check instead of polling a closed dialog.
        bool stop = false;
        var poller = new Thread(delegate ()
        {
            DateTime limit = DateTime.Now.AddSeconds(expires);
            while (!stop && DateTime.Now < limit)
            {
                // Sleeps first so the first poll waits one full interval, then checks `stop` again
                // in case the user cancelled while it slept.
                Thread.Sleep(interval * 1000); if (stop) return;
                ROS.TwitchResult r = ROS.PollDevice(device);
                // A null result is treated as "not decided yet" and polling continues; any
                // non-null result ends the loop.
                if (r == null) continue;
                // Null message means success and closes the dialog with OK; otherwise the text
                // explains the error or a sign-in with no identity.
                string msg = r.Error == null ? (ROS.FinishSignIn(r.Json) ? null : "Signed in, but Twitch didn't say who you are. Try again.") : "Twitch: " + r.Error;
                // UI changes go through the dialog's BeginInvoke; the catch covers the dialog
                // having already closed and been disposed.
                try { f.BeginInvoke((MethodInvoker)(() => { if (msg == null) { f.DialogResult = DialogResult.OK; f.Close(); } else { state.Text = msg; state.ForeColor = Theme.Bad; } })); } catch (Exception) { }
                return;
            }
            try { f.BeginInvoke((MethodInvoker)(() => { state.Text = "The code expired. Close and sign in again."; state.ForeColor = Theme.Bad; })); } catch (Exception) { }
        }) { IsBackground = true };
        poller.Start();
        // Blocks until success, Cancel or the close button; both paths then stop the poller and
        // refresh the account display.
        f.ShowDialog(this); stop = true; f.Dispose();
        Changed();
    }

    /// <summary>
    /// Called just before each show so the checkbox reflects `CloseOnPlay` and the first update
    /// item reads "Install" once an update is ready.
    /// </summary>
    private void BuildSettings()
    {
        settings.Items.Clear();
        settings.Renderer = new ToolStripProfessionalRenderer(new DarkColours());
        settings.BackColor = Theme.Panel; settings.ForeColor = Theme.Cream;
        settings.ShowImageMargin = false; settings.ShowCheckMargin = true;
        var close = new ToolStripMenuItem("Close the launcher when the game starts") { Checked = ROS.CloseOnPlay, ForeColor = Theme.Cream };
        // Flips the stored flag and saves at once; the checkmark is not changed here because the
        // menu is rebuilt on the next open.
        close.Click += (s, e) => { ROS.CloseOnPlay = !ROS.CloseOnPlay; ROS.SaveIni(); };
        settings.Items.Add(close);
        settings.Items.Add(new ToolStripSeparator());
        Item(ROS.UpdateReady ? "Install the update" : "Check for updates", () => ROS.CheckAllClicked());
        Item("Open the game folder", () => ROS.Open(ROS.Dir));
        // Falls back to the game folder when no bug report folder exists yet.
        Item("Open bug reports (F8)", () => { string d = Path.Combine(ROS.Dir, "BugReports"); ROS.Open(Directory.Exists(d) ? d : ROS.Dir); });
        Item("Show the launcher log", () => ROS.Open(Path.Combine(ROS.Dir, "ros_launcher.log")));
        settings.Items.Add(new ToolStripSeparator());
        Item("Twitch Client ID...", () => AskClientId());
        Item("Download TikFinity (TikTok chat)", () => ROS.Open("https://tikfinity.zerody.one/"));
    }

    /// <summary>
    /// Appends a cream-text item that runs `act` on click; items therefore appear in call order.
    /// </summary>
    private void Item(string text, Action act)
    {
        var it = new ToolStripMenuItem(text) { ForeColor = Theme.Cream };
        it.Click += (s, e) => act();
        settings.Items.Add(it);
    }

    // The settings menu, dark variant.
    private sealed class DarkColours : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground { get { return Theme.Panel; } }
        public override Color MenuItemSelected { get { return Theme.Card; } }
        public override Color MenuItemBorder { get { return Theme.Orange; } }
        public override Color MenuBorder { get { return Theme.Line; } }
        public override Color SeparatorDark { get { return Theme.Line; } }
        public override Color SeparatorLight { get { return Theme.Panel; } }
        /// <summary>
        /// With `ShowCheckMargin` on and the image margin off, these check colours paint the box
        /// behind the tick on the close-on-play item.
        /// </summary>
        public override Color CheckBackground { get { return Theme.Orange; } }
        public override Color CheckSelectedBackground { get { return Theme.Orange; } }
        public override Color CheckPressedBackground { get { return Theme.Orange; } }
        public override Color ImageMarginGradientBegin { get { return Theme.Panel; } }
        public override Color ImageMarginGradientMiddle { get { return Theme.Panel; } }
        public override Color ImageMarginGradientEnd { get { return Theme.Panel; } }
    }
}
