// STAND-IN: the game's dedicated server and its master list are not rebuilt here. This small
// program answers what the launcher relies on: the UDP info query (Proto.InfoReq -> Proto.Info)
// from the arguments it was started with, telling a master about itself, and the master's
// HTTP server list (--master-only).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace TMVFANMP {
    static class Server {
        static Dictionary<string, string> opts = new Dictionary<string, string>();
        static string Opt(string k, string def = "") { string v; return opts.TryGetValue(k, out v) ? v : def; }

        static void Main(string[] args) {
            // "--key value", or "--flag" alone when the next argument is another option
            for (int i = 0; i < args.Length; i++)
                if (args[i].StartsWith("--")) opts[args[i].Substring(2)] = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "1";
            if (opts.ContainsKey("master-only")) Master(int.Parse(Opt("master-port", Proto.DefaultPort.ToString())));
            else Game();
        }

        static void Game() {
            int port = int.Parse(Opt("port", Proto.DefaultPort.ToString()));
            string name = Opt("name", "Server"), level = Opt("level", "DesertTown"), password = Opt("password");
            int max = int.Parse(Opt("max", Proto.DefaultMax.ToString())), difficulty = int.Parse(Opt("difficulty", "1"));
            int mode = Proto.ParseMode(Opt("mode"));
            var u = new UdpClient(new IPEndPoint(opts.ContainsKey("local") ? IPAddress.Loopback : IPAddress.Any, port));
            Console.WriteLine("{0}: {1} on UDP {2}, {3}, {4}, max {5}", name, Proto.ModeArg(mode), port, Proto.LevelName(level), Proto.DifficultyName(difficulty), max);
            if (opts.ContainsKey("master")) new Thread(() => Announce(Opt("master"), name, port, max, password.Length > 0, level)) { IsBackground = true }.Start();
            while (true) {
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] data = u.Receive(ref from);
                byte type; BinaryReader r;
                if (!Proto.Open(data, data.Length, out type, out r) || type != Proto.InfoReq) continue;
                // the fields in the order Core.Ping reads them; nobody plays on a stand-in
                byte[] info = Proto.Packet(Proto.Info, w => {
                    w.Write(name); w.Write((byte)0); w.Write((byte)max); w.Write(password.Length > 0);
                    w.Write(level); w.Write((byte)difficulty); w.Write((byte)mode);
                });
                u.Send(info, info.Length, from);
            }
        }

        // Tells the master about this server now and every 20 s (every second while it can't be reached).
        static void Announce(string master, string name, int port, int max, bool password, string level) {
            string url = (master.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? master : "http://" + master).TrimEnd('/') + "/servers";
            string body = new JavaScriptSerializer().Serialize(new { name, port, players = 0, max, password, map = level });
            while (true) {
                bool told = false;
                try { using (var wc = new WebClient()) wc.UploadString(url, body); told = true; }
                catch (Exception e) { Console.WriteLine("master " + url + ": " + e.Message); }
                Thread.Sleep(told ? 20000 : 1000);
            }
        }

        // The master: servers POST themselves to /servers; GET /servers lists those heard from in the last minute.
        static void Master(int port) {
            var seen = new Dictionary<string, Dictionary<string, object>>();
            var http = new HttpListener();
            http.Prefixes.Add("http://*:" + port + "/");
            http.Start();
            Console.WriteLine("master list on HTTP port " + port);
            var json = new JavaScriptSerializer();
            while (true) {
                var c = http.GetContext();
                string ip = c.Request.RemoteEndPoint.Address.ToString(), reply = "";
                if (c.Request.Url.AbsolutePath.TrimEnd('/') != "/servers") c.Response.StatusCode = 404;
                else if (c.Request.HttpMethod == "POST") {
                    var s = json.Deserialize<Dictionary<string, object>>(new StreamReader(c.Request.InputStream).ReadToEnd());
                    s["ip"] = ip; s["seen"] = DateTime.UtcNow;
                    seen[ip + ":" + s["port"]] = s;
                } else {
                    foreach (var k in seen.Where(kv => DateTime.UtcNow - (DateTime)kv.Value["seen"] > TimeSpan.FromMinutes(1)).Select(kv => kv.Key).ToList()) seen.Remove(k);
                    reply = json.Serialize(seen.Values.Select(s => s.Where(kv => kv.Key != "seen").ToDictionary(kv => kv.Key, kv => kv.Value)).ToArray());
                    c.Response.ContentType = "application/json";
                }
                c.Response.AddHeader("x-your-ip", ip);
                byte[] b = Encoding.UTF8.GetBytes(reply);
                c.Response.OutputStream.Write(b, 0, b.Length);
                c.Response.Close();
            }
        }
    }
}
