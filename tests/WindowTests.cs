using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test gets its own folder as ROS.Dir; started processes run in the same folder.</summary>
public abstract class LauncherTest : IDisposable
{
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "ros-test-" + Guid.NewGuid().ToString("N"));
    protected static readonly string Built = AppDomain.CurrentDomain.BaseDirectory;

    protected LauncherTest()
    {
        Directory.CreateDirectory(Root); ROS.Dir = Root;
        // LocalApplicationData, where the Twitch session and the launcher's home live, under Mono.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        ROS.TwitchChannel = ROS.TwitchDisplay = ROS.TikTok = ""; ROS.Mode = "STREAM";
        ROS.CloseOnPlay = ROS.TwitchSignedIn = ROS.TwitchNeedsSignIn = false;
    }

    /// <summary>Copies the launcher into dir and starts it there under Mono.</summary>
    protected Process Launcher(string dir, string args)
    {
        Directory.CreateDirectory(dir);
        File.Copy(Path.Combine(Built, "ROS Launcher.exe"), Path.Combine(dir, "ROS Launcher.exe"), true);
        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "ROS Launcher.exe") + "\" " + args) { UseShellExecute = false, WorkingDirectory = dir };
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        return Process.Start(psi);
    }

    private readonly List<Process> servers = new List<Process>();

    /// <summary>Starts one of stubs/ in python3 on a free port of 127.0.0.1 and waits until it answers.</summary>
    protected int Serve(string script, string args)
    {
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        servers.Add(Process.Start(new ProcessStartInfo("python3", script + " " + args.Replace("PORT", port.ToString())) { UseShellExecute = false, WorkingDirectory = Built }));
        for (int i = 0; i < 100; i++, Thread.Sleep(100))
            try { using (new TcpClient("127.0.0.1", port)) return port; } catch (SocketException) { }
        throw new TimeoutException(script);
    }

    protected static int Exit(Process p) { Assert.True(p.WaitForExit(60000)); return p.ExitCode; }

    protected static void Click(Control c) { typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty }); }

    protected static void Call(string method) { typeof(ROS).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null); }

    public void Dispose()
    {
        foreach (Process p in servers) p.Kill();
        // Ends every process started from this test's folder: the game stand-in and launchers.
        foreach (string pid in Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(n => n.All(char.IsDigit)))
            try { if (File.ReadAllText("/proc/" + pid + "/cmdline").Contains(Root)) Process.GetProcessById(int.Parse(pid)).Kill(); } catch { }
        try { Directory.Delete(Root, true); } catch { }
    }
}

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
    public void ShotWritesAPngAndExits()
    {
        string shot = Path.Combine(Root, "shot.png");
        Assert.Equal(0, Exit(Launcher(Path.Combine(Root, "game"), "--shot \"" + shot + "\"")));
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(shot).Take(4));
    }
}
