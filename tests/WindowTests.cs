using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class WindowTests : LauncherTest
{
    [Fact]
    public void WindowBuildsWithAllItsParts()
    {
        File.WriteAllText(Path.Combine(Root, "ros_version.txt"), "rev=7\r\ncode=B7\r\n");
        using (var w = new LauncherWindow())
        {
            Assert.Equal(new System.Drawing.Size(1120, 690), w.ClientSize);
            Assert.Equal(3, w.Controls.OfType<ModeCard>().Count());
            Assert.Single(w.Controls.OfType<PlayButton>());
            Assert.Equal(new[] { "SIGN IN", "CONNECT" }, w.Controls.OfType<AccountCard>().Select(c => c.Action.Text));
            Assert.Equal(3, w.Controls.OfType<GlyphButton>().Count());
            Assert.Equal("CHECK FOR UPDATES", w.Controls.OfType<SmallButton>().Single().Text);
            Assert.Equal(9, w.Controls.OfType<TextLine>().Count());
        }
        Assert.Equal("Game B7", ROS.BuildLine());
        File.Delete(Path.Combine(Root, "ros_version.txt"));
        File.WriteAllText(Path.Combine(Root, "BUILD_LEDGER.txt"), "B5 | first\r\nB6 | second\r\n\r\n");
        Assert.Equal("Game B6", ROS.BuildLine());
    }

    [Fact]
    public void ModeCardClickPicksTheModeAndLauncherIniKeepsIt()
    {
        using (var w = new LauncherWindow())
            Click(w.Controls.OfType<ModeCard>().ElementAt(1));
        Assert.Equal("LIVE", ROS.Mode);
        Assert.Contains("mode=LIVE", File.ReadAllText(ROS.IniPath));
        ROS.Mode = "STREAM"; Call("LoadIni");
        Assert.Equal("LIVE", ROS.Mode);
    }

    [Fact]
    public void SettingsMenuOffersTheUpdateAndKeepsCloseOnPlay()
    {
        ROS.UpdateReady = true;
        using (var w = new LauncherWindow())
        {
            typeof(LauncherWindow).GetMethod("BuildSettings", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(w, null);
            var menu = (ContextMenuStrip)typeof(LauncherWindow).GetField("settings", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(w);
            Assert.Contains("Install the update", menu.Items.Cast<ToolStripItem>().Select(i => i.Text));
            menu.Items[0].PerformClick();
        }
        ROS.UpdateReady = false;
        Assert.True(ROS.CloseOnPlay);
        Assert.Contains("close_on_play=1", File.ReadAllText(ROS.IniPath));
    }

    [Fact]
    public void ShotWritesAPngAndExits()
    {
        string shot = Path.Combine(Root, "shot.png");
        Assert.Equal(0, Exit(Launcher(Path.Combine(Root, "game"), "--shot \"" + shot + "\"")));
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(shot).Take(4));
    }
}
