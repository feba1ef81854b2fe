/*
 * Starts real servers and a master on fixed loopback ports and checks, through Ping and
 * MasterList, that they report what they were started with. It also checks the command line Launch
 * hands to the game. Servers are ended in finally blocks by EndServers, so a failed assertion
 * still frees the ports for later tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using static TMVFANMP.Tests.Launcher;

namespace TMVFANMP.Tests {
    // The calls for the server and the game: HostServer, Ping, RunMaster, MasterList, Launch.
    public class CallsTests {
        [Fact]
        public void HostServerAnswersPingWithWhatItWasStartedWith() {
            try {
                // The ping below reads these arguments back: "pw" shows as Password true,
                // difficulty 2 as 2, ModeDeathmatch as mode 1, and Players is 0 since nobody
                // joined.
                Core.HostServer("Ping me", 17701, 6, "pw", "3Swamp", 2, false, "", Proto.ModeDeathmatch, 5, true, "Host");
                var info = PingWhenUp("127.0.0.1", 17701);
                Assert.Equal(("Ping me", 0, 6, true, "3Swamp", 2, 1), (info.Name, info.Players, info.Max, info.Password, info.Map, info.Difficulty, info.Mode));
                Assert.True(info.Ping >= 0);
            } finally { EndServers(); }
            // Port 17709 was never started, so Ping must come back with a null result within 300
            // ms rather than throw.
            Assert.Null(Core.Ping("127.0.0.1", 17709, 300).Result);
        }

        [Fact]
        public void MasterListsTheServersThatToldIt() {
            try {
                Core.RunMaster(17720);
                Core.HostServer("Listed", 17721, 4, "", "Highway", 1, true, "127.0.0.1:17720", 0);
                var s = Listed("127.0.0.1:17720", 1).Single();
                Assert.Equal(("Listed", "127.0.0.1", 17721, 4, false, "Highway"), (s.Name, s.Ip, s.Port, s.Max, s.Password, s.Map));
            } finally { EndServers(); }
        }

        [Fact]
        public void LaunchHandsTheGameNameCarHudControlsAndConnect() {
            string game = NewGame();
            // The saved Controls value reaches the game as "--tmv-controls switch".
            Core.Set("Controls", "switch");
            try {
                var p = Core.Launch(new Core.LaunchOptions { Name = "Ann \"A\"", Car = 7, Host = "tm.example", Port = 7000, Password = "x y", ExtraArgs = "--tmv-mute" });
                Assert.Same(p, Core.LastGame);
                // Quotes are stripped from the name, values with spaces are quoted, connect comes
                // first and ExtraArgs comes last.
                Assert.Equal("--tmv-connect tm.example:7000 --tmv-name \"Ann A\" --tmv-password \"x y\" --tmv-car 7 --tmv-hud " + Core.HudArg()
                    + " --tmv-controls switch --tmv-mute", Launches(game).Single());
            } finally { End(game); }
            // The parent folder holds only the TM5 folder, not the executable. Assert.Throws needs
            // the exact type Exception.
            Assert.Throws<Exception>(() => Core.Launch(new Core.LaunchOptions { Game = Path.GetDirectoryName(game) }));
        }
    }
}
