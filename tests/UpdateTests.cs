using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

public class UpdateTests : LauncherTest
{
    private void Write(string path, string text) { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, text); }

    private static void Update() { ROS.UpdateClicked(); while (ROS.UpdateBusy) Thread.Sleep(50); }

    [Fact]
    public void LocalReleaseOffersANewerRevRefusesADllMismatchAndInstallsKeepingKeptFiles()
    {
        ROS.Dir = Path.Combine(Root, "game"); ROS.UpdateReady = false;
        Write(Path.Combine(ROS.Dir, "ros_version.txt"), "rev=1\r\ncode=B1\r\n");
        Write(Path.Combine(ROS.Dir, "Saved", "profile.txt"), "mine");
        string release = Path.Combine(Root, "_release"), files = Path.Combine(release, "ROS_Proto");
        Write(Path.Combine(files, "ROS_Proto_Data", "Managed", "Assembly-CSharp.dll"), "dll");
        Write(Path.Combine(files, "Saved", "profile.txt"), "theirs");
        Write(Path.Combine(release, "ros_version.txt"), "rev=2\r\ncode=B2\r\nkeep=Saved\r\ndll_md5=00\r\n");

        Update();
        Assert.Equal("Update available: rev2  (click to install)", ROS.UpdateText);
        Update();
        Assert.Equal("Update didn't check out, click to try again", ROS.UpdateText);
        Update();
        Assert.True(ROS.UpdateReady);

        string md5 = BitConverter.ToString(MD5.Create().ComputeHash(File.ReadAllBytes(Path.Combine(files, "ROS_Proto_Data", "Managed", "Assembly-CSharp.dll")))).Replace("-", "");
        Write(Path.Combine(release, "ros_version.txt"), "rev=2\r\ncode=B2\r\nkeep=Saved\r\ndll_md5=" + md5.ToLowerInvariant() + "\r\n");
        Update();
        Assert.Equal("Updated to rev2", ROS.UpdateText);
        Assert.Equal("mine", File.ReadAllText(Path.Combine(ROS.Dir, "Saved", "profile.txt")));
        Assert.Equal("Game B2", ROS.BuildLine());
    }

    private void Publish(string server, string version, params string[] files)
    {
        string game = Path.Combine(Root, "v" + version);
        for (int i = 0; i < files.Length; i += 2) Write(Path.Combine(game, files[i]), files[i + 1]);
        Release("\"" + server + "\" " + version + " \"" + game + "\"");
    }

    [Fact]
    public void UpdateNowInstallsFromTheServerReplacesDeletesAndRefusesABadBlob()
    {
        string server = Path.Combine(Root, "server"), game = Path.Combine(Root, "game");
        string url = UpdateServer(server);
        string updateNow = "--update-now --noinstall --server " + url;
        Publish(server, "1.0", "ROS_Proto.exe", "game", "Data/level.txt", "L1", "old.txt", "old");
        Assert.Equal(0, Exit(Launcher(game, updateNow)));
        Assert.Equal("L1", File.ReadAllText(Path.Combine(game, "Data", "level.txt")));
        Assert.Contains("\"version\":\"1.0\"", File.ReadAllText(Path.Combine(game, ".ros_installed.json")));

        Publish(server, "2.0", "ROS_Proto.exe", "game", "Data/level.txt", "L2");
        Assert.Equal(0, Exit(Launcher(game, updateNow)));
        Assert.Equal("L2", File.ReadAllText(Path.Combine(game, "Data", "level.txt")));
        Assert.False(File.Exists(Path.Combine(game, "old.txt")));

        Publish(server, "3.0", "ROS_Proto.exe", "game", "Data/level.txt", "L3");
        string sha = BitConverter.ToString(SHA256.Create().ComputeHash(File.ReadAllBytes(Path.Combine(Root, "v3.0", "Data", "level.txt")))).Replace("-", "").ToLowerInvariant();
        File.WriteAllText(Path.Combine(server, "blobs", sha), "L4");
        Assert.Equal(1, Exit(Launcher(game, updateNow)));
        Assert.Equal("L2", File.ReadAllText(Path.Combine(game, "Data", "level.txt")));
        Assert.Contains("\"version\":\"2.0\"", File.ReadAllText(Path.Combine(game, ".ros_installed.json")));

        Assert.Equal(2, Exit(Launcher(Path.Combine(Root, "bare"), "--update-now")));
    }
}
