// STAND-IN for the game ("Twisted Metal.exe"), which is not rebuilt here. It appends the command
// line it was started with to launches.txt in its own folder, then runs like a game until it is ended.
using System;
using System.IO;
using System.Linq;
using System.Threading;

static class Game {
    static void Main(string[] args) {
        string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launches.txt");
        string line = string.Join(" ", args.Select(a => a.Length == 0 || a.Contains(" ") ? "\"" + a + "\"" : a)) + Environment.NewLine;
        // written anew, not appended, so player 2's hard-linked copy of the file goes its own way
        string old = File.Exists(log) ? File.ReadAllText(log) : "";
        File.Delete(log);
        File.WriteAllText(log, old + line);
        Console.WriteLine("Twisted Metal (stand-in) " + line);
        Thread.Sleep(Timeout.Infinite);
    }
}
