// STAND-IN for the Discord app, which is not rebuilt here: it listens on the discord-ipc-0 socket
// where Rich Presence clients connect on Linux ($XDG_RUNTIME_DIR, $TMPDIR, $TMP, $TEMP or /tmp,
// or the path given as the first argument), answers the handshake with READY, and prints each
// activity it is sent as one line: "activity: <details> | <state> | <party size>/<party max>".
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

static class Discord {
    static void Main(string[] args) {
        string dir = new[] { "XDG_RUNTIME_DIR", "TMPDIR", "TMP", "TEMP" }.Select(Environment.GetEnvironmentVariable).FirstOrDefault(d => !string.IsNullOrEmpty(d)) ?? "/tmp";
        string path = args.Length > 0 ? args[0] : Path.Combine(dir, "discord-ipc-0");
        File.Delete(path);
        var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(path));
        listener.Listen(4);
        Console.WriteLine("Discord stand-in listening on " + path);
        while (true) {
            Socket s = listener.Accept();
            new Thread(() => Serve(new NetworkStream(s, true))) { IsBackground = true }.Start();
        }
    }

    // Frames: opcode (int32), length (int32), then that much JSON. 0 handshake, 1 frame, 2 close, 3 ping, 4 pong.
    static void Serve(NetworkStream s) {
        try {
            using (s)
            while (true) {
                var head = new byte[8];
                s.ReadExactly(head);
                int op = BitConverter.ToInt32(head, 0);
                var body = new byte[BitConverter.ToInt32(head, 4)];
                s.ReadExactly(body);
                var msg = JsonNode.Parse(body);
                if (op == 0) Send(s, 1, new JsonObject { ["cmd"] = "DISPATCH", ["evt"] = "READY", ["data"] = new JsonObject {
                    ["v"] = 1, ["config"] = new JsonObject { ["cdn_host"] = "localhost", ["api_endpoint"] = "//localhost/api", ["environment"] = "production" },
                    ["user"] = new JsonObject { ["id"] = "1", ["username"] = "stand-in", ["discriminator"] = "0" } } });
                else if (op == 3) Send(s, 4, msg);
                else if (op == 2) return;
                else if ((string)msg["cmd"] == "SET_ACTIVITY") {
                    var a = msg["args"]?["activity"];
                    Console.WriteLine("activity: {0} | {1} | {2}/{3}", a?["details"], a?["state"], a?["party"]?["size"]?[0], a?["party"]?["size"]?[1]);
                    var echo = a?.DeepClone() as JsonObject;
                    echo?.Remove("assets");
                    Send(s, 1, new JsonObject { ["cmd"] = "SET_ACTIVITY", ["data"] = echo, ["evt"] = null, ["nonce"] = msg["nonce"]?.DeepClone() });
                }
            }
        } catch (EndOfStreamException) { } catch (IOException) { }
    }

    static void Send(Stream s, int op, JsonNode msg) {
        byte[] body = Encoding.UTF8.GetBytes(msg.ToJsonString());
        s.Write(BitConverter.GetBytes(op)); s.Write(BitConverter.GetBytes(body.Length)); s.Write(body);
    }
}
