using System.IO;
using System.Threading;
using Xunit;

public class PlayTests : LauncherTest
{
    private string Game() { File.Copy(Path.Combine(Built, "ROS_Proto.exe"), ROS.GameExe); return Path.Combine(Root, "ros_proto_args.txt"); }

    private static string Started(string args)
    {
        for (int i = 0; i < 100 && !File.Exists(args); i++) Thread.Sleep(100);
        return File.ReadAllText(args).Replace('\n', ' ').Trim();
    }

    [Theory]
    [InlineData("STREAM", "-twitch chan -tiktok tok -screen-fullscreen 0 -screen-width 1920 -screen-height 1080")]
    [InlineData("LIVE", "-twitch chan -tiktok tok")]
    [InlineData("PRACTICE", "-screen-fullscreen 0 -screen-width 1600 -screen-height 900")]
    public void PlayStartsTheGameWithTheModesArguments(string mode, string expected)
    {
        string args = Game();
        ROS.Mode = mode; ROS.TwitchChannel = "chan"; ROS.TikTok = "@tok";
        ROS.Play();
        Assert.Equal(expected, Started(args));
        string ini = File.ReadAllText(ROS.IniPath);
        Assert.Contains("twitch=chan", ini); Assert.Contains("tiktok=@tok", ini);
    }

    [Fact]
    public void PlayRefusesWithoutGameWithoutAccountAndWhileTheGameRuns()
    {
        ROS.Play();
        Assert.Equal("ROS_Proto.exe is not in this folder.", ROS.StatusText);
        string args = Game();
        ROS.Play();
        Assert.Equal("Connect Twitch or TikTok first (ACCOUNTS), or pick PRACTICE.", ROS.StatusText);
        ROS.Mode = "PRACTICE";
        ROS.Play();
        Started(args);
        ROS.Play();
        Assert.Equal("The game is already running.", ROS.StatusText);
    }
}
