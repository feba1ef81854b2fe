/*
 * Checks which page the lobby opens on: Settings with a TM5 folder prompt when no game folder is
 * saved, and Local Co-op once NewGame has saved one.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using static TMVFANMP.Tests.Launcher;

namespace TMVFANMP.Tests {
    public class StartTests {
        [Fact]
        public void OpensOnSettingsWithoutAGameElseOnLocalCoop() {
            NewGame(save: false);
            Run(async l => {
                Assert.Equal("TMVFANMP", All(l).OfType<FireHeader>().Single().Title);
                Assert.True(Find<LobbyButton>(l, "Settings").Selected);
                Assert.StartsWith("Pick your TM5 folder", Status(l));
            });
            NewGame();
            Run(async l => {
                Assert.True(Find<LobbyButton>(l, "Local Co-op").Selected);
                Assert.StartsWith("Local co-op:", Status(l));
            });
        }
    }
}
