using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Diagnostics;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.VisualBasic.FileIO;

// Everything shared by the console bits (server.exe) and the GUI (TMVFANMP.exe):
// the settings file in the data folder next to the exe, where the game is, installing/uninstalling
// the plugin, the little UDP query protocol, and launching the game.
namespace TMVFANMP {
    public static class Core {
        /// <summary>
        /// BaseDirectory ends with a backslash. Without the trim, the first Path.GetDirectoryName
        /// in GameDir's parent walk would return the same folder again.
        /// </summary>
        public static readonly string ExeDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
        public static readonly string DataDir = Path.Combine(ExeDir, "TMVFANMP_Data");   // all our stuff lives here
        static string Ini { get { return Path.Combine(DataDir, "TMVFANMP.ini"); } }
        public const string GameExe = "Twisted Metal.exe";
        public const string DefaultMaster = "https://tmvfanmp-master.example";

        // Files we put into the game folder; Uninstall recycles exactly these.
        static readonly string[] LoaderFiles = { "winhttp.dll", "doorstop_config.ini", ".doorstop_version" };
        // A game we installed BepInEx into also stamps it, so Uninstall knows it may take BepInEx back out
        // again - but leaves one that pre-existed (someone else's mods) completely alone.
        const string OwnsBepInEx = "TMVFANMP_installed_BepInEx.txt";

        // The built-in car list, used when the game hasn't written its own.
        static readonly string[] DefaultCars = { "Roadkill", "Axel", "Sweet Tooth", "Thumper", "Warthog", "Spectre", "Cousin Eddie", "Hammerhead", "Slam", "Crimson Fury", "Outlaw", "Darkside", "Mr. Grimm", "Grasshopper", "Yellow Jacket", "Shadow", "Twister", "Deathtrap", "Minion", "Primeval", "Copperhead", "Longshot", "Holy Roller", "Calypso", "Mayday", "Sweetbot", "Pit Viper", "Auger", "Dark Tooth", "Pizza Boy", "Sweet Tooth (TM2)", "Warpath", "Mosh Pit", "Moneybags", "Goggle Eyes", "Lebaston", "Microblast", "Nogitsune", "Quatro", "White Zombie", "Trapper", "Slipstream", "The Joneses", "Brimstone", "Mime", "Treadnought", "Carnage", "Predator", "Outlaw (TM2)", "Club Kid", "12-Pak", "Juggernaut", "Piecemeal" };

        // The "Controls" setting: its values and what the settings list shows for each.
        public static readonly string[] ControlModes = { "auto", "kbm", "pad", "xbox", "ps4", "ps5", "switch", "generic" };
        /// <summary>
        /// Index-aligned with ControlModes: the same length and order.
        /// </summary>
        public static readonly string[] ControlNames = { "Auto - keyboard/mouse and any controller", "Keyboard & mouse only", "Controller (any kind)", "Xbox controller", "PS4 controller (DualShock 4)", "PS5 controller (DualSense)", "Switch Pro controller", "Other / generic controller" };

        // The last game Launch started from the configured folder, and the directory it was launched from.
        public static Process LastGame;
        public static string LastGameDir;
        // When LastGame was launched (Unix time, UTC).
        public static long LastGameStart;

        // The player's settings (game folder, name, default car).
        public static string Get(string key, string def = "") {
            var b = new StringBuilder(1024);
            // At most 1023 characters come back, so a longer value is cut short.
            GetPrivateProfileString("Launcher", key, def, b, b.Capacity, Ini);
            return b.ToString();
        }
        public static void Set(string key, string value) {
            Directory.CreateDirectory(DataDir);
            // null is written as an empty value. Passing null to WritePrivateProfileString would
            // delete the key instead.
            WritePrivateProfileString("Launcher", key, value ?? "", Ini);
        }
        public static int GetInt(string key, int def) {
            // A stored value that isn't a whole number falls back to def.
            int v; return int.TryParse(Get(key, def.ToString()), out v) ? v : def;
        }
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        static extern int GetPrivateProfileString(string s, string k, string d, StringBuilder r, int n, string f);
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        static extern bool WritePrivateProfileString(string s, string k, string v, string f);

