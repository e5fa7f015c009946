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

    /// <summary>Serves folder, laid out by stubs/release.py, with python3's web server; returns its URL.</summary>
    protected string UpdateServer(string folder)
    {
        Directory.CreateDirectory(folder);
        return "http://127.0.0.1:" + Serve("-m http.server", "PORT --bind 127.0.0.1 --directory \"" + folder + "\"");
    }

    protected static void Release(string args)
    {
        Assert.Equal(0, Exit(Process.Start(new ProcessStartInfo("python3", "release.py " + args) { UseShellExecute = false, WorkingDirectory = Built })));
    }

    protected static int Exit(Process p) { Assert.True(p.WaitForExit(60000)); return p.ExitCode; }

    protected static void Click(Control c) { typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty }); }

    protected static void Call(string method) { typeof(ROS).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null); }

    public void Dispose()
    {
        foreach (Process p in servers) p.Kill();
        // Ends every process started from this test's folder, the game stand-in and launchers, and
        // waits until they are reaped: until then GetProcessesByName still finds the game.
        var ended = new List<string>();
        foreach (string pid in Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(n => n.All(char.IsDigit)))
            try { if (File.ReadAllText("/proc/" + pid + "/cmdline").Contains(Root)) { Process.GetProcessById(int.Parse(pid)).Kill(); ended.Add(pid); } } catch { }
        for (int i = 0; i < 100 && ended.Any(pid => Directory.Exists("/proc/" + pid)); i++) Thread.Sleep(50);
        try { Directory.Delete(Root, true); } catch { }
    }
}
