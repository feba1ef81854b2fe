using System;
using System.IO;
using System.Text;

namespace TMVFANMP
{
    // Wire protocol shared by the matchmaking server, the host and every client.
    // Little-endian, explicit field order.
    public static class Proto
    {
        /// <summary>
        /// These are the first four bytes of every packet.
        /// </summary>
        public const uint Magic = 0x504D5654; // "TVMP"
        /// <summary>
        /// Open rejects any packet whose version differs, so every side must carry the same value.
        /// </summary>
        public const byte Version = 7;
        public const int DefaultPort = 7777;
        public const int MaxPlayers = 100;
        public const int DefaultMax = 4;
        // Snapshots leave in chunks so no single UDP datagram is oversized.
        public const int SnapChunk = 12;
        // Matchmaking service.
        public const string MasterUrl = "https://matchmaking.example";

        // Longest name fields on the wire.
        public const int NameLen = 24;
        public const int SceneLen = 64;
        public const int CarLen = 32;
        public const int ChatLen = 120;
        public const int ServerNameLen = 48;

        // Packet types.
        public const byte Hello = 1;
        public const byte State = 2;
        public const byte Bye = 3;
        public const byte Enemies = 4;
        public const byte Damage = 5;
        public const byte MatchOver = 6;
        public const byte PvpHit = 7;
        public const byte Wasted = 8;
        public const byte Fire = 9;
        public const byte Welcome = 10;
        public const byte Snapshot = 11;
        public const byte Reject = 12;
        public const byte InfoReq = 20; // server: just report back, no join (browser refresh)
        public const byte Info = 21;
        // Game modes the host can run. ModeArg gives each one's short token.
        public const byte ModeCoop = 0;
        public const byte ModeDeathmatch = 1;
        public const byte ModeStory = 2;
        /// <summary>
        /// This is a packet type, not a mode.
        /// </summary>
        public const byte Chat = 30;

        // Story co-op starts the game's own campaign, new or continued; these two stand in for a level.
        public const string StoryNew = "Intro";
        public const string StoryContinue = "StoryContinue";

        /// <summary>
        /// Any number other than deathmatch or story gives "coop".
        /// </summary>
        public static string ModeArg(int m) => m == ModeDeathmatch ? "deathmatch" : m == ModeStory ? "story" : "coop";
        /// <summary>
        /// Only the first letter counts. Null, empty or anything else is co-op.
        /// </summary>
        public static int ParseMode(string s) => (s ?? "").StartsWith("d", StringComparison.OrdinalIgnoreCase) ? ModeDeathmatch
            : (s ?? "").StartsWith("s", StringComparison.OrdinalIgnoreCase) ? ModeStory : ModeCoop;
        /// <summary>
        /// Out of range gives "?".
        /// </summary>
        public static string ModeName(int m) => m >= 0 && m < Modes.Length ? Modes[m] : "?";
        public static readonly string[] Modes = { "Co-op Battle", "Deathmatch", "Story Co-op" };

        public static string DifficultyName(int d) => d >= 0 && d < Difficulties.Length ? Difficulties[d] : "?";
        public static readonly string[] Difficulties = { "Easy", "Medium", "Hard", "Ultimate" };

        /// <summary>
        /// Header: 4-byte magic, type byte, version byte, 6 bytes in all. Open reads the type at
        /// offset 4 and the version at 5. Strings in a body are written length-prefixed in UTF-8.
        /// </summary>
        public static byte[] Packet(byte type, Action<BinaryWriter> body = null)
        {
            using (var ms = new MemoryStream(256))
            using (var w = new BinaryWriter(ms, Encoding.UTF8))
            {
                w.Write(Magic);
                w.Write(type);
                w.Write(Version);
                if (body != null) body(w);
                w.Flush();
                return ms.ToArray();
            }
        }

        // Returns the payload reader, or false if magic/version don't match.
        public static bool Open(byte[] data, int len, out byte type, out BinaryReader r)
        {
            type = 0; r = null;
            // Under 6 bytes there is no full header.
            if (data == null || len < 6) return false;
            if (BitConverter.ToUInt32(data, 0) != Magic || data[5] != Version) return false;
            type = data[4];
            // The reader covers only bytes 6 to len, so the unused tail of a larger receive buffer
            // is never read. With len = 10 the payload is 4 bytes.
            r = new BinaryReader(new MemoryStream(data, 6, len - 6, false), Encoding.UTF8);
            return true;
        }

        /// <summary>
        /// Null or empty gives "". Line breaks become spaces, and the length is cut in chars, not
        /// bytes. Cap("ab\ncd", 3) is "ab ".
        /// </summary>
        public static string Cap(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            s = s.Replace('\r', ' ').Replace('\n', ' ');
            return s.Length <= max ? s : s.Substring(0, max);
        }