        // Create LINK as a hard link to TARGET: the same bytes,
        // occupying no extra disk space. Both names must be on the same drive.
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool CreateHardLink(string link, string target, IntPtr sa);

        /// <summary>
        /// Where xinput1_4.dll can't be loaded the call throws. Both callers catch that and carry
        /// on with HID pads.
        /// </summary>
        [DllImport("xinput1_4.dll")]
        internal static extern int XInputGetState(int index, out XState state);

        /// <summary>
        /// The field order must match XINPUT_STATE (packet number, then the gamepad block), because
        /// the struct is filled in place by the native call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct XState {
            public uint Packet;
            public ushort Buttons;
            public byte LT, RT;
            public short LX, LY, RX, RY;
        }

        public static string GameDir {
            get {
                string d = Get("GameDir", "");
                // A saved folder is used only while it still holds the game exe.
                if (IsGame(d)) return d;
                // Otherwise assume we live somewhere inside the install.
                for (var cur = ExeDir; cur != null; cur = Path.GetDirectoryName(cur))
                    if (IsGame(cur)) return cur;
                // "" is what callers get when no game is found, and IsGame rejects it.
                return "";
            }
            set { Set("GameDir", value); }
        }
        public static bool IsGame(string dir) {
            // Null or empty is rejected without touching the disk.
            return !string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, GameExe));
        }

        // "host:port" -> (host, port); def when there's no valid port.
        public static (string host, int port) HostPort(string s, int def) {
            s = (s ?? "").Trim();
            // The last colon splits the port: "tm.example:7000" gives ("tm.example", 7000).
            // Without a colon, with ":7000", or with a non-numeric port, the whole string comes
            // back with def.
            int colon = s.LastIndexOf(':');
            int port;
            if (colon > 0 && int.TryParse(s.Substring(colon + 1), out port)) return (s.Substring(0, colon), port);
            return (s, def);
        }

        // The game's car names (as the plugin lists them), or the built-in list.
        public static List<string> Cars() {
            string file = Path.Combine(GameDir, "BepInEx", "TMVFANMP_cars.txt");
            if (File.Exists(file)) {
                try {
                    // Only lines with at least two '=' count, and the third field is the name:
                    // "3=x=Sweet Tooth" gives "Sweet Tooth". Any read error falls back to the
                    // built-in list.
                    var cars = File.ReadAllLines(file).Select(l => l.Split('=')).Where(p => p.Length >= 3).Select(p => p[2]).ToList();
                    if (cars.Count > 0) return cars;
                } catch { }
            }
            return DefaultCars.ToList();
        }

        // Null = the configured folder / your base name / the car saved in settings.
        public class LaunchOptions {
            public string Game;                  // install folder to launch from (null = the configured one)
            public string Name;                  // null = your base name from settings
            public int? Car;                    // null = the car saved in settings
            public string Host = "";            // empty = play ALONE (no match)
            public int Port = Proto.DefaultPort;
            public string Password = "";
            public string ExtraArgs = "";       // passed through verbatim
        }

        // --- the plugin -----------------------------------------------------------------

        // The embedded files, by name (e.g. "TMVFANMP.dll").
        static byte[] Embedded(string name) {
            Assembly a = Assembly.GetExecutingAssembly();
            using (Stream s = a.GetManifestResourceStream("embed." + name)) {
                // Resources are stored under "embed." plus the file name.
                if (s == null) throw new Exception("this TMVFANMP.exe is missing " + name + " - rebuild it");
                var ms = new MemoryStream(); s.CopyTo(ms); return ms.ToArray();
            }
        }

        // A stream of one of the exe's embedded resources, by name (e.g. "lan-icon.png"); null if it's not there.
        public static Stream EmbeddedStream(string name) {
            return Assembly.GetExecutingAssembly().GetManifestResourceStream("embed." + name);
        }

        public static bool Installed(string game) {
            return IsGame(game) && File.Exists(Path.Combine(game, "winhttp.dll")) && File.Exists(Path.Combine(game, "BepInEx", "plugins", "TMVFANMP.dll"));
        }

        // Undo by moving to the Recycle Bin (where one exists) rather than deleting for good.
        static void Recycle(string file) {
            FileSystem.DeleteFile(file, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
        }

        // Installs (or updates) the plugin into game. Safe to re-run. Returns what it did.
        // NOTE on BepInEx: a file from TMVFANMP's own copy is only written when it is missing
        // or its size differs from ours.
        public static string Install(string game = null) {
            game = game ?? GameDir;
            if (!IsGame(game)) throw new Exception("Pick your TM5 folder first (the one with \"Twisted Metal.exe\" in it) in Settings.");
            int done = 0;
            // Stamp the game as ours only when BepInEx isn't already there.
            bool bepInExExisted = Directory.Exists(Path.Combine(game, "BepInEx")) || File.Exists(Path.Combine(game, "winhttp.dll"));
            if (!bepInExExisted) {
                Directory.CreateDirectory(Path.Combine(game, "BepInEx"));
                File.WriteAllText(Path.Combine(game, "BepInEx", OwnsBepInEx),
                    "TMVFANMP installed BepInEx here; Uninstall in TMVFANMP.exe removes it again.\r\n");
            }
            using (var z = new ZipArchive(new MemoryStream(Embedded("BepInEx.zip")), ZipArchiveMode.Read)) {
                foreach (ZipArchiveEntry e in z.Entries) {
                    // Zip directory entries end in "/".
                    if (e.FullName.EndsWith("/") || e.Name == "changelog.txt") continue;
                    // Zip entry names use '/', which is converted to a Windows path under the game
                    // folder.
                    string dest = Path.Combine(game, e.FullName.Replace('/', '\\'));
                    // This is a size-only check. A file with the same length but different bytes
                    // stays as it is.
                    if (File.Exists(dest) && new FileInfo(dest).Length == e.Length) continue;   // already in place
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    e.ExtractToFile(dest, true); done++;
                }
            }
            string plugins = Path.Combine(game, "BepInEx", "plugins");
            Directory.CreateDirectory(plugins);
            // Plugin files from before the rename are recycled, not deleted.
            foreach (string old in new[] { "TM5MP.dll", "TM5Coop.dll" })     // renamed mods
                if (File.Exists(Path.Combine(plugins, old))) Recycle(Path.Combine(plugins, old));
            byte[] want = Embedded("TMVFANMP.dll");
            string dll = Path.Combine(plugins, "TMVFANMP.dll");
            // The plugin is compared byte for byte, unlike the BepInEx files, so a same-sized
            // rebuild still gets written.
            if (!File.Exists(dll) || !File.ReadAllBytes(dll).SequenceEqual(want)) { File.WriteAllBytes(dll, want); done++; }
            // HideConsole only changes a config file that BepInEx has already written, so on a
            // first install it does nothing. It takes effect on a later Install, and Launch runs
            // one every time.
            if (HideConsole(game)) done++;
            // done counts files written plus the config change, so 0 means nothing on disk
            // changed.
            return done == 0 ? "TMVFANMP is installed and up to date." : "Installed TMVFANMP into " + game;
        }

        // BepInEx opens a console window showing its own engine log - handy while developing, but
        // a window in the middle of a finished game that nobody is meant to look at. We turn
        // that window off (config\BepInEx.cfg, [Logging.Console]). True if it changed something.
        static bool HideConsole(string game) {
            string cfg = Path.Combine(game, "BepInEx", "config", "BepInEx.cfg");
            if (!File.Exists(cfg)) return false;
            string[] lines = File.ReadAllLines(cfg);
            bool inConsole = false, changed = false;
            for (int i = 0; i < lines.Length; i++) {
                string t = lines[i].Trim();
                // Any section header ends the [Logging.Console] section. Only Enabled lines inside
                // it are touched.
                if (t.StartsWith("[")) { inConsole = t == "[Logging.Console]"; continue; }
                // Spaces are ignored in the check, so "Enabled=false" and "Enabled = false" both
                // count as already off.
                if (inConsole && t.StartsWith("Enabled") && t.Replace(" ", "") != "Enabled=false") {
                    lines[i] = "Enabled = false"; changed = true;
                }
            }
            // The file is rewritten only when a line was changed.
            if (changed) File.WriteAllLines(cfg, lines);
            return changed;
        }

        static void RecycleDir(string dir) {
            FileSystem.DeleteDirectory(dir, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
        }

        // "Uninstall" for a regular player: nothing is deleted for good - it all goes to the
        // Recycle Bin - so one more Install + Play brings it right back. Takes out the mod, and also
        // player 2's copy of the game for co-op (that's our own files too). Touches nothing else:
        // saves, BepInEx's caches, other people's mods. Returns what it did.
        public static List<string> Uninstall(string game = null) {
            game = game ?? GameDir;
            var removed = new List<string>();
            // A folder that isn't a game gives an empty list and nothing is touched.
            if (!IsGame(game)) return removed;
            string bepDir = Path.Combine(game, "BepInEx");
            // The stamp alone decides whether the whole BepInEx folder goes, including any plugins
            // added to it since.
            if (File.Exists(Path.Combine(bepDir, OwnsBepInEx))) {
                // We put BepInEx there - so the whole bit comes back out (loader, BepInEx, our plugin).
                foreach (string f in LoaderFiles.Select(f => Path.Combine(game, f)).Where(File.Exists)) {
                    Recycle(f); removed.Add(Path.GetFileName(f));
                }
                if (Directory.Exists(bepDir)) { RecycleDir(bepDir); removed.Add("BepInEx\\"); }
            } else if (Directory.Exists(bepDir)) {
                // BepInEx was already in the game before we were (someone else's mods): leave it and its
                // config, caches and plugins entirely alone - take out just our own bits.
                foreach (string f in new[] { Path.Combine(bepDir, "plugins", "TMVFANMP.dll"),
                                             Path.Combine(bepDir, "config", "dorlelia.tmvfanmp.cfg"),
                                             Path.Combine(bepDir, "TMVFANMP_status.txt"),
                                             Path.Combine(bepDir, "TMVFANMP_cars.txt") }
                             .Concat(Directory.GetFiles(bepDir, "TMVFANMP-*.log")).Where(File.Exists)) {
                    // Reported relative to the game, e.g. "BepInEx\plugins\TMVFANMP.dll".
                    Recycle(f); removed.Add("BepInEx\\" + f.Substring(bepDir.Length).TrimStart('\\'));
                }
            }
            // Player 2's co-op copy of the game folder, if there is one.
            string p2 = Player2Dir(game);
            if (Directory.Exists(p2) && File.Exists(Path.Combine(p2, GameExe))) {
                // A "_Player2" folder with the exe but without our marker or plugin is left alone,
                // so a folder that merely has the same name is never recycled.
                bool ours = File.Exists(Path.Combine(p2, P2Marker)) || File.Exists(Path.Combine(p2, "BepInEx", "plugins", "TMVFANMP.dll"));
                if (ours) { RecycleDir(p2); removed.Add(Path.GetFileName(p2) + "\\ (player 2's copy)"); }
            }
            return removed;
        }

        // --- controllers ----------------------------------------------------------------

        // What a controller kind ("xbox", "ps4", ...) is called in the launcher.
        public static string KindName(string k) {
            switch (k) {
                case "xbox": return "Xbox controller";
                case "ps4": return "PS4 controller";
                case "ps5": return "PS5 controller";
                case "switch": return "Switch Pro controller";
                case "generic": return "Other controller";
                default: return "Controller";
            }
        }

        // Every controller that can be seen right now: XInput slots first, then HID pads.
        public static List<string> DetectedControllers() {
            var found = new List<string>();
            try {
                XState s;
                // 0 means a pad is connected in that slot, and XInput has slots 0 to 3.
                for (int i = 0; i < 4; i++)
                    if (XInputGetState(i, out s) == 0) found.Add("Xbox controller");
            } catch { }
            HidPads.Run();
            foreach (HidPads.Pad p in HidPads.Connected())
                found.Add(KindName(p.Kind) + " (" + p.Name + ")");
            return found;
        }

        // Whether a controller of this kind is connected ("pad" = any kind). HID pads get
        // up to a second to show up.
        public static bool ControllerConnected(string kind = "pad") {
            // Kinds other than "pad" and "xbox" are looked for only among HID pads.
            if (kind != "pad" && kind != "xbox") {
                HidPads.Run();
                // This polls at most 10 × 100 ms, about a second, and stops as soon as one
                // appears.
                for (int i = 0; i < 10 && !HidPads.Connected().Any(p => p.Kind == kind); i++) Thread.Sleep(100);
                return HidPads.Connected().Any(p => p.Kind == kind);
            }
            try {
                XState s;
                for (int i = 0; i < 4; i++)
                    if (XInputGetState(i, out s) == 0) return true;
            } catch { }
            // "xbox" is answered by XInput alone. Only "pad" goes on to HID pads.
            if (kind == "xbox") return false;
            HidPads.Run();
            for (int i = 0; i < 10 && HidPads.Connected().Length == 0; i++) Thread.Sleep(100);
            return HidPads.Connected().Length != 0;
        }

        // --- launching ------------------------------------------------------------------

        // HUD toggles from the settings (Hud_<key>), passed to the game as "--tmv-hud key=1|0,...".
        public static bool HudOn(string key, bool def) { return Get("Hud_" + key, def ? "1" : "0") != "0"; }
        public static string HudArg() {
            // With nothing saved this gives "safe=0,hp=1,flash=1,dmg=1,tags=1,bar=1".
            var keys = new[] { new { k = "safe", d = false }, new { k = "hp", d = true }, new { k = "flash", d = true }, new { k = "dmg", d = true }, new { k = "tags", d = true }, new { k = "bar", d = true } };
            return string.Join(",", keys.Select(k => k.k + "=" + (HudOn(k.k, k.d) ? "1" : "0")));
        }

        // Launches the game with everything passed through on the command line (the plugin reads it).
        // Returns the Process; a launch from the configured folder is also remembered in LastGame.
        public static Process Launch(LaunchOptions o) {
            string game = o.Game ?? GameDir;
            // This throws when the folder isn't a game, so no process is started.
            Install(game);     // make sure the loader + plugin really are there
            var args = new StringBuilder();
            // The port is sent only together with a host. An empty Host sends no connect argument.
            if (o.Host.Length > 0) args.Append("--tmv-connect ").Append(Quote(o.Host + ":" + o.Port)).Append(' ');
            args.Append("--tmv-name ").Append(Quote(o.Name ?? Get("Name", "Player"))).Append(' ');
            if (o.Password.Length > 0) args.Append("--tmv-password ").Append(Quote(o.Password)).Append(' ');
            // -1 when no car is saved and none is given.
            args.Append("--tmv-car ").Append(o.Car ?? GetInt("Car", -1)).Append(' ');
            args.Append("--tmv-hud ").Append(HudArg()).Append(' ');
            args.Append("--tmv-controls ").Append(Get("Controls", "auto")).Append(' ');
            args.Append(o.ExtraArgs);
            // Trim drops the trailing space left when ExtraArgs is empty.
            Process p = Process.Start(new ProcessStartInfo(Path.Combine(game, GameExe), args.ToString().Trim()) {
                WorkingDirectory = game,
                UseShellExecute = false
            });
            // Only a launch from the configured folder is recorded. A launch with an explicit
            // Game, such as player 2's copy, leaves LastGame alone.
            if (o.Game == null) { LastGame = p; LastGameDir = game;
                LastGameStart = DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }
            return p;
        }
        /// <summary>
        /// Double quotes are stripped rather than escaped, so a name like a"b reaches the game as
        /// "ab", and null becomes "".
        /// </summary>
        static string Quote(string s) { return "\"" + (s ?? "").Replace("\"", "") + "\""; }

        // Player 2's copy of the game, next to ours, e.g. "...\Twisted Metal_Player2".
        public static string Player2Dir(string game) {
            // The trim makes "...\Twisted Metal\" and "...\Twisted Metal" give the same
            // "...\Twisted Metal_Player2".
            return Path.Combine(Path.GetDirectoryName(game.TrimEnd('\\')), Path.GetFileName(game.TrimEnd('\\')) + "_Player2");
        }

        // Makes (or refreshes) player 2's copy of the game for co-op, next to the real one.
        // The copy SHARES player 1's game files through hard links - it's the exact same
        // bytes on the drive, not a duplicate, so it takes no extra space (falls back to a
        // real copy if the drives don't allow hard links). We skip BepInEx\ and install our
        // own loader + plugin into the copy instead. Returns the folder to launch player 2 from.
        public static string PreparePlayer2(Action<string> status) {
            string game = GameDir;
            if (!IsGame(game)) throw new Exception("Pick your TM5 folder first (Settings).");
            string p2 = Player2Dir(game);
            var files = Directory.GetFiles(game, "*", System.IO.SearchOption.AllDirectories)
                .Where(f => !f.Substring(game.Length).TrimStart('\\').StartsWith("BepInEx", StringComparison.OrdinalIgnoreCase))
                .ToList();
            int made = 0;
            foreach (string src in files) {
                string dest = p2 + src.Substring(game.TrimEnd('\\').Length);
                // A file of the same size is taken as already linked, so later runs only redo
                // files whose size changed.
                if (File.Exists(dest) && new FileInfo(dest).Length == new FileInfo(src).Length) continue;
                // Shown once, before the first file that needs work.
                if (made == 0) status("Setting up player 2's copy of the game (one time, uses no extra space)...");
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                // CreateHardLink fails when the name already exists, so a stale file is removed
                // first.
                if (File.Exists(dest)) File.Delete(dest);
                if (!CreateHardLink(dest, src, IntPtr.Zero))
                    File.Copy(src, dest);
                made++;
            }
            string marker = Path.Combine(p2, P2Marker);
            // The marker is what lets Uninstall recognise this folder as ours.
            if (!File.Exists(marker))
                File.WriteAllText(marker, "Player 2's copy of TM5 for TMVFANMP local co-op (hard links: no extra space). Uninstall in TMVFANMP.exe removes it.\r\n");
            // BepInEx\ was skipped above, so the copy gets its own loader and plugin here.
            Install(p2);
            return p2;
        }
        const string P2Marker = "TMVFANMP_player2_copy.txt";

        // Window bounds "x,y,w,h" for one half of the primary screen (0 = left, 1 = right), 16:9.
        public static string Half(int which) {
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            int w = area.Width / 2 - 16;
            // On a 1920×1040 working area: w = 944, h = 531, x = 8 (left) or 968 (right), y = 234.
            int h = (int)(w * 9 / 16d);
            return string.Format("{0},{1},{2},{3}", area.X + which * (area.Width / 2) + 8, area.Y + Math.Max(0, (area.Height - h) / 2 - 20), w, h);
        }

        // --- servers --------------------------------------------------------------------

        // FNV-1a hash of the bytes.
        static uint Fnv1a(byte[] data) {
            uint h = 2166136261u;
            // XOR before multiply is the 1a order. Changing it changes the fallback file names, so
            // files already written would not be reused.
            foreach (byte b in data) { h ^= b; h *= 16777619u; }
            return h;
        }

        // The embedded server exe, written out to the data folder. If the file there is in use
        // (an older server still running), a copy named after this build's hash is used instead.
        public static string ServerExe {
            get {
                Directory.CreateDirectory(DataDir);
                string exe = Path.Combine(DataDir, "TMVFANMP_Server.exe");
                byte[] want = Embedded("TMVFANMP_Server.exe");
                // The file is rewritten only when its bytes differ from the embedded exe.
                if (!File.Exists(exe) || !File.ReadAllBytes(exe).SequenceEqual(want)) {
                    try {
                        File.WriteAllBytes(exe, want);
                    } catch (IOException) {
                        // The name comes from the bytes, so one build always reuses its own
                        // fallback copy and a different build gets a different one.
                        string alt = Path.Combine(DataDir, "TMVFANMP_Server-0.0.4-" + Fnv1a(want).ToString("x8") + ".exe");
                        if (!File.Exists(alt) || !File.ReadAllBytes(alt).SequenceEqual(want)) File.WriteAllBytes(alt, want);
                        return alt;
                    }
                }
                return exe;
            }
        }

        // Starts a dedicated server (minimized console).
        public static Process HostServer(string name, int port, int max, string password, string level, int difficulty, bool listed, string master, int mode = 0, int lives = 3, bool localOnly = false, string hostName = "") {
            string args = string.Format("--name {0} --port {1} --max {2} --level {3} --difficulty {4} --mode {5} --lives {6}",
                Quote(name), port, max, Quote(level), difficulty, Proto.ModeArg(mode), lives) + (localOnly ? " --local" : "");
            if (hostName.Length > 0) args += " --host-name " + Quote(hostName);
            if (password.Length > 0) args += " --password " + Quote(password);
            // A master is passed only when the server is listed, not local-only, and has one.
            // Every other case sends --no-master.
            args += listed && !localOnly && master.Length > 0 ? " --master " + Quote(master) : " --no-master";
            return Process.Start(new ProcessStartInfo(ServerExe, args) {
                WorkingDirectory = DataDir,
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Minimized
            });
        }

        // The server list to use: the one from settings, unless it's empty or a local/old address.
        public static string Master {
            get {
                string m = Get("Master", "").Trim();
                // An empty setting, or one that starts with a loopback or the old fixed address,
                // falls back to DefaultMaster.
                if (m.Length != 0 && !m.StartsWith("127.") && !m.StartsWith("localhost") && !m.StartsWith("203.0.113.10")) return m;
                return DefaultMaster;
            }
        }

        // Runs a server list (master) only, on this machine.
        public static Process RunMaster(int port = Proto.DefaultPort) {
            return Process.Start(new ProcessStartInfo(ServerExe, string.Format("--master-only --master-port {0}", port)) {
                WorkingDirectory = DataDir,
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Minimized
            });
        }

        // The servers a master lists. An http(s) master is asked for /servers; servers behind the
        // same public address as us are listed by their LAN address. Anything else is "host[:port]";
        // when that public master can't be reached, one on this machine is tried.
        public static async Task<List<ServerInfo>> MasterList(string master) {
            string json = null;
            var list = new List<ServerInfo>();
            if (master.StartsWith("http", StringComparison.OrdinalIgnoreCase)) {
                string myIp;
                using (var wc = new WebClient()) {
                    json = await wc.DownloadStringTaskAsync(new Uri(master.TrimEnd('/') + "/servers"));
                    myIp = wc.ResponseHeaders["x-your-ip"] ?? "";
                }
                // "name", "ip", "port", "players", "max" and "password" must be present, or the
                // lookup throws. "lan" and "map" are optional.
                foreach (Dictionary<string, object> s in new JavaScriptSerializer().Deserialize<object[]>(json)) {
                    string ip = Convert.ToString(s["ip"]);
                    string lan = s.ContainsKey("lan") ? Convert.ToString(s["lan"]) : "";
                    // A server behind the same public address as us is listed by its LAN address.
                    // The public address comes from the master's x-your-ip header, and "" (header
                    // absent) matches no server.
                    if (ip == myIp && IsPrivate(lan)) ip = lan;
                    list.Add(new ServerInfo {
                        Name = Convert.ToString(s["name"]), Ip = ip, Port = Convert.ToInt32(s["port"]),
                        Players = Convert.ToInt32(s["players"]), Max = Convert.ToInt32(s["max"]),
                        Password = Convert.ToBoolean(s["password"]), Map = s.ContainsKey("map") ? Convert.ToString(s["map"]) : ""
                    });
                }
                return list;
            }
            var (mh, mp) = HostPort(master, Proto.DefaultPort);
            bool tryLocal = false;
            try {
                using (var wc = new WebClient())
                    json = await wc.DownloadStringTaskAsync(new Uri(string.Format("http://{0}:{1}/servers", mh, mp)));
            } catch (WebException) when (!IsPrivate(mh)) {
                tryLocal = true;
            }
            if (tryLocal) {
                using (var wc = new WebClient())
                    json = await wc.DownloadStringTaskAsync(new Uri(string.Format("http://127.0.0.1:{0}/servers", mp)));
                // Set to loopback so the rewrite below leaves the local master's private addresses
                // as they are.
                mh = "127.0.0.1";
            }
            foreach (Dictionary<string, object> s in new JavaScriptSerializer().Deserialize<object[]>(json)) {
                string ip = Convert.ToString(s["ip"]);
                if (IsPrivate(ip) && !IsPrivate(mh) && mh != "localhost") ip = mh;
                list.Add(new ServerInfo {
                    Name = Convert.ToString(s["name"]), Ip = ip, Port = Convert.ToInt32(s["port"]),
                    Players = Convert.ToInt32(s["players"]), Max = Convert.ToInt32(s["max"]),
                    Password = Convert.ToBoolean(s["password"]), Map = s.ContainsKey("map") ? Convert.ToString(s["map"]) : ""
                });
            }
            return list;
        }

        static bool IsPrivate(string ip) {
            IPAddress addr;
            int second;
            return IPAddress.TryParse(ip, out addr) && (IPAddress.IsLoopback(addr) || ip.StartsWith("10.") || ip.StartsWith("192.168.")
                || ip.StartsWith("172.") && int.TryParse(ip.Split('.')[1], out second) && second >= 16 && second <= 31);
        }

        // Asks a server for its info over UDP; null if it doesn't answer in time.
        public static async Task<ServerInfo> Ping(string host, int port, int timeoutMs = 1500) {
            using (var u = new UdpClient()) {
                // The ping time starts before the send, so it covers the whole round trip.
                var sw = Stopwatch.StartNew();
                byte[] query = Proto.Packet(Proto.InfoReq, null);
                await u.SendAsync(query, query.Length, host, port);
                Task<UdpReceiveResult> recv = u.ReceiveAsync();
                // On timeout the using block disposes the client, which ends the pending receive.
                if (await Task.WhenAny(recv, Task.Delay(timeoutMs)) != recv) return null;
                UdpReceiveResult res = recv.Result;
                byte type;
                BinaryReader r;
                // A reply of any other type, or one Proto.Open rejects, is treated as no answer.
                if (!Proto.Open(res.Buffer, res.Buffer.Length, out type, out r) || type != Proto.Info) return null;
                // The fields are read in the order the server writes them. A short reply throws
                // rather than returning null.
                return new ServerInfo {
                    Name = r.ReadString(), Players = r.ReadByte(), Max = r.ReadByte(), Password = r.ReadBoolean(),
                    Map = r.ReadString(), Difficulty = r.ReadByte(), Mode = r.ReadByte(),
                    Ip = host, Port = port, Ping = (int)sw.ElapsedMilliseconds
                };
            }
        }
    }
}
