using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TMVFANMP.Tests {
    // Drives the real launcher window the way a user does, on its own UI thread under Xvfb.
    static class Launcher {
        // the project's folder, where make builds the stand-in game
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        public static readonly string Pad = Path.Combine(Path.GetTempPath(), "tmv-pad.txt");

        // A fresh game folder holding only the stand-in game, saved as the game folder.
        public static string NewGame(bool save = true) {
            string dir = Path.Combine(Path.GetTempPath(), "tmv-" + Guid.NewGuid().ToString("N").Substring(0, 8), "TM5");
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(Root, "game", Core.GameExe), Path.Combine(dir, Core.GameExe));
            Core.Set("GameDir", save ? dir : "");
            return dir;
        }

        // What the stand-in game was started with, one line per start, waiting for the first.
        public static string[] Launches(string game, int count = 1) {
            string f = Path.Combine(game, "launches.txt");
            for (int i = 0; i < 100 && (!File.Exists(f) || File.ReadAllLines(f).Length < count); i++) Thread.Sleep(100);
            return File.Exists(f) ? File.ReadAllLines(f) : new string[0];
        }

        // The stand-in pad (stubs/xinput): one "slot buttons lx ly rx ry" line per pad.
        public static void Press(params string[] slots) {
            Environment.SetEnvironmentVariable("TMV_XINPUT_FILE", Pad);
            File.WriteAllLines(Pad, slots);
        }

        // One UI thread for every test: Mono's Windows Forms keeps to the thread it started on.
        static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        static readonly Lazy<Thread> ui = new Lazy<Thread>(() => {
            var t = new Thread(() => { foreach (var a in work.GetConsumingEnumerable()) a(); }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            return t;
        });

        // Opens the launcher as its start does, runs body on its UI thread, then closes it.
        public static void Run(Func<Lobby, Task> body) {
            Exception err = null;
            var closed = new ManualResetEventSlim();
            work.Add(() => {
                try {
                    var lobby = new Lobby();
                    lobby.Shown += async (s, e) => {
                        try { await Task.Delay(300); await body(lobby); } catch (Exception x) { err = x; }
                        if (!lobby.IsDisposed) lobby.Close();
                    };
                    Application.Run(lobby);
                } catch (Exception x) { err = x; }
                closed.Set();
            });
            _ = ui.Value;
            if (!closed.Wait(30000)) throw new TimeoutException("the launcher did not close");
            if (err != null) throw new Exception(err.Message, err);
        }

        public static IEnumerable<Control> All(Control c) {
            foreach (Control x in c.Controls) { yield return x; foreach (Control d in All(x)) yield return d; }
        }
        // a control on show, by its text
        public static T Find<T>(Control root, string text) where T : Control =>
            All(root).OfType<T>().First(x => x.Visible && x.Text == text);
        public static void Click(Control root, string text) => Find<LobbyButton>(root, text).PerformClick();
        public static string Status(Lobby l) => All(l).OfType<Label>().First(x => x.Parent.Dock == DockStyle.Bottom && x.Parent.Parent is Lobby).Text;

        public static async Task Until(Func<bool> done, int ms = 8000) {
            for (int i = 0; i < ms / 50 && !done(); i++) await Task.Delay(50);
            if (!done()) throw new TimeoutException("waited " + ms + " ms");
        }

        // Waits for a window other than the launcher (a message box, a prompt), lets act look
        // at it, then presses its button that reads answer.
        public static async Task Answer(string answer, Action<Form> act = null) {
            Form f = null;
            await Until(() => (f = Application.OpenForms.Cast<Form>().LastOrDefault(x => !(x is Lobby) && x.Visible)) != null);
            act?.Invoke(f);
            var button = All(f).OfType<Button>().First(b => b.Text.Replace("&", "") == answer);
            // a button clicks only once its window can take input
            for (int i = 0; i < 100 && f.Visible && !f.IsDisposed; i++) { button.PerformClick(); await Task.Delay(100); }
        }

        // A server's answer once it is up (a started server takes a moment to listen).
        public static ServerInfo PingWhenUp(string host, int port) {
            ServerInfo info = null;
            for (int i = 0; i < 40 && info == null; i++) info = Core.Ping(host, port, 250).Result;
            return info;
        }

        // What a master lists once it lists count servers (it and the servers take a moment to start).
        public static List<ServerInfo> Listed(string master, int count) {
            var list = new List<ServerInfo>();
            for (int i = 0; i < 80 && list.Count < count; i++) {
                Thread.Sleep(250);
                try { list = Core.MasterList(master).Result; } catch (AggregateException) { }
            }
            return list;
        }

        // Ends the stand-in games and servers whose command line holds this text.
        public static void End(string text) { Process.Start("pkill", "-f \"" + text + "\"").WaitForExit(); }
        public static void EndServers() => End(Core.DataDir);
    }
}
