using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests share the game folder (the test bin folder), the launcher's data folder and the
// stand-ins' state, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RallaLio.Tests
{
    // Every test starts and ends with a game folder free of the files the tests create there.
    public abstract class GameDirTest : IDisposable
    {
        static readonly string[] Made = { "client.ini", "dgVoodoo.conf", "D3D9.dll", "D3D9.dll.antes-gfa", "D3D9.dll.quebrado",
            ".gfa", "UI", "data", "UI_temas", "tema.txt", "GrandFantasia.exe", "main.log" };

        public static readonly string Repo = Path.GetFullPath(Path.Combine(Config.GameDir, "..", "..", "..", "..", ".."));
        public static readonly string PortalState = Path.Combine(Repo, "stubs", "portal", "state");
        public static readonly string GameStub = Path.Combine(Repo, "stubs", "game", "bin", "Release", "net48", "GrandFantasia.exe");

        protected GameDirTest() { Clean(); }
        public void Dispose() { Clean(); }

        static void Clean()
        {
            foreach (string m in Made)
            {
                string p = G(m);
                if (Directory.Exists(p)) Directory.Delete(p, true);
                else if (File.Exists(p)) File.Delete(p);
            }
            foreach (string z in Directory.GetFiles(Config.GameDir, "crash_*.zip")) File.Delete(z);
        }

        // A path inside the game folder.
        public static string G(params string[] parts) { return Path.Combine(new[] { Config.GameDir }.Concat(parts).ToArray()); }

        public static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        // Lines the stand-in appended to one of its logs since the given length.
        public static string[] LogSince(string log, long from)
        {
            if (!File.Exists(log)) return new string[0];
            using (var fs = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                fs.Seek(Math.Min(from, fs.Length), SeekOrigin.Begin);
                return new StreamReader(fs).ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        public static long Length(string path) { return File.Exists(path) ? new FileInfo(path).Length : 0; }

        public static bool WaitFor(Func<bool> done, int seconds)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.UtcNow > until) return false;
                Thread.Sleep(200);
            }
            return true;
        }

        // The last code the stand-in mailed to a login.
        public static string MailedCode(string login)
        {
            string line = File.ReadAllLines(Path.Combine(PortalState, "mail.log")).Last(l => l.Contains(" login=" + login + " "));
            return line.Substring(line.IndexOf("code=") + 5).Trim();
        }

        // Signs in through the stand-in as the launcher's login view does (login, then the mailed
        // code when the device is new) and returns the reply with the token and the account.
        public static ApiResult SignIn(string login)
        {
            var body = new Dictionary<string, object> { { "username", login }, { "password", "segredo123" }, { "device", "rallalio-tests" } };
            ApiResult r = Net.Post("https://portal.example/api/launcher/login", body).Result;
            if (Json.Bool(r.Data, "need_code"))
            {
                body["code"] = MailedCode(login);
                r = Net.Post("https://portal.example/api/launcher/verify", body).Result;
            }
            Assert.True(r.Ok, r.Error);
            return r;
        }

        // Opens a play session in the stand-in as PLAY does and returns it (the stand-in reads the token only).
        public static string PlaySession(string token)
        {
            ApiResult r = Net.Post("https://portal.example/api/launcher/play", new Dictionary<string, object> { { "token", token } }).Result;
            Assert.True(r.Ok, r.Error);
            return Json.Str(r.Data, "session");
        }

        // Forgets a verified device of a login in the stand-in's state, so the next login asks for a code.
        public static void ForgetDevice(string login, string device)
        {
            string file = Path.Combine(PortalState, "state.json");
            if (!File.Exists(file)) return;
            var state = (IDictionary<string, object>)Json.Parse(File.ReadAllText(file));
            var all = (IDictionary<string, object>)state["Devices"];
            var devices = Json.List(all, login).Cast<object>().ToList();
            if (!devices.Remove(device)) return;
            all[login] = devices;
            File.WriteAllText(file + ".tmp", Json.Write(state));
            File.Replace(file + ".tmp", file, null);
        }

        public static Process StartGame()
        {
            File.Copy(GameStub, G("GrandFantasia.exe"), true);
            return Process.Start(new ProcessStartInfo(G("GrandFantasia.exe")) { UseShellExecute = false, WorkingDirectory = Config.GameDir });
        }

        public static void Kill(Process p)
        {
            try { if (!p.HasExited) { p.Kill(); p.WaitForExit(10000); } } catch (InvalidOperationException) { }
        }
    }

    // The launcher window, shown on one STA thread with a message loop that all window tests share
    // (under Mono a second UI thread gets no working synchronization context), reached from the
    // test thread.
    public sealed class FormHost : IDisposable
    {
        static Control pump;
        public MainForm Form;

        // A control on that UI thread, which starts on first use. The launcher's other windows
        // (the guard's alerts) must run there too.
        public static Control Pump()
        {
            if (pump == null)
            {
                var ready = new ManualResetEvent(false);
                var thread = new Thread(() =>
                {
                    pump = new Control();
                    pump.CreateControl();
                    ready.Set();
                    Application.Run();
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.IsBackground = true;
                thread.Start();
                ready.WaitOne();
            }
            return pump;
        }

        public FormHost()
        {
            var shown = new ManualResetEvent(false);
            Pump().Invoke(new Action(() =>
            {
                Form = new MainForm();
                Form.Shown += (s, e) => shown.Set();
                Form.Show();
            }));
            Assert.True(shown.WaitOne(60000), "the window was not shown");
        }

        public T Ui<T>(Func<T> f) { return (T)Form.Invoke(f); }

        static FieldInfo Field(string name) { return typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance); }
        public object Get(string name) { return Ui(() => Field(name).GetValue(Form)); }
        public void Set(string name, object value) { Ui(() => { Field(name).SetValue(Form, value); return 0; }); }

        public Control Content { get { return (Control)Get("content"); } }
        public string Status { get { return Ui(() => ((Label)Field("status").GetValue(Form)).Text); } }

        // Controls of the current view, read on the UI thread.
        public List<T> InView<T>() where T : Control { return Ui(() => Content.Controls.OfType<T>().ToList()); }
        public bool HasLabel(string text) { return Ui(() => Content.Controls.OfType<Label>().Any(l => l.Text == text)); }
        public FancyButton Button(string text) { return Ui(() => Content.Controls.OfType<FancyButton>().FirstOrDefault(b => b.Text == text)); }
        public void Click(string text) { var b = Button(text); Assert.NotNull(b); Ui(() => { b.PerformClick(); return 0; }); }

        public bool WaitFor(Func<bool> done, int seconds) { return GameDirTest.WaitFor(() => Ui(done), seconds); }
        public bool Done(System.Threading.Tasks.Task t, int seconds) { return GameDirTest.WaitFor(() => t.IsCompleted, seconds); }

        // Starts a private async method of the form on the UI thread and returns its task.
        public System.Threading.Tasks.Task Call(string method)
        {
            return Ui(() => (System.Threading.Tasks.Task)typeof(MainForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, null));
        }

        public void Dispose()
        {
            pump.Invoke(new Action(() => Form.Close()));
        }
    }
}
