using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

public class SelfInstallTests : LauncherTest
{
    /// <summary>Waits for the launcher in dir to open its window, which it logs.</summary>
    private static void Opened(string dir)
    {
        string log = Path.Combine(dir, "ros_launcher.log");
        for (int i = 0; i < 200 && !(File.Exists(log) && File.ReadAllText(log).Contains("started in " + dir)); i++) Thread.Sleep(100);
        Assert.Contains("started in " + dir, File.ReadAllText(log));
    }

    private static byte[] Bytes(string dir, string file) { return File.ReadAllBytes(Path.Combine(dir, file)); }

    [Fact]
    public void FirstStartWithAServerInstallsItselfIntoItsHomeAndOpensThere()
    {
        string url = UpdateServer(Path.Combine(Root, "server")), home = Path.Combine(Root, "data", "Sparkwheel Studio", "ROS", "game") + "/";
        Assert.Equal(0, Exit(Launcher(Path.Combine(Root, "download"), "--server " + url)));
        Assert.Equal(Bytes(Built, "ROS Launcher.exe"), Bytes(home, "ROS Launcher.exe"));
        Assert.Equal("server=" + url + "\r\n", File.ReadAllText(Path.Combine(home, "launcher.ini")));
        Opened(home);
        Assert.False(File.Exists(Path.Combine(Root, "download", "ros_launcher.log")));
    }

    private void PublishLauncher(string version, string exe) { Release("\"" + Path.Combine(Root, "server") + "\" " + version + " --launcher \"" + exe + "\""); }

    [Fact]
    public void SelfUpdateSwapsInANewerLauncherAndStartsItAndLeavesAnEqualOne()
    {
        string url = UpdateServer(Path.Combine(Root, "server")), game = Path.Combine(Root, "game") + "/", newer = Path.Combine(Built, "newer", "ROS Launcher.exe");
        PublishLauncher("3.5", newer);
        Exit(Launcher(game, "--update-now --noinstall --server " + url));
        Assert.Equal(Bytes(Built, "ROS Launcher.exe"), Bytes(game, "ROS Launcher.exe"));
        Assert.False(File.Exists(Path.Combine(game, "ROS Launcher.old.exe")));

        PublishLauncher("3.6", newer);
        Assert.Equal(0, Exit(Launcher(game, "--noinstall --server " + url)));
        Assert.Equal(File.ReadAllBytes(newer), Bytes(game, "ROS Launcher.exe"));
        Assert.Contains("launcher update: 3.6 installed", File.ReadAllText(Path.Combine(game, "ros_launcher.log")));
        Opened(game);
    }
}
