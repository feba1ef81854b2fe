/*
 * Drives the lobby's Settings page through its real controls, then checks both the status line and
 * the values Core stores or builds. Each test prepares a game folder with NewGame and runs its
 * steps inside Run against the live lobby.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using static TMVFANMP.Tests.Launcher;

namespace TMVFANMP.Tests {
    // The Settings page: game folder and master, install, uninstall, HUD and controls.
    public class SettingsTests {
        /// <summary>
        /// Text boxes are found by their Top pixel offset, so moving them on the page breaks these
        /// tests; 74 is the game folder box and 142 the master box.
        /// </summary>
        static TextBox Box(Lobby l, int y) => All(l).OfType<TextBox>().First(t => t.Visible && t.Top == y);

        [Fact]
        public void SavesAGameFolderAndRefusesOneWithoutTheGame() {
            string game = NewGame(save: false);
            Run(async l => {
                Click(l, "Settings");
                // The parent of the game path must be refused, leaving the stored GameDir empty.
                Box(l, 74).Text = Path.GetDirectoryName(game);
                // The padded address must be saved trimmed.
                Box(l, 142).Text = " tm.example:7000 ";
                Click(l, "Save");
                Assert.StartsWith("That folder has no", Status(l));
                Assert.Equal("", Core.Get("GameDir"));
                Box(l, 74).Text = game;
                Click(l, "Save");
                Assert.Equal("Saved.", Status(l));
                Assert.Equal(game, Core.GameDir);
                Assert.Equal("tm.example:7000", Core.Get("Master"));
            });
        }

        [Fact]
        public void InstallsRepairsAndUninstallsThroughTheButtons() {
            string game = NewGame();
            Run(async l => {
                Click(l, "Settings");
                Click(l, "Install / repair");
                Assert.StartsWith("Installed TMVFANMP into", Status(l));
                Assert.True(Core.Installed(game));
                Click(l, "Install / repair");
                Assert.Equal("TMVFANMP is installed and up to date.", Status(l));
                // The Yes answer is set up before the click and awaited after it, so it is in
                // place when the uninstall asks for confirmation.
                var yes = Answer("Yes");
                Click(l, "Uninstall - restore my game");
                await yes;
                Assert.StartsWith("Moved to the Recycle Bin: winhttp.dll", Status(l));
                // After uninstalling, the game executable must be the only entry left in the
                // folder.
                Assert.Equal(new[] { Core.GameExe }, Directory.GetFileSystemEntries(game).Select(Path.GetFileName));
                yes = Answer("Yes");
                Click(l, "Uninstall - restore my game");
                await yes;
                Assert.Equal("Nothing to remove.", Status(l));
            });
        }

        [Fact]
        public void HudBoxesAndControlsAreSavedAndSentToTheGame() {
            Press("0 0");
            NewGame();
            // Starting with hp on and safe off lets the expected HudArg show both values reversed
            // by the two clicks.
            Core.Set("Hud_hp", "1"); Core.Set("Hud_safe", "0");
            Run(async l => {
                Click(l, "Settings");
                Find<CheckBox>(l, "Reduce flashing (for photosensitive players: no hit flash, pulsing or shaking)").Checked = true;
                Click(l, "Hide hit effects");
                Assert.Equal("safe=1,hp=0,flash=0,dmg=0,tags=1,bar=1", Core.HudArg());
                // Picking index 5 in the control list must store "ps5".
                All(l).OfType<ComboBox>().First(c => c.Items.Contains(Core.ControlNames[0])).SelectedIndex = 5;
                Assert.Equal("ps5", Core.Get("Controls"));
                Assert.Equal("Plugged in now: Xbox controller", All(l).OfType<Label>().First(x => x.Text.StartsWith("Plugged in now")).Text);
            });
            Press();
        }
    }
}
