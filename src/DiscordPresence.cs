using System;
using DiscordRPC;

namespace TMVFANMP {
    // The Discord Rich Presence card: what the launcher or the game is doing, sent to the Discord app.
    class DiscordPresence : IDisposable {
        // PLACEHOLDER: the maker's Discord application id is not known here.
        const string AppId = "000000000000000000";

        public class Activity {
            public string Details, State, SmallImage, SmallText;
            public long Start;                    // Unix seconds
            public int PartySize, PartyMax;       // set only when there is a party
        }

        readonly DiscordRpcClient client = new DiscordRpcClient(AppId);

        public DiscordPresence() { client.Initialize(); }

        public void Set(Activity a) {
            var p = new RichPresence {
                Details = a.Details, State = a.State,
                Timestamps = new Timestamps(DateTimeOffset.FromUnixTimeSeconds(a.Start).UtcDateTime),
                Assets = new Assets { SmallImageKey = a.SmallImage, SmallImageText = a.SmallText }
            };
            if (a.PartyMax > 0) p.Party = new Party { ID = "tmvfanmp", Size = a.PartySize, Max = a.PartyMax };
            client.SetPresence(p);
        }

        public void Dispose() { client.Dispose(); }
    }
}
