// Stand-in for the chat client's local rich-presence IPC server (the discord-ipc-0 Unix socket);
// used on development/CI machines only. It answers the handshake with READY, echoes
// SET_ACTIVITY back and appends each activity to a log, so tests can see what the launcher sent.
//
// Frame: opcode (int32 LE) + length (int32 LE) + that many bytes of UTF-8 JSON.
// Opcodes: 0 handshake, 1 frame, 2 close, 3 ping, 4 pong.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace RallaLio.Stubs
{
    public static class IpcStub
    {
        const int MaxFrame = 1 << 20;

        // keeps accented text readable in the log instead of \u escapes
        static readonly JsonSerializerOptions Plain = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        static string logPath;
        static readonly object logLock = new object();
        static int clients;

        public static int Main(string[] args)
        {
            string dir = SocketDir();
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "discord-ipc-0");
            // a socket file left by an earlier run would make Bind fail
            if (File.Exists(path)) File.Delete(path);

            logPath = Environment.GetEnvironmentVariable("DISCORD_STUB_LOG");
            if (string.IsNullOrEmpty(logPath)) logPath = Path.Combine(ProjectDir(), "state", "activity.log");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(logPath)));

            var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            listener.Bind(new UnixDomainSocketEndPoint(path));
            listener.Listen(16);
            Console.WriteLine("listening on " + path);
            Console.WriteLine("activity log " + Path.GetFullPath(logPath));

            while (true)
            {
                Socket s = listener.Accept();
                int id = Interlocked.Increment(ref clients);
                var t = new Thread(() => Serve(s, id)) { IsBackground = true };
                t.Start();
            }
        }

        // The same order the launcher's presence library searches under Mono: the first of
        // XDG_RUNTIME_DIR, TMPDIR, TMP, TEMP that is set, else /temp (sic: not /tmp).
        static string SocketDir()
        {
            foreach (string name in new[] { "XDG_RUNTIME_DIR", "TMPDIR", "TMP", "TEMP" })
            {
                string v = Environment.GetEnvironmentVariable(name);
                if (!string.IsNullOrEmpty(v)) return v;
            }
            return "/temp";
        }

        // stubs/discord/ when run from its bin/ folder, otherwise the executable's folder
        static string ProjectDir()
        {
            var d = new DirectoryInfo(AppContext.BaseDirectory);
            for (var p = d; p != null; p = p.Parent)
            {
                if (File.Exists(Path.Combine(p.FullName, "Discord.csproj"))) return p.FullName;
            }
            return d.FullName;
        }

        static void Serve(Socket s, int id)
        {
            Console.WriteLine("client " + id + " connected");
            try
            {
                using (var stream = new NetworkStream(s, true))
                {
                    while (true)
                    {
                        byte[] head = ReadExact(stream, 8);
                        if (head == null) break;
                        int op = BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(0, 4));
                        int len = BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(4, 4));
                        if (len < 0 || len > MaxFrame) break;
                        byte[] body = ReadExact(stream, len);
                        if (body == null) break;
                        string json = Encoding.UTF8.GetString(body);

                        if (op == 0) Write(stream, 1, Ready());
                        else if (op == 1) Write(stream, 1, Answer(json));
                        else if (op == 2) break;
                        else if (op == 3) Write(stream, 4, json);
                        // op 4 (pong) and unknown opcodes need no answer
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("client " + id + ": " + ex.Message);
            }
            Console.WriteLine("client " + id + " gone");
        }

        static string Ready()
        {
            return "{\"cmd\":\"DISPATCH\",\"evt\":\"READY\",\"nonce\":null,\"data\":{\"v\":1,"
                + "\"config\":{\"cdn_host\":\"cdn.example\",\"api_endpoint\":\"//api.example\",\"environment\":\"production\"},"
                + "\"user\":{\"id\":\"1\",\"username\":\"stand-in\",\"discriminator\":\"0001\",\"avatar\":null}}}";
        }

        // SET_ACTIVITY is logged and echoed; any other command gets an empty answer with its nonce
        static string Answer(string json)
        {
            JsonNode req = JsonNode.Parse(json);
            string cmd = (string)req["cmd"];
            JsonNode nonce = req["nonce"]?.DeepClone();
            JsonNode data = null;
            if (cmd == "SET_ACTIVITY")
            {
                data = req["args"]?["activity"]?.DeepClone();
                string pid = req["args"]?["pid"]?.ToJsonString(Plain) ?? "null";
                Log(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " pid=" + pid + " " + (data == null ? "null" : data.ToJsonString(Plain)));
            }
            var answer = new JsonObject
            {
                ["cmd"] = cmd,
                ["data"] = data,
                ["evt"] = null,
                ["nonce"] = nonce,
            };
            return answer.ToJsonString(Plain);
        }

        static void Log(string line)
        {
            lock (logLock)
            {
                File.AppendAllText(logPath, line + "\n");
            }
            Console.WriteLine(line);
        }

        static void Write(Stream stream, int op, string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            byte[] frame = new byte[8 + body.Length];
            BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(0, 4), op);
            BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4, 4), body.Length);
            body.CopyTo(frame, 8);
            stream.Write(frame, 0, frame.Length);
            stream.Flush();
        }

        // null when the peer closes before n bytes arrive
        static byte[] ReadExact(Stream stream, int n)
        {
            byte[] buf = new byte[n];
            int got = 0;
            while (got < n)
            {
                int r = stream.Read(buf, got, n - got);
                if (r <= 0) return null;
                got += r;
            }
            return buf;
        }
    }
}
