/*
 * Unit tests pin down the rules the launcher and plugin share: packet framing, player state
 * encoding, mode and level names, host and port parsing, stored settings, the car list, and what
 * install and uninstall touch. Each test calls static helpers on Proto, Core and Lobby directly
 * and checks their results against fixed inputs. The car and install tests work in a folder from
 * NewGame and write real files there, so they exercise the file system rather than mocks.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using static TMVFANMP.Tests.Launcher;

namespace TMVFANMP.Tests {
    // The rules the jobs rest on: the wire protocol, addresses, settings, the car list, install and uninstall.
    public class RulesTests {
        [Fact]
        public void PacketsOpenOnlyWithTheirMagicVersionAndAWholeHeader() {
            byte[] p = Proto.Packet(Proto.Info, w => w.Write("hi"));
            Assert.True(Proto.Open(p, p.Length, out byte type, out BinaryReader r));
            Assert.Equal((Proto.Info, "hi"), (type, r.ReadString()));
            // Forty bytes with the packet at the front and filler after it, opened with the
            // packet's own length, must give a body of exactly three bytes: the written string
            // "hi" as a length byte plus two characters, with the trailing filler ignored.
            Assert.True(Proto.Open(new byte[40].Select((b, i) => i < p.Length ? p[i] : (byte)9).ToArray(), p.Length, out type, out r));
            Assert.Equal(3, r.BaseStream.Length);
            Assert.False(Proto.Open(null, 0, out type, out r));
            // A length of five is shorter than the header, so opening fails even though the buffer
            // itself is whole.
            Assert.False(Proto.Open(p, 5, out type, out r));
            // Changing byte five or byte zero of an otherwise valid packet must make it fail to
            // open, so both fall inside the checked header.
            var bad = (byte[])p.Clone(); bad[5]++;
            Assert.False(Proto.Open(bad, bad.Length, out type, out r));
            bad = (byte[])p.Clone(); bad[0]++;
            Assert.False(Proto.Open(bad, bad.Length, out type, out r));
        }

        /// <summary>
        /// Builds a State packet from the state's own writer, opens it, and reads the state back;
        /// the open result is not checked because the first test covers it.
        /// </summary>
        static PlayerState RoundTrip(PlayerState s) {
            byte[] p = Proto.Packet(Proto.State, s.Write);
            Proto.Open(p, p.Length, out byte type, out BinaryReader r);
            return PlayerState.Read(r);
        }

        [Fact]
        public void PlayerStatesRoundTripCappedAndDropTheCarOnANaNPosition() {
            // The 80-character scene comes back cut to 64 characters, and the newline in the car
            // name comes back as a space.
            var s = RoundTrip(new PlayerState { Flags = PlayerFlags.HasCar, Seq = 9, Scene = new string('s', 80), Car = "Axel\nX", Px = 1, Py = 2, Pz = 3, Rw = 1, Vz = -4, Hp = 50, MaxHp = 100 });
            Assert.Equal((true, 9, 64, "Axel X", 1f, 3f, 1f, -4f, 50, 100), (s.HasCar, (int)s.Seq, s.Scene.Length, s.Car, s.Px, s.Pz, s.Rw, s.Vz, (int)s.Hp, (int)s.MaxHp));
            // A NaN coordinate clears HasCar on the way back, so the receiver never gets a car at
            // a position that is not a number.
            Assert.False(RoundTrip(new PlayerState { Flags = PlayerFlags.HasCar, Py = float.NaN }).HasCar);
            Assert.Throws<EndOfStreamException>(() => PlayerState.Read(new BinaryReader(new MemoryStream(new byte[10]))));
            // Cap turns null into an empty string, replaces the newline with a space, and cuts "ab
            // cd" to three characters, giving "ab ".
            Assert.Equal(("", "ab "), (Proto.Cap(null, 3), Proto.Cap("ab\ncd", 3)));
        }

        [Fact]
        public void ModesDifficultiesLevelsAndArenasHaveTheirNames() {
            // Any unknown mode number, such as 7, falls back to coop.
            Assert.Equal(new[] { "coop", "deathmatch", "story", "coop" }, new[] { 0, 1, 2, 7 }.Select(Proto.ModeArg));
            // Parsing ignores case, and null or unknown words give mode 0.
            Assert.Equal(new[] { 1, 2, 0, 0 }, new[] { "Deathmatch", "STORY", null, "x" }.Select(Proto.ParseMode));
            Assert.Equal(("Deathmatch", "?", "Ultimate", "?"), (Proto.ModeName(1), Proto.ModeName(3), Proto.DifficultyName(3), Proto.DifficultyName(-1)));
            Assert.Equal(new[] { "TM2: Swamp", "Story (new)", "Story (continue)", "Nowhere", "-" }, new[] { "3Swamp", "Intro", "StoryContinue", "Nowhere", "" }.Select(Proto.LevelName));
            // Highway and its deathmatch name both map to the same arena, and levels with no arena
            // of their own, such as Intro or an unknown name, get the Coliseum one.
            Assert.Equal(new[] { "SwampDeathmatch", "HighwayDeathmatch", "HighwayDeathmatch", "ColiseumDeathmatch", "ColiseumDeathmatch" },
                new[] { "3Swamp", "Highway", "HighwayDeathmatch", "Intro", "Nowhere" }.Select(Proto.ArenaFor));
        }

        [Fact]
        public void HostPortSplitsAtTheLastColonOnlyBeforeANumber() {
            Assert.Equal(("tm.example", 7000), Core.HostPort(" tm.example:7000 ", 1));
            Assert.Equal(("tm.example", 1), Core.HostPort("tm.example", 1));
            // A colon with nothing before it, or a non-numeric part after it, leaves the whole
            // trimmed text as the host and uses the default port.
            Assert.Equal((":7000", 1), Core.HostPort(":7000", 1));
            Assert.Equal(("a:b", 1), Core.HostPort("a:b", 1));
            Assert.Equal(("", 1), Core.HostPort(null, 1));
        }

        [Fact]
        public void SettingsKeepWhatIsSetAndFallBackToDefaults() {
            Core.Set("TestSpaces", "a b  c");
            Core.Set("TestEmpty", "");
            Core.Set("TestNumber", "42");
            Core.Set("TestNumber", "43");
            Core.Set("TestWord", "x1");
            Assert.Equal(("a b  c", "", "def"), (Core.Get("TestSpaces"), Core.Get("TestEmpty", "def"), Core.Get("TestMissing", "def")));
            // A value that is not a whole number falls back to the default, the same as a missing
            // key.
            Assert.Equal((43, 5, 5), (Core.GetInt("TestNumber", 5), Core.GetInt("TestWord", 5), Core.GetInt("TestMissing", 5)));
            Core.Set("TestLong", new string('x', 2000));
            // A stored value is cut to 1023 characters, so 2000 characters come back shorter.
            Assert.Equal(new string('x', 1023), Core.Get("TestLong"));
        }

        [Fact]
        public void CarsComeFromThePluginsListElseTheBuiltInOne() {
            string game = NewGame();
            int builtIn = Core.Cars().Count;
            Assert.Equal("Roadkill", Core.Cars()[0]);
            Directory.CreateDirectory(Path.Combine(game, "BepInEx"));
            string file = Path.Combine(game, "BepInEx", "TMVFANMP_cars.txt");
            // Lines are read as index=id=name; a line without that shape is skipped, and anything
            // after the name field is dropped.
            File.WriteAllLines(file, new[] { "0=a=Axel", "junk", "1=b=Mr. Grimm=x" });
            Assert.Equal(new[] { "Axel", "Mr. Grimm" }, Core.Cars());
            // A plugin list as long as the built-in one still replaces it, so the file wins
            // whenever it exists.
            File.WriteAllLines(file, Enumerable.Range(0, builtIn).Select(i => i + "=x=Car " + i));
            Assert.Equal("Car 0", Core.Cars()[0]);
        }

        [Fact]
        public void WhoNamesWhatEachPlayerPlaysOn() {
            Assert.Equal(new[] { "the keyboard", "a controller", "the PS5 controller" }, new[] { Lobby.Who(false, "ps5"), Lobby.Who(true, "pad"), Lobby.Who(true, "ps5") });
        }

        [Fact]
        public void InstallTurnsTheConsoleOffAndUninstallTakesBackOnlyOurFiles() {
            string game = NewGame();
            // BepInEx with someone else's plugin was there before us
            Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config"));
            Directory.CreateDirectory(Path.Combine(game, "BepInEx", "plugins"));
            File.WriteAllText(Path.Combine(game, "BepInEx", "plugins", "Other.dll"), "other");
            string cfg = Path.Combine(game, "BepInEx", "config", "BepInEx.cfg");
            // The config turns on both console and disk logging, so the test can show that install
            // flips only the console section.
            File.WriteAllLines(cfg, new[] { "[Logging.Console]", "Enabled = true", "[Logging.Disk]", "Enabled = true" });
            Assert.StartsWith("Installed", Core.Install(game));
            Assert.Equal(new[] { "[Logging.Console]", "Enabled = false", "[Logging.Disk]", "Enabled = true" }, File.ReadAllLines(cfg));
            // BepInEx was already there, so install leaves no marker saying it installed BepInEx,
            // and uninstall must keep it.
            Assert.False(File.Exists(Path.Combine(game, "BepInEx", "TMVFANMP_installed_BepInEx.txt")));
            Core.PreparePlayer2(m => { });
            var done = Core.Uninstall(game);
            // Uninstall returns what it removed: the plugin under whatever path it reports, then
            // player 2's copy, and nothing else.
            Assert.Equal(new[] { "TMVFANMP.dll", "TM5_Player2\\ (player 2's copy)" }, done.Select(d => d.Contains("TMVFANMP.dll") ? "TMVFANMP.dll" : d));
            Assert.True(File.Exists(Path.Combine(game, "BepInEx", "plugins", "Other.dll")));
            Assert.True(File.Exists(Path.Combine(game, "winhttp.dll")));
            Assert.False(Directory.Exists(Core.Player2Dir(game)));
            // The parent folder holds none of these files, so uninstalling there removes nothing.
            Assert.Empty(Core.Uninstall(Path.GetDirectoryName(game)));
        }
    }
}
