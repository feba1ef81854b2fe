/*
 * Builds the launcher's main window: a header, a left strip of page buttons, a page area and a
 * one-line status bar. The constructor builds every page once through AddPage, which wraps each
 * page in a titled panel, stores it under its name and adds a matching nav button. Show switches
 * the visible page and records its name in the page field, which the controller navigator and
 * UpdateDiscord both read. Pages keep their choices through Core.Get/Core.Set and start games or
 * servers through Core.Launch and Core.HostServer. The Online page fills its server list
 * asynchronously, and a ticket counter lets only the newest refresh write rows. A three-second
 * timer pushes a Discord presence built from the launcher page, or from a key=value status file in
 * the last launched game's folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Text;
using System.Diagnostics;
using System.Threading.Tasks;

namespace TMVFANMP {
    // The whole launcher in one window: glass panels, a sweeping red/orange fire header with the animated scroll, big
    // chunky buttons, and a left nav strip.
    class Lobby : Form {
        // the uninstall dialog's wording lives here so install-story edits aren't buried in the UI code
        public const string UninstallText = "Remove TMVFANMP and put your game back the way it was?\n\n" +
            "- The TMVFANMP mod and the mod loader (BepInEx) it installed\n" +
            "- Player 2's copy of the game (local co-op), if there is one\n\n" +
            "If you had BepInEx with other mods before TMVFANMP, those stay - only TMVFANMP's files go.\n" +
            "Everything goes to the Recycle Bin. Your game and saves are not touched.";

        /// <summary>
        /// nav holds the BETA label, one button per page and Quit; content holds every page
        /// wrapper, and Show keeps only one of them visible.
        /// </summary>
        readonly Panel nav, content;
        /// <summary>
        /// The header is docked across the top and also hosts the player card with the bug-report
        /// button.
        /// </summary>
        readonly FireHeader top;
        /// <summary>
        /// The single status line; every message goes through Status so the colour is always set
        /// along with the text.
        /// </summary>
        readonly Label status;
        /// <summary>
        /// Page name to wrapper panel. The key is also the nav button's text, and Show and the
        /// controller page switcher both rely on that match to pair buttons with pages.
        /// </summary>
        readonly Dictionary<string, Control> pages = new Dictionary<string, Control>();
        /// <summary>
        /// Kept in the order AddPage was called, which is also the order the controller page
        /// switcher cycles through.
        /// </summary>
        readonly List<LobbyButton> navButtons = new List<LobbyButton>();
        /// <summary>
        /// servers, direct, nameBox and carBox are created inside PlayPage and used by
        /// RefreshServers, JoinSelected, Play and the host page, so PlayPage must run before any of
        /// them; the constructor builds all pages before anything can be clicked.
        /// </summary>
        ListView servers;
        TextBox direct, nameBox;
        CarCard carBox;
        /// <summary>
        /// Shown as a notice strip on the Local Co-op page only (see AddPage).
        /// </summary>
        public const string EarlyText = "EARLY ACCESS - TMVFANMP is still being worked on, so please be patient! " +
            "Found a bug? Report it on Discord (top right).";
        /// <summary>
        /// Shown as a notice strip on every page added with beta = true.
        /// </summary>
        public const string BetaText = "BETA - these features are still being worked on. Use at your own risk! " +
            "Expect bugs, desyncs and crashes.";
        /// <summary>
        /// Disposed in the FormClosed handler, after the presence timer has been stopped.
        /// </summary>
        readonly DiscordPresence discord = new DiscordPresence();
        /// <summary>
        /// Unix seconds when the window was built; used as the presence start time whenever no game
        /// is running.
        /// </summary>
        readonly long launcherStart = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        /// <summary>
        /// Name of the visible page; starts on the page the constructor shows first, so presence
        /// and controller navigation agree before any click.
        /// </summary>
        string page = "Local Co-op";
        /// <summary>
        /// Set the first time the Online page is shown so the list auto-fills only once; Save in
        /// Settings refreshes the list only after that.
        /// </summary>
        bool listed;
        int refreshes;   // only the latest server refresh fills the list
        /// <summary>
        /// Opened by OpenDiscord and quoted in the How to Play text and in the error message when
        /// no browser can be started.
        /// </summary>
        public const string DiscordUrl = "https://discord.gg/example";
        // shown until the server's copy loads - the newest release's notes
        const string BuiltInNews =
"v0.0.4 - 3D CAR SELECT + PLAYER 1 ON A CONTROLLER\n"+
"\n"+
"NEW - 3D CAR SELECT\n"+
"- Every car turns in 3D. Click your car (or press A on a controller) to open the car select:\n"+
"  < > or the d-pad picks the car, drag it or use the right stick to turn it, LB/RB jumps 5 cars.\n"+
"- On the Local co-op, Single player and Online pages. Nothing to set up - the 3D cars come with TMVFANMP.\n"+
"\n"+
"NEW - PLAYER 1 ON A CONTROLLER\n"+
"- Local co-op: each player picks what they play on - Keyboard, any controller, or their kind\n"+
"  (Xbox, PS4, PS5, Switch Pro, Other). Two controllers: player 1 gets the first one, player 2 the next.\n"+
"\n"+
"FIXED\n"+
"- On a controller, Controls in the multiplayer menu skips \"Keyboard & mouse only\"\n"+
"  (it switched off the controller in your hands).\n"+
"\n"+
"\n"+
"v0.0.3 - CONTROLLER SUPPORT\n"+
"\n"+
"NEW - PLAY ON ANY CONTROLLER\n"+
"- Xbox, PS4 (DualShock 4), PS5 (DualSense), Switch Pro and generic USB/Bluetooth gamepads all work.\n"+
"  Plug in and play: driving, camera, weapons and the game's menus.\n"+
"- Local co-op: player 2 can use any of those controllers now (it was Xbox-compatible only).\n"+
"- Pick what you play on: Settings > Controls in game = Auto (keyboard/mouse and any controller),\n"+
"  Keyboard & mouse only, any controller, or your kind: Xbox, PS4, PS5, Switch Pro or Other.\n"+
"  Prompts then use that controller's button names. Also changeable in the multiplayer menu in game.\n"+
"- Local co-op: pick which controller player 2 plays on (any, Xbox, PS4, PS5, Switch Pro, Other)\n"+
"  or a second keyboard. Settings shows which controllers are plugged in right now.\n"+
"- Multiplayer menu on a controller: hold Back (View / Share / Create / Minus). D-pad moves, A/Cross picks,\n"+
"  left/right changes (cars, settings), B/Circle closes. Your car stops while the menu is open.\n"+
"- Quick chat in the multiplayer menu (GG!, Help me!, On my way...) - no keyboard needed.\n"+
"- Out of lives? A/Cross or RB/R1 watches the next player.\n"+
"- Button prompts match what you're holding: keyboard keys, Xbox, PlayStation or Switch names.\n"+
"- The launcher works on a controller too: LB/RB = pages, d-pad = move/change, A = select,\n"+
"  Start = the page's big button.\n"+
"\n"+
"Keyboard and mouse work exactly like before.\n"+
"\n"+
"\n"+
"v0.0.2 - DEATHMATCH FIXES + HUD SETTINGS\n"+
"\n"+
"FIXED\n"+
"- Deathmatch no longer turns into Story mode. It always plays on the arena version of the level\n"+
"  (even if a story level was picked), with no AI cars and no \"all enemies destroyed\" victory.\n"+
"- No more bots in \"players only\" deathmatch (leftover enemy picks from your last menu game were spawning them).\n"+
"- Your weapons and rams now hit other players up close. Before, other players' cars only became solid\n"+
"  once they were 9 m away, so close-range shots went straight through.\n"+
"- Players no longer spawn on top of each other in deathmatch - everyone starts on a different spot.\n"+
"- Respawning after getting wasted on an arena puts you somewhere new instead of where you died.\n"+
"- The host's difficulty now applies even if you were already in the level when you joined.\n"+
"- Spectate camera stays close behind the player you're watching instead of floating outside the map.\n"+
"- The status bar at the bottom no longer gets cut off, and player markers don't draw on top of it.\n"+
"\n"+
"NEW\n"+
"- Host an online Deathmatch: Host Online > Mode > Deathmatch, with a Lives setting (last car standing wins).\n"+
"- Cleaner new launcher look.\n"+
"\n"+
"NEW - HUD SETTINGS (launcher: Settings > Mod HUD, or F8 in game)\n"+
"- Turn off the HP readout, the red flash when you get hit, damage numbers, player name tags or the status bar.\n"+
"- \"Reduce flashing\" for photosensitive players: no hit flash, no pulsing or shaking HUD.\n"+
"  Everything stays on by default - only you change what you see.\n"+
"- \"Hide hit effects\" button turns off the HP readout, flash and damage numbers in one click\n"+
"  (other players and their name tags still show).\n"+
"\n"+
"NOTE - GRAPHICS\n"+
"- Graphics settings come from the base game's own Options menu. The game re-applies them every time\n"+
"  a level loads, so change them in game, not in the launcher.\n"+
"\n"+
"This is still early access - expect bugs! Keep reporting them on Discord with your log file\n"+
"(<TM5>\\BepInEx\\TMVFANMP-<your name>.log). Every report helps.\n"+
"\n"+
"\n"+
"v0.0.1 - FIRST EARLY ACCESS RELEASE\n"+
"\n"+
"NEW\n"+
"- Local co-op is the main mode: 2 players on one PC, player 1 on keyboard, player 2 on controller.\n"+
"- Story Co-op: play the game's story together. Player 1 gets the cutscenes and picks the next map,\n"+
"  player 2 follows. Start a new story from the intro or continue your saved one.\n"+
"- Co-op Battle, and Deathmatch (everyone gets the same lives - last car standing wins).\n"+
"- Online play, hosting and single player are in BETA.\n"+
"- New server list - always online, no setup needed. Servers hold up to 100 players.\n"+
"- How to Play page, News page and a Discord button for bug reports.\n"+
"\n"+
"TWEAKS AND FIXES\n"+
"- You see every player's missiles, bombs and specials fly now - all weapons.\n"+
"- Your teammate's wheels spin now.\n"+
"- Cars are solid - you bump into each other instead of driving through.\n"+
"- Spectating when you're out of lives follows your teammate properly (F9 = next player).\n"+
"- Player 1 is always the host in local co-op.\n"+
"- Fixed the camera going top-down after a round (each game now loads with the right car).\n"+
"- Enemies go after every player, not just the host.\n"+
"- Damage numbers and a red flash when you get hit.\n"+
"- Fewer game errors in the background (smoother frame rate) and no error console window.";

        /// <summary>
        /// Builds the whole window up front: layout panels, header card, all pages, the Quit
        /// button, then controller navigation, the presence timer and the first-show check for a
        /// valid game folder.
        /// </summary>
        public Lobby() {
            // the nav strip and the page area
            nav = new GlassPanel(Theme.GlassDark);
            // Transparent so the form's painted background shows behind whichever page is visible.
            content = new GlassPanel(Color.Transparent);

            // The header's title, subtitle and animated background image are set just below, after
            // the form's own properties.
            top = new FireHeader();
            status = UI.L("", 10);
            Text = "TMVFANMP - Twisted Metal multiplayer (early access)";
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            Font = Theme.B(10, FontStyle.Regular);
            ClientSize = new Size(1040, 660);
            MinimumSize = new Size(940, 600);
            StartPosition = FormStartPosition.CenterScreen;
            DoubleBuffered = true;
            // If the executable's icon can't be read the window keeps its default icon.
            try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}
            // 96 px tall; the player card below is placed 14 px from its top.
            top.Dock = DockStyle.Top; top.Height = 96;
            top.Title = "TMVFANMP"; top.Sub = "LOCAL CO-OP  /  STORY CO-OP  /  DEATHMATCH  /  ONLINE BETA   |   BY DORLELIA   |   v0.0.4";
            // Animate keeps the image's frames advancing; the empty callback means this code
            // triggers no repaint itself. A missing or unreadable embedded resource leaves Back
            // unset and the header draws without it.
            try { var s = Core.EmbeddedStream("sweettooth.gif"); if (s != null) { top.Back = Image.FromStream(s); ImageAnimator.Animate(top.Back, (o, e) => { }); } } catch {}

            // The 14 px top padding leaves room above the first nav control.
            nav.Dock = DockStyle.Left; nav.Width = 222; nav.Padding = new Padding(0, 14, 0, 0);
            content.Dock = DockStyle.Fill; content.Padding = new Padding(22, 14, 22, 16);

            var bottom = new GlassPanel(Theme.GlassDark) { Dock = DockStyle.Bottom, Height = 30 };
            status.Location = new Point(12, 6);
            bottom.Controls.Add(status);

            // Docked controls lay out from the last added to the first, so top claims the full
            // width first, then bottom, then nav takes the left side between them and content
            // fills what's left.
            Controls.Add(content);
            Controls.Add(nav);
            Controls.Add(bottom);
            Controls.Add(top);

            // Anchored top-right so it follows the window edge; at the 1040 px start width it
            // lands at x = 1040 - 330 - 18 = 692.
            var card = new PlayerCard { Size = new Size(330, 66), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            card.Location = new Point(ClientSize.Width - card.Width - 18, 14);
            // Sits inside the card at x = 330 - 132 - 12 = 186, leaving the left part of the card
            // for the painted name.
            var bug = new LobbyButton("Report bugs", true) {
                Width = 132, Height = 40, Font = Theme.H(13), Location = new Point(card.Width - 132 - 12, 13)
            };
            bug.Click += (s, e) => OpenDiscord();
            card.Controls.Add(bug);
            top.Controls.Add(card);

            // Each nav button is docked top and brought to front, so buttons stack in call order;
            // the BETA label is added the same way between News and Online, which puts it above
            // the three beta pages.
            AddPage("Local Co-op", LocalPage(), "Two players, one PC: each on a keyboard or a controller.");
            AddPage("How to Play", HowToPage(), "Controls, tips, and what to do when something breaks.");
            AddPage("News", NewsPage(), "What's new, and every tweak.");
            // Only a label, not a page, so PadNav's page cycling skips it.
            var beta = UI.L("  BETA - USE AT YOUR OWN RISK", 9f, Theme.Red, true);
            beta.AutoSize = false; beta.Dock = DockStyle.Top; beta.Height = 36; beta.TextAlign = ContentAlignment.BottomLeft;
            nav.Controls.Add(beta); beta.BringToFront();
            AddPage("Online", PlayPage(), "Find a server and jump in - even mid-match.", true);
            AddPage("Host Online", HostPage(), "Run your own server for up to 4 players.", true);
            AddPage("Single Player", SinglePage(), "Any car, any level, everything unlocked.", true);
            AddPage("Settings", SettingsPage(), "Your game folder, the server list, install and repair.");
            AddPage("About", AboutPage(), "Who made this, and how.");

            // Docked to the bottom of the nav strip; closing the form also runs the FormClosed
            // cleanup below.
            var quit = new LobbyButton("Quit", false) {
                Nav = true, Dock = DockStyle.Bottom, Height = 48, Font = Theme.H(16)
            };
            quit.Click += (s, e) => Close();
            nav.Controls.Add(quit);

            // Must come after every AddPage so all other wrappers get hidden and the Local Co-op
            // button is drawn selected.
            Show("Local Co-op");

            // Controller navigation: the current page, switching pages, and status messages
            new PadNav(this, () => {
                // Hands PadNav the current page's wrapper, or null if the page name has no entry.
                Control p; return pages.TryGetValue(page, out p) ? p : null;
            }, dir => {
                // Cycles through the nav button names with wrap-around: with 8 pages on "Local
                // Co-op" (index 0), dir -1 gives (0 - 1 + 8) % 8 = 7, which is "About". An unknown
                // page name (IndexOf = -1) is treated as index 0.
                var names = navButtons.Select(x => x.Text).ToList();
                int i = Math.Max(0, names.IndexOf(page));
                Show(names[(i + dir + names.Count) % names.Count]);
            }, s => Status(s, Theme.Green));

            // UI test mode
            if (UiTest.Folder != null) Shown += (s, e) => UiTest.Run(this, Show);

            // Keep the Discord card fresh: push it when the window shows and every few seconds from now on.
            var tick = new Timer { Interval = 3000 };
            // A WinForms timer ticks on the UI thread, so UpdateDiscord can read page and the
            // presence object without locking.
            tick.Tick += (s, e) => UpdateDiscord();
            tick.Start();
            // Stops the timer before disposing the presence object so no later tick reaches a
            // disposed object.
            FormClosed += (s, e) => { tick.Stop(); discord.Dispose(); };

            // Runs once the window is on screen; without a valid game folder it jumps straight to
            // Settings with a hint instead of the normal greeting.
            Shown += (s, e) => {
                UpdateDiscord();
                if (!Core.IsGame(Core.GameDir)) { Status("Pick your TM5 folder in Settings (the one with \"Twisted Metal.exe\")."); Show("Settings"); }
                else Status("Local co-op: each player on a keyboard or a controller. Online play is in beta (left).");
            };
        }

        /// <summary>
        /// Adds the composited extended style so the whole window is painted off-screen at once,
        /// which keeps the many layered panels from flickering.
        /// </summary>
        protected override CreateParams CreateParams {
            get { var p = base.CreateParams; p.ExStyle |= 0x02000000; return p; }   // WS_EX_COMPOSITED - no flicker
        }

        /// <summary>
        /// Clears to the theme background in one call instead of the default per-control background
        /// painting.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) => e.Graphics.Clear(Theme.Bg);

        /// <summary>
        /// With no colour given the text is drawn dim, so plain progress messages look different
        /// from green success and red error messages.
        /// </summary>
        void Status(string s, Color? c = null) { status.Text = s; status.ForeColor = c ?? Theme.Dim; }

        /// <summary>
        /// Wraps a page in a panel with a big title, a subtitle and, where needed, a notice strip,
        /// then registers it and adds its nav button. Controls are added page first and header last
        /// so the docking stacks them top to bottom as: title, notice, 10 px gap, page.
        /// </summary>
        void AddPage(string name, Control page, string sub, bool beta = false) {
            page.Dock = DockStyle.Fill;
            var wrap = new GlassPanel(Color.Transparent);
            wrap.Controls.Add(page);
            // Only the Local Co-op page, which is never added as beta, gets the early-access
            // notice.
            if (!beta && name == "Local Co-op") {
                var early = new Notice(EarlyText, Theme.Fire) { Dock = DockStyle.Top, Height = 34 };
                var gap0 = new Panel { Dock = DockStyle.Top, Height = 10, BackColor = Theme.Bg };
                wrap.Controls.Add(gap0); wrap.Controls.Add(early);
            }
            // Beta pages get a red notice instead; a page never gets both strips.
            if (beta) {
                var note = new Notice(BetaText, Theme.Red) { Dock = DockStyle.Top, Height = 34 };
                var gap = new Panel { Dock = DockStyle.Top, Height = 10, BackColor = Theme.Bg };
                wrap.Controls.Add(gap); wrap.Controls.Add(note);
            }

            var head = new Panel { Dock = DockStyle.Top, Height = 74, BackColor = Theme.Bg };
            var title = UI.L(name.ToUpperInvariant(), 28, Theme.Text, true); title.Location = new Point(0, 0);
            var s = UI.L(sub, 11, Theme.Dim); s.Location = new Point(2, 46);
            head.Controls.AddRange(new Control[] { title, s });
            wrap.Controls.Add(head);

            // From here page refers to the wrapper, so pages stores the wrapper (with its header
            // and notice), and that is what Show toggles and PadNav receives.
            page = wrap;
            page.Dock = DockStyle.Fill; page.Visible = false;
            pages[name] = page;
            content.Controls.Add(page);

            // Beta marks the button for the button's own drawing; the button text is the page
            // name, which Show compares against when setting Selected.
            var btn = new LobbyButton(name, false) { Nav = true, Beta = beta, Dock = DockStyle.Top, Height = 48, Font = Theme.H(16) };
            // The lambda captures this call's name, so each button opens its own page.
            btn.Click += (s2, e) => Show(name);
            navButtons.Add(btn);
            nav.Controls.Add(btn);
            btn.BringToFront();
        }

        // Keep the Discord Rich Presence card in step with what's happening: in the launcher it names the page you're
        // on; in the game it shows the live activity the mod writes to TMVFANMP_status.txt (mode, level, players,
        // host, your car) - falling back to "Starting up..." when there's no fresh file.
        void UpdateDiscord() {
            // Starts from an empty activity and fills Details, State, Start, party and image
            // depending on whether the last launched game is still running.
            var a = new DiscordPresence.Activity();
            var pr = Core.LastGame;
            bool running = false;
            // HasExited can throw for a process that can't be queried; that case counts as not
            // running and the launcher presence is shown.
            try { running = pr != null && !pr.HasExited; } catch {}
            if (running) {
                var st = new Dictionary<string, string>();
                // Local helpers: V gives "" for a missing key, N gives 0 for a missing or
                // non-numeric one, so a partial status file never throws below.
                string V(string k) { string v; return st.TryGetValue(k, out v) ? v : ""; }
                int N(string k) { int n; return int.TryParse(V(k), out n) ? n : 0; }
                try {
                    string f = Path.Combine(Core.LastGameDir, "BepInEx", "TMVFANMP_status.txt");
                    // A file last written 30 s or more ago is ignored, so a stale file from an
                    // earlier session leaves st empty and the card reads "Starting up...".
                    if (File.Exists(f) && (DateTime.Now - File.GetLastWriteTime(f)).TotalSeconds < 30)
                        foreach (var line in File.ReadAllLines(f)) {
                            // Splits on the first '=', so a value may itself contain '='; lines
                            // with no '=' or starting with '=' are skipped, and a repeated key
                            // keeps its last value.
                            int i = line.IndexOf('=');
                            if (i > 0) st[line.Substring(0, i)] = line.Substring(i + 1);
                        }
                } catch {}
                // An empty or missing mode falls back to a fixed title, which also selects the
                // single-player image further down.
                string m = V("mode").Length > 0 ? V("mode") : "Twisted Metal V";
                a.Start = Core.LastGameStart;
                // In a level: with mode=Deathmatch, level=L, car=C, kills=3, lives=2 and host=1
                // the card reads "Deathmatch - L" over "C | 3 kills, 2 lives left | Host".
                if (V("inlevel") == "1") {
                    a.Details = m + " - " + V("level");
                    var bits = new List<string>();
                    if (V("car").Length > 0) bits.Add(V("car"));
                    if (m == "Deathmatch") bits.Add(N("kills") + " kills, " + N("lives") + " lives left");
                    // co-op/story: show the difficulty (there's no kills line in these modes)
                    else if (m == "Co-op Battle" || m == "Story Co-op") { if (V("difficulty").Length > 0) bits.Add(V("difficulty")); }
                    if (V("host") == "1") bits.Add("Host");
                    a.State = string.Join(" | ", bits);
                }
                else {
                    // Not in a level: the server name is appended when known; "Starting up..."
                    // appears only when no usable status file was read at all.
                    a.Details = m == "Single Player" ? "Single Player" : m + (V("server").Length > 0 ? " - " + V("server") : "");
                    a.State = st.Count == 0 ? "Starting up..." : "In the menus";
                }
                // The party counter appears only for multiplayer modes with room for more than
                // one; players is clamped up to 1, so players=0, max=4 shows 1 of 4.
                if (m != "Single Player" && N("max") > 1) { a.PartySize = Math.Max(1, N("players")); a.PartyMax = N("max"); }
                // Any mode other than the deathmatch and co-op ones, including the fallback title,
                // uses the single-player image.
                a.SmallImage = m == "Deathmatch" ? "deathmatch" : (m == "Co-op Battle" || m == "Story Co-op") ? "coop" : "singleplayer";
                a.SmallText = m;
            } else {
                a.Details = "In the launcher";
                // Maps the visible page to a short activity; pages without their own wording
                // (Settings, About) read "Getting ready".
                a.State = page == "Online" ? "Browsing servers" : page == "Single Player" ? "Picking a car" :
                          page == "Host Online" || page == "Local Co-op" ? "Setting up a match" :
                          page == "How to Play" ? "Reading the tips" : page == "News" ? "Reading the news" : "Getting ready";
                a.Start = launcherStart;
            }
            // Sent on every tick, even when nothing has changed since the last one.
            discord.Set(a);
        }

        /// <summary>
        /// Records the page, shows only its wrapper and marks only its nav button selected. The
        /// first visit to Online starts a server refresh without awaiting it, so Show returns at
        /// once.
        /// </summary>
        void Show(string name) {
            page = name;
            foreach (var kv in pages) kv.Value.Visible = kv.Key == name;
            foreach (var b in navButtons) { b.Selected = b.Text == name; b.Invalidate(); }
            if (name == "Online" && !listed) { listed = true; RefreshServers(); }
        }

        // ---------------- pages ----------------

        Control PlayPage() {
            // The browser card is added before the footer so the footer, added later, docks to the
            // bottom first and the list fills the space above it.
            var wrap = new GlassPanel(Color.Transparent);

            var browser = new Card("Server browser") { Dock = DockStyle.Fill };
            // Column order here fixes the sub-item indexes RefreshServers colours: 3 is Players, 4
            // is Ping.
            servers = UI.List(("Server", 230), ("Level", 170), ("Difficulty", 95), ("Players", 80), ("Ping", 75), ("Address", 140));
            servers.Dock = DockStyle.Fill;
            servers.DoubleClick += (s, e) => JoinSelected();
            servers.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { JoinSelected(); e.Handled = true; } };
            // Selecting a row copies its address into the Direct connect box; JoinSelected always
            // joins whatever that box holds, selected or typed.
            servers.SelectedIndexChanged += (s, e) => { if (servers.SelectedItems.Count > 0) direct.Text = ((ServerInfo)servers.SelectedItems[0].Tag).Address; };
            browser.Controls.Add(servers);
            // Lives in the footer panel under the name box, although its label suggests the list.
            var refresh = new LobbyButton("Refresh", false) { Location = new Point(0, 92), Width = 140 };
            // Each click starts a new refresh; any older one still in flight discards its results
            // (see the refreshes ticket).
            refresh.Click += async (s, e) => await RefreshServers();

            var foot = new GlassPanel(Color.Transparent) { Dock = DockStyle.Bottom, Height = 150 };
            // The name is saved when the box loses focus, and Play saves it again before every
            // launch.
            nameBox = UI.T(Core.Get("Name", "Player"), 200); nameBox.Location = new Point(0, 38);
            nameBox.Leave += (s, e) => Core.Set("Name", nameBox.Text.Trim());
            // The car choice is saved as its index each time it changes; the saved "Car" key is
            // shared with the single-player page.
            carBox = new CarCard(Core.Cars(), Core.GetInt("Car", -1), true) { Location = new Point(216, 36), Size = new Size(230, 40) };
            carBox.Changed += (s, e) => Core.Set("Car", carBox.Index.ToString());
            // Starts with the last joined address; JoinSelected writes it back on every join
            // attempt.
            direct = UI.T(Core.Get("Direct", ""), 220); direct.Location = new Point(462, 38);
            var join = new LobbyButton("Join game", true) { Location = new Point(216, 84), Width = 230 };
            join.Click += (s, e) => JoinSelected();
            var offline = new LobbyButton("Play offline", false) { Location = new Point(462, 92), Width = 160 };
            // Default launch options mean no host, which Play reports as an offline start.
            offline.Click += (s, e) => Play(new Core.LaunchOptions());
            foot.Controls.AddRange(new Control[] {
                UI.Head("Your name", 0, 14), UI.Head("Your car", 216, 14), UI.Head("Direct connect (IP:port)", 462, 14),
                nameBox, carBox, direct, refresh, join, offline
            });
            wrap.Controls.Add(browser);
            wrap.Controls.Add(foot);
            return wrap;
        }

        /// <summary>
        /// Clears the list, fetches the master list, adds the last direct-connect address, pings
        /// every entry concurrently and then, if still the newest refresh, fills the list sorted by
        /// reachability and ping.
        /// </summary>
        async Task RefreshServers() {
            // Takes a ticket: if a refresh is running with ticket 1 and the user clicks again,
            // refreshes becomes 2, and when the first finishes mine (1) no longer matches, so it
            // returns without adding rows.
            int mine = ++refreshes;
            servers.Items.Clear();
            Status("Looking for servers...");
            List<ServerInfo> found = new List<ServerInfo>();
            bool masterOk = true;
            // If the master list fails, found stays empty and the error stays in the status line;
            // the direct-connect row below is still pinged.
            try { found = await Core.MasterList(Core.Master); }
            catch (Exception e) { masterOk = false; Status("Master list unreachable (" + e.Message + ") - use Direct connect."); }

            // the direct-connect address (last joined, incl. LAN servers) also gets pinged and shown, so it always has a row
            var (dh, dport) = Core.HostPort(Core.Get("Direct", ""), Proto.DefaultPort);
            // Adds the saved address only when no listed server already has that exact host:port
            // text, so a server on the master list never appears twice.
            if (dh.Length > 0 && !found.Any(f2 => f2.Address == dh + ":" + dport))
                found.Add(new ServerInfo { Name = "(last joined)", Ip = dh, Port = dport });

            // All pings run at once, each with a 1500 ms timeout plus a 600 ms local retry, so the
            // wait follows the slowest server rather than the sum.
            var rows = new List<ServerInfo>(await Task.WhenAll(found.Select(async f2 => {
                try {
                    int p = f2.Port;
                    var pg = await Core.Ping(f2.Ip, p, 1500);
                    // A server that doesn't answer at its recorded IP is retried on this PC, and
                    // the local answer is used only when the server names match, so another local
                    // server isn't mistaken for it.
                    if (pg == null && f2.Ip != "127.0.0.1") {
                        // not reachable at its recorded IP: try this PC - a server on your own PC still shows up
                        var lo = await Core.Ping("127.0.0.1", p, 600);
                        // Switching Ip to loopback also makes the row read "(this PC)" below.
                        if (lo != null && lo.Name == f2.Name) { pg = lo; f2.Ip = "127.0.0.1"; }
                    }
                    // Only a successful ping overwrites the row's details; an unreachable row
                    // keeps what the list gave it, and the display treats a negative Ping as
                    // offline.
                    if (pg != null) {
                        f2.Ping = pg.Ping; f2.Players = pg.Players; f2.Max = pg.Max; f2.Name = pg.Name;
                        f2.Password = pg.Password; f2.Map = pg.Map; f2.Difficulty = pg.Difficulty; f2.Mode = pg.Mode;
                    }
                } catch {}
                return f2;
            }).ToList()));
            // Checked after the awaits, because a newer refresh may have started and cleared the
            // list meanwhile.
            if (mine != refreshes) return;
            // Sorting on Ping < 0 puts reachable servers (false) before unreachable ones (true),
            // then orders by ping, lowest first.
            foreach (var f in rows.OrderBy(r => r.Ping < 0).ThenBy(r => r.Ping)) {
                // A server counts as full only if it answered, so an offline row never shows FULL.
                bool full = f.Ping >= 0 && f.Players >= f.Max;
                var li = new ListViewItem(new[] {
                    f.Name + (f.Password ? "  [password]" : "") + (f.Ip == "127.0.0.1" ? "  (this PC)" : ""),
                    f.Ping < 0 ? "-" : (f.Mode == Proto.ModeDeathmatch ? "DM: " : f.Mode == Proto.ModeStory ? "Story: " : "") + Proto.LevelName(f.Map),
                    f.Ping < 0 ? "-" : Proto.DifficultyName(f.Difficulty),
                    f.Ping < 0 ? "?" : f.Players + "/" + f.Max + (full ? " FULL" : ""),
                    f.Ping < 0 ? "offline" : f.Ping + " ms",
                    f.Address
                }) { Tag = f, UseItemStyleForSubItems = false };
                // Per-sub-item colours need UseItemStyleForSubItems = false: red for offline,
                // green under 100 ms, fire colour for 100 ms and up.
                li.SubItems[4].ForeColor = f.Ping < 0 ? Theme.Red : (f.Ping < 100 ? Theme.Green : Theme.Fire);
                if (full) li.SubItems[3].ForeColor = Theme.Red;
                servers.Items.Add(li);
            }
            // When the master list failed and nothing answered, neither message is shown, so the
            // master error stays visible.
            int online = rows.Count(f => f.Ping >= 0);
            if (online > 0) Status(online + " server(s) online. Double-click one to join - you drop straight into their match.");
            else if (masterOk) Status("No servers right now. Host one, or type an address in Direct connect.");
        }

        /// <summary>
        /// Joins the address in the Direct connect box, checking first whether the server is full
        /// and whether it needs a password. async void because it runs straight from UI events.
        /// </summary>
        async void JoinSelected() {
            string addr = direct.Text.Trim();
            if (addr.Length == 0) { Status("Pick a server, or type its IP:port in Direct connect.", Theme.Red); return; }
            // Saved before the checks, so even a failed attempt becomes the next refresh's "(last
            // joined)" row.
            Core.Set("Direct", addr);
            string pw = "";
            var sel = servers.SelectedItems.Count > 0 ? (ServerInfo)servers.SelectedItems[0].Tag : null;
            // The selected row's data is trusted only when its address is exactly the one in the
            // box; otherwise the server is asked directly below.
            if (sel != null && sel.Address == addr && sel.Ping >= 0 && sel.Players >= sel.Max) { Status("That server is full (" + sel.Max + " players).", Theme.Red); return; }
            var (h, p) = Core.HostPort(addr, Proto.DefaultPort);
            bool needPw = sel != null && sel.Address == addr && sel.Password;
            // typed-in address: ask the server if it's full and whether it needs a password
            if (sel == null || sel.Address != addr) {
                ServerInfo info = null;
                try { Status("Checking " + addr + "..."); info = await Core.Ping(h, p, 1500); } catch {}
                if (info != null && info.Players >= info.Max) { Status("That server is full (" + info.Max + " players).", Theme.Red); return; }
                needPw = info != null && info.Password;
            }
            // Prompt returns null when the dialog is closed without OK, which cancels the join; an
            // empty password is passed through as typed.
            if (needPw) { pw = Prompt("This server has a password:"); if (pw == null) return; }
            Play(new Core.LaunchOptions { Host = h, Port = p, Password = pw });
        }

        /// <summary>
        /// Saves the name, launches and reports; an empty Host is reported as an offline start.
        /// Launch errors go to both the status line and a message box.
        /// </summary>
        void Play(Core.LaunchOptions o) {
            Core.Set("Name", nameBox.Text.Trim());
            try { Core.Launch(o); Status(o.Host.Length > 0
                ? "Starting TM5 - joining " + o.Host + ":" + o.Port + ". You'll load straight into the match."
                : "Starting TM5 (offline).", Theme.Green); }
            catch (Exception e) { Status(e.Message, Theme.Red); MessageBox.Show(e.Message, "TMVFANMP"); }
        }

        /// <summary>
        /// Small modal password box: OK or Enter returns the text, any other close returns null.
        /// The return value is read before the using block disposes the form.
        /// </summary>
        string Prompt(string text) {
            using (var f = new Form {
                Text = "TMVFANMP", ClientSize = new Size(340, 120), FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent, BackColor = Theme.Panel, MaximizeBox = false, MinimizeBox = false
            }) {
                var l = UI.L(text, 10.5f, Theme.Text); l.Location = new Point(14, 14);
                // Typed characters are masked.
                var tb = UI.T("", 310); tb.Location = new Point(14, 40); tb.UseSystemPasswordChar = true;
                var ok = new LobbyButton("OK", false) { Location = new Point(224, 76), Width = 100, Height = 32 };
                ok.Click += (s, e) => { f.DialogResult = DialogResult.OK; f.Close(); };
                tb.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { f.DialogResult = DialogResult.OK; f.Close(); } };
                f.Controls.AddRange(new Control[] { l, tb, ok });
                return f.ShowDialog(this) == DialogResult.OK ? tb.Text : null;
            }
        }

        /// <summary>
        /// Car, level and unlock choices for single player; values are saved when Play is clicked,
        /// and the level and unlock choice reach the game as extra command-line arguments.
        /// </summary>
        Control SinglePage() {
            var card = new Card("Pick and play") { Dock = DockStyle.Fill };
            var car = new CarCard(Core.Cars(), Core.GetInt("Car", -1), true) { Location = new Point(16, 74), Size = new Size(300, 96) };
            // Entry 0 means no level at all, so picker index i maps to Proto.Levels[i - 1].
            var values = new List<string> { "(the game's own menus)" };
            values.AddRange(Proto.Levels.Select(l => l[1]));
            // FindIndex returns -1 for an unknown or empty saved level, and the +1 turns that into
            // 0, the game's own menus; a saved level at index 2 selects entry 3.
            int sel = Array.FindIndex(Proto.Levels, l => l[0] == Core.Get("SoloLevel", "")) + 1;
            var level = UI.Pick(300, values, sel);
            level.Location = new Point(16, 208);
            var unlock = UI.C("Unlock everything (all cars - playable, bosses and secret - and all levels)", Core.Get("SoloUnlock", "1") == "1");
            unlock.Location = new Point(16, 256);
            var go = new LobbyButton("Play", true) { Location = new Point(16, 296), Width = 300 };
            go.Click += (s, e) => {
                Core.Set("Car", car.Index.ToString());
                // Index 0 gives an empty level, which adds no level argument.
                string lv = level.SelectedIndex > 0 ? Proto.Levels[level.SelectedIndex - 1][0] : "";
                Core.Set("SoloLevel", lv);
                Core.Set("SoloUnlock", unlock.Checked ? "1" : "0");
                // With unlock checked and level id X this yields "--tmv-unlock --tmv-level X";
                // with neither it is empty.
                string extra = (unlock.Checked ? "--tmv-unlock " : "") + (lv.Length > 0 ? "--tmv-level " + lv : "");
                try { Core.Launch(new Core.LaunchOptions { ExtraArgs = extra });
                    Status("Starting TM5 - single player" + (unlock.Checked ? ", everything unlocked." : "."), Theme.Green); }
                catch (Exception ex) { Status(ex.Message, Theme.Red); }
            };
            var tip = UI.L("Pick a car and a level to jump straight in, or \"the game's own menus\" to play the story / challenges as usual.\n" +
                "Unlock everything opens every car (including bosses and secret cars) and every level in the game's menus.\n" +
                "In a level, F8 lets you switch to any car without restarting.", 10, Theme.Dim);
            tip.Location = new Point(16, 370);
            card.Controls.AddRange(new Control[] { UI.Head("Car", 16, 52), car, UI.Head("Level", 16, 186), level, unlock, go, tip });
            return card;
        }

        /// <summary>
        /// Index 1 continues the saved story and index 0 starts a new one; StoryStart turns the
        /// picked index into the token sent in place of a level id.
        /// </summary>
        static readonly string[] StoryStarts = { "New story (from the intro)", "Continue saved story" };
        static string StoryStart(int i) { return i == 1 ? Proto.StoryContinue : Proto.StoryNew; }

        /// <summary>
        /// Server settings for hosting online; Start saves every field, starts the server and then
        /// either joins it or just reports it started.
        /// </summary>
        Control HostPage() {
            var card = new Card("Your server") { Dock = DockStyle.Fill };
            var hn = UI.T(Core.Get("HostName", "Player's battle"), 300); hn.Location = new Point(16, 74);
            // Looks up the saved level id among the levels' first fields, defaulting to
            // DesertTown.
            int hsel = Array.FindIndex(Proto.Levels, l => l[0] == Core.Get("HostLevel", "DesertTown"));
            var level = UI.Pick(300, Proto.Levels.Select(l => l[1]), hsel);
            level.Location = new Point(16, 138);
            var diff = UI.Pick(160, Proto.Difficulties, Core.GetInt("HostDifficulty", 1));
            diff.Location = new Point(332, 138);
            // Max players ranges from 2 to Proto.MaxPlayers; the port box allows 1 to 65535.
            var hm = UI.N(Core.GetInt("HostMax", Proto.DefaultMax), 2, Proto.MaxPlayers); hm.Location = new Point(16, 202);
            var hp = UI.N(Core.GetInt("HostPort", Proto.DefaultPort), 1, 65535); hp.Width = 100; hp.Location = new Point(132, 202);
            var hpw = UI.T(Core.Get("HostPassword", ""), 180); hpw.Location = new Point(260, 202);
            var hw = UI.C("Show my server in everyone's server list", Core.Get("HostMaster", "1") == "1");
            hw.Location = new Point(16, 244);
            // mode picker: the lives box only shows for deathmatch, and the map list hides in story mode
            var onlineModes = new[] { 0, 1, 2 };
            var omode = UI.Pick(160, onlineModes.Select(m => Proto.Modes[m]), Math.Max(0, Array.IndexOf(onlineModes, Core.GetInt("HostMode", 0))));
            omode.Location = new Point(508, 138);
            // Shares the level picker's position; refreshOnline shows exactly one of the two.
            var ostart = UI.Pick(300, StoryStarts, Core.GetInt("StoryStart", 0));
            ostart.Location = level.Location;
            var olevelHead = UI.Head("Level", 16, 116);
            // A picker with no selection (-1) is treated as the first mode.
            Func<int> onlineMode = () => onlineModes[Math.Max(0, omode.SelectedIndex)];
            var olives = UI.N(Core.GetInt("HostLives", 3), 1, 99); olives.Width = 80; olives.Location = new Point(700, 138);
            var olivesHead = UI.Head("Lives", 700, 116);
            // Shows the story-start picker instead of the level list in story mode and the lives
            // box only in deathmatch; called once right away so the page opens matching the saved
            // mode.
            Action refreshOnline = () => {
                bool story = onlineMode() == Proto.ModeStory, dm = onlineMode() == Proto.ModeDeathmatch;
                level.Visible = !story; ostart.Visible = story;
                olevelHead.Text = story ? "STORY" : "LEVEL";
                olives.Visible = olivesHead.Visible = dm;   // lives are a deathmatch thing
            };
            omode.SelectedIndexChanged += (s, e) => refreshOnline();
            refreshOnline();
            var go = new LobbyButton("Start server & play", true) { Location = new Point(16, 282), Width = 300 };
            var solo = new LobbyButton("Server only", false) { Location = new Point(332, 290), Width = 160 };
            // One handler for both buttons; the sender decides whether the host's own game is
            // launched afterwards.
            EventHandler start = (s, e) => {
                bool story = onlineMode() == Proto.ModeStory;
                // Story mode sends the story-start token where other modes send a level id.
                string lv = story ? StoryStart(ostart.SelectedIndex) : Proto.Levels[Math.Max(0, level.SelectedIndex)][0];
                if (story) Core.Set("StoryStart", ostart.SelectedIndex.ToString());
                else Core.Set("HostLevel", lv);
                // Every field is saved before HostServer, so the choices are kept even if the
                // server fails to start.
                Core.Set("HostName", hn.Text); Core.Set("HostDifficulty", diff.SelectedIndex.ToString());
                Core.Set("HostPort", hp.Value.ToString()); Core.Set("HostMax", hm.Value.ToString());
                Core.Set("HostPassword", hpw.Text); Core.Set("HostMaster", hw.Checked ? "1" : "0");
                int hmode = onlineMode(); Core.Set("HostMode", hmode.ToString()); Core.Set("HostLives", olives.Value.ToString());
                try {
                    // The listing checkbox and master address are passed so the server can show up
                    // in the shared list; local co-op calls this with false and an empty address.
                    Core.HostServer(hn.Text, (int)hp.Value, (int)hm.Value, hpw.Text, lv, diff.SelectedIndex,
                        hw.Checked, Core.Master, hmode, (int)olives.Value, false, "");
                    // Points the Online page's Direct connect box at this PC's server.
                    direct.Text = "127.0.0.1:" + hp.Value;
                    // Only "Start server & play" launches the game and joins the local server;
                    // "Server only" leaves just the server running.
                    if (s == go) Play(new Core.LaunchOptions { Host = "127.0.0.1", Port = (int)hp.Value, Password = hpw.Text });
                    else Status("Server started (its window is minimized on the taskbar).", Theme.Green);
                } catch (Exception ex) { Status("Couldn't start the server: " + ex.Message, Theme.Red); }
            };
            go.Click += start; solo.Click += start;
            var tip = UI.L("Co-op Battle: everyone vs the level's enemies. Deathmatch: players only, no bots, on the level's arena - last car standing wins.\n" +
                "Story Co-op: you play the story, everyone follows you.\n" +
                "You're the host: everyone plays your level and difficulty, and your game runs the enemies.\n" +
                "Players can join any time, even mid-match. When everyone is out the whole lobby moves to a new level.\n\n" +
                "To let players in: forward UDP port 7777 (the port above) on your router to this PC, and allow " +
                "TMVFANMP_Server in Windows Firewall.\nListed servers show up for everyone (password ones too); friends can also " +
                "join with your public IP + port under Direct connect.\nNo port forwarding? Use Radmin VPN, ZeroTier or Tailscale and give them that IP instead.", 10, Theme.Dim);
            tip.Location = new Point(16, 360);
            card.Controls.AddRange(new Control[] {
                UI.Head("Server name", 16, 52), hn, olevelHead, level, ostart, UI.Head("Difficulty", 332, 116), diff, UI.Head("Mode", 508, 116), omode, olivesHead, olives,
                UI.Head("Max players", 16, 180), hm, UI.Head("Port", 132, 180), hp, UI.Head("Password (optional)", 260, 180), hpw,
                hw, go, solo, tip
            });
            return card;
        }

        /// <summary>
        /// Two players on one PC: picks names, input devices and cars, checks the controllers,
        /// prepares player 2's game copy, starts a local server and launches two game windows side
        /// by side.
        /// </summary>
        Control LocalPage() {
            var card = new Card("Players and match") { Dock = DockStyle.Fill };
            var cars = Core.Cars();
            // Input tags passed when both players use keyboards.
            const string kb1 = "kb1", kb2 = "kb2";
            // Parallel to play below: picker entry i stands for kinds[i], and entry 0 ("kb") is
            // the keyboard.
            string[] kinds = { "kb", "pad", "xbox", "ps4", "ps5", "switch", "generic" };
            string[] play = { "Keyboard", "Any controller", "Xbox controller", "PS4 controller (DualShock 4)",
                              "PS5 controller (DualSense)", "Switch Pro controller", "Other / generic controller" };

            // Player 1's and player 2's forms side by side - each has a name, what they play on, and a car
            var p1name = UI.T(Core.Get("Name", "Player"), 230); p1name.Location = new Point(16, 74);
            // P1Input stores the kind string; an unknown value falls back to entry 0, the
            // keyboard.
            var p1input = UI.Pick(230, play, Math.Max(0, Array.IndexOf(kinds, Core.Get("P1Input", "kb")))); p1input.Location = new Point(16, 138);
            // Player 1's car defaults to index 11 and is clamped to at least 0.
            var p1car = new CarCard(cars, Math.Max(0, Core.GetInt("Car", 11)), false) { Who = "Player 1", Location = new Point(16, 202), Size = new Size(230, 96) };
            var p2name = UI.T(Core.Get("P2Name", "Player 2"), 230); p2name.Location = new Point(262, 74);
            // P2Input "1" means keyboard, entry 0; otherwise the saved P2Pad kind is used, clamped
            // to at least 1 so it stays a controller. The default "pad" selects entry 1, "Any
            // controller".
            var p2input = UI.Pick(230, play, Core.GetInt("P2Input", 0) == 1 ? 0 : Math.Max(1, Array.IndexOf(kinds, Core.Get("P2Pad", "pad")))); p2input.Location = new Point(262, 138);
            var p2car = new CarCard(cars, Core.GetInt("P2Car", 2), false) { Who = "Player 2", Location = new Point(262, 202), Size = new Size(230, 96) };

            // Level, difficulty and mode
            int lsel = Array.FindIndex(Proto.Levels, l => l[0] == Core.Get("LocalLevel", Core.Get("HostLevel", "DesertTown")));
            var level = UI.Pick(230, Proto.Levels.Select(l => l[1]), lsel); level.Location = new Point(508, 74);
            var diff = UI.Pick(230, Proto.Difficulties, Core.GetInt("LocalDifficulty", Core.GetInt("HostDifficulty", 1)));
            diff.Location = new Point(508, 138);
            var mode = UI.Pick(140, Proto.Modes, Core.GetInt("LocalMode", 0)); mode.Location = new Point(508, 202);
            // Lives allow 1 to 20 here, against 1 to 99 on the host page.
            var lives = UI.N(Core.GetInt("LocalLives", 3), 1, 20); lives.Width = 70; lives.Location = new Point(668, 202);
            // story mode replaces the level list with the story start
            var start = UI.Pick(230, StoryStarts, Core.GetInt("StoryStart", 0));
            start.Location = level.Location;
            var levelHead = UI.Head("Level", 508, 52);
            // Compares picker positions directly with the mode numbers, so Proto.Modes order must
            // match them. Lives are disabled, not hidden, outside deathmatch.
            Action refreshLocal = () => {
                bool story = mode.SelectedIndex == Proto.ModeStory;
                lives.Enabled = mode.SelectedIndex == Proto.ModeDeathmatch;   // lives count in deathmatch only
                level.Visible = !story; start.Visible = story;
                levelHead.Text = story ? "STORY" : "LEVEL";
            };
            mode.SelectedIndexChanged += (s, e) => refreshLocal();
            refreshLocal();

            var local = new LobbyButton("Start local co-op", true) { Location = new Point(16, 316), Width = 300 };
            // Saves choices, checks controllers, then builds the per-game input arguments before
            // any server or game is started.
            local.Click += async (s, e) => {
                Core.Set("P2Car", p2car.Index.ToString());
                Core.Set("Car", p1car.Index.ToString());
                // A blank name box keeps the previously saved name.
                if (p1name.Text.Trim().Length > 0) Core.Set("Name", p1name.Text.Trim());
                if (p2name.Text.Trim().Length > 0) Core.Set("P2Name", p2name.Text.Trim());
                // Keeps the two names apart: if both are "Player", player 2 becomes "Player 2".
                if (Core.Get("P2Name", "Player 2") == Core.Get("Name", "")) Core.Set("P2Name", Core.Get("P2Name", "Player 2") + " 2");

                var kind1 = kinds[Math.Max(0, p1input.SelectedIndex)];   // player 1
                var kind2 = kinds[Math.Max(0, p2input.SelectedIndex)];   // player 2
                bool p1pad = kind1 != "kb", p2pad = kind2 != "kb";
                Core.Set("P1Input", kind1);
                // Writes P2Input as "0" for a controller and "1" for keyboard, the encoding read
                // back when the page is built; P2Pad changes only when player 2 is on a
                // controller.
                Core.Set("P2Input", p2pad ? "0" : "1"); if (p2pad) Core.Set("P2Pad", kind2);

                // not enough controllers plugged in for the players on controllers: say so and stop
                int wanted = (p1pad ? 1 : 0) + (p2pad ? 1 : 0);
                var plugged = wanted > 0 ? Core.DetectedControllers() : new List<string>();
                // With both players on controllers and one detected, the box says only 1 was found
                // and lists it, and the launch stops.
                if (plugged.Count < wanted) {
                    MessageBox.Show((wanted == 2 ? "Both players are on controllers, so local co-op needs 2 controllers" : "Local co-op needs a controller for the player on a controller") + " - "
                        + (plugged.Count == 0 ? "none was found." : "only " + plugged.Count + " was found (" + string.Join(", ", plugged) + ")." )
                        + "\n\nPlug in a controller (Xbox, PS4, PS5, Switch Pro or any USB/Bluetooth gamepad) and try again, or set a player to Keyboard.",
                        "TMVFANMP - Local co-op", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // a chosen controller kind that isn't plugged in: ask before going on
                foreach (var k in new[] { p1pad ? kind1 : null, p2pad ? kind2 : null }.Where(x => x != null && x != "pad").Distinct())
                    if (!Core.ControllerConnected(k) && MessageBox.Show("No " + Core.KindName(k) + " was found.\n\nPlugged in: " + string.Join(", ", plugged)
                            + "\n\nStart anyway with the controllers that are plugged in?",
                            "TMVFANMP - Local co-op", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                        return;

                // what each game plays on: two keyboards, two controllers (each told its slot), or one of each
                string input1 = "", input2 = "";
                // Two controllers: each game gets its own kind, its slot (0 for player 1, 1 for
                // player 2) and the other player's kind. For player 1 on ps4 and player 2 on xbox,
                // input1 is "gamepad --tmv-pad ps4 --tmv-padslot 0 --tmv-otherpad xbox".
                if (!p1pad && !p2pad) { input1 = kb1; input2 = kb2; }
                else if (p1pad && p2pad) {
                    input1 = "gamepad --tmv-pad " + kind1 + " --tmv-padslot 0 --tmv-otherpad " + kind2;
                    input2 = "gamepad --tmv-pad " + kind2 + " --tmv-padslot 1 --tmv-otherpad " + kind1;
                }
                else { input1 = p1pad ? "gamepad --tmv-pad " + kind1 : "keyboard"; input2 = p2pad ? "gamepad --tmv-pad " + kind2 : "keyboard"; }

                try {
                    // Disabled during the slow steps so a second click can't start a second
                    // server; the finally re-enables it on success or failure.
                    local.Enabled = false;
                    // Player 2's game copy is prepared on a worker thread; its progress messages
                    // are marshalled back with BeginInvoke because status is a UI control.
                    var p2game = await Task.Run(() => Core.PreparePlayer2(m => BeginInvoke(new Action(() => Status(m)))));
                    string lv = mode.SelectedIndex == Proto.ModeStory
                        ? StoryStart(start.SelectedIndex)
                        : Proto.Levels[Math.Max(0, level.SelectedIndex)][0];
                    // Local co-op reuses the host page's saved port.
                    int port = Core.GetInt("HostPort", Proto.DefaultPort);
                    Core.Set("LocalMode", mode.SelectedIndex.ToString()); Core.Set("LocalLives", lives.Value.ToString());
                    if (mode.SelectedIndex == Proto.ModeStory) Core.Set("StoryStart", start.SelectedIndex.ToString()); else Core.Set("LocalLevel", lv);
                    Core.Set("LocalDifficulty", diff.SelectedIndex.ToString());
                    // Four slots, no password, not listed; the player name and true are passed
                    // where the host page passes false and an empty string.
                    Core.HostServer(Core.Get("HostName", "Player's battle"), port, 4, "",
                        lv, diff.SelectedIndex, false, "",
                        mode.SelectedIndex, (int)lives.Value,
                        true, Core.Get("Name", ""));
                    // Gives the server 1.5 s before the first game tries to connect.
                    await Task.Delay(1500);
                    // Removed before each launch; a missing file or a failed delete is ignored.
                    try { File.Delete(Path.Combine(Path.GetTempPath(), "TMVFANMP_keyboards.txt")); } catch {}
                    // Player 1 joins the local server in screen half 0 with its own car;
                    // Core.Half(1) places player 2 in the other half.
                    Core.Launch(new Core.LaunchOptions { Host = "127.0.0.1", Port = port, Car = p1car.Index,
                        ExtraArgs = "--tmv-input " + input1 + " --tmv-window " + Core.Half(0) });
                    await Task.Delay(3000);   // player 1's game starts first
                    // Player 2 runs from the prepared copy with its own name and car, and is
                    // muted.
                    Core.Launch(new Core.LaunchOptions { Host = "127.0.0.1", Port = port, Game = p2game, Name = Core.Get("P2Name", "Player 2"),
                        Car = p2car.Index, ExtraArgs = "--tmv-input " + input2 + " --tmv-mute --tmv-window " + Core.Half(1) });
                    // Two keyboards get join instructions; otherwise the text says which device
                    // drives which window, built with Who.
                    Status(!p1pad && !p2pad
                        ? "Two keyboards: player 1 presses ENTER on their keyboard (left window), then player 2 on theirs (right window)."
                        : "Local co-op: player 1 = " + Who(p1pad, kind1) + " (left window), player 2 = " + Who(p2pad, kind2) + " (right window). Click either window - both keep working.", Theme.Green);
                } catch (Exception ex) { Status("Local co-op: " + ex.Message, Theme.Red); }
                finally { local.Enabled = true; }
            };
            var tip = UI.L("Each player plays on the keyboard or a controller (Xbox, PS4, PS5, Switch Pro or generic). Two keyboards: each player presses ENTER\n" +
                "on their own keyboard when the game starts. Two controllers: player 1 gets the first one, player 2 the next. Click either window - both keep working.\n\n" +
                "Co-op Battle: fight the level's enemies together. When you're both out, you move to a new level together.\n" +
                "Story Co-op: play the game's story together - new from the intro, or continue your saved story. Player 1 (the host)\ngets the victory screens and cutscenes and picks the next map; player 2 follows automatically. Both wasted = retry.\n" +
                "Deathmatch: no AI cars, everyone gets the same lives - last car standing wins.", 10, Theme.Dim);
            tip.Location = new Point(16, 390);
            card.Controls.AddRange(new Control[] {
                // player 1 (left) and player 2 (right) - a name, what they play on, and a car each
                UI.Head("Player 1 name", 16, 52), p1name, UI.Head("Player 1 plays on", 16, 116), p1input, UI.Head("Player 1 car", 16, 180), p1car,
                UI.Head("Player 2 name", 262, 52), p2name, UI.Head("Player 2 plays on", 262, 116), p2input, UI.Head("Player 2 car", 262, 180), p2car,
                levelHead, level, start, UI.Head("Difficulty", 508, 116), diff,
                UI.Head("Mode", 508, 180), mode, UI.Head("Lives", 668, 180), lives, local, tip 
            });
            return card;
        }

        /// <summary>
        /// Game folder, master list, install/uninstall, HUD options and in-game controls; the card
        /// scrolls because its content is taller than the page.
        /// </summary>
        Control SettingsPage() {
            var card = new Card("Setup") { Dock = DockStyle.Fill, AutoScroll = true };
            var game = UI.T(Core.GameDir, 460); game.Location = new Point(16, 74);
            var br = new LobbyButton("Browse", false) { Location = new Point(486, 72), Width = 110, Height = 30 };
            br.Click += (s, e) => {
                // Only Twisted Metal.exe can be picked; the box gets that file's folder.
                using (var d = new OpenFileDialog { Filter = "Twisted Metal.exe|Twisted Metal.exe", Title = "Find Twisted Metal.exe in your TM5 folder" })
                    if (d.ShowDialog(this) == DialogResult.OK) game.Text = Path.GetDirectoryName(d.FileName);
            };
            var master = UI.T(Core.Master, 580); master.Location = new Point(16, 142);
            var save = new LobbyButton("Save", true) { Location = new Point(16, 192), Width = 200 };
            // Refuses a folder without the game executable; the master list is re-fetched only if
            // the Online page has been visited.
            save.Click += async (s, e) => {
                if (!Core.IsGame(game.Text)) { Status("That folder has no \"Twisted Metal.exe\" in it.", Theme.Red); return; }
                Core.GameDir = game.Text; Core.Set("Master", master.Text.Trim());
                Status("Saved.", Theme.Green);
                if (listed) await RefreshServers();
            };
            var repair = new LobbyButton("Install / repair", false) { Location = new Point(16, 270), Width = 200 };
            // The install result text is shown as a success message.
            repair.Click += (s, e) => { try { Status(Core.Install(game.Text), Theme.Green); } catch (Exception ex) { Status(ex.Message, Theme.Red); } };
            var remove = new LobbyButton("Uninstall - restore my game", false) { Location = new Point(232, 270), Width = 280 };
            remove.Click += (s, e) => {
                // Nothing is removed unless the user answers Yes.
                if (MessageBox.Show(UninstallText, "TMVFANMP", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                try { var done = Core.Uninstall(game.Text);
                    // An empty list means nothing was found to remove.
                    Status(done.Count == 0 ? "Nothing to remove." : "Moved to the Recycle Bin: " + string.Join(", ", done), Theme.Green); }
                catch (Exception ex) { Status(ex.Message, Theme.Red); }
            };
            var note = UI.L("TMVFANMP installs itself when you press Play. Uninstall puts your game back exactly how it was.", 10);
            note.Location = new Point(16, 316);
            card.Controls.AddRange(new Control[] { UI.Head("TM5 game folder", 16, 52), game, br,
                UI.Head("Master server list (leave as is)", 16, 120), master, save, repair, remove, note });

            // ---- Mod HUD: what TMVFANMP puts on your screen during a match (F8 toggles these in game) ----
            card.Controls.Add(UI.Head("Mod HUD (extras TMVFANMP adds in game)", 16, 352));
            // Each entry is a settings key, a label and its default; the value is saved as "Hud_"
            // plus the key, as "1" or "0".
            var chks = new[] {
                ("safe", "Reduce flashing (for photosensitive players: no hit flash, pulsing or shaking)", false),
                ("hp", "HP readout", true), ("flash", "Red flash when hit", true),
                ("dmg", "Damage numbers", true), ("tags", "Player name tags", true), ("bar", "Status bar", true) };
            for (int i = 0; i < chks.Length; ++i) {
                var (key, label, def) = chks[i];
                var cb = UI.C(label, Core.HudOn(key, def));
                // The first box sits on its own row; the rest fill a three-column grid 200 px
                // apart: i = 1 goes to (16, 412), i = 3 to (416, 412), i = 5 to (216, 442).
                cb.Location = i == 0 ? new Point(16, 380) : new Point(16 + ((i - 1) % 3) * 200, 412 + ((i - 1) / 3) * 30);
                cb.CheckedChanged += (s, e) => Core.Set("Hud_" + key, cb.Checked ? "1" : "0");
                card.Controls.Add(cb);
            }
            var clean = new LobbyButton("Hide hit effects", false) { Location = new Point(16, 480), Width = 200, Height = 30 };
            // Finds the three boxes by label text, so these strings must match the labels in chks;
            // setting Checked fires each box's handler, which saves the change.
            clean.Click += (s, e) => { foreach (Control cc in card.Controls) { var cb = cc as CheckBox;
                if (cb != null && (cb.Text == "HP readout" || cb.Text == "Red flash when hit" || cb.Text == "Damage numbers")) cb.Checked = false; }
                Status("HP readout, hit flash and damage numbers hidden. Other players and their name tags still show.", Theme.Green); };
            card.Controls.Add(clean);

            // ---- controllers ----
            card.Controls.Add(UI.Head("Controls in game", 16, 530));
            // ControlNames and ControlModes are parallel arrays; an unknown saved mode selects
            // entry 0.
            var ctl = UI.Pick(340, Core.ControlNames, Math.Max(0, Array.IndexOf(Core.ControlModes, Core.Get("Controls", "auto"))));
            ctl.Location = new Point(16, 556);
            ctl.SelectedIndexChanged += (s, e) => { Core.Set("Controls", Core.ControlModes[Math.Max(0, ctl.SelectedIndex)]); Status("Controls: " + ctl.Text, Theme.Green); };
            var padnote = UI.L("Xbox, PS4 (DualShock 4), PS5 (DualSense), Switch Pro and generic USB/Bluetooth controllers\n" +
                "all work - plug in before you play. Pick your controller's kind to see its button names in game.", 10);
            padnote.Location = new Point(16, 590);
            var padnow = UI.L("", 10, Theme.Text); padnow.Location = new Point(16, 632);
            // Rebuilds the connected-controllers line from a fresh detection.
            Action ShowPads = () => {
                var got = Core.DetectedControllers();
                padnow.Text = "Plugged in now: " + (got.Count == 0 ? "no controller" : string.Join(",  ", got)); };
            ShowPads();
            var repad = new Timer { Interval = 2000 };
            // Polls every 2 s, but only while this page is visible and the launcher is the active
            // window.
            repad.Tick += (s, e) => { if (card.Visible && card.FindForm() != null && Form.ActiveForm == card.FindForm()) ShowPads(); };   // only while the launcher is in front
            repad.Start();
            // The spacer at y 652 extends the scroll range so the controllers line can be scrolled
            // fully into view.
            card.Controls.AddRange(new Control[] { ctl, padnote, padnow, new Panel { Location = new Point(0, 652), Size = new Size(1, 16),
                BackColor = Color.Transparent } });   // keep a blank spot so the scroll bar reaches the padnow line
            return card;
        }

        // how the two players' blurbs read ("the keyboard", "the Xbox controller")
        internal static string Who(bool pad, string k) {
            // No controller gives "the keyboard", "pad" gives "a controller", and any other kind
            // gives "the " plus Core.KindName of that kind.
            return !pad ? "the keyboard" : (k == "pad" ? "a controller" : "the " + Core.KindName(k));
        }

        /// <summary>
        /// Opens the Discord link through the shell; if that fails the status line shows the link
        /// itself so it can be copied.
        /// </summary>
        void OpenDiscord() {
            try {
                Process.Start(new ProcessStartInfo(DiscordUrl) { UseShellExecute = true });
                Status("Opening the TMVFANMP Discord - post bugs there with your log file.", Theme.Green);
            } catch (Exception ex) { Status("Couldn't open the browser: " + ex.Message + " - the Discord is " + DiscordUrl, Theme.Red); }
        }

        // the version on a release note's first line; 0.0.0 when there isn't one
        static Version NewsVersion(string news) {
            // Matches only at the start, after optional whitespace: "v0.0.4 - ..." gives 0.0.4,
            // while text without a leading version gives 0.0.0.
            var m = Regex.Match(news ?? "", @"^\s*v(\d+\.\d+\.\d+)");
            Version v; return m.Success && Version.TryParse(m.Groups[1].Value, out v) ? v : new Version(0, 0, 0);
        }

        // News page: starts with what's built into the launcher (works offline) and swaps in the server's copy if it's at least as new and reachable.
        Control NewsPage() {
            // Scrolls because the built-in notes are much taller than the page.
            var c = new Card("Latest update") { Dock = DockStyle.Fill, AutoScroll = true };
            var text = UI.L(BuiltInNews, 10.5f, Theme.Text); text.Location = new Point(16, 52);
            var report = new LobbyButton("Found a bug? Tell us on Discord", false) { Width = 320, Height = 36 };
            // Wraps the text to the card width minus 48 px (never below 200) and keeps the Discord
            // button 20 px under the text; rerun on resize and after the text changes.
            Action Layout = () => {
                text.MaximumSize = new Size(Math.Max(200, c.ClientSize.Width - 48), 0);   // wraps to the card
                report.Location = new Point(16, text.Bottom + 20); };
            Layout(); c.Resize += (s, e) => Layout();
            report.Click += (s, e) => OpenDiscord();
            c.Controls.AddRange(new Control[] { text, report });
            // Fetches once the card has a window handle; any failure leaves the built-in notes.
            c.HandleCreated += async (s, e) => {
                try {
                    // the server's notes only replace the built-in ones when its release is at least as new
                    using (var wc = new WebClient { Encoding = Encoding.UTF8 }) {
                        string news = await wc.DownloadStringTaskAsync(new Uri("https://tmvfanmp-master.example/news"));
                        // Normalises line endings and trims, so an empty or whitespace-only reply
                        // counts as no news.
                        news = news.Replace("\r\n", "\n").Trim();
                        // Replaces the text only when the launcher form isn't disposed and the
                        // server's version is at least the built-in one: a server copy starting
                        // "v0.0.3" leaves the built-in v0.0.4 notes in place.
                        if (news.Length > 0 && !IsDisposed && NewsVersion(news) >= NewsVersion(BuiltInNews)) { text.Text = news; Layout(); }
                    }
                } catch {}   // unreachable - the built-in notes stay
            };
            return c;
        }

        // How to Play page: the short version of the readme plus what the buttons actually do.
        Control HowToPage() {
            // Stacks sections downward from y = 52.
            var c = new Card("The basics") { Dock = DockStyle.Fill, AutoScroll = true };
            int y = 52;
            // Each section places a heading, moves down 24 px, places the body, then moves down by
            // the body's measured height plus 16 px so the next one starts below it.
            Action<string, string> Section = (head, body) => {
                c.Controls.Add(UI.Head(head, 16, y)); y += 24;
                var l = UI.L(body, 10.5f, Theme.Text); l.Location = new Point(16, y);
                c.Controls.Add(l); y += TextRenderer.MeasureText(body, l.Font).Height + 16;
            };
            Section("Local co-op", "Player 1 = keyboard (left window), player 2 = controller (right window). " +
                "Click either window - both keep working.\nStory Co-op: player 1 picks the next map and gets the cutscenes; player 2 follows automatically.");
            Section("In game", "F8   player list (with health), switch car\nF9   spectate the next player when you're out of lives\n" +
                "T     chat");
            Section("Controllers (Xbox, PS4, PS5, Switch Pro, generic)", "Plug in and play - the game drives, aims, fires and runs its menus on a controller. Settings > Controls picks\nAuto, Keyboard & mouse only, any controller, or your kind (Xbox, PS4, PS5, Switch Pro, Other).\nHold Back (View / Share / Create / Minus)   multiplayer menu - d-pad moves, A/Cross picks, B/Circle closes\n" +
                "A/Cross or RB/R1   spectate the next player when you're out of lives\n" +
                "Quick chat messages are in the multiplayer menu (typing needs a keyboard).\n" +
                "This launcher works on a controller too: LB/RB = pages, d-pad = move, A = select, Start = the big button.");
            Section("Tips", "- Lagging? Lower the game's graphics and resolution in Options. Local co-op runs 2 copies of the " +
                "game,\n  so it needs a stronger PC - lower settings help a lot.\n" +
                "- Close other heavy stuff (browsers with lots of tabs, recording software you're not using).\n" +
                "- Out of lives? You spectate your teammate until the round ends. F9 switches who you watch.\n" +
                "- Spawned on top of each other? Drive apart first, cars go solid once you're apart.\n" +
                "- Controller not working? Plug it in before you hit START LOCAL CO-OP. A PS pad not seen? Close DS4Windows-type tools.\n" +
                "- Online (beta): wired beats Wi-Fi, green ping (under 100 ms) plays best.\n" +
                "- Something broke? Settings > Install / repair. Still broken? Send <TM5>\\BepInEx\\TMVFANMP-<your name>.log");
            Section("Bugs", "TMVFANMP is in early access and still being worked on - please be patient while things " +
                "get fixed and added.\nFound a bug? Report it on the TMVFANMP Discord (button at the top right): " + DiscordUrl);
            return c;
        }

        /// <summary>
        /// A single text block plus a button that opens the license window.
        /// </summary>
        Control AboutPage() {
            var card = new Card("TMVFANMP") { Dock = DockStyle.Fill };
            var about = UI.L("TMVFANMP v0.0.4 (early access) by dorlelia\n\n" +
                "Multiplayer for TM5, the Twisted Metal fan game by Robin (used with permission).\n\n" +
                "LOCAL CO-OP: 2 players on one PC (keyboard + controller) - co-op battle or deathmatch.\n\n" +
                "BETA (online, hosting, single player): up to 100 players online fighting the level's enemies together.\n" +
                "These are still being worked on - use them at your own risk!\n\n" +
                "In game:  F8 = player list and car   |   F9 = teleport to a teammate (spectate when out)   |   T = chat\n" +
                "Controller: hold Back (View / Share) = multiplayer menu   |   A/Cross or RB/R1 = next player when out\n\n" +
                "Early access: expect rough edges. Everyone sees everyone's missiles and specials, and every hit counts.\n\n" +
                "Built on BepInEx 5 (bepinex.dev), the Unity mod loader.\n\n" +
                "LICENSE: Copyright (c) 2026 Alex (dorlelia). All rights reserved. TMVFANMP is proprietary software.\n" +
                "Reverse engineering, decompiling, disassembling, modifying, extracting the source code or reuploading\n" +
                "TMVFANMP is strictly prohibited without written permission.", 11, Theme.Text);
            about.Location = new Point(16, 52);
            var licbtn = new LobbyButton("View license", false) { Width = 200, Height = 36 };
            // Placed 18 px under the text's bottom edge.
            licbtn.Location = new Point(16, about.Bottom + 18);
            licbtn.Click += (s, e) => License.Show(this, false);
            card.Controls.AddRange(new Control[] { about, licbtn });
            return card;
        }

        // The player's name card in the header, with the bug-report button on it.
        class PlayerCard : Control {
            /// <summary>
            /// Fully owner-drawn and double-buffered so repainting the header doesn't flicker.
            /// </summary>
            public PlayerCard() {
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }

            /// <summary>
            /// Fills the whole rectangle with the page background first so the rounded corners
            /// blend in, then draws a nearly opaque rounded panel with an outline. The saved name
            /// is read on every paint and upper-cased, with "PLAYER" used when it is empty. The
            /// name area is Width - 170 px wide (160 px at the default 330), cut with an ellipsis
            /// so it never runs under the bug button.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e) {
                var g = e.Graphics;
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var bg = new SolidBrush(Theme.Bg)) g.FillRectangle(bg, ClientRectangle);
                using (var path = Theme.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 10)) {
                    using (var fill = new SolidBrush(Color.FromArgb(230, Theme.Panel))) g.FillPath(fill, path);
                    using (var pen = new Pen(Theme.Line)) g.DrawPath(pen, path);
                }
                string name = Core.Get("Name", "Player");
                TextRenderer.DrawText(g, (name.Length > 0 ? name : "PLAYER").ToUpperInvariant(), Theme.H(16),
                    new Rectangle(16, 8, Width - 170, 28), Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                TextRenderer.DrawText(g, "FOUND A BUG? TELL US", Theme.H(9), new Point(17, 40), Theme.Fire);
            }
        }
    }
}
