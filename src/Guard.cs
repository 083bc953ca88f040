using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace RallaLio
{
    public static class Guard
    {
        static readonly string[] DefaultPatterns = { "buda injector", "budainjector", "cheat engine", "cheatengine",
            "artmoney", "wpe pro", "speedhack", "speed hack", "extreme injector", "xenos injector", "gh injector", "dll injector" };
        // processos comuns cujo título de janela não conta como trapaça
        static readonly HashSet<string> TitleIgnored = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "chrome", "msedge", "firefox", "opera", "opera_gx", "brave", "vivaldi", "iexplore", "discord", "whatsapp", "telegram", "spotify", "explorer", "notepad" };
        static readonly Dictionary<string, string> hashCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, string[]> infoCache = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        const long HashBudgetPerScan = 256L * 1024 * 1024;
        static long hashBudget;

        delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")][return: MarshalAs(UnmanagedType.Bool)]
        static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lParam);
        [DllImport("user32.dll")][return: MarshalAs(UnmanagedType.Bool)]
        static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int max);
        [DllImport("user32.dll")]
        static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder name, ref int size);
        [DllImport("kernel32.dll")][return: MarshalAs(UnmanagedType.Bool)]
        static extern bool CloseHandle(IntPtr h);

        public static GuardRules Fetch(string token)
        {
            GuardRules r = new GuardRules();
            r.GameFiles = GameFiles();
            try
            {
                if (token != null)
                {
                    ApiResult a = Net.Post("https://launcher.example/api/launcher/guard" + L.Query,
                        new Dictionary<string, object> { { "token", token } }).GetAwaiter().GetResult();
                    if (a.Ok)
                    {
                        foreach (object o in Json.List(a.Data, "patterns"))
                        {
                            string s = Convert.ToString(o).Trim().ToLowerInvariant();
                            // Server patterns shorter than 4 characters are dropped, because short
                            // substrings would match too many names and titles.
                            if (s.Length >= 4) r.Patterns.Add(s);
                        }
                        foreach (object o in Json.List(a.Data, "hashes")) r.Hashes.Add(Convert.ToString(o).Trim());
                        r.BlockUnknownDll = Json.Bool(a.Data, "blockUnknownDll");
                        long iv = Json.Num(a.Data, "interval");
                        // The interval is kept only if it is between 5 and 120 seconds. Otherwise
                        // the GuardRules default stays.
                        if (iv >= 5 && iv <= 120) r.Interval = (int)iv;
                        // A successful fetch returns the server lists alone, so the built-in
                        // default patterns are used only when there is no token or the request
                        // fails.
                        return r;
                    }
                }
            }
            catch { }
            // GameFiles is filled before the request, so the manifest check still works even when
            // the rules fall back to the defaults.
            r.Patterns.AddRange(DefaultPatterns);
            return r;
        }

        public static bool Report(string token, string kind, string detail)
        {
            try
            {
                Dictionary<string, object> body = new Dictionary<string, object> { { "token", token ?? "" }, { "kind", kind },
                    { "detail", detail.Length > 1400 ? detail.Substring(0, 1400) : detail } };
                if (kind == "guard_block")
                {
                    // Machine identifiers are attached only to block reports.
                    body["machine"] = Machine.Ids();
                    body["weak"] = Machine.Weak();
                }
                return Net.Post("https://launcher.example/api/launcher/report", body).GetAwaiter().GetResult().Status == 200;
            }
            catch { return false; }
        }

        static string PendingFile { get { return Path.Combine(Config.DataDir, "guard-pendente.txt"); } }

        // relatório de bloqueio que não chegou ao servidor, reenviado na próxima vez
        static void SavePending(string detail)
        {
            try
            {
                Directory.CreateDirectory(Config.DataDir);
                // Each save overwrites the file, so only the latest unsent block report is kept.
                File.WriteAllText(PendingFile, detail, Encoding.UTF8);
            }
            catch { }
        }

        public static void FlushPending(string token)
        {
            try
            {
                if (!File.Exists(PendingFile)) return;
                // The pending file is deleted only after the server answers 200, so a failed
                // resend keeps it for the next start.
                if (Report(token, "guard_block", File.ReadAllText(PendingFile, Encoding.UTF8))) File.Delete(PendingFile);
            }
            catch { }
        }

        // arquivos .dll/.exe do manifesto de patch, com o hash de cada um
        static Dictionary<string, string> GameFiles()
        {
            try
            {
                // A dev.txt marker in the game folder turns off the manifest check by returning
                // null, in a debug build only: any user can write that file.
#if DEBUG
                if (File.Exists(Path.Combine(Config.GameDir, ".gfa", "dev.txt"))) return null;
#endif
                // The tick count in the query string keeps a cached manifest from being served.
                ApiResult a = Net.Get(Config.PatchBase + "/manifest.json?t=" + DateTime.UtcNow.Ticks).GetAwaiter().GetResult();
                if (a.Status != 200) return null;
                Dictionary<string, string> m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (object o in Json.List(a.Data, "files"))
                {
                    string p = Json.Str(o, "path").Replace('/', '\\');
                    if (p.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || p.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                        m[p] = Json.Str(o, "hash").ToLowerInvariant();
                }
                // An empty manifest is returned as null, and null disables the game DLL
                // comparison.
                return m.Count > 0 ? m : null;
            }
            catch { return null; }
        }

        static string HashOf(string path)
        {
            if (path == null) return null;
            try
            {
                FileInfo fi = new FileInfo(path);
                if (!fi.Exists || fi.Length > 64L * 1024 * 1024) return null;
                // Path, write time and length form the key, so a replaced or edited file misses
                // the cache and is hashed again.
                string key = path + "|" + fi.LastWriteTimeUtc.Ticks + "|" + fi.Length;   // troca do arquivo invalida sozinha
                string h;
                if (hashCache.TryGetValue(key, out h)) return h;
                // orçamento de bytes por varredura; o cache evita recalcular
                if (hashBudget < fi.Length) return null;
                hashBudget -= fi.Length;
                h = Util.Sha256File(path);
                hashCache[key] = h;
                return h;
            }
            catch { return null; }
        }

        static string[] VersionInfo(string path)
        {
            if (path == null) return new string[0];
            string[] v;
            if (infoCache.TryGetValue(path, out v)) return v;
            try
            {
                FileVersionInfo i = FileVersionInfo.GetVersionInfo(path);
                v = new[] { i.FileDescription, i.ProductName, i.OriginalFilename, i.InternalName };
            }
            catch { v = new string[0]; }
            infoCache[path] = v;
            return v;
        }

        static string Match(GuardRules r, IEnumerable<string> texts)
        {
            foreach (string t in texts)
            {
                if (string.IsNullOrEmpty(t)) continue;
                string l = t.ToLowerInvariant();
                foreach (string p in r.Patterns) if (l.Contains(p)) return p;
            }
            return null;
        }

        static string[] windowsDir;
        static string[] safeDirs;

        // arquivo dentro da pasta do Windows
        static bool IsWindowsDir(string path)
        {
            // The trailing backslash stops a sibling folder whose name starts with the Windows
            // folder name from matching.
            if (windowsDir == null) windowsDir = new[] { Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\') + "\\" };
            return path != null && path.StartsWith(windowsDir[0], StringComparison.OrdinalIgnoreCase);
        }

        // pastas de programas instalados (e do Discord)
        static bool IsSafeDir(string path)
        {
            if (safeDirs == null)
            {
                List<string> d = new List<string>();
                Action<string> add = delegate(string x)
                { if (!string.IsNullOrEmpty(x)) d.Add(Path.GetFullPath(x).TrimEnd('\\') + "\\"); };
                add(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
                add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
                add(Environment.GetEnvironmentVariable("ProgramW6432"));
                add(Environment.GetEnvironmentVariable("ProgramFiles(x86)"));
                add(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles));
                add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Discord"));
                safeDirs = d.ToArray();
            }
            try
            {
                string full = Path.GetFullPath(path);
                foreach (string d in safeDirs)
                    if (full.StartsWith(d, StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch { }
            return false;
        }

        // tira a pasta do usuário do caminho relatado
        static string Clean(string path)
        {
            if (path == null) return "";
            string u = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The user profile path is masked before paths are reported.
            return string.IsNullOrEmpty(u) ? path : path.Replace(u, "%USERPROFILE%");
        }
        static void Add(List<GuardFinding> list, HashSet<string> seen, bool block, bool strong, string kind, string name, string text)
        {
            // The key is the kind plus the text, so the same finding is added once per scan even
            // when several paths lead to it.
            if (seen.Add(kind + "|" + text)) list.Add(new GuardFinding { Block = block, Strong = strong, Kind = kind, Name = name, Text = text });
        }
        static string SignText(string path) { string s = GuardDeep.Signer(path); return s != null ? "assinado por " + s : "sem assinatura"; }
        // regra no nome, e no nome dentro do arquivo pra pegar o que foi renomeado
        static string RuleOf(GuardRules r, string file, string[] info)
        {
            string k = Match(r, new[] { file }); if (k != null) return k;
            k = Match(r, info); if (k != null) return k + ", renomeado";
            return null;
        }

        // dll da pasta do jogo: confere com as dlls de fábrica e com o manifesto de patch
        static string GameDllProblem(GuardRules r, string path, string gameDir)
        {
            if (r.GameFiles == null) return "";
            // The manifest keys are relative paths with backslashes, so the game folder prefix,
            // with its trailing backslash, is cut off before lookup.
            string rel = path.Substring(gameDir.Length);
            // Files the updater leaves behind with a ".gfa-old-N" suffix are never flagged.
            if (Regex.IsMatch(rel, @"\.gfa-old-\d+$", RegexOptions.IgnoreCase)) return "";   // sobra do atualizador
            string o, h = HashOf(path);
            // A stock-list verdict wins over the manifest. True or false returns at once, and only
            // a null verdict falls through to the manifest lookup.
            bool? owner = GuardDeep.StockDll(Path.GetFileName(rel), h);
            if (owner == true) return "";
            if (owner == false) return "arquivo do jogo alterado";
            if (!r.GameFiles.TryGetValue(rel, out o)) return "pasta do jogo, fora da lista de arquivos";
            // A null hash, from a missing file, one over 64 MB or an exhausted budget, is treated
            // as no problem here.
            if (h != null && !string.Equals(h, o, StringComparison.OrdinalIgnoreCase)) return "arquivo do jogo alterado";
            return "";
        }

        public static List<GuardFinding> Scan(GuardRules r, Process game)
        {
            List<GuardFinding> found = new List<GuardFinding>();
            HashSet<string> seen = new HashSet<string>();
            int mine = Process.GetCurrentProcess().Id;
            Dictionary<uint, string> names = new Dictionary<uint, string>();
            Dictionary<uint, string> paths = new Dictionary<uint, string>();
            hashBudget = HashBudgetPerScan;

            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    // The guard's own process and the low system PIDs up to 4 are skipped.
                    if (p.Id == mine || p.Id <= 4) continue;
                    string name = p.ProcessName;
                    names[(uint)p.Id] = name;
                    string path = ImagePath(p.Id);
                    paths[(uint)p.Id] = path;
                    // programas da pasta do Windows não têm a versão do arquivo lida nem hash conferido
                    bool winDir = path != null && IsWindowsDir(path);
                    // The match text is the process name plus the image file name. Version-info
                    // strings let a renamed tool still match, but they are not read for programs
                    // in the Windows folder.
                    string rule = RuleOf(r, name + " " + (path == null ? "" : Path.GetFileName(path)), winDir ? new string[0] : VersionInfo(path));
                    string hash = null;
                    if (rule == null && r.Hashes.Count > 0 && path != null && !winDir)
                    {
                        hash = HashOf(path);
                        if (hash != null && r.Hashes.Contains(hash)) rule = "hash";
                    }
                    if (rule != null)
                    {
                        // A name match still reports a hash. This can use up budget, giving "?" in
                        // the report.
                        if (hash == null) hash = HashOf(path);
                        Add(found, seen, true, true, "processo", name, name + " [" + Clean(path) + "] sha256=" + (hash ?? "?") + " (regra: " + rule + ")");
                    }
                }
                catch { }
                finally { p.Dispose(); }
            }

            // título de janela com trecho proibido, exceto de navegadores, chats e programas já pegos pelo nome
            try
            {
                EnumWindowsProc cb = delegate(IntPtr h, IntPtr l)
                {
                    if (!IsWindowVisible(h)) return true;
                    StringBuilder tb = new StringBuilder(300);
                    GetWindowText(h, tb, tb.Capacity);
                    string title = tb.ToString();
                    if (title.Length == 0) return true;
                    uint wpid; GetWindowThreadProcessId(h, out wpid);
                    string pname;
                    if (names.TryGetValue(wpid, out pname) && TitleIgnored.Contains(pname)) return true;
                    string k = Match(r, new[] { title });
                    // Skips a title whose program is already a strong process finding, so one
                    // cheat isn't reported twice. The check reads the findings gathered so far in
                    // this scan.
                    if (k == null || Array.Exists(found.ToArray(), delegate(GuardFinding f) { return f.Strong && f.Kind == "processo" && f.Name == pname; })) return true;
                    string wpath; paths.TryGetValue(wpid, out wpath);
                    // bloqueia só o que está fora das pastas seguras e sem assinatura
                    bool block = wpath == null || !IsSafeDir(wpath) && GuardDeep.Signer(wpath) == null;
                    Add(found, seen, block, false, "janela", title, "\"" + title + "\" do programa " + (pname ?? "pid " + wpid) + " [" + Clean(wpath) + "] " + SignText(wpath) + " (título, trecho: " + k + ")");
                    return true;
                };
                EnumWindows(cb, IntPtr.Zero);
                // Keeps the delegate alive until the native enumeration returns. Otherwise the
                // collector could free it while user32 still calls back into it.
                GC.KeepAlive(cb);
            }
            catch { }

            if (game != null)
            {
                try
                {
                    game.Refresh();
                    string gameDir = null;
                    // If the main module can't be read, gameDir stays null and every module counts
                    // as outside the game folder.
                    try { gameDir = Path.GetDirectoryName(game.MainModule.FileName).TrimEnd('\\') + "\\"; } catch { }
                    foreach (ProcessModule m in game.Modules)
                    {
                        string path = m.FileName;
                        string file = Path.GetFileName(path);
                        if (IsWindowsDir(path)) continue;
                        bool ingame = gameDir != null && path.StartsWith(gameDir, StringComparison.OrdinalIgnoreCase);
                        // The game's own executable is skipped. Every other module in the game
                        // folder still goes through the rules and the manifest check.
                        if (ingame && string.Equals(path, game.MainModule.FileName, StringComparison.OrdinalIgnoreCase)) continue;
                        string rule = RuleOf(r, file, VersionInfo(path));
                        string hash = HashOf(path);
                        if (rule == null && hash != null && r.Hashes.Contains(hash)) rule = "hash";
                        if (rule != null)
                        {
                            Add(found, seen, true, true, "dll", file, file + " [" + Clean(path) + "] sha256=" + (hash ?? "?") + " (regra: " + rule + ")");
                            continue;
                        }
                        string mod = ingame ? GameDllProblem(r, path, gameDir) : "";
                        // A game-folder module with no manifest or stock problem is accepted
                        // without a signature check.
                        if (ingame && mod.Length == 0) continue;
                        string sig = GuardDeep.Signer(path);
                        // A module outside the game folder is dropped only when it is both signed
                        // and in a safe folder.
                        if (!ingame && sig != null && IsSafeDir(path)) continue;
                        bool known = GuardDeep.KnownLegit(path);
                        // This finding is never strong. It blocks only when the server enables
                        // blocking of unknown DLLs and the file isn't a known legitimate one.
                        Add(found, seen, r.BlockUnknownDll && !known, false, "dll", file,
                            file + " [" + Clean(path) + "] sha256=" + (hash ?? "?") + " " + SignText(path) + (mod.Length > 0 ? " (" + mod + ")" : "") + (known ? " (legítimo conhecido)" : ""));
                    }
                }
                catch { }
            }
            return found;
        }

        // processo fora das pastas seguras, desconhecido e sem assinatura
        static bool HandleSuspect(int pid)
        {
            string path = ImagePath(pid);
            return path != null && !IsSafeDir(path) && !GuardDeep.KnownLegit(path) &&
                !string.Equals(path, Application.ExecutablePath, StringComparison.OrdinalIgnoreCase) && GuardDeep.Signer(path) == null;
        }

        // processos suspeitos com acesso de escrita ao jogo
        public static List<GuardFinding> ScanHandles(Process game)
        {
            List<GuardFinding> list = new List<GuardFinding>();
            HashSet<string> seen = new HashSet<string>();
            foreach (KeyValuePair<int, uint> w in GuardDeep.GameWriters(game, HandleSuspect))
            {
                string path = ImagePath(w.Key);
                // The budget is reset for each writer, so each one can be hashed even after a full
                // scan.
                hashBudget = HashBudgetPerScan;
                Add(list, seen, false, false, "handle", Path.GetFileName(path), Path.GetFileName(path) + " [" + Clean(path) + "] sha256=" + (HashOf(path) ?? "?") + " sem assinatura, acesso 0x" + w.Value.ToString("x") + " ao jogo");
            }
            return list;
        }

        public static string Summary(IEnumerable<GuardFinding> list)
        {
            List<string> x = new List<string>();
            foreach (GuardFinding f in list) x.Add(f.Kind + ": " + f.Text);
            return string.Join("; ", x.ToArray());
        }

        public static string Names(IEnumerable<GuardFinding> list)
        {
            List<string> x = new List<string>();
            // Each line is cut to 80 characters with an ellipsis added. FindAll with seen.Add
            // drops repeated lines, and at most 5 are shown.
            foreach (GuardFinding f in list) x.Add("• " + (f.Name ?? f.Text).Substring(0, Math.Min(80, (f.Name ?? f.Text).Length)) + ((f.Name ?? f.Text).Length > 80 ? "…" : ""));
            HashSet<string> seen = new HashSet<string>();
            List<string> u = x.FindAll(seen.Add);
            return string.Join("\n", u.GetRange(0, Math.Min(5, u.Count)).ToArray());
        }

        public static string BlockedMessage(IEnumerable<GuardFinding> list)
        {
            return L.T("Foi encontrado um programa proibido aberto no seu computador:\n\n", "Se encontró un programa prohibido abierto en tu computadora:\n\n", "A forbidden program was found running on your computer:\n\n") +
                   Names(list) + L.T("\n\nFeche esse programa para jogar. O uso de trapaças no GF Armageddon dá banimento e a equipe foi avisada.",
                       "\n\nCierra ese programa para jugar. El uso de trampas en GF Armageddon causa baneo y el equipo fue avisado.",
                       "\n\nClose that program to play. Cheating in GF Armageddon leads to a ban and the staff has been notified.");
        }

        public static void ShowCheatAlert(IEnumerable<GuardFinding> list)
        {
            GuardAlert.Show(null, L.T("TRAPAÇA DETECTADA", "TRAMPA DETECTADA", "CHEAT DETECTED"),
                L.T("A proteção do GF Armageddon detectou trapaça junto com o jogo:\n\n", "La protección de GF Armageddon detectó trampas junto con el juego:\n\n", "GF Armageddon's protection detected cheating alongside the game:\n\n") +
                Names(list) + L.T("\n\nO jogo foi fechado. Esta conta será banida e este computador não poderá mais jogar. A equipe já foi avisada.\n\nNada foi alterado no seu computador. Se acha que é um engano, fale com a equipe no Discord.",
                                  "\n\nEl juego se cerró. Esta cuenta será baneada y esta computadora ya no podrá jugar. El equipo ya fue avisado.\n\nNo se cambió nada en tu computadora. Si crees que es un error, habla con el equipo en Discord.",
                                  "\n\nThe game was closed. This account will be banned and this computer will no longer be able to play. The staff has been notified.\n\nNothing was changed on your computer. If you think this is a mistake, contact the staff on Discord."));
        }

        public static void StartFor(Process game, string playSession)
        {
            if (game == null) return;
            // The session is passed on only if it is 32 to 64 lowercase hex characters. Otherwise
            // the child runs without a heartbeat.
            string sess = playSession != null && Regex.IsMatch(playSession, "^[a-f0-9]{32,64}$") ? " " + playSession : "";
            try { Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--guard " + game.Id + sess) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Config.GameDir }); }
            catch { }
        }

        public static void Run(int gamePid, string playSession)
        {
            Process game;
            try { game = Process.GetProcessById(gamePid); }
            catch { return; }

            DateTime gameStart;
            try { gameStart = game.StartTime.ToUniversalTime(); } catch { gameStart = DateTime.UtcNow; }
            // Reading Handle opens the process handle now, so later ExitCode, StartTime and
            // HasExited calls still work after the game exits.
            try { GC.KeepAlive(game.Handle); } catch { }

            // evento nomeado pelo pid do jogo, mantido enquanto o guard roda
            EventWaitHandle ruleGate = null;
            // The named event lives as long as this method, keyed by the game's PID. Failure to
            // create it is ignored.
            try { ruleGate = new EventWaitHandle(false, EventResetMode.ManualReset, @"Local\RallaLioGuard_" + gamePid); }
            catch { }
            GC.KeepAlive(ruleGate);

            string[] sess0 = Util.LoadSession();
            string token = sess0 != null && sess0.Length > 1 && sess0[1].Length > 0 ? sess0[1] : null;
            FlushPending(token);
            GuardRules rules = Fetch(token);
            Hang.Watch(game, token, 90);
            DateTime nextFetch = DateTime.UtcNow.AddMinutes(1);
            HashSet<string> reported = new HashSet<string>();
            DateTime nextAlive = DateTime.MinValue;
            DateTime nextSlow = DateTime.UtcNow.AddSeconds(25);
            GuardDeep.CodeSnapshot baseline = null;
            bool codeBad = false;

            try
            {
                // If the game exits within 8 seconds of start, the loop is skipped, but the
                // finally block still runs.
                if (game.WaitForExit(8000)) return;
                while (!game.HasExited)
                {
                    // The heartbeat runs only with a play session, at most every 30 seconds. A
                    // stop reply kills the game and shows the server's message.
                    if (playSession != null && DateTime.UtcNow >= nextAlive)
                    {
                        string stop = Alive(playSession, false);
                        if (stop != null)
                        {
                            try { game.Kill(); } catch { }
                            GuardAlert.Show(null, L.T("ACESSO BLOQUEADO", "ACCESO BLOQUEADO", "ACCESS BLOCKED"), stop);
                            return;
                        }
                        nextAlive = DateTime.UtcNow.AddSeconds(30);
                    }
                    try
                    {
                        List<GuardFinding> found = Scan(rules, game);
                        // handles e código do jogo, com menos frequência
                        if (DateTime.UtcNow >= nextSlow)
                        {
                            nextSlow = DateTime.UtcNow.AddSeconds(60);
                            found.AddRange(ScanHandles(game));
                            // The first slow pass only takes the code baseline. The next passes,
                            // 60 seconds apart, compare against it.
                            if (baseline == null) baseline = GuardDeep.SnapCode(game);
                            else if (!codeBad)
                            {
                                int changed = GuardDeep.CodeChanged(game, baseline);
                                if (changed > 0)
                                {
                                    codeBad = true;
                                    found.Add(new GuardFinding { Kind = "código", Text = "código do jogo alterado na memória: " + changed + " de " + baseline.Pages.Length + " páginas" });
                                }
                            }
                        }
                        // Strong findings are handled first. The game is killed, and if the report
                        // fails it is saved to be resent later.
                        List<GuardFinding> strong = found.Where(f => f.Strong).ToList();
                        if (strong.Count > 0)
                        {
                            try { game.Kill(); } catch { }
                            string detail = "durante o jogo: " + Summary(strong);
                            if (!Report(token, "guard_block", detail)) SavePending(detail);
                            ShowCheatAlert(strong);
                            return;
                        }
                        // Non-blocking findings are reported once each per run, tracked by their
                        // text.
                        foreach (GuardFinding w in found.Where(f => !f.Block))
                            if (reported.Add(w.Text)) Report(token, w.Kind == "dll" ? "guard_dll" : "guard_warn", w.Kind == "dll" ? w.Text : w.Kind + ": " + w.Text);
                        List<GuardFinding> blocked = found.Where(f => f.Block).ToList();
                        if (blocked.Count > 0)
                        {
                            try { game.Kill(); } catch { }
                            // Only blocks that include a DLL are sent as guard_block. Others go as
                            // warnings.
                            Report(token, blocked.Any(f => f.Kind == "dll") ? "guard_block" : "guard_warn", "durante o jogo: " + Summary(blocked));
                            MessageBox.Show(BlockedMessage(blocked), "GF Armageddon", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                            return;
                        }
                        if (DateTime.UtcNow >= nextFetch)
                        {
                            // Rules are refetched about once a minute. A failed fetch swaps in the
                            // default patterns until the next successful one.
                            rules = Fetch(token);
                            nextFetch = DateTime.UtcNow.AddMinutes(1);
                        }
                    }
                    catch { }
                    // The wait uses the current rules' interval, so a new interval from the server
                    // takes effect on the next cycle.
                    if (game.WaitForExit(rules.Interval * 1000)) break;
                }
            }
            finally
            {
                // The closing heartbeat is sent even on early returns.
                if (playSession != null) Alive(playSession, true);
                // The exit report runs only when the game really exited, not when the guard left
                // on its own.
                if (game.HasExited) Crash.QuickExit(token, game, gameStart);
            }
            GC.KeepAlive(ruleGate);
        }

        // sinal de sessão em jogo; devolve a mensagem quando o servidor manda parar
        static string Alive(string playSession, bool closed)
        {
            try
            {
                ApiResult a = Net.Post("https://launcher.example/api/launcher/alive" + L.Query,
                    new Dictionary<string, object> { { "session", playSession }, { "closed", closed }, { "machine", Machine.Ids() }, { "weak", Machine.Weak() }, { "vm", Machine.Vm() } }).GetAwaiter().GetResult();
                return a.Status == 200 && Json.Bool(a.Data, "stop") ? Json.Str(a.Data, "message") : null;
            }
            catch { return null; }
        }

        // hash do launcher e de até 40 .dll/.exe da pasta do jogo
        public static Dictionary<string, object> Integrity()
        {
            Dictionary<string, object> map = new Dictionary<string, object>();
            try
            {
                string self = Application.ExecutablePath;
                // Only the first 40 matching files in the top game folder are hashed, and files
                // over 64 MB are skipped. Each hash is cut to 16 hex characters.
                foreach (string f in Directory.GetFiles(Config.GameDir).Where(x => x.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || x.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)).Take(40))
                    if (!string.Equals(f, self, StringComparison.OrdinalIgnoreCase) && new FileInfo(f).Length <= 64 * 1024 * 1024)
                        map[Path.GetFileName(f)] = Util.Sha256File(f).Substring(0, 16);
                return new Dictionary<string, object> { { "self", Util.Sha256File(self) }, { "channel", Config.TestChannel ? "test" : "" }, { "files", map } };
            }
            catch { return new Dictionary<string, object> { { "files", map } }; }
        }

        // diagnóstico local gravado em arquivo: regras, processos, janelas, escritores e código do jogo
        public static void Diagnose(string outFile)
        {
            string[] s = Util.LoadSession();
            GuardRules r = Fetch(s != null && s.Length > 1 ? s[1] : null);
            Process g = Process.GetProcessesByName("GrandFantasia").FirstOrDefault();

            StringBuilder t = new StringBuilder();
            t.AppendLine("regras: " + r.Patterns.Count + " trechos, " + r.Hashes.Count + " hashes, dll desconhecida=" + (r.BlockUnknownDll ? "bloqueia" : "avisa"));
            t.AppendLine("jogo aberto: " + (g != null ? "sim (pid " + g.Id + ")" : "não"));
            t.AppendLine("manifesto: " + (r.GameFiles != null ? r.GameFiles.Count + " .dll/.exe" : "sem"));
            // Only the first 2 characters of each machine ID are written to the diagnosis.
            t.AppendLine("pc: " + Machine.Ids().Count + " ids (" + string.Join(" ", Machine.Ids().Select(x => x.Substring(0, 2)).ToArray()) + "), " + Machine.Weak().Count + " pistas (" + string.Join(" ", Machine.Weak().Select(x => x.Substring(0, 2)).ToArray()) + "), vm=\"" + Machine.Vm() + "\"");
            List<GuardFinding> found = Scan(r, g);
            if (g != null)
            {
                found.AddRange(ScanHandles(g));
                // The writer list here uses a filter that accepts every PID, unlike the suspect
                // filter in ScanHandles.
                t.AppendLine("escritores do jogo (todos que deu para conferir): " + string.Join(", ", GuardDeep.GameWriters(g, pid => true).Select(w => (ImagePath(w.Key) ?? "pid " + w.Key) + " 0x" + w.Value.ToString("x")).ToArray()));
                GuardDeep.CodeSnapshot snap = GuardDeep.SnapCode(g);
                t.AppendLine("código do jogo: " + (snap == null ? "não lido" : snap.Pages.Length + " páginas, mudaram agora: " + GuardDeep.CodeChanged(g, snap)));
            }
            foreach (GuardFinding f in found) t.AppendLine((f.Strong ? "FORTE    " : (f.Block ? "BLOQUEIA " : "avisa    ")) + f.Kind + ": " + f.Text);
            File.WriteAllText(outFile, t.ToString(), Encoding.UTF8);
        }

        static string ImagePath(int pid)
        {
            IntPtr h;
            // Where kernel32 is missing (Mono), the path is unknown too.
            try { h = OpenProcess(0x1000, false, pid); } catch { return null; }
            if (h == IntPtr.Zero) return null;
            try
            {
                StringBuilder b = new StringBuilder(1024);
                int n = b.Capacity;
                // The image path is null when the process can't be opened or queried, and callers
                // treat null as unknown.
                return QueryFullProcessImageName(h, 0, b, ref n) ? b.ToString() : null;
            }
            finally { CloseHandle(h); }
        }
    }
}
