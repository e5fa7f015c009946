/*
 * Runs a Windows Forms launcher for the game. Main reads launcher.ini into static fields and picks
 * an update server, and may first copy itself into a per-user home folder or swap in a newer
 * launcher EXE before it shows LauncherWindow. With a server set, CheckRemote fetches a channel
 * JSON and a release manifest, and InstallRemote downloads only changed files, checked by SHA-256,
 * into a staging folder before moving them in. Without a server, CheckForUpdate and InstallUpdate
 * copy a newer build from a local release folder. Twitch sign-in uses the OAuth device flow and
 * keeps tokens in a session file under local app data, not in launcher.ini. Background threads
 * write the shared static fields and call Win.Changed() so the window can redraw from them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Reflection;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Linq;

/// <summary>
/// Static holder for all launcher state. The UI thread, the session check thread, the port watch
/// thread and update worker threads all read and write these fields directly.
/// </summary>
static class ROS
{
    public const string Version = "3.5";
    public const string SiteUrl = "https://sparkwheel.example/";
    /// <summary>
    /// Sent with both the device code request and each token poll.
    /// </summary>
    private const string Scopes = "user:read:chat";

    /// <summary>
    /// Every game file, the ini, the log and the install state file are resolved against this
    /// folder, so the EXE's location decides where everything lives.
    /// </summary>
    public static string Dir = AppDomain.CurrentDomain.BaseDirectory;
    public static string IniPath { get { return Path.Combine(Dir, "launcher.ini"); } }
    public static string GameExe { get { return Path.Combine(Dir, "ROS_Proto.exe"); } }

    public static string TwitchChannel = "";     // the channel it connects to (login name)
    public static string TwitchDisplay = "";     // how Twitch shows the name
    public static string TikTok = "";
    public static string ClientId = "";          // the Twitch app's Client ID; blank = the built-in one
    /// <summary>
    /// Used whenever twitch_client_id= is blank. SaveIni writes a blank back when ClientId equals
    /// this value, so the built-in value never lands in the ini.
    /// </summary>
    public const string BuiltInClientId = "YOUR_TWITCH_CLIENT_ID";
    public static string TwitchAuth = "";        // twitch_auth=, by default Twitch's sign-in server
    public static string TwitchApi = "";         // twitch_api=, by default Twitch's API server
    public static string Mode = "STREAM";        // STREAM, LIVE or PRACTICE
    public static string StatusText = "Ready.";
    public static Color StatusColour = Theme.Cream;
    /// <summary>
    /// Set by --shot. It turns off SaveIni, Log and every install or update step, so a screenshot
    /// run leaves the folder unchanged.
    /// </summary>
    public static bool ShotMode;
    /// <summary>
    /// Read from close_on_play=, where only the exact value "1" enables it. Play closes the window
    /// once the game has started.
    /// </summary>
    public static bool CloseOnPlay;

    /// <summary>
    /// Keys are compared case-insensitively. Together with IniOrder this lets SaveIni write back
    /// every key it read, including ones it doesn't know, in first-seen order, with new keys
    /// appended.
    /// </summary>
    private static readonly Dictionary<string, string> Ini = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private static readonly List<string> IniOrder = new List<string>();

    /// <summary>
    /// Per-user folder under local app data that holds the Twitch session file and InstallHome.
    /// </summary>
    static string LabDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sparkwheel Studio", "ROS"); } }
    static string SessionPath { get { return Path.Combine(LabDir, "twitch_session.json"); } }

    // --- program ----------------------------
    public static LauncherWindow Win;
    /// <summary>
    /// Set for the whole life of a RunUpdate worker thread. A second RunUpdate call and Play's
    /// install shortcut are both skipped while it is set.
    /// </summary>
    public static bool UpdateBusy;
    public static bool UpdateReady;          // an update was reported, waiting for the click
    static int availableRev;                 // the revision that report was about, kept for the upgrade

    public static string UpdateText = "Not checked yet";
    public static Color UpdateColour = Theme.Sky;

    /// <summary>
    /// WinForms needs an STA main thread, and so does the late-bound WScript.Shell COM object used
    /// by Shortcut, which is reached from here through InstallSelf.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        // OR-ing adds TLS 1.2 and keeps whatever protocols are already enabled. A failure is
        // ignored and the defaults stay.
        try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
        // Only recognised when --shot is the first argument and a path follows it. For example,
        // "--shot out.png" saves the window to out.png.
        string shot = (args.Length >= 2 && args[0] == "--shot") ? args[1] : null;
        ShotMode = shot != null;
        bool noInstall = false;
        // Scans every argument. For --server, i is advanced past the value, so the URL that
        // follows is not examined again as a flag.
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--noinstall") noInstall = true;
            else if (args[i] == "--server" && i + 1 < args.Length) ServerArg = args[++i];
        }
        // Checked before anything can write the ini. Later, on a server-backed first run, this
        // sets Mode to PRACTICE.
        bool firstRun = !File.Exists(IniPath);
        LoadIni();
        // Must come after the argument loop and after LoadIni, because it reads ServerArg, server=
        // and update_channel=.
        PickUpdateServer();
        // Self-install only happens for a server-backed, non-screenshot run that is not already in
        // InstallHome. When InstallSelf returns true this process ends; when it returns false the
        // launcher runs on from the current folder.
        if (Remote && !ShotMode && !noInstall && !SamePath(Dir, InstallHome) && InstallSelf())
            return;
        StartArgs = args;
        // StartArgs is kept so that CheckAllClicked can later relaunch a swapped-in EXE with the
        // same arguments. Only copies in InstallHome, or started with --noinstall, update
        // themselves.
        SelfUpdatable = Remote && !ShotMode && (noInstall || SamePath(Dir, InstallHome));
        // With --update-now, SelfUpdate swaps the EXE but returns false, so this old process goes
        // on to run the headless game update below.
        if (SelfUpdatable && SelfUpdate(args, args.Contains("--update-now"))) return;
        // In PRACTICE, Play needs no Twitch or TikTok name.
        if (Remote && firstRun) Mode = "PRACTICE";

        if (args.Contains("--update-now"))
        {
            // headless: fetch the game now and exit with the result
            if (!Remote) { Environment.Exit(2); return; }
            // This runs synchronously on the main thread, without RunUpdate or a window.
            CheckRemote();
            if (UpdateReady) InstallRemote();
            Log("--update-now: " + UpdateText + " / " + StatusText);
            // Exit code 0 needs a fetched manifest, a state-file version equal to the remote
            // version and the game EXE present. Any other outcome exits with 1, and no server
            // exits with 2.
            Environment.Exit(remoteRel != null && InstalledVersion() == remoteVer && File.Exists(GameExe) ? 0 : 1);
            return;
        }

        Win = new LauncherWindow();

        if (shot != null)
        {
            // test/screenshot mode: show the window off-screen for a moment, save it, quit
            Win.StartPosition = FormStartPosition.Manual;
            // Placed far outside any screen and kept off the taskbar. The 1200 ms timer gives the
            // window time to paint before DrawToBitmap captures it.
            Win.Location = new Point(-6000, -6000);
            Win.ShowInTaskbar = false;
            var t = new System.Windows.Forms.Timer { Interval = 1200 };
            t.Tick += delegate
            {
                // The timer is stopped first so that the save and exit run only once.
                t.Stop();
                using (var bmp = new Bitmap(Win.Width, Win.Height))
                {
                    Win.DrawToBitmap(bmp, new Rectangle(0, 0, Win.Width, Win.Height));
                    bmp.Save(shot);
                }
                Environment.Exit(0);
            };
            t.Start();
        }
        else
        {
            Log("launcher " + Version + " started in " + Dir);
            // Both are background threads, so they never keep the process alive after the window
            // closes. WatchTikFinity loops forever.
            new Thread(CheckTwitchSession) { IsBackground = true }.Start();
            new Thread(WatchTikFinity) { IsBackground = true }.Start();
            // UpdateReady starts false, so this is a check. With a server, an update it finds is
            // installed right away if the game is already present.
            UpdateClicked();
        }
        // Blocks until the window closes.
        Application.Run(Win);
    }

    // --- settings (launcher.ini) ----------------------------
    static void LoadIni()
    {
        // A missing or unreadable file leaves Ini empty, and every setting below falls back to its
        // default.
        try
        {
            foreach (string line in File.ReadAllLines(IniPath))
            {
                string l = line.Trim();
                int eq = l.IndexOf('=');
                // eq < 1 skips lines without '=' and lines that start with '=' (an empty key). For
                // a repeated key, the last value wins and the key keeps its first position.
                if (l.StartsWith("#") || eq < 1) continue;
                // For example, "twitch = Foo" gives key "twitch" and value "Foo".
                string k = l.Substring(0, eq).Trim(), v = l.Substring(eq + 1).Trim();
                if (!Ini.ContainsKey(k)) IniOrder.Add(k);
                Ini[k] = v;
            }
        }
        catch { }
        // twitch= takes priority over channel=. SaveIni writes the same value to both keys.
        TwitchChannel = CleanChannel(Get("twitch", Get("channel", "")));
        TikTok        = CleanHandle(Get("tiktok", ""));
        ClientId      = Get("twitch_client_id", "").Trim();
        if (ClientId.Length == 0) ClientId = BuiltInClientId;
        // A trailing slash is trimmed so that paths such as "/oauth2/token" can be appended
        // directly.
        TwitchAuth    = Get("twitch_auth", "https://id.twitch.tv").TrimEnd('/');
        TwitchApi     = Get("twitch_api", "https://api.twitch.tv").TrimEnd('/');
        string m      = Get("mode", "STREAM").ToUpperInvariant();
        // Case is ignored, so "live" becomes LIVE. Any other value, blank included, becomes
        // STREAM.
        Mode          = (m == "LIVE" || m == "PRACTICE") ? m : "STREAM";
        CloseOnPlay   = Get("close_on_play", "0") == "1";
    }

    static string Get(string k, string d) { string v; return Ini.TryGetValue(k, out v) ? v : d; }

    public static void SaveIni()
    {
        if (ShotMode) return;
        // Values are pushed into Ini before writing, so keys read from the file but not handled
        // here survive unchanged.
        Set("twitch", TwitchChannel); Set("channel", TwitchChannel); Set("tiktok", TikTok);
        Set("twitch_client_id", ClientId == BuiltInClientId ? "" : ClientId); Set("mode", Mode); Set("close_on_play", CloseOnPlay ? "1" : "0");
        var sb = new StringBuilder("# ROS Launcher settings (twitch= and tiktok= are read by the game; no tokens are kept here)\r\n");
        // Only key=value pairs are written. Comment lines from the original file are not carried
        // over; only this header is.
        foreach (string k in IniOrder) sb.Append(k).Append('=').Append(Ini[k]).Append("\r\n");
        try { File.WriteAllText(IniPath, sb.ToString()); }
        catch (Exception e) { Log("couldn't save launcher.ini: " + e.Message); }
    }

    /// <summary>
    /// A null value is stored as "". A new key is appended to the end of the write order.
    /// </summary>
    static void Set(string k, string v) { if (!Ini.ContainsKey(k)) IniOrder.Add(k); Ini[k] = v ?? ""; }

    // --- identity ----------------------------
    public static string CleanChannel(string c)
    {
        c = (c ?? "").Trim();
        // Keeps only the text after the last '/', so a pasted channel link reduces to its final
        // segment. A trailing slash therefore yields "".
        int s = c.LastIndexOf('/'); if (s >= 0) c = c.Substring(s + 1);
        // Removes everything except letters, digits and '_'. For example, "a/b/Foo_Bar!" becomes
        // "Foo_Bar".
        return new string(c.Where(ch => char.IsLetterOrDigit(ch) || ch == '_').ToArray());
    }

    public static string CleanHandle(string h)
    {
        h = (h ?? "").Trim();
        int s = h.LastIndexOf('/'); if (s >= 0) h = h.Substring(s + 1);
        // Every leading '@' is stripped before filtering, and '.' is kept as well as letters,
        // digits and '_'.
        h = new string(h.TrimStart('@').Where(ch => char.IsLetterOrDigit(ch) || ch == '_' || ch == '.').ToArray());
        // One '@' is put back, and an empty result stays "". For example, "@@my.name" becomes
        // "@my.name".
        return h.Length > 0 ? "@" + h : "";
    }

    // --- launch ----------------------------
    public static void Play()
    {
        // On a server-backed install with no game EXE yet, PLAY marks an install as ready.
        // RunUpdate then goes straight to InstallRemote, which fetches the manifest if none is
        // held. A click while an update is busy does nothing.
        if (Remote && !File.Exists(GameExe))
        {
            // fresh install: PLAY becomes the install button
            if (!UpdateBusy) { UpdateReady = true; UpdateClicked(); }
            return;
        }
        if (!File.Exists(GameExe))
        {
            Say("ROS_Proto.exe is not in this folder.", Theme.Bad);
            return;
        }
        // Matches by process name only, so a game started from any folder blocks this launch.
        if (Process.GetProcessesByName("ROS_Proto").Length > 0)
        {
            // one game at a time
            Say("The game is already running.", Theme.Warn);
            return;
        }
        var args = new List<string>();
        // Outside PRACTICE, at least one account name is required. The TikTok handle is passed
        // without its '@'.
        if (Mode != "PRACTICE")
        {
            if (TwitchChannel.Length == 0 && TikTok.Length == 0)
            {
                Say("Connect Twitch or TikTok first (ACCOUNTS), or pick PRACTICE.", Theme.Warn);
                return;
            }
            if (TwitchChannel.Length > 0) { args.Add("-twitch"); args.Add(TwitchChannel); }
            if (TikTok.Length > 0)        { args.Add("-tiktok"); args.Add(TikTok.TrimStart('@')); }
        }
        // STREAM and PRACTICE run windowed at a fixed size; LIVE keeps the game's own screen settings
        if (Mode == "STREAM")
            args.AddRange(new[] { "-screen-fullscreen", "0", "-screen-width", "1920", "-screen-height", "1080" });
        if (Mode == "PRACTICE")
            args.AddRange(new[] { "-screen-fullscreen", "0", "-screen-width", "1600", "-screen-height", "900" });
        // Saved before the start so the game, which reads twitch= and tiktok= from the ini, sees
        // the current names.
        SaveIni();

        // The arguments are joined without quotes. CleanChannel and CleanHandle allow no spaces,
        // so each name stays a single argument.
        string argString = string.Join(" ", args.ToArray());
        try
        {
            // The working directory is set to Dir so the game's relative paths resolve inside the
            // launcher folder.
            Process.Start(new ProcessStartInfo(GameExe, argString) { WorkingDirectory = Dir, UseShellExecute = false });
            Log("starting ROS_Proto.exe " + argString);
            if (Mode == "PRACTICE")
            {
                // the chat simulator plays the viewers, if it is there
                string sim = Path.Combine(Dir, "ROS_ChatSim.pyw");
                // The simulator script is started through the shell with its path quoted, so a
                // folder name with spaces still works.
                if (File.Exists(sim))
                    Process.Start(new ProcessStartInfo("pythonw", "\"" + sim + "\"") { WorkingDirectory = Dir, UseShellExecute = true });
                Say(File.Exists(sim) ? "Practice: game + Chat Simulator (nothing leaves this PC)."
                                     : "Practice: you and the bots (nothing leaves this PC).", Theme.Good);
            }
            else Say((Mode == "STREAM" ? "Stream window" : "Live") + " on " + Targets() + ".", Theme.Good);
            // Closing the window ends Application.Run, and with it Main and the background
            // threads.
            if (CloseOnPlay) Win.Close();
        }
        catch (Exception e) { Say("Couldn't start the game: " + e.Message, Theme.Bad); Log("start failed: " + e.Message); }
    }

    public static string Targets()
    {
        // Builds something like "Twitch foo + TikTok @bar", or "no channel" when both are empty.
        var ts = new List<string>();
        if (TwitchChannel.Length > 0) ts.Add("Twitch " + TwitchChannel);
        if (TikTok.Length > 0)        ts.Add("TikTok " + TikTok);
        return ts.Count > 0 ? string.Join(" + ", ts.ToArray()) : "no channel";
    }

    /// <summary>
    /// Stores the status line and colour, then asks the window to redraw when one exists.
    /// </summary>
    public static void Say(string s, Color c) { StatusText = s; StatusColour = c; if (Win != null) Win.Changed(); }

    public static void Log(string s)
    {
        if (ShotMode) return;
        // Each line gets a local timestamp. Write errors are ignored, so logging never interrupts
        // the caller.
        try { File.AppendAllText(Path.Combine(Dir, "ros_launcher.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + s + "\r\n"); } catch { }
    }

    /// <summary>
    /// Shell-executes a path or URL, so the system's default handler opens it. Errors are ignored.
    /// </summary>
    public static void Open(string what) { try { Process.Start(new ProcessStartInfo(what) { UseShellExecute = true }); } catch { } }

    // --- Twitch sign-in (device code flow; no secret anywhere) ----------------------------
    static readonly JavaScriptSerializer Js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

    /// <summary>
    /// When no HTTP answer arrives, Error is set and Status stays 0. After Http returns, Json is
    /// always a dictionary, never null.
    /// </summary>
    public class TwitchResult { public int Status; public Dictionary<string, object> Json; public string Error; }

    /// <summary>
    /// Never throws; every outcome is folded into a TwitchResult. The auth argument is sent as the
    /// full header value, such as "Bearer x" or "OAuth x".
    /// </summary>
    static TwitchResult Http(string method, string url, string form, string auth)
    {
        var r = new TwitchResult();
        try
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method; req.Timeout = 15000; req.UserAgent = "ROS-Launcher/" + Version;
            if (auth != null) req.Headers["Authorization"] = auth;
            // The Client-Id header is added only when the URL contains "api.twitch.tv", which
            // covers the default TwitchApi.
            if (ClientId.Length > 0 && url.Contains("api.twitch.tv")) req.Headers["Client-Id"] = ClientId;
            if (form != null)
            {
                byte[] body = Encoding.UTF8.GetBytes(form);
                req.ContentType = "application/x-www-form-urlencoded";
                using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);
            }
            HttpWebResponse resp;
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException we)
            {
                resp = we.Response as HttpWebResponse;     // 400/401 answers come back as exceptions
                // With no response at all, such as on a timeout or name lookup failure, the
                // exception is rethrown to the outer catch, which sets Error.
                if (resp == null) throw;
            }
            using (resp) using (var sr = new StreamReader(resp.GetResponseStream()))
            {
                r.Status = (int)resp.StatusCode;
                string txt = sr.ReadToEnd();
                // A body that isn't a JSON object gives an empty dictionary, so every S() lookup
                // on it returns "".
                try { r.Json = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(txt); } catch { r.Json = new Dictionary<string, object>(); }
            }
        }
        catch (Exception e) { r.Error = e.Message; r.Json = new Dictionary<string, object>(); }
        return r;
    }

    /// <summary>
    /// Returns "" for a null dictionary, a missing key or a null value; any other value goes
    /// through Convert.ToString.
    /// </summary>
    public static string S(Dictionary<string, object> d, string k) { object v; return d != null && d.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : ""; }

    /// <summary>
    /// A null input is escaped as "".
    /// </summary>
    static string U(string s) { return Uri.EscapeDataString(s ?? ""); }

    /// <summary>
    /// First step of the device flow. A successful answer carries the device code that PollDevice
    /// sends back on each poll.
    /// </summary>
    public static TwitchResult StartDevice()
    {
        return Http("POST", TwitchAuth + "/oauth2/device",
                    "client_id=" + U(ClientId) + "&scopes=" + U(Scopes), null);
    }

    /// <summary>One poll of the device flow. Null = still waiting (or no answer); otherwise a result.</summary>
    public static TwitchResult PollDevice(string deviceCode)
    {
        // One token request. The caller repeats it until a non-null result comes back.
        TwitchResult r = Http("POST", TwitchAuth + "/oauth2/token",
                              "client_id=" + U(ClientId) + "&scopes=" + U(Scopes) + "&device_code=" + U(deviceCode)
                              + "&grant_type=" + U("urn:ietf:params:oauth:grant-type:device_code"), null);
        // A network failure counts as "still waiting", so the caller keeps polling.
        if (r.Error != null) return null;
        if (r.Status == 200) return r;
        string msg = S(r.Json, "message");
        // These two answers arrive in the "message" field and mean "keep polling".
        if (msg == "authorization_pending" || msg == "slow_down") return null;
        // Any other non-200 answer becomes an error. Twitch's own message is used when present,
        // otherwise for example "Twitch said 400".
        r.Error = msg.Length > 0 ? msg : "Twitch said " + r.Status;
        return r;
    }

    /// <summary>
    /// Takes the JSON from a 200 PollDevice result. The session is saved only after the user lookup
    /// succeeds, and false is returned when it fails.
    /// </summary>
    public static bool FinishSignIn(Dictionary<string, object> token)
    {
        string access = S(token, "access_token");
        TwitchResult u = Http("GET", TwitchApi + "/helix/users", null, "Bearer " + access);
        // u.Json is never null after Http, so only a missing or non-list "data" value leads to the
        // failure branch.
        System.Collections.IList data = u.Json.ContainsKey("data") ? u.Json["data"] as System.Collections.IList : null;
        if (data == null || data.Count == 0) { Log("twitch users lookup failed: " + (u.Error ?? u.Status.ToString())); return false; }
        var me = data[0] as Dictionary<string, object>;
        var session = new Dictionary<string, object> {
            { "access_token", access }, { "refresh_token", S(token, "refresh_token") },
            { "login", S(me, "login") }, { "display_name", S(me, "display_name") } };
        // Tokens go only into the session file. SaveIni below writes just the login name to
        // launcher.ini.
        SaveSession(session);
        TwitchChannel = CleanChannel(S(me, "login"));
        TwitchDisplay = S(me, "display_name");
        // Clears any earlier NeedsSignIn state left by CheckTwitchSession.
        TwitchSignedIn = true; TwitchNeedsSignIn = false;
        SaveIni();
        Log("twitch signed in as " + TwitchChannel);
        Say("Signed in with Twitch as " + TwitchDisplay + ".", Theme.Good);
        return true;
    }

    /// <summary>
    /// Both flags stay false when there is no session file, and SignOutTwitch resets both.
    /// </summary>
    public static bool TwitchSignedIn;
    public static bool TwitchNeedsSignIn;

    static Dictionary<string, object> LoadSession()
    {
        // Returns null when the file is missing or doesn't parse, which callers treat as "never
        // signed in".
        try { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(SessionPath)); }
        catch { return null; }
    }

    static void SaveSession(Dictionary<string, object> s)
    {
        // Creates the folder first, so the first sign-in works on a new machine. A failure is only
        // logged.
        try { Directory.CreateDirectory(LabDir); File.WriteAllText(SessionPath, new JavaScriptSerializer().Serialize(s)); }
        catch (Exception e) { Log("couldn't save twitch session: " + e.Message); }
    }

    /// <summary>Is the saved sign-in still good? Tokens expire, Twitch validates and refreshes them.</summary>
    static void CheckTwitchSession()
    {
        Dictionary<string, object> s = LoadSession();
        // Without a session, the flags are left as they are and only a redraw is requested.
        if (s == null) { if (Win != null) Win.Changed(); return; }
        TwitchDisplay = S(s, "display_name");
        // The validate endpoint is given the token with the "OAuth" prefix, not "Bearer".
        TwitchResult v = Http("GET", TwitchAuth + "/oauth2/validate", null, "OAuth " + S(s, "access_token"));
        // Any 200 counts as signed in. With no answer at all, the session is kept as good. Any
        // other status leads to a refresh attempt, or to NeedsSignIn when a refresh isn't
        // possible.
        if (v.Status == 200) { TwitchSignedIn = true; }
        else if (v.Error != null) { TwitchSignedIn = true; }   // can't reach Twitch right now; assume still good
        else if (ClientId.Length > 0 && S(s, "refresh_token").Length > 0)
        {
            // After LoadIni, ClientId is never blank, so a refresh is tried whenever the session
            // holds a refresh token.
            TwitchResult r = Http("POST", TwitchAuth + "/oauth2/token",
                                  "client_id=" + U(ClientId) + "&grant_type=refresh_token&refresh_token=" + U(S(s, "refresh_token")), null);
            if (r.Status == 200)
            {
                // The new access token replaces the old one. The refresh token is replaced only
                // when Twitch returns a new one.
                s["access_token"] = S(r.Json, "access_token");
                if (S(r.Json, "refresh_token").Length > 0) s["refresh_token"] = S(r.Json, "refresh_token");
                SaveSession(s);
                TwitchSignedIn = true;
            }
            else { TwitchNeedsSignIn = true; Log("twitch refresh refused (" + r.Status + ")"); }
        }
        else TwitchNeedsSignIn = true;
        // Fills the channel from the session login only when the ini gave none. It is not saved
        // here.
        if (TwitchSignedIn && TwitchChannel.Length == 0) TwitchChannel = CleanChannel(S(s, "login"));
        if (Win != null) Win.Changed();
    }

    public static void SignOutTwitch()
    {
        Dictionary<string, object> s = LoadSession();
        // The token is read before the session file is deleted. Revocation then runs on a
        // background thread and its result is ignored.
        if (s != null && ClientId.Length > 0)
        {
            string tok = S(s, "access_token");
            new Thread(delegate () { Http("POST", TwitchAuth + "/oauth2/revoke", "client_id=" + U(ClientId) + "&token=" + U(tok), null); }) { IsBackground = true }.Start();
        }
        // Local sign-out happens right away, whether or not the revoke call reaches Twitch.
        try { File.Delete(SessionPath); } catch { }
        TwitchSignedIn = false; TwitchNeedsSignIn = false; TwitchDisplay = ""; TwitchChannel = "";
        SaveIni();
        Log("twitch signed out");
        Say("Signed out of Twitch.", Theme.Cream);
    }

    public static void SetManualChannel(string c)
    {
        // Marks the launcher as not signed in but leaves the session file and TwitchNeedsSignIn
        // untouched.
        TwitchChannel = CleanChannel(c); TwitchDisplay = ""; TwitchSignedIn = false;
        SaveIni();
        Say(TwitchChannel.Length > 0 ? "Twitch channel set to " + TwitchChannel + " (not signed in)." : "Twitch channel cleared.", Theme.Cream);
    }

    public static void SetTikTok(string h)
    {
        // An input that cleans to "" clears the handle and saves the empty value.
        TikTok = CleanHandle(h); SaveIni();
        Log("tiktok " + (TikTok.Length > 0 ? "set to " + TikTok : "cleared"));
        Say(TikTok.Length > 0 ? "TikTok connected: " + TikTok + "." : "TikTok disconnected.", Theme.Cream);
    }

    /// <summary>
    /// Set only by WatchTikFinity.
    /// </summary>
    public static bool TikFinityUp;
    static void WatchTikFinity()
    {
        while (true)
        {
            bool up = false;
            // Counts as up only if a connection to local port 21213 completes within 800 ms.
            try { using (var c = new TcpClient()) { var ar = c.BeginConnect("127.0.0.1", 21213, null, null); up = ar.AsyncWaitHandle.WaitOne(800) && c.Connected; } }
            catch { }
            // Redraws only when the state flips, checking every 5 seconds for the life of the
            // process.
            if (up != TikFinityUp) { TikFinityUp = up; if (Win != null) Win.Changed(); }
            Thread.Sleep(5000);
        }
    }

    // --- updates ----------------------------
    // With a server set (update_server.txt or server=) the launcher installs and updates from it;
    // without one it copies a newer build from a local release folder.
    private static string ReleaseDir
    {
        get
        {
            // update_source= overrides the default, which is "_release" next to the launcher
            // folder. For example, a Dir of C:\Games\ROS gives C:\Games\_release.
            string set = Get("update_source", "").Trim();
            return set.Length > 0 ? set : Path.GetFullPath(Path.Combine(Dir, "..", "_release"));
        }
    }

    static Dictionary<string, string> ReadVersion(string path)
    {
        var v = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // A missing file gives an empty dictionary, and Rev then reads it as 0.
            foreach (string l in File.ReadAllLines(path))
            {
                int eq = l.IndexOf('=');
                // Splits at the first '='. Unlike LoadIni, '#' lines are not skipped, but lines
                // without a key before '=' are.
                if (eq > 0) v[l.Substring(0, eq).Trim()] = l.Substring(eq + 1).Trim();
            }
        }
        catch { }
        return v;
    }

    /// <summary>
    /// Returns 0 when rev= is missing or not a whole number. Callers treat 0 as "nothing there".
    /// </summary>
    static int Rev(Dictionary<string, string> v) { int n; string s; return v.TryGetValue("rev", out s) && int.TryParse(s, out n) ? n : 0; }

    /// <summary>
    /// Re-reads the file on every access, so a copy or delete of ros_version.txt shows up at once.
    /// </summary>
    public static int LiveRev { get { return Rev(ReadVersion(Path.Combine(Dir, "ros_version.txt"))); } }

    /// <summary>
    /// Sets the update line and colour that the window shows, then requests a redraw.
    /// </summary>
    static void SayUpdate(string s, Color c) { UpdateText = s; UpdateColour = c; if (Win != null) Win.Changed(); }

    public static void UpdateClicked() { RunUpdate(false); }

    public static void CheckAllClicked() { RunUpdate(true); }

    static void RunUpdate(bool launcherToo)
    {
        // Re-entry guard. This is a plain flag check, so calls are expected from one thread, such
        // as the UI thread.
        if (UpdateBusy) return;
        // Captured before the thread starts. A click while an update is ready installs it;
        // otherwise the click checks.
        bool install = UpdateReady;
        UpdateBusy = true;
        new Thread(delegate ()
        {
            try
            {
                if (Remote)
                {
                    // Only "check all" looks for a new launcher. If one is swapped in and
                    // restarted, this process exits.
                    if (launcherToo && SelfUpdatable)
                    {
                        SayUpdate("Checking for updates...", Theme.Muted);
                        if (SelfUpdate(StartArgs, false)) { Environment.Exit(0); return; }
                    }
                    if (install) InstallRemote();
                    else
                    {
                        CheckRemote();
                        // A found update is installed automatically only when the game is already
                        // present. A fresh folder waits for the INSTALL click.
                        if (UpdateReady && File.Exists(GameExe)) InstallRemote();
                    }
                }
                else if (install) InstallUpdate();
                else CheckForUpdate();
            }
            finally
            {
                // Reset in finally, so a thrown error doesn't leave the update button blocked for
                // good.
                UpdateBusy = false;
                if (Win != null) Win.Changed();
            }
        }) { IsBackground = true }.Start();
    }

    public static void CheckForUpdate()
    {
        SayUpdate("Checking for updates...", Theme.Muted);
        // Reads the release folder's version file on every check.
        var rel = ReadVersion(Path.Combine(ReleaseDir, "ros_version.txt"));
        int live = LiveRev, offered = Rev(rel);
        // 0 means the release's version file is missing or has no valid rev=.
        if (offered == 0)
        {
            UpdateReady = false;
            SayUpdate("Update source not found", Theme.Warn);
            Log("update check: no ros_version.txt in " + ReleaseDir);
            return;
        }
        // Only a strictly higher rev is offered. For example, rev41 here and rev42 there offers
        // rev42; equal or lower counts as up to date.
        if (offered > live)
        {
            availableRev = offered;
            UpdateReady = true;
            SayUpdate("Update available: rev" + offered + "  (click to install)", Theme.OrangeHot);
            Log("update check: rev" + live + " here, rev" + offered + " available");
            return;
        }
        UpdateReady = false;
        SayUpdate("Up to date (rev" + live + ")", Theme.Good);
    }

    static void InstallUpdate()
    {
        // Copying over a running game's files is avoided altogether.
        if (GameRunningHere())
        {
            SayUpdate("Close the game first, then click to update", Theme.Warn);
            Say("Close the game to install rev" + availableRev + ".", Theme.Warn);
            return;
        }
        string src = ReleaseDir;
        var rel = ReadVersion(Path.Combine(src, "ros_version.txt"));
        int rev = Rev(rel);
        string sub;
        // files= names the build subfolder inside the release folder and defaults to "ROS_Proto".
        if (!rel.TryGetValue("files", out sub) || sub.Length == 0) sub = "ROS_Proto";
        string from = Path.Combine(src, sub);
        // The rev and folder are checked again at install time. If the release is no longer newer
        // or its folder is gone, this falls back to a plain check.
        if (rev <= LiveRev || !Directory.Exists(from))
        {
            UpdateReady = false;
            CheckForUpdate();
            return;
        }
        // These names and any from the release's keep= list (';'-separated) match only the first
        // path segment of each file.
        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "ROS Launcher.exe", "launcher.ini", "ros_launcher.log" };
        string keepList;
        if (rel.TryGetValue("keep", out keepList))
            foreach (string item in keepList.Split(';'))
                if (item.Trim().Length > 0) keep.Add(item.Trim());
        SayUpdate("Updating to rev" + rev + "...", Theme.Muted);
        Log("update: installing rev" + rev + " from " + from);

        int copied = 0, kept = 0;
        try
        {
            // A trailing backslash is forced so that Substring strips the root exactly.
            string root = Path.GetFullPath(from).TrimEnd('\\') + "\\";
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // For example, root C:\rel\ROS_Proto\ and file C:\rel\ROS_Proto\Data\a.bin give
                // "Data\a.bin".
                string relPath = Path.GetFullPath(file).Substring(root.Length);
                string top = relPath.Split('\\', '/')[0];
                string dest = Path.Combine(Dir, relPath);
                // A kept name is skipped only when the file already exists here. A kept file that
                // is missing is still copied.
                if (keep.Contains(top) && File.Exists(dest)) { kept++; continue; }   // their file, their rules
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                File.Copy(file, dest, true);
                copied++;
            }
            // Copied after all game files, so a copy that stops midway leaves LiveRev at the old
            // rev and the update is offered again.
            File.Copy(Path.Combine(src, "ros_version.txt"), Path.Combine(Dir, "ros_version.txt"), true);
        }
        catch (Exception e)
        {
            SayUpdate("Update failed, click to try again", Theme.Bad);
            Say("Update stopped: " + e.Message, Theme.Bad);
            Log("update failed after " + copied + " files: " + e.Message);
            return;
        }

        string expected;
        rel.TryGetValue("dll_md5", out expected);
        // Md5 returns uppercase hex and "" when the file can't be read, so the comparison ignores
        // case.
        string actual = Md5(Path.Combine(Dir, "ROS_Proto_Data", "Managed", "Assembly-CSharp.dll"));
        // The check runs only when the release gives dll_md5=.
        if (!string.IsNullOrEmpty(expected) && !string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
        {
            SayUpdate("Update didn't check out, click to try again", Theme.Bad);
            Say("rev" + rev + " copied but the game files don't match. Try again.", Theme.Bad);
            Log("update: rev" + rev + " DLL md5 " + actual + " expected " + expected);
            // Deleting the version file makes LiveRev read 0, so the same rev is offered again on
            // the next check.
            try { File.Delete(Path.Combine(Dir, "ros_version.txt")); } catch { }
            return;
        }
        UpdateReady = false;
        SayUpdate("Updated to rev" + rev, Theme.Good);
        Say("Game updated to rev" + rev + ".", Theme.Good);
        Log("update: rev" + rev + " installed (" + copied + " files copied, " + kept + " of yours kept, DLL " + actual + ")");
    }

    // --- remote updater ----------------------------
    public static bool Remote { get { return Server.Length > 0; } }
    public static string Server = "";    // base URL of the update server
    /// <summary>
    /// Name of the channel file fetched from the server; update_channel= overrides it.
    /// </summary>
    public static string UpdateChannel = "early-access";
    /// <summary>
    /// Value of --server, set in Main before PickUpdateServer runs.
    /// </summary>
    private static string ServerArg = "";
    /// <summary>
    /// Main's arguments, reused when a self-update relaunches the EXE.
    /// </summary>
    private static string[] StartArgs = new string[0];
    /// <summary>
    /// True only for a server-backed copy running in InstallHome or started with --noinstall.
    /// </summary>
    private static bool SelfUpdatable;

    static void PickUpdateServer()
    {
        // --server takes priority over server= from the ini.
        string pick = ServerArg.Length > 0 ? ServerArg : Get("server", "").Trim();
        if (pick.Length == 0)
        {
            // No server set: a fresh folder, or one the launcher installed, takes the first
            // server line embedded in the build.
            if (!File.Exists(GameExe) || File.Exists(StatePath))
            {
                // The embedded list is consulted only for a folder without the game EXE, or one
                // with the install state file.
                try
                {
                    // A missing resource gives null, so the server stays blank and the launcher
                    // uses the local release folder.
                    var s = typeof(ROS).Assembly.GetManifestResourceStream("update_server.txt");
                    if (s != null) using (var r = new StreamReader(s))
                        foreach (string line in r.ReadToEnd().Split('\n'))
                        {
                            string l = line.Trim();
                            // Takes the first line that isn't blank and doesn't start with '#'.
                            if (l.Length > 0 && !l.StartsWith("#")) { pick = l; break; }
                        }
                }
                catch { }
            }
        }
        // Trimming the slash lets "/channels/..." and "/blobs/..." be appended directly. A blank
        // result leaves Remote false.
        Server = pick.TrimEnd('/');
        // When update_channel= is absent, the current default is kept.
        UpdateChannel = Get("update_channel", UpdateChannel).Trim();
    }

    /// <summary>
    /// InstallRemote writes this file: the version name, the sorted list of manifest files and the
    /// game EXE name.
    /// </summary>
    static string StatePath { get { return Path.Combine(Dir, StateName); } }
    /// <summary>
    /// Also added to InstallRemote's keep set, so no manifest entry can replace it.
    /// </summary>
    const string StateName = ".ros_installed.json";

    public static string InstallHome
    {
        get { return Path.Combine(LabDir, "game"); }
    }

    static bool GameRunningHere()
    {
        // Unlike Play's check, only a game started from this folder counts.
        foreach (Process p in Process.GetProcessesByName("ROS_Proto"))
        {
            // If a process's module can't be read, it is treated as running here, so no files are
            // touched.
            try { if (SamePath(p.MainModule.FileName, GameExe)) return true; }
            catch { return true; }  // can't tell: don't touch its files
        }
        return false;
    }

    static bool SamePath(string a, string b)
    {
        try
        {
            // Compares full paths, ignoring trailing separators and case. A path that can't be
            // resolved counts as different.
            return string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>The launcher's first run takes itself to its home: a copy, a shortcut, then it is gone.</summary>
    static bool InstallSelf()
    {
        try
        {
            // Path of this running EXE, which is copied into InstallHome.
            string me = typeof(ROS).Assembly.Location;
            Directory.CreateDirectory(InstallHome);
            string target = Path.Combine(InstallHome, "ROS Launcher.exe");
            // Holds the installed copy's file version, or null when nothing is installed yet.
            string have = File.Exists(target) ? FileVersionInfo.GetVersionInfo(target).FileVersion : null;
            Version mine = typeof(ROS).Assembly.GetName().Version;

            Version theirs;
            // True only when the installed EXE's file version parses and is greater than this
            // assembly's version.
            bool newer = have != null && System.Version.TryParse(have, out theirs) && theirs > mine;
            // Finds other launcher processes running from the installed path. This process is
            // excluded, and so is any process whose module can't be read.
            List<Process> open = Process.GetProcessesByName("ROS Launcher")
                .Where(p =>
                {
                    try { return p.Id != Process.GetCurrentProcess().Id && SamePath(p.MainModule.FileName, target); }
                    catch { return false; }
                }).ToList();
            if (open.Count > 0)
            {
                // Returns true in every branch below, so this process exits and the open launcher
                // stays in charge.
                if (newer || Sha(target) == Sha(me))   // already have this one (or a newer one)
                {
                    MessageBox.Show("Rockets on Stream is already open.", "Rockets on Stream");
                    return true;
                }
                // Declining also returns true, so this copy exits without replacing anything.
                if (MessageBox.Show("An older Rockets on Stream launcher is open.\r\n\r\nClose it and update to launcher " + Version + "?",
                        "Rockets on Stream", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return true;
                foreach (Process p in open)
                {
                    // Asks each process to close, waits 4 seconds, then kills it and waits 4 more.
                    try { p.CloseMainWindow(); if (!p.WaitForExit(4000)) { p.Kill(); p.WaitForExit(4000); } }
                    catch { }
                }
                Log("install: closed the open launcher to update it to " + Version);
            }

            // Copies only when the installed EXE isn't newer and is either missing or different by
            // SHA-256.
            if (!newer && (have == null || Sha(target) != Sha(me)))
                File.Copy(me, target, true);
            // a web-installed copy remembers the server it came from
            if (ServerArg.Length > 0)
            {
                string ini = Path.Combine(InstallHome, "launcher.ini");
                // Written only when no ini exists, so settings already in InstallHome are kept.
                if (!File.Exists(ini)) File.WriteAllText(ini, "server=" + ServerArg + "\r\n");
            }
            // Adds a desktop shortcut and a Start-menu shortcut, both pointing at the installed
            // EXE.
            Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Rockets on Stream.lnk"), target);
            Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Rockets on Stream.lnk"), target);
            // Starts the installed copy with its working directory set to InstallHome.
            Process.Start(new ProcessStartInfo(target) { WorkingDirectory = InstallHome, UseShellExecute = false });
            return true;   // the rest of this copy never runs; the installed one does
        }
        catch (Exception e)
        {
            // if the install fails, this copy just runs from where it is
            try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "ros_launcher_install.log"), DateTime.Now + " self-install: " + e.Message + "\r\n"); } catch { }
            // The error is logged to the temp folder, and Main goes on running this copy from its
            // current folder.
            return false;
        }
    }

    static void Shortcut(string lnk, string target)
    {
        if (File.Exists(lnk)) return;   // never overwrite one the person moved or edited
        try
        {
            // Uses late-bound COM through the WScript.Shell ProgID, with no interop reference.
            // Every failure is swallowed, so a missing shortcut never stops an install.
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
            Type st = sc.GetType();
            st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { target });
            st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { Path.GetDirectoryName(target) });
            st.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { "Rockets on Stream" });
            // "path,0" selects the first icon embedded in the target EXE.
            st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { target + ",0" });
            st.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
        }
        catch { }
    }

    /// <summary>
    /// Is this launcher behind the server's launcher channel? If so it downloads the new EXE,
    /// swaps it in for itself and starts it; the caller should then exit.
    /// </summary>
    static bool SelfUpdate(string[] args, bool noRestart)
    {
        string mine = typeof(ROS).Assembly.Location;
        string oldPath = Path.Combine(Dir, "ROS Launcher.old.exe");
        string newPath = Path.Combine(Dir, "ROS Launcher.new.exe");
        // Clears the ".old" EXE left by an earlier swap. The old process has to be gone for that
        // file to be deleted.
        try { if (File.Exists(oldPath)) File.Delete(oldPath); } catch { }
        try
        {
            // The launcher channel gives version, sha256 and size. A missing key or a network
            // failure throws into the catch below.
            var ch = Js.Deserialize<Dictionary<string, object>>(GetText(Server + "/channels/launcher.json"));
            Version have = typeof(ROS).Assembly.GetName().Version;
            // Lower-cased to match Download's lowercase hex digest.
            string sha = (ch["sha256"] as string ?? "").ToLowerInvariant();
            Version offered;
            // Updates only to a strictly higher parsed version with a full 64-character SHA-256.
            if (!System.Version.TryParse(ch["version"] as string ?? "", out offered) || offered <= have || sha.Length != 64)
                return false;   // this one is the newer (or a custom build of its own)
            Log("launcher update: " + have + " -> " + offered);
            // done and total only drive the progress text during the download.
            long done = 0, total = Convert.ToInt64(ch["size"]);
            // Download throws if the received bytes don't hash to sha, so an unchecked EXE never
            // reaches the swap.
            Download(Server + "/blobs/" + sha, newPath, sha, ref done, total);
            File.Move(mine, oldPath);               // a running EXE can be renamed, not overwritten
            // If moving the new EXE into place fails, the old one is moved back before the error
            // is rethrown, so the launcher path never stays empty.
            try { File.Move(newPath, mine); }
            catch { File.Move(oldPath, mine); throw; }
            Log("launcher update: " + offered + " installed");
            if (noRestart) return false;            // headless caller
            // Every original argument is wrapped in quotes for the new process.
            Process.Start(new ProcessStartInfo(mine, string.Join(" ", args.Select(a => "\"" + a + "\"").ToArray()))
                { WorkingDirectory = Dir, UseShellExecute = false });
            return true;                    // the caller exits now
        }
        catch (Exception e)
        {
            Log("launcher update check (" + Server + "): " + e.Message);
            // A half-downloaded or rejected ".new" file is removed.
            try { if (File.Exists(newPath)) File.Delete(newPath); } catch { }
            return false;                   // stay quiet: a missed update check is not an outage
        }
    }

    static string GetText(string url)
    {
        // Throws on any failure or non-success status; callers catch it.
        var r = (HttpWebRequest)WebRequest.Create(url);
        r.UserAgent = "ros-launcher/" + Version;
        r.Timeout = 20000; r.ReadWriteTimeout = 20000;
        // always ask for a fresh copy, never a cached one
        r.Headers[HttpRequestHeader.CacheControl] = "no-cache";
        // The body is read as UTF-8 text.
        using (WebResponse rs = r.GetResponse())
        using (var sr = new StreamReader(rs.GetResponseStream(), Encoding.UTF8)) return sr.ReadToEnd();
    }

    static string InstalledVersion()
    {
        // Returns null when the state file is missing or broken, or has no "version". CheckRemote
        // treats that as out of date whenever the game EXE exists.
        try { return Js.Deserialize<Dictionary<string, object>>(File.ReadAllText(StatePath))["version"] as string; }
        catch { return null; }
    }

    /// <summary>
    /// Shows one decimal below 10 MiB and none above. For example, 5,000,000 bytes gives "4.8 MB".
    /// </summary>
    static string MB(long b) { double m = b / 1048576.0; return m.ToString(b < 10 * 1048576 ? "0.0" : "0") + " MB"; }

    static string SafeRel(string rel)
    {
        // Turns backslashes into '/' before checking. For example, "Data/a.bin" passes and "../x"
        // throws.
        rel = rel.Replace('\\', '/');
        string[] path = rel.Split('/');
        // Rejects absolute paths, a ':' in the first segment, "." and ".." segments, and empty
        // segments from doubled or trailing slashes. The throw stops the whole install.
        if (rel.StartsWith("/") || path[0].Contains(":") || path.Any(p => p == ".." || p == "." || p.Length == 0))
            throw new IOException("unsafe path in release: " + rel);
        return rel;
    }

    static Dictionary<string, object> remoteRel;       // the server's release manifest
    /// <summary>
    /// Set together with remoteRel, and used as the version name written to the state file.
    /// </summary>
    static string remoteVer;

    static void CheckRemote()
    {
        SayUpdate("Checking for updates...", Theme.Muted);
        string verName;
        try
        {
            // Two requests: the channel file names a version, then that version's release manifest
            // is fetched.
            verName = Js.Deserialize<Dictionary<string, object>>(GetText(Server + "/channels/" + UpdateChannel + ".json"))["version"] as string;
            // The version name is escaped for the URL, but the raw name is what gets stored.
            remoteRel = Js.Deserialize<Dictionary<string, object>>(GetText(Server + "/releases/" + Uri.EscapeDataString(verName) + ".json"));
            remoteVer = verName;
        }
        catch (Exception e)
        {
            // Clearing remoteRel makes InstallRemote fetch the manifest again before its next
            // attempt.
            UpdateReady = false;
            remoteRel = null;
            SayUpdate("Can't reach the update server (click to retry)", Theme.Warn);
            if (!File.Exists(GameExe)) Say("No connection to the download server. Check your internet, then click INSTALL.", Theme.Warn);
            Log("update check (" + Server + "): " + e.Message);
            return;
        }
        // null when there is no usable state file.
        string have = InstalledVersion();
        // Without the game EXE, the total download size is added up from each manifest entry's
        // "size".
        if (!File.Exists(GameExe))
        {
            long total = 0;
            foreach (var kv in (Dictionary<string, object>)remoteRel["files"])
                total += Convert.ToInt64(((Dictionary<string, object>)kv.Value)["size"]);
            UpdateReady = true;
            SayUpdate("Ready to install " + remoteVer, Theme.OrangeHot);
            Say("Click INSTALL to download Rockets on Stream (" + MB(total) + ").", Theme.Cream);
        }
        else if (have != remoteVer)
        {
            // Any difference from the remote version counts as an update, including a missing
            // local version.
            UpdateReady = true;
            SayUpdate("Update available: " + remoteVer + "  (click to install)", Theme.OrangeHot);
            Log("update check: " + have + " here, " + remoteVer + " available");
        }
        else
        {
            UpdateReady = false;
            SayUpdate("Up to date (" + have + ")", Theme.Good);
        }
    }

    static void InstallRemote()
    {
        if (GameRunningHere())
        {
            SayUpdate("Close the game first, then click to update", Theme.Warn);
            Say("Close the game to install the update.", Theme.Warn);
            return;
        }
        // Fetches the manifest if this run doesn't have one yet, and gives up if that fetch fails
        // too.
        if (remoteRel == null) { CheckRemote(); if (remoteRel == null) return; }

        // Captured before any file moves, so the final message can tell an install from an update.
        bool fresh = !File.Exists(GameExe);
        string verName = remoteVer;
        // Files the launcher never replaces once they exist. Each name is a first path segment.
        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "ROS Launcher.exe", "launcher.ini", "ros_launcher.log", StateName };
        // The manifest may list more names to keep; each entry is converted to a string.
        object k; if (remoteRel.TryGetValue("keep", out k) && k is System.Collections.IEnumerable)
            foreach (object o in (System.Collections.IEnumerable)k) keep.Add(Convert.ToString(o));
        var files = (Dictionary<string, object>)remoteRel["files"];
        // Every download lands here first. Nothing in Dir changes until all files have passed
        // their hash check.
        string stage = Path.Combine(Dir, ".ros_stage");
        var need = new List<KeyValuePair<string, Dictionary<string, object>>>();
        long needBytes = 0;

        try
        {
            SayUpdate("Checking your files...", Theme.Muted);
            Say(fresh ? "Getting ready to download..." : "Checking which files changed...", Theme.Muted);
            foreach (var kv in files)
            {
                // Each manifest key is checked before it is used as a path under Dir.
                string rel = SafeRel(kv.Key);
                var info = (Dictionary<string, object>)kv.Value;
                string local = Path.Combine(Dir, rel.Replace('/', '\\'));
                if (File.Exists(local) && keep.Contains(rel.Split('/')[0])) continue;   // their file, their rules
                // The size is compared first, so SHA-256 is computed only for files of the right
                // length.
                if (File.Exists(local) && new FileInfo(local).Length == Convert.ToInt64(info["size"]) && Sha(local) == (string)info["sha256"])
                    continue;                                                           // already current
                need.Add(new KeyValuePair<string, Dictionary<string, object>>(rel, info));
                needBytes += Convert.ToInt64(info["size"]);
            }
            Log("update: " + InstalledVersion() + " -> " + verName + ": " + need.Count + " of " + files.Count
                + " files, " + MB(needBytes));

            // Clears leftovers from an earlier interrupted run.
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
            Directory.CreateDirectory(stage);
            long done = 0;
            var parts = new List<string[]>();
            int part = 0;
            foreach (var kv in need)
            {
                string sha = (string)kv.Value["sha256"];
                // Part files are numbered, so nested release paths need no folders inside the
                // stage.
                string partFile = Path.Combine(stage, (++part) + ".part");
                Exception err = null;
                // Up to 3 tries, pausing 1, 2, then 3 seconds after each failure. Download resets
                // done on failure, so progress isn't counted twice.
                for (int tries = 0; tries < 3; tries++)
                {
                    try { Download(Server + "/blobs/" + sha, partFile, sha, ref done, needBytes); err = null; break; }
                    catch (Exception e) { err = e; Thread.Sleep(1000 * (tries + 1)); }
                }
                // One file failing all 3 tries stops the install before any file is moved.
                if (err != null) throw new IOException(kv.Key + ": " + err.Message);
                // Each pair holds a staged part and its final path.
                parts.Add(new[] { partFile, Path.Combine(Dir, kv.Key.Replace('/', '\\')) });
            }

            foreach (string[] mv in parts)              // everything downloaded: swap it in
            {
                Directory.CreateDirectory(Path.GetDirectoryName(mv[1]));
                // File.Move doesn't overwrite, so the old file is deleted first.
                if (File.Exists(mv[1])) File.Delete(mv[1]);
                File.Move(mv[0], mv[1]);
            }
            // Deletes files listed in the previous state but absent from the new manifest, except
            // kept names. Without a readable state file this step is skipped.
            try                                         // old-version files the new one dropped
            {
                var prev = Js.Deserialize<Dictionary<string, object>>(File.ReadAllText(StatePath));
                foreach (object f in (System.Collections.IEnumerable)prev["files"])
                {
                    string rel = SafeRel(Convert.ToString(f));
                    if (!files.ContainsKey(rel) && !keep.Contains(rel.Split('/')[0]))
                        try { File.Delete(Path.Combine(Dir, rel.Replace('/', '\\'))); } catch { }
                }
            }
            catch { }
            // Written only after every file is in place. If the run stops earlier, the state keeps
            // the old version and the update is offered again.
            File.WriteAllText(StatePath, Js.Serialize(new Dictionary<string, object> {
                { "version", verName }, { "files", files.Keys.OrderBy(x => x).ToArray() },
                { "exe", remoteRel.ContainsKey("exe") ? remoteRel["exe"] : "ROS_Proto.exe" } }));
        }
        catch (Exception e)
        {
            SayUpdate("Download stopped, click to try again", Theme.Bad);
            Say("Download stopped: " + e.Message, Theme.Bad);
            Log("update failed: " + e.Message);
            return;
        }
        finally
        {
            // Runs on success and on failure, so a stopped run leaves no staged parts behind.
            try { if (Directory.Exists(stage)) Directory.Delete(stage, true); } catch { }
        }
        UpdateReady = false;
        SayUpdate("Up to date (" + verName + ")", Theme.Good);
        Say(fresh ? "Installed. Pick a mode and press PLAY." : "Updated to " + verName + ".", Theme.Good);
        Log("update: " + verName + " installed (" + need.Count + " files, " + MB(needBytes) + ")");
    }

    static void Download(string url, string dest, string sha, ref long done, long total)
    {
        var r = (HttpWebRequest)WebRequest.Create(url);
        r.UserAgent = "ros-launcher/" + Version;
        // Uses a 30-second response timeout and a 60-second read timeout.
        r.Timeout = 30000; r.ReadWriteTimeout = 60000;
        // done is shared across every file of one install. The catch puts it back to this value,
        // so a retry starts its count from the same place.
        long first = done;
        try
        {
            using (var hash = SHA256.Create())
            using (WebResponse rs = r.GetResponse())
            using (Stream src = rs.GetResponseStream())
            using (FileStream f = File.Create(dest))
            {
                var buf = new byte[65536];
                int n;
                // MinValue makes the first chunk always report progress. After that, reports come
                // at most every 250 ms.
                var last = DateTime.MinValue;
                while ((n = src.Read(buf, 0, buf.Length)) > 0)
                {
                    hash.TransformBlock(buf, 0, n, null, 0);
                    f.Write(buf, 0, n);
                    done += n;
                    if ((DateTime.Now - last).TotalMilliseconds > 250)
                    {
                        last = DateTime.Now;
                        // For example, 30 MB done of 120 MB gives 25. An unknown total shows 100.
                        int pct = total > 0 ? (int)(done * 100 / total) : 100;
                        SayUpdate("Downloading... " + pct + "%", Theme.Muted);
                        Say("Downloading " + MB(done) + " of " + MB(total) + " (" + pct + "%)", Theme.Cream);
                    }
                }
                // Closes the hash with an empty final block, so the digest covers exactly the
                // bytes written.
                hash.TransformFinalBlock(buf, 0, 0);
                // Compared as lowercase hex without dashes against the expected sha.
                if (BitConverter.ToString(hash.Hash).Replace("-", "").ToLowerInvariant() != sha)
                    throw new IOException("file didn't check out");
            }
        }
        catch { done = first; throw; }
    }

    static string Sha(string path)
    {
        try
        {
            // Returns lowercase hex, or "" when the file can't be read.
            using (SHA256 s = SHA256.Create()) using (FileStream f = File.OpenRead(path))
                return BitConverter.ToString(s.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
        }
        catch { return ""; }
    }

    /// <summary>MD5 of a file as hex, compared with the release's dll_md5.</summary>
    static string Md5(string path)
    {
        // Unlike Sha, the hex stays uppercase.
        try { using (MD5 m = MD5.Create()) using (FileStream f = File.OpenRead(path))
                  return BitConverter.ToString(m.ComputeHash(f)).Replace("-", ""); }
        catch { return ""; }
    }

    /// <summary>The game's build name from ros_version.txt, else from the last line of the build ledger.</summary>
    public static string BuildLine()
    {
        // code= in the game's version file wins over the ledger.
        var v = ReadVersion(Path.Combine(Dir, "ros_version.txt"));
        string code;
        if (v.TryGetValue("code", out code) && code.Length > 0) return "Game " + code;
        try
        {
            // Uses the last non-blank ledger line. An empty or missing ledger falls to the catch.
            string line = File.ReadAllLines(Path.Combine(Dir, "BUILD_LEDGER.txt")).Where(l => l.Trim().Length > 0).Last();
            // Keeps the text before the first '|'. For example, "b123 | notes" gives "Game b123".
            return "Game " + line.Split('|')[0].Trim();
        }
        catch { return "Game: unknown build"; }
    }

    public static Image Resource(string name)
    {
        try
        {
            // Embedded resources are looked up by exact manifest name. A missing one gives null.
            Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
            // The stream is left open because Image.FromStream needs it for the image's lifetime.
            return s == null ? null : Image.FromStream(s);
        }
        catch { return null; }
    }
}
