/*
 * Drives the four game-starting pages and checks what came out: the game's recorded argument lines
 * through Launches, the servers through Ping, and saved settings through Core.Get. Controls
 * without distinctive text are found by their exact position on the page, so moving one in the
 * layout breaks its lookup. Servers use ports 17730 to 17752 and are ended, with the game
 * processes, in finally blocks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using static TMVFANMP.Tests.Launcher;

namespace TMVFANMP.Tests {
    // The pages that start a game: Single Player, Online, Host Online and Local Co-op.
    public class PlayTests {
        /// <summary>
        /// Returns the first visible T whose Left and Top equal x and y. First throws
        /// InvalidOperationException when none matches.
        /// </summary>
        static T At<T>(Lobby l, int x, int y) where T : Control => All(l).OfType<T>().First(c => c.Visible && c.Left == x && c.Top == y);

        [Fact]
        public void SinglePlayerStartsTheGameWithTheLevelAndUnlock() {
            string game = NewGame();
            try {
                Run(async l => {
                    Click(l, "Single Player");
                    // Per the launch line below, index 1 is DesertTown. The first visible check
                    // box is the unlock.
                    At<ComboBox>(l, 16, 208).SelectedIndex = 1;
                    All(l).OfType<CheckBox>().First(c => c.Visible).Checked = true;
                    Click(l, "Play");
                    Assert.Equal("Starting TM5 - single player, everything unlocked.", Status(l));
                });
                // The unlock flag comes before the level, and the level is saved as SoloLevel.
                Assert.EndsWith("--tmv-unlock --tmv-level DesertTown", Launches(game).Single());
                Assert.Equal("DesertTown", Core.Get("SoloLevel"));
            } finally { End(game); }
        }

        [Fact]
        public void RefreshListsSortsAndMarksTheServers() {
            NewGame();
            try {
                Core.RunMaster(17730);
                // Difficulty 2 lists as Hard. The last argument, 0, lists the map unprefixed.
                Core.HostServer("Open one", 17731, 4, "", "Highway", 2, true, "127.0.0.1:17730", 0);
                // Max 0 lists as "0/0 FULL". The last argument, 1, prefixes the map with "DM: ",
                // and difficulty 0 lists as Easy.
                Core.HostServer("Full one", 17732, 0, "", "3Swamp", 0, true, "127.0.0.1:17730", 1);
                // Master is saved by machine name while the servers registered at 127.0.0.1.
                // Direct points at an unused port.
                Core.Set("Master", Environment.MachineName + ":17730");
                Core.Set("Direct", "127.0.0.1:17739");
                // Waits until the master lists both, so the page's refresh finds them.
                Listed("127.0.0.1:17730", 2);
                Run(async l => {
                    Click(l, "Online");
                    var list = All(l).OfType<ListView>().Single();
                    await Until(() => Status(l).StartsWith("2 server(s) online"));
                    var rows = list.Items.Cast<ListViewItem>().Select(i => string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))).ToList();
                    Assert.Equal(3, rows.Count);
                    // The two servers may come in either order.
                    Assert.Contains(rows.Take(2), r => System.Text.RegularExpressions.Regex.IsMatch(r, @"^Open one\|Highway\|Hard\|0/4\|\d+ ms\|"));
                    Assert.Contains(rows.Take(2), r => r.StartsWith("Full one|DM: TM2: Swamp|Easy|0/0 FULL|"));
                    // The saved Direct address shows last as an offline row marked "(last joined)
                    // (this PC)".
                    Assert.Equal("(last joined)  (this PC)|-|-|?|offline|127.0.0.1:17739", rows[2]);
                });
            } finally { EndServers(); }
        }

        [Fact]
        public void JoinAsksForThePasswordRefusesFullServersAndPlaysOffline() {
            string game = NewGame();
            try {
                // Neither server registers with a master, so only the direct box reaches them.
                Core.HostServer("Locked", 17741, 4, "pw", "Highway", 1, false, "", 0, 3, true);
                Core.HostServer("Full", 17742, 0, "", "Highway", 1, false, "", 0, 3, true);
                Core.Set("Master", Environment.MachineName + ":17749"); Core.Set("Direct", "");
                Run(async l => {
                    Click(l, "Online");
                    await Until(() => Status(l).StartsWith("Master list unreachable"));
                    var direct = At<TextBox>(l, 462, 38);
                    direct.Text = "127.0.0.1:17742";
                    Click(l, "Join game");
                    // A full server is refused before any password prompt.
                    await Until(() => Status(l) == "That server is full (0 players).");
                    direct.Text = "127.0.0.1:17741";
                    // Types pw into the prompt's only text box, then presses OK.
                    var ok = Answer("OK", f => All(f).OfType<TextBox>().Single().Text = "pw");
                    Click(l, "Join game");
                    await ok;
                    await Until(() => Status(l).StartsWith("Starting TM5 - joining 127.0.0.1:17741"));
                    // Gives a second launch line with no --tmv-connect.
                    Click(l, "Play offline");
                });
                var lines = Launches(game, 2);
                Assert.StartsWith("--tmv-connect 127.0.0.1:17741 --tmv-name", lines[0]);
                // A password without spaces is not quoted.
                Assert.Contains("--tmv-password pw ", lines[0]);
                Assert.StartsWith("--tmv-name", lines[1]);
                // The address joined is saved as Direct.
                Assert.Equal("127.0.0.1:17741", Core.Get("Direct"));
            } finally { End(game); EndServers(); }
        }

        [Fact]
        public void HostStartsTheServerWithThePageAndJoinsIt() {
            string game = NewGame();
            try {
                Run(async l => {
                    Click(l, "Host Online");
                    At<TextBox>(l, 16, 74).Text = "My battle";
                    // Index 2 comes back as Mode 2, the story combo's index 1 as Map
                    // StoryContinue, and the combo at 332,138 as Difficulty 3.
                    At<ComboBox>(l, 508, 138).SelectedIndex = 2;                  // Story Co-op
                    All(l).OfType<ComboBox>().First(c => c.Visible && c.Items.Contains("Continue saved story")).SelectedIndex = 1;
                    At<ComboBox>(l, 332, 138).SelectedIndex = 3;
                    At<NumericUpDown>(l, 16, 202).Value = 8;
                    At<NumericUpDown>(l, 132, 202).Value = 17751;
                    At<TextBox>(l, 260, 202).Text = "secret";
                    Find<CheckBox>(l, "Show my server in everyone's server list").Checked = false;
                    // This starts a server on 17751 without the game. The port is then changed so
                    // Start server & play starts a second server on 17752 and one game launch
                    // joins it.
                    Click(l, "Server only");
                    Assert.StartsWith("Server started", Status(l));
                    At<NumericUpDown>(l, 132, 202).Value = 17752;
                    Click(l, "Start server & play");
                });
                var info = PingWhenUp("127.0.0.1", 17751);
                Assert.Equal(("My battle", 8, true, Proto.StoryContinue, 3, 2), (info.Name, info.Max, info.Password, info.Map, info.Difficulty, info.Mode));
                Assert.NotNull(Core.Ping("127.0.0.1", 17752, 1500).Result);
                Assert.StartsWith("--tmv-connect 127.0.0.1:17752 --tmv-name", Launches(game).Single());
                Assert.Contains("--tmv-password secret", Launches(game).Single());
            } finally { End(game); EndServers(); }
        }

        /// <summary>
        /// Runs stat -c %i; equal numbers mean both paths are the same file.
        /// </summary>
        static string Inode(string f) {
            var p = Process.Start(new ProcessStartInfo("stat", "-c %i \"" + f + "\"") { RedirectStandardOutput = true, UseShellExecute = false });
            return p.StandardOutput.ReadToEnd().Trim();
        }

        [Fact]
        public void LocalCoopChecksControllersThenStartsTwoLinkedGames() {
            string game = NewGame();
            string p2 = Core.Player2Dir(game);
            // An empty pad file means no controller, so the first start shows an OK box and
            // creates no player 2 folder.
            Press();
            try {
                Run(async l => {
                    At<ComboBox>(l, 16, 138).SelectedIndex = 0;                   // player 1: keyboard
                    At<ComboBox>(l, 262, 138).SelectedIndex = 1;                  // player 2: any controller
                    string caption = null;
                    var ok = Answer("OK", f => caption = f.Text);
                    Click(l, "Start local co-op");
                    await ok;
                    Assert.Equal("TMVFANMP - Local co-op", caption);
                    Assert.False(Directory.Exists(p2));
                    // One pad line makes a controller present for the second attempt.
                    Press("0 0");
                    Click(l, "Start local co-op");
                    await Until(() => Status(l).StartsWith("Local co-op: player 1 = the keyboard (left window), player 2 = a controller"), 20000);
                });
                // Player 2's executable is a hard link to player 1's, not a copy.
                Assert.Equal(Inode(Path.Combine(game, Core.GameExe)), Inode(Path.Combine(p2, Core.GameExe)));
                Assert.Contains("--tmv-input keyboard --tmv-window", Launches(game).Single());
                Assert.Contains("--tmv-input gamepad --tmv-pad pad --tmv-mute --tmv-window", Launches(p2).Single());
                // Player 2 joins the local server on the HostPort setting, 7777 when unset.
                Assert.StartsWith("--tmv-connect 127.0.0.1:" + Core.GetInt("HostPort", 7777), Launches(p2).Single());
            } finally { Press(); End(game); End(p2); EndServers(); }
        }
    }
}
