using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Web;
using System.Web.Script.Serialization;

namespace RallaLio
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // Each switch is matched anywhere in args and reads its value from the next slot. A
            // missing or non-integer value just ends the process, so "--ping abc" runs nothing.
            // "--ping" is checked first, so it wins if several switches appear.
            int p = Array.IndexOf(args, "--ping");
            if (p >= 0) { int pid = 0; if (p + 1 < args.Length && int.TryParse(args[p + 1], out pid)) PingOverlay.Run(pid); return; }
            int g = Array.IndexOf(args, "--guard");
            // The optional slot after the id is passed on, or null when args ends there.
            if (g >= 0) { int gp = 0; if (g + 1 < args.Length && int.TryParse(args[g + 1], out gp)) Guard.Run(gp, g + 2 < args.Length ? args[g + 2] : null); return; }
            int gs = Array.IndexOf(args, "--guard-scan");
            if (gs >= 0) { if (gs + 1 < args.Length) Guard.Diagnose(args[gs + 1]); return; }
            int pr = Array.IndexOf(args, "--presence");
            if (pr >= 0) { int pr2 = 0; if (pr + 1 < args.Length && int.TryParse(args[pr + 1], out pr2)) Presence.Run(pr2); return; }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            bool afterUpdate = Array.IndexOf(args, "--after-update") >= 0;
            // A leftover "<exe>.old" file is deleted at startup. After an update, the 1.5 s pause
            // lets the previous process exit first. Any failure is ignored so startup goes on.
            try { string old = Application.ExecutablePath + ".old"; if (File.Exists(old)) { if (afterUpdate) System.Threading.Thread.Sleep(1500); File.Delete(old); } } catch { }

            bool mine;
            // The named mutex allows a single running launcher; mine reports whether this process
            // got initial ownership.
            using (var mutex = new System.Threading.Mutex(true, "PrivaRex", out mine))
            {
                if (!mine && afterUpdate)
                {
                    // After an update the old instance may still hold the mutex, so this waits up
                    // to 15 s. An abandoned mutex means its holder died, which still grants
                    // ownership.
                    try { mine = mutex.WaitOne(15000); } catch (System.Threading.AbandonedMutexException) { mine = true; }
                }
                if (!mine) { MessageBox.Show(L.T("O launcher do GF Armageddon já está aberto.", "O launcher do GF Armageddon já está aberto. / El launcher de GF Armageddon ya está abierto.", "The GF Armageddon launcher is already open."), "GF Armageddon"); return; }
                // This runs inside the using block, so the mutex stays held until the main window
                // closes.
                Application.Run(new MainForm());
            }
        }
    }

    public static class Config
    {
        public const string Version = "1.0.40";
        public const string Site = "https://game-portal.example";
        public const string Api = "https://game-portal.example/api/launcher";
        /// <summary>
        /// This is evaluated on every read, so creating or deleting the marker file switches
        /// PatchBase without a restart.
        /// </summary>
        public static bool TestChannel { get { return File.Exists(Path.Combine(GameDir, ".evtavel", "canal-teste.txt")); } }
        public static string PatchBase { get { return Site + (TestChannel ? "/patch/test" : "/patch"); } }
        public const string GameExe = "GrandFantasia.exe";
        public const string GameArgs = "EasyFun";
        public static readonly string GameDir = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RallaLio");
    }

    /// <summary>JSON helpers: navegação por caminho "a.b.c" em objetos devolvidos pelo serializador.</summary>
    public static class Json
    {
        /// <summary>
        /// The serializer's length limit is raised to 64 MiB so large responses parse.
        /// </summary>
        private static readonly JavaScriptSerializer Ser = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };
        public static object Parse(string s) { return Ser.DeserializeObject(s); }
        public static string Write(object o) { return Ser.Serialize(o); }
        /// <summary>
        /// Walks one dictionary key per dot-separated segment and returns null once a level is not
        /// a dictionary or lacks the key. For example, "user.name" on {"user":5} gives null.
        /// </summary>
        public static object Get(object o, string path)
        {
            foreach (string part in path.Split('.'))
            {
                var d = o as IDictionary<string, object>;
                if (d == null || !d.ContainsKey(part)) return null;
                o = d[part];
            }
            return o;
        }
        public static string Str(object o, string path) { var v = Get(o, path); return v == null ? "" : Convert.ToString(v); }
        /// <summary>
        /// Parses through the string form, so both a JSON number and a numeric string count.
        /// Fractions such as 2.5 and missing values give 0.
        /// </summary>
        public static long Num(object o, string path) { var v = Get(o, path); long n; return (v != null && long.TryParse(Convert.ToString(v), out n)) ? n : 0; }
        /// <summary>
        /// Only a real JSON true counts; the string "true" gives false.
        /// </summary>
        public static bool Bool(object o, string path) { var v = Get(o, path); return v is bool && (bool)v; }
        /// <summary>
        /// Never returns null: missing or non-array values give an empty list.
        /// </summary>
        public static IList List(object o, string path) { var v = Get(o, path); return v as IList ?? new object[0]; }
    }

    public class ApiResult
    {
        public int Status;
        public object Data;
        public string Error { get { string e = Json.Str(Data, "error"); return e; } }
        /// <summary>
        /// A 200 reply that carries an "error" field still counts as a failure.
        /// </summary>
        public bool Ok { get { return Status >= 200 && Status < 300 && string.IsNullOrEmpty(Error); } }
    }
}