        // The game's own levels a server can host: { "Scene" on the wire, display name }.
        public static readonly string[][] Levels =
        {
            new[]{"DesertTown","Desert Town"}, new[]{"Coliseum","Coliseum"}, new[]{"TheMall","The Mall"},
            new[]{"Highway","Highway"}, new[]{"SnowLevel","Snow Level"}, new[]{"LosAngeles","Los Angeles"},
            new[]{"VeloCity","Velo City"}, new[]{"Rooftops","Rooftops"}, new[]{"1New","TM2: New York"},
            new[]{"2House","TM2: House"}, new[]{"3Swamp","TM2: Swamp"}, new[]{"5Egypt","TM2: Egypt"},
            new[]{"6Area51","TM2: Area 51"}, new[]{"8Industrial","TM2: Industrial"}, new[]{"10Hell","TM2: Hell"},
            new[]{"11Neon","TM2: Neon"}, new[]{"12Scream","TM2: Scream"},
            new[]{"ColiseumDeathmatch","Arena: Coliseum"}, new[]{"LosAngelesDeathMatch","Arena: Los Angeles"},
            new[]{"DesertTownDeathmatch","Arena: Desert Town"}, new[]{"TheMallDeathmatch","Arena: The Mall"},
            new[]{"RooftopsDeathmatch","Arena: Rooftops"}, new[]{"HighwayDeathmatch","Arena: Highway"},
            new[]{"SnowLevelDeathmatch","Arena: Snow Level"}, new[]{"VeloCityDeathmatch","Arena: Velo City"},
            new[]{"NewDeathmatch","Arena: New York"}, new[]{"HouseDeathmatch","Arena: House"},
            new[]{"SwampDeathmatch","Arena: Swamp"}, new[]{"EgyptDeathmatch","Arena: Egypt"},
            new[]{"Area51Deathmatch","Arena: Area 51"}, new[]{"IndustrialDeathmatch","Arena: Industrial"},
            new[]{"HellDeathmatch","Arena: Hell"}, new[]{"ScreamDeathmatch","Arena: Scream"},
            new[]{"NeonDeathmatch","Arena: Neon"}, new[]{"InfernoChallenge","Arena: Inferno"},
            new[]{"LunarCraterDeathmatch","Arena: Lunar Crater"}, new[]{"UrbaniaDay","Arena: Urbania"},
            new[]{"SewersDeathMatch","Arena: Sewers"}
        };

        /// <summary>
        /// The story markers are not in Levels.
        /// </summary>
        public static bool IsStoryStart(string scene) => scene == StoryNew || scene == StoryContinue;

        // True for a deathmatch arena: its display name starts with "Arena".
        public static bool IsArena(string scene) => LevelName(scene).StartsWith("Arena");

        // The deathmatch arena for whatever level was picked: the arena of the same name,
        // or Coliseum when there is none.
        public static string ArenaFor(string scene)
        {
            // A scene is kept as is only if its display name already starts with "Arena".
            if (IsArena(scene)) return scene;
            string name = LevelName(scene);
            // Stripping "TM2: " lets "TM2: Swamp" match "Arena: Swamp", so "3Swamp" gives
            // "SwampDeathmatch".
            if (name.StartsWith("TM2: ")) name = name.Substring(5);
            foreach (var l in Levels) if (l[1] == "Arena: " + name) return l[0];
            // Story scenes and scenes not in Levels end up here. "Intro" becomes "Story (new)",
            // which has no arena.
            return "ColiseumDeathmatch";
        }

        // An unknown scene is shown as its own name, and no scene as "-".
        public static string LevelName(string scene)
        {
            // Story markers are checked before the table.
            if (scene == StoryNew) return "Story (new)";
            if (scene == StoryContinue) return "Story (continue)";
            foreach (var l in Levels) if (l[0] == scene) return l[1];
            return string.IsNullOrEmpty(scene) ? "-" : scene;
        }
    }

    // PlayerState.Flags, on the wire as one byte.
    [Flags]
    public enum PlayerFlags : byte
    {
        HasCar = 1
    }

    // One player's state for snapshot distribution.
    public struct PlayerState
    {
        // Field order is the wire format.
        public PlayerFlags Flags;
        public ushort Seq;
        public string Scene, Car;
        public float Px, Py, Pz, Rx, Ry, Rz, Rw, Vx, Vy, Vz;
        public short Hp, MaxHp;

        public bool HasCar => (Flags & PlayerFlags.HasCar) != 0;

        public void Write(BinaryWriter w)
        {
            w.Write((byte)Flags);
            w.Write(Seq);
            // Scene and Car are capped both on write and on read.
            w.Write(Proto.Cap(Scene, Proto.SceneLen));
            w.Write(Proto.Cap(Car, Proto.CarLen));
            w.Write(Px); w.Write(Py); w.Write(Pz);
            w.Write(Rx); w.Write(Ry); w.Write(Rz); w.Write(Rw);
            w.Write(Vx); w.Write(Vy); w.Write(Vz);
            // Fixed part: 1 flag byte, 2 sequence bytes, 10 floats of 4 bytes and 2 shorts, 47
            // bytes besides the two strings.
            w.Write(Hp); w.Write(MaxHp);
        }

        public static PlayerState Read(BinaryReader r)
        {
            // Must read in exactly Write's order. A truncated payload throws EndOfStreamException
            // out of here.
            var s = new PlayerState { Flags = (PlayerFlags)r.ReadByte(), Seq = r.ReadUInt16(), Scene = Proto.Cap(r.ReadString(), Proto.SceneLen), Car = Proto.Cap(r.ReadString(), Proto.CarLen), Px = r.ReadSingle(), Py = r.ReadSingle(), Pz = r.ReadSingle(), Rx = r.ReadSingle(), Ry = r.ReadSingle(), Rz = r.ReadSingle(), Rw = r.ReadSingle(), Vx = r.ReadSingle(), Vy = r.ReadSingle(), Vz = r.ReadSingle(), Hp = r.ReadInt16(), MaxHp = r.ReadInt16() };
            // A NaN position is treated as a bad read: the car is dropped.
            if (float.IsNaN(s.Px) || float.IsNaN(s.Py) || float.IsNaN(s.Pz)) s.Flags &= ~PlayerFlags.HasCar;
            return s;
        }
    }
}
