/*
 * Checks the Discord activity text the launcher sends as it moves from a launcher page to a match.
 * XDG_RUNTIME_DIR is pointed at a fresh temp folder, and the program under stubs/discord, which
 * prints each activity it receives, is started. A status file written into the game's BepInEx
 * folder then supplies the match details. The variable is restored in finally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;
using static TMVFANMP.Tests.Launcher;

namespace TMVFANMP.Tests {
    public class DiscordTests {
        [Fact]
        public void TheCardShowsThePageThenWhatTheGamesStatusFileSays() {
            string dir = Path.Combine(Path.GetTempPath(), "tmv-ipc-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            string before = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
            // Set before Process.Start so the child process inherits the same folder.
            Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", dir);
            var lines = new List<string>();
            var standin = Process.Start(new ProcessStartInfo(Path.Combine(Root, "stubs", "discord", "bin", "discord-standin")) { RedirectStandardOutput = true, UseShellExecute = false });
            // Output lines arrive on another thread, so both this handler and Saw lock the list.
            standin.OutputDataReceived += (s, e) => { lock (lines) lines.Add(e.Data); };
            standin.BeginOutputReadLine();
            bool Saw(string line) { lock (lines) return lines.Contains(line); }
            string game = NewGame();
            try {
                Run(async l => {
                    // The first wait allows 20 s instead of Until's default 8 s.
                    await Until(() => Saw("activity: In the launcher | Setting up a match | /"), 20000);
                    Click(l, "News");
                    await Until(() => Saw("activity: In the launcher | Reading the news | /"));
                    Click(l, "Single Player");
                    Click(l, "Play");
                    // These keys give the expected parts in order: mode and level, car, kills and
                    // lives, host, players/max.
                    File.WriteAllLines(Path.Combine(game, "BepInEx", "TMVFANMP_status.txt"), new[] {
                        "mode=Deathmatch", "inlevel=1", "level=Highway", "car=Axel", "kills=3", "lives=2", "host=1", "players=2", "max=4" });
                    await Until(() => Saw("activity: Deathmatch - Highway | Axel | 3 kills, 2 lives left | Host | 2/4"));
                });
            } finally {
                standin.Kill();
                End(game);
                Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", before);
            }
        }
    }
}
