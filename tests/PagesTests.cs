/*
 * Walks the launcher's nav buttons and reading pages through the real window. It calls the private
 * NewsVersion parser through reflection. It also runs the launcher with TMV_UITEST set, where it
 * saves screenshots and a log and then closes itself.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using static TMVFANMP.Tests.Launcher;

namespace TMVFANMP.Tests {
    // The nav strip, the reading pages, and the UI test mode.
    public class PagesTests {
        [Fact]
        public void EachNavButtonShowsItsPageAndQuitCloses() {
            NewGame();
            // Nothing listens on 17749 in these tests.
            Core.Set("Master", Environment.MachineName + ":17749");
            bool closed = false;
            Run(async l => {
                l.FormClosed += (s, e) => closed = true;
                // Each page's heading is its button text in upper case, and exactly one nav button
                // is Selected after each click.
                foreach (var name in new[] { "Local Co-op", "How to Play", "News", "Online", "Host Online", "Single Player", "Settings", "About" }) {
                    Click(l, name);
                    Assert.True(Find<Label>(l, name.ToUpperInvariant()).Visible);
                    Assert.Equal(new[] { name }, All(l).OfType<LobbyButton>().Where(b => b.Selected).Select(b => b.Text));
                }
                Click(l, "Quit");
                // Run skips its own Close because the window is already disposed.
                await Until(() => closed);
            });
        }

        /// <summary>
        /// Invokes the private static NewsVersion with one string.
        /// </summary>
        static Version NewsVersion(string news) =>
            (Version)typeof(Lobby).GetMethod("NewsVersion", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { news });

        [Fact]
        public void NewsShowsTheBuiltInNotesAndTakesOnlyNotesAtLeastAsNew() {
            NewGame();
            Run(async l => {
                Click(l, "News");
                Assert.StartsWith("v0.0.4 - 3D CAR SELECT", All(l).OfType<Label>().Single(x => x.Visible && x.Text.StartsWith("v0.0.")).Text);
            });
            // A version is taken only when it leads the text after whitespace. One after other
            // words, or null, gives 0.0.0.
            Assert.Equal(new Version(0, 0, 4), NewsVersion("\n v0.0.4 - notes"));
            Assert.Equal(new Version(0, 0, 0), NewsVersion("notes v0.0.9"));
            Assert.Equal(new Version(0, 0, 0), NewsVersion(null));
        }

        [Fact]
        public void HowToPlayAboutLicenseAndReportBugs() {
            NewGame();
            Run(async l => {
                Click(l, "How to Play");
                Assert.True(Find<Label>(l, "IN GAME").Visible);
                Click(l, "About");
                string title = null;
                // Started before the click so it is already waiting for the license window, and
                // records its caption.
                var close = Answer("Close", f => title = f.Text);
                Click(l, "View license");
                await close;
                Assert.Equal("TMVFANMP - License", title);
                Click(l, "Report bugs");
                // Either status is accepted: the link opening, or the URL shown instead.
                Assert.Matches("^Opening the TMVFANMP Discord|the Discord is " + Lobby.DiscordUrl + "$", Status(l));
            });
        }

        [Fact]
        public void UiTestModeSavesScreenshotsAndALogThenCloses() {
            NewGame();
            string dir = Path.Combine(Path.GetTempPath(), "tmv-uitest-" + Guid.NewGuid().ToString("N"));
            // Cleared in finally so later launchers start normally.
            Environment.SetEnvironmentVariable("TMV_UITEST", dir);
            // The body only waits, up to Run's own 30 s, for the launcher to close itself.
            try { Run(l => Until(() => l.IsDisposed, 30000)); }
            finally { Environment.SetEnvironmentVariable("TMV_UITEST", null); }
            Assert.EndsWith("done", File.ReadAllLines(Path.Combine(dir, "uitest.txt")).Last());
            Assert.Equal(6, Directory.GetFiles(dir, "*.png").Length);
        }
    }
}
