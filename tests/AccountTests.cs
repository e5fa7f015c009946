using System.IO;
using System.Net;
using System.Threading;
using Xunit;

public class AccountTests : LauncherTest
{
    private string auth;

    private void Twitch(int lifetime)
    {
        auth = "http://127.0.0.1:" + Serve("twitch.py", "--port PORT --lifetime " + lifetime);
        ROS.TwitchAuth = ROS.TwitchApi = auth; ROS.ClientId = "test-client";
    }

    private string Session { get { return Path.Combine(Root, "data", "Sparkwheel Studio", "ROS", "twitch_session.json"); } }

    /// <summary>The device flow as the sign-in dialog runs it, with the code approved for Streamer on the stand-in's page.</summary>
    private void SignIn()
    {
        ROS.TwitchResult start = ROS.StartDevice();
        Assert.Equal(200, start.Status);
        string device = ROS.S(start.Json, "device_code");
        Assert.Null(ROS.PollDevice(device));
        new WebClient().UploadString(auth + "/activate", "user_code=" + ROS.S(start.Json, "user_code") + "&login=Streamer");
        ROS.TwitchResult token = ROS.PollDevice(device);
        Assert.Null(token.Error);
        Assert.True(ROS.FinishSignIn(token.Json));
    }

    private int Validate(string token)
    {
        var web = new WebClient(); web.Headers["Authorization"] = "OAuth " + token;
        try { web.DownloadString(auth + "/oauth2/validate"); return 200; }
        catch (WebException e) { return (int)((HttpWebResponse)e.Response).StatusCode; }
    }

    private string Token { get { return ROS.S(new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(File.ReadAllText(Session)), "access_token"); } }

    [Fact]
    public void DeviceSignInSavesTheSessionAndSignOutRevokesIt()
    {
        Twitch(3600);
        SignIn();
        Assert.True(ROS.TwitchSignedIn);
        Assert.Equal("streamer", ROS.TwitchChannel); Assert.Equal("Streamer", ROS.TwitchDisplay);
        Assert.Contains("twitch=streamer", File.ReadAllText(ROS.IniPath));
        string token = Token;
        Assert.Equal(200, Validate(token));

        ROS.SignOutTwitch();
        Assert.False(File.Exists(Session));
        Assert.False(ROS.TwitchSignedIn); Assert.Equal("", ROS.TwitchChannel);
        for (int i = 0; i < 50 && Validate(token) == 200; i++) Thread.Sleep(100);
        Assert.Equal(401, Validate(token));
    }

    [Fact]
    public void SessionCheckKeepsALiveSessionRefreshesAnExpiredOneAndAsksAgainWhenRefused()
    {
        Twitch(2);
        SignIn();
        string first = File.ReadAllText(Session);
        ROS.TwitchSignedIn = false;
        Call("CheckTwitchSession");
        Assert.True(ROS.TwitchSignedIn);
        Assert.Equal(first, File.ReadAllText(Session));

        Thread.Sleep(2500);
        ROS.TwitchSignedIn = false;
        Call("CheckTwitchSession");
        Assert.True(ROS.TwitchSignedIn);
        Assert.NotEqual(first, File.ReadAllText(Session));
        Assert.Equal(200, Validate(Token));

        // The first session's refresh token was spent by the refresh above.
        File.WriteAllText(Session, first);
        ROS.TwitchSignedIn = false;
        Call("CheckTwitchSession");
        Assert.False(ROS.TwitchSignedIn); Assert.True(ROS.TwitchNeedsSignIn);
    }

    [Fact]
    public void ChannelAndTikTokKeepWhatTheyCleanTo()
    {
        ROS.SetManualChannel(" https://www.twitch.tv/Some_Chan");
        Assert.Equal("Some_Chan", ROS.TwitchChannel);
        Assert.Contains("twitch=Some_Chan", File.ReadAllText(ROS.IniPath));
        ROS.SetManualChannel("!!");
        Assert.Equal("Twitch channel cleared.", ROS.StatusText);

        ROS.SetTikTok("https://www.tiktok.com/@my.handle");
        Assert.Equal("@my.handle", ROS.TikTok);
        Assert.Contains("tiktok=@my.handle", File.ReadAllText(ROS.IniPath));
        ROS.SetTikTok("@");
        Assert.Equal("", ROS.TikTok);
        Assert.Equal("TikTok disconnected.", ROS.StatusText);
    }

    [Fact]
    public void BuiltInClientIdIsSavedBlankAndTheUsersIsKept()
    {
        ROS.ClientId = ROS.BuiltInClientId; ROS.SaveIni();
        Assert.Contains("twitch_client_id=\r\n", File.ReadAllText(ROS.IniPath));
        Call("LoadIni");
        Assert.Equal(ROS.BuiltInClientId, ROS.ClientId);
        ROS.ClientId = "mine"; ROS.SaveIni(); ROS.ClientId = ""; Call("LoadIni");
        Assert.Equal("mine", ROS.ClientId);
    }
}
