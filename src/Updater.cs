/*
 * Brings a game folder in line with a remote manifest: it downloads files whose size or SHA-256
 * differ, deletes files the manifest lists for removal, and copies theme, translation and
 * loading-screen files into place. Run is the entry point. It merges the manifest's files,
 * langfiles and themefiles sections into one list and fills ThemeManaged and RootPaths. It then
 * hashes local files, reusing a cache keyed by size and write time, downloads mismatches to a
 * temporary name and moves each one in with ReplaceFile. ApplyTheme does nothing until Run has
 * filled ThemeManaged on the same instance, and Run replaces LastFailures, so the Sync and Apply
 * methods only keep their failures when called after it. Theme, Language and the Ultra flag are
 * static settings stored as small text files under the game's .gfa folder, and SelfUpdate takes
 * the manifest Run returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Diagnostics;

namespace RallaLio
{
    // ============================================================
    //  ATUALIZADOR
    // ============================================================
    public class Updater
    {
        /// <summary>
        /// Receives a status text and a fraction from 0 to 1; Run reports checking within 0–0.3 and
        /// downloading within 0.3–1.0.
        /// </summary>
        public event Action<string, double> Progress;
        /// <summary>
        /// Run assigns a new list at its end, discarding earlier entries; ApplyTheme,
        /// SyncTranslation and SyncLoadingScreens append to whichever list is current.
        /// </summary>
        public List<string> LastFailures = new List<string>();        // arquivos que não puderam ser atualizados
        /// <summary>
        /// These paths are skipped during download, counted as finished bytes, and kept apart from
        /// LastFailures.
        /// </summary>
        public List<string> LastConflicts = new List<string>();      // caminhos ocupados por uma pasta

        // Catálogo dos temas oferecidos pelo launcher (nome interno, nome exibido).
        public static readonly string[][] Themes = new string[][]
        {
            new string[] { "armageddon", "Armageddon" },
            new string[] { "padrao", "GF Padrão" },
            new string[] { "padrao9", "GF Padrão + letra maior e barras no centro" },
            new string[] { "dark", "Dark" },
            new string[] { "black", "Armageddon Black" }
        };
        // Opções exibidas no seletor (nome exibido, tema, gráficos Ultra ligados).
        public static readonly string[][] ThemeOptions = new string[][]
        {
            new string[] { "Armageddon", "armageddon", "0" },
            new string[] { "GF Padrão", "padrao", "0" },
            new string[] { "GF Padrão + letra maior e barras no centro", "padrao9", "0" },
            new string[] { "Dark", "dark", "0" },
            new string[] { "Armageddon Black", "black", "0" },
            new string[] { "Ultra Armageddon", "armageddon", "1" },
            new string[] { "Ultra Black", "dark", "1" },
            new string[] { "Ultra Black Armageddon", "black", "1" }
        };
        // Configuração padrão dos gráficos (graficos.txt).
        static readonly string[] GfxDefaults = new string[]
        {
            "ativo=1", "fxaa=1", "nitidez=60", "clareza=50", "bloom=20", "limiar=78",
            "vibrance=10", "contraste=25", "saturacao=104", "exposicao=92", "vinheta=15",
            "temperatura=25", "ssao=0", "ssao_raio=30", "ssao_forca=250", "ssao_vies=15",
            "dof=0", "dividir=0"
        };
        // Idiomas do jogo (código, nome exibido). As telas de carregamento existem em
        // PT, EN e ES (FR usa as de EN); o launcher copia para UI\loadingframe as do
        // idioma escolhido.
        public static readonly string[][] Languages = new string[][]
        {
            new string[] { "PT", "Português" },
            new string[] { "EN", "English" },
            new string[] { "ES", "Español" },
            new string[] { "FR", "Français" }
        };
        /// <summary>
        /// Theme paths in the manifest are this folder, then the theme's internal name, then the
        /// game-relative path, and they are stored locally in the same layout under the game
        /// folder.
        /// </summary>
        public const string ThemeDir = "UI_temas";       // pasta no patchserver com os arquivos dos temas
        // Conjunto dos arquivos gerenciados, lido do manifesto: quando muda a
        // lista do tema, os arquivos que saíram voltam ao original.
        public readonly HashSet<string> ThemeManaged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Caminhos que existem FORA de UI_temas (arquivos da raiz do patch): um arquivo em
        // UI_temas nunca pode apagar um destes quando o tema muda.
        readonly HashSet<string> RootPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Both are null until first read; the getters then keep the value for the life of the
        /// process, so later edits to the text files are seen only through the setters.
        /// </summary>
        static string theme, language;

        /// <summary>
        /// Hash cache, one line per file in the form path|size|lastWriteTicks|sha256.
        /// </summary>
        string StateFile { get { return Path.Combine(Config.GameDir, ".gfa", "files.txt"); } }

        void Report(string text, double pct)
        {
            // Copying the delegate to a local first means a handler removed between the null check
            // and the call cannot cause a null invocation.
            var h = Progress;
            if (h != null) h(text, pct);
        }

        Dictionary<string, string[]> LoadCache()
        {
            // Keys ignore case, matching how Windows treats the paths.
            var d = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // A missing or unreadable state file gives an empty cache, so every file that
                // exists with the right size gets hashed again.
                foreach (var line in File.ReadAllLines(StateFile))
                {
                    var p = line.Split('|');
                    // Lines without exactly four fields are dropped, and a later line for the same
                    // path overrides an earlier one.
                    if (p.Length == 4) d[p[0]] = p;
                }
            }
            catch { }
            return d;
        }

        void SaveCache(Dictionary<string, string[]> cache)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StateFile));
            // Only the values are written, because each value array already starts with its path.
            File.WriteAllLines(StateFile, cache.Values.Select(v => string.Join("|", v)));
        }

        // Substitui um arquivo do jogo. O cliente GF mantém .txt/.gat/.gnd abertos e
        // o Windows nega escrita e exclusão nesses arquivos: então o antigo é renomeado
        // na hora para liberar o caminho. O arquivo de lixo não dá problema e é
        // apagado na próxima vez que o launcher abre (sem o jogo aberto).
        public static void ReplaceFile(string src, string target)
        {
            // Clearing attributes first matters because deleting a read-only file throws
            // UnauthorizedAccessException.
            if (File.Exists(target))
            {
                File.SetAttributes(target, FileAttributes.Normal);
                try { File.Delete(target); }
                catch (IOException)
                {
                    // The UTC tick suffix gives each renamed copy a distinct name, so repeated
                    // updates of the same locked file don't collide; CleanupOld deletes these
                    // later.
                    File.Move(target, target + ".gfa-old-" + DateTime.UtcNow.Ticks);
                }
                catch (UnauthorizedAccessException)
                {
                    File.Move(target, target + ".gfa-old-" + DateTime.UtcNow.Ticks);
                }
            }
            // The target path is free at this point because it was either deleted or renamed; any
            // exception from this move reaches the caller.
            File.Move(src, target);
        }

        // Resíduos do .gfa-old copiado no update: trancado no instante do copy, destrancado depois.
        static void CleanupOld()
        {
            try
            {
                // The pattern matches the names ReplaceFile produces, searched through every
                // subfolder of the game directory.
                foreach (var f in Directory.EnumerateFiles(Config.GameDir, "*.gfa-old-*", SearchOption.AllDirectories))
                {
                    // Each file has its own try, so one still-locked leftover does not stop the
                    // rest from being deleted.
                    try { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); }
                    catch { }
                }
            }
            catch { }
        }

        // Caminho do manifesto tem de ser relativo e dentro da pasta do jogo.
        static bool SafePath(string rel)
        {
            // Empty or null paths are rejected.
            if (string.IsNullOrEmpty(rel)) return false;
            // Any "..", any rooted path and any colon are rejected: "data\a.txt" passes, while
            // "..\a.txt" and "C:\a.txt" fail. Names like "a..b" also fail because the check is a
            // substring test.
            if (rel.Contains("..") || Path.IsPathRooted(rel) || rel.Contains(":")) return false;
            return true;
        }

        /// <summary>
        /// Returns the manifest object so the caller can pass it to SelfUpdate; it throws if the
        /// manifest cannot be fetched or if cancellation is requested.
        /// </summary>
        public async Task<object> Run(CancellationToken ct)
        {
            Report(L.T("Verificando atualizações...", "Buscando actualizaciones...", "Checking for updates..."), 0);
            // Runs on a pool thread before any new .gfa-old files can be created in this pass.
            await Task.Run(() => { CleanupOld(); });   // tira os .gfa-old do update anterior

            // The tick query string makes every request URL different, so intermediate caches
            // don't serve an old manifest.
            var res = await Net.Get(Config.PatchBase + "/manifest.json?t=" + DateTime.UtcNow.Ticks);
            if (res.Status != 200) throw new Exception(L.T("Não foi possível baixar a lista de atualizações.", "No se pudo descargar la lista de actualizaciones.", "Could not download the update list."));
            var manifest = res.Data;

            // Lista remota
            var remote = new List<PatchFile>();
            foreach (var f in Json.List(manifest, "files"))
            {
                // Slashes are turned into backslashes before SafePath, so the checks and the later
                // Path.Combine see the same separator; the hash is lowercased because hashes are
                // compared as plain strings.
                string path = Json.Str(f, "path").Replace('/', '\\');
                if (!SafePath(path)) continue;
                remote.Add(new PatchFile { Path = path, Size = Json.Num(f, "size"), Hash = Json.Str(f, "hash").ToLowerInvariant() });
            }

            // Arquivos por idioma (langfiles): entram só os do idioma das telas de carregamento.
            string langMark = "_" + LoadingLanguage + "\\";
            // Example: LoadingLanguage "EN" gives the mark "_EN\", so "UI\loadingframe_EN\a.dds"
            // is kept and "UI\loadingframe_PT\a.dds" is skipped.
            foreach (var f in Json.List(manifest, "langfiles"))
            {
                string path = Json.Str(f, "path").Replace('/', '\\');
                if (!SafePath(path)) continue;
                if (path.IndexOf(langMark, StringComparison.OrdinalIgnoreCase) < 0) continue;
                remote.Add(new PatchFile { Path = path, Size = Json.Num(f, "size"), Hash = Json.Str(f, "hash").ToLowerInvariant() });
            }

            // Interfaces da pasta UI_temas/<temas>: o tema escolhido aplica, e os
            // arquivos do tema que NÃO foram escolhidos voltam ao original.
            ThemeManaged.Clear();
            RootPaths.Clear();
            // RootPaths is filled before any theme file is added, so it holds only the root and
            // language paths.
            foreach (PatchFile f in remote) RootPaths.Add(f.Path);   // os da raiz já estão aí
            HashSet<string> mine = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // For theme "dark" this is "UI_temas\dark\".
            string activePrefix = ThemeDir + "\\" + Theme + "\\";
            foreach (var f in Json.List(manifest, "themefiles"))
            {
                string path = Json.Str(f, "path").Replace('/', '\\');
                if (!SafePath(path) || !path.StartsWith(ThemeDir + "\\", StringComparison.OrdinalIgnoreCase)) continue;
                // With a limit of 3, "UI_temas\dark\UI\x.dds" splits into "UI_temas", "dark" and
                // "UI\x.dds", so the third part keeps its own backslashes.
                string[] parts = path.Split(new char[] { '\\' }, 3);   // UI_temas / tema / resto
                // A path with only two segments, such as a file directly inside a theme folder,
                // has no game-relative part.
                if (parts.Length < 3) continue;                        // o próprio tema.txt fica fora
                // Files of every theme are recorded, not just the active theme's, so ApplyTheme
                // can restore files that only another theme changed.
                ThemeManaged.Add(parts[2]);                            // caminho relativo do jogo
                if (!path.StartsWith(activePrefix, StringComparison.OrdinalIgnoreCase)) continue;
                mine.Add(parts[2]);
                // The active theme's file is checked and downloaded at its UI_temas location;
                // ApplyTheme later copies it over the game path.
                remote.Add(new PatchFile { Path = path, Size = Json.Num(f, "size"), Hash = Json.Str(f, "hash").ToLowerInvariant() });
            }
            // Root entries the active theme supplies are dropped, so Run does not keep rewriting
            // files that ApplyTheme overwrites. RootPaths still lists them.
            if (mine.Count > 0)                                        // o tema ativo substitui os arquivos da raiz
                remote.RemoveAll(f => mine.Contains(f.Path));

            var cache = LoadCache();

            // Fase 1: conferência local (hash com cache por tamanho+data)
            var toDownload = new List<PatchFile>();
            int done = 0;
            foreach (var f in remote)
            {
                ct.ThrowIfCancellationRequested();
                done++;
                // Reports every 20th file, scaled into the first 30% of the bar; for 200 files,
                // file 100 gives 0.15.
                if (done % 20 == 0) Report(string.Format(L.T("Conferindo arquivos ({0}/{1})...", "Comprobando archivos ({0}/{1})...", "Checking files ({0}/{1})..."), done, remote.Count), 0.3 * done / remote.Count);

                string full = Path.Combine(Config.GameDir, f.Path);
                var fi = new FileInfo(full);
                // Avatares: o arquivo presente é mantido.
                if (fi.Exists && f.Path.StartsWith("UI\\avatar_", StringComparison.OrdinalIgnoreCase))
                    continue;
                // A missing file or a size mismatch is queued without hashing.
                if (!fi.Exists || fi.Length != f.Size) { toDownload.Add(f); continue; }

                // The cached hash is reused only when both size and write-time ticks still match
                // the entry. Any other change forces a fresh SHA-256, which replaces the entry.
                string timestamp = fi.LastWriteTimeUtc.Ticks.ToString();
                string hash;
                string[] ce;
                if (cache.TryGetValue(f.Path, out ce) && ce[1] == fi.Length.ToString() && ce[2] == timestamp)
                {
                    hash = ce[3];
                }
                else
                {
                    hash = await Task.Run(() => Util.Sha256File(full));
                    cache[f.Path] = new[] { f.Path, fi.Length.ToString(), timestamp, hash };
                }
                // Only a hash mismatch queues a file that passed the size check.
                if (hash != f.Hash) toDownload.Add(f);
            }
            // Saving here keeps the hashing work even if a download later throws or the run is
            // cancelled.
            SaveCache(cache);

            // Fase 2: download dos que faltam
            long total = toDownload.Sum(x => x.Size), doneBytes = 0;
            // Each failure is recorded and the loop goes on to the next file, so one bad file
            // doesn't stop the rest.
            var failures = new List<string>();
            var conflicts = new List<string>();   // caminhos ocupados por uma pasta
            for (int i = 0; i < toDownload.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                PatchFile f = toDownload[i];
                string full = Path.Combine(Config.GameDir, f.Path);
                string tmp = full + ".gfa-download";
                try
                {
                    // A folder at the file's path can't be replaced, so it is counted as done to
                    // keep the progress total reachable.
                    if (Directory.Exists(full)) { conflicts.Add(f.Path); doneBytes += f.Size; continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(full));
                    // Each path segment is escaped separately and joined with '/', so "UI\my
                    // file.dds" becomes ".../files/UI/my%20file.dds".
                    string url = Config.PatchBase + "/files/" + string.Join("/", f.Path.Split('\\').Select(Uri.EscapeDataString));
                    // Captured per file because the callback runs while doneBytes is about to
                    // change. Example: total 1000, baseDone 400, d 100 gives 0.3 + 0.7 × 0.5 =
                    // 0.65. Math.Max keeps a zero total from dividing by zero.
                    long baseDone = doneBytes;
                    string lbl = string.Format(L.T("Baixando {0}/{1}: {2}", "Descargando {0}/{1}: {2}", "Downloading {0}/{1}: {2}"), i + 1, toDownload.Count, Path.GetFileName(f.Path));
                    await Net.DownloadFile(url, tmp, (d, t) =>
                        Report(lbl + "  (" + Util.FormatSize(baseDone + d) + " de " + Util.FormatSize(total) + ")",
                               0.3 + 0.7 * (baseDone + d) / Math.Max(1, total)));
                    // The temporary file is verified before it replaces anything, so a corrupt
                    // download leaves the existing file in place.
                    string h = await Task.Run(() => Util.Sha256File(tmp));
                    if (h != f.Hash) throw new Exception(L.T("arquivo corrompido no download", "archivo dañado en la descarga", "file corrupted during download"));
                    ReplaceFile(tmp, full);
                    var fi = new FileInfo(full);
                    // The entry uses the size and time after the move, so the next run hits the
                    // cache instead of hashing again.
                    cache[f.Path] = new[] { f.Path, fi.Length.ToString(), fi.LastWriteTimeUtc.Ticks.ToString(), h };
                }
                catch (Exception)
                {
                    // The partial download is removed and any further error is ignored; the path
                    // is then counted as a failure.
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                    failures.Add(f.Path);
                }
                // Failed files still advance the byte counter so later progress stays aligned with
                // the total.
                doneBytes += f.Size;
            }

            // Removidos (seção "remove" do manifesto): apaga o arquivo no cliente e tira do
            // cache. No modo desenvolvedor (.gfa\dev.txt) só apaga se o arquivo ainda for o
            // registrado no cache (tamanho E data).
            if (failures.Count == 0)   // só remove quando todos os downloads deram certo
            {
                // Developer mode is turned on only by the presence of this file.
                bool dev = File.Exists(Path.Combine(Config.GameDir, ".gfa", "dev.txt"));
                foreach (object rm in Json.List(manifest, "remove"))
                {
                    // Entries in "remove" are plain strings, normalized like the other paths.
                    string r = Convert.ToString(rm).Replace('/', '\\');
                    if (!SafePath(r)) continue;
                    string full = Path.Combine(Config.GameDir, r);
                    try
                    {
                        var info = new FileInfo(full);
                        if (!info.Exists)
                        {
                            // Already gone, so only the stale cache entry is dropped.
                            cache.Remove(r);      // já foi removido: só limpa o registro
                            continue;
                        }
                        string[] ce;
                        // In developer mode, a file with no cache entry, or whose size or write
                        // ticks differ from it, is kept.
                        if (dev && (!cache.TryGetValue(r, out ce)
                            || ce[1] != info.Length.ToString() || ce[2] != info.LastWriteTimeUtc.Ticks.ToString()))
                            continue;             // mudou de tamanho ou de data: foi mexida, preserva
                        // The read-only flag is cleared so Delete does not throw on it.
                        info.Attributes = FileAttributes.Normal;
                        info.Delete();
                        cache.Remove(r);
                    }
                    catch { }
                }
            }

            // The second save adds the entries for downloaded files and drops the removed ones.
            SaveCache(cache);
            // Both lists are replaced outright, discarding what earlier calls appended.
            LastFailures = failures;
            LastConflicts = conflicts;
            // The message names only the first failed path, along with the total count.
            if (failures.Count > 0)
                Report(string.Format(
                    L.T("{0} arquivo(s) do jogo não puderam ser atualizados (ex.: {1}). Feche o jogo e clique em \"Verificar arquivos\". Por segurança, o JOGAR fica bloqueado até corrigir.",
                        "{0} archivo(s) del juego no se pudieron actualizar (ej.: {1}). Cierra el juego y haz clic en \"Verificar archivos\". Por seguridad, JUGAR queda bloqueado hasta corregirlo.",
                        "{0} game file(s) could not be updated (e.g. {1}). Close the game and click \"Verify files\". For safety, PLAY stays locked until this is fixed."),
                    failures.Count, failures[0]), 1.0);
            else
                Report(toDownload.Count == 0 ? L.T("Jogo atualizado.", "Juego actualizado.", "Game updated.") : string.Format(L.T("{0} arquivos atualizados.", "{0} archivos actualizados.", "{0} files updated."), toDownload.Count), 1.0);
            // The caller receives the same parsed object that was used for this pass.
            return manifest;
        }

        // Gráficos Ultra: chave "ativo" do .gfa\graficos.txt.
        static string GfxFile { get { return Path.Combine(Config.GameDir, ".gfa", "graficos.txt"); } }

        /// <summary>
        /// A missing file means off, and a file with no "ativo" line means on. An unreadable file
        /// means off. Any value other than "0" counts as on, so "ativo=2" is on. A line with more
        /// than one '=' is ignored.
        /// </summary>
        public static bool Ultra
        {
            get
            {
                try
                {
                    if (!File.Exists(GfxFile)) return false;
                    foreach (var line in File.ReadAllLines(GfxFile))
                    {
                        var p = line.Split('=');
                        if (p.Length == 2 && p[0].Trim().Equals("ativo", StringComparison.OrdinalIgnoreCase))
                            return p[1].Trim() != "0";
                    }
                    return true;
                }
                catch { return false; }
            }
            set
            {
                // Compares against the getter, which reads the file again; no write happens when
                // nothing changes.
                if (value == Ultra) return;
                if (!value && !File.Exists(GfxFile)) return;
                Directory.CreateDirectory(Path.GetDirectoryName(GfxFile));
                // A new file starts from GfxDefaults, so all the default keys are written along
                // with the flag.
                List<string> lines = File.Exists(GfxFile) ? File.ReadAllLines(GfxFile).ToList() : GfxDefaults.ToList();
                Action<string, string> set = (k, v) =>
                {
                    // The first line whose key, before '=', matches ignoring case is rewritten;
                    // later duplicates stay.
                    int idx = lines.FindIndex(l => l.Split('=')[0].Trim().Equals(k, StringComparison.OrdinalIgnoreCase));
                    if (idx >= 0) { lines[idx] = k + "=" + v; return; }
                    // A missing "ativo" goes to the top and any other missing key goes to the end.
                    lines.Insert(k == "ativo" ? 0 : lines.Count, k + "=" + v);
                };
                set("ativo", value ? "1" : "0");
                // Turning Ultra on also forces dividir=0; turning it off leaves dividir unchanged.
                if (value) set("dividir", "0");
                File.WriteAllLines(GfxFile, lines);
            }
        }

        // Nome exibido da opção atual (tema + Ultra).
        public static string ThemeOptionLabel
        {
            get
            {
                string u = Ultra ? "1" : "0";
                // With no Ultra variant for the theme, the first option for that theme is used,
                // e.g. "padrao" with Ultra on falls back to the plain padrao label. First throws
                // if no option lists the theme at all.
                string[] opt = ThemeOptions.FirstOrDefault(x => x[1] == Theme && x[2] == u)
                               ?? ThemeOptions.First(x => x[1] == Theme);
                return opt[0];
            }
        }

        static string ThemeFile { get { return Path.Combine(Config.GameDir, ".gfa", "tema.txt"); } }

        public static string Theme
        {
            get
            {
                // Example: a file holding " Dark \r\n" yields "dark"; an unknown name or an
                // unreadable file leaves "armageddon".
                if (theme != null) return theme;
                theme = "armageddon";
                try
                {
                    string t = File.ReadAllText(ThemeFile).Trim().ToLowerInvariant();
                    if (Themes.Any(x => x[0] == t)) theme = t;
                }
                catch { }
                return theme;
            }
            // The setter writes and caches the value as given, without checking it against Themes.
            set
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ThemeFile));
                File.WriteAllText(ThemeFile, value);
                theme = value;
            }
        }

        static bool SameFile(FileInfo a, FileInfo b)
        {
            // "Same" means both exist with equal length and write time; contents are not compared,
            // which is why copies here carry over the source's time.
            return b.Exists && a.Exists && a.Length == b.Length && a.LastWriteTimeUtc == b.LastWriteTimeUtc;
        }

        // Copia mantendo a data do original, para a próxima comparação.
        void CopyKeepDate(string src, string target)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // Copying to a temporary name first lets ReplaceFile move a locked target aside
            // instead of failing on it.
            string tmp = target + ".gfa-copy";
            File.Copy(src, tmp, true);
            ReplaceFile(tmp, target);
            // Stamping the source's write time lets SameFile recognize the copy on the next call
            // and skip it.
            File.SetLastWriteTimeUtc(target, new FileInfo(src).LastWriteTimeUtc);
        }

        // Aplica a interface do tema escolhido. O original de cada arquivo é guardado em
        // .gfa\tema-orig e volta quando o tema deixa de ter aquele arquivo.
        public void ApplyTheme()
        {
            // Empty until Run has parsed a manifest with theme files.
            if (ThemeManaged.Count == 0) return;
            // The active theme's files, as downloaded by Run, are read from here.
            string themeDir = Path.Combine(Config.GameDir, ThemeDir, Theme);
            string origDir = Path.Combine(Config.GameDir, ".gfa", "tema-orig");
            int count = 0;
            foreach (string rel in ThemeManaged)
            {
                string game = Path.Combine(Config.GameDir, rel);
                string src = Path.Combine(themeDir, rel);
                string orig = Path.Combine(origDir, rel);
                try
                {
                    if (File.Exists(src))
                    {
                        // Already applied, so nothing is copied and the file is not counted.
                        if (SameFile(new FileInfo(src), new FileInfo(game))) continue;
                        // The game's file is saved only the first time any theme replaces it, so
                        // switching themes never overwrites the saved original with another
                        // theme's file.
                        if (!File.Exists(orig) && File.Exists(game))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(orig));
                            File.Copy(game, orig, false);
                        }
                        CopyKeepDate(src, game);
                        count++;
                    }
                    else if (!RootPaths.Contains(rel) && File.Exists(orig) && !SameFile(new FileInfo(orig), new FileInfo(game)))
                    {
                        // The active theme lacks this file, the path is not a root patch file that
                        // Run manages itself, and the game copy differs from the saved original,
                        // so the original is put back.
                        CopyKeepDate(orig, game);
                        count++;
                    }
                }
                catch (Exception)
                {
                    // Recorded as the game-relative path; the loop goes on with the other files.
                    LastFailures.Add(rel);
                }
            }
            // The summary is suppressed if LastFailures has any entry, including ones from Run or
            // another sync.
            if (count > 0 && LastFailures.Count == 0)
                Report(string.Format(L.T("Interface do jogo aplicada ({0} arquivos).", "Interfaz del juego aplicada ({0} archivos).", "Game interface applied ({0} files)."), count), 1.0);
        }

        static string LangFile { get { return Path.Combine(Config.GameDir, ".gfa", "lang.txt"); } }

        public static string Language
        {
            get
            {
                // Default "PT"; the file content is trimmed, uppercased and accepted only if it is
                // one of the Languages codes.
                if (language != null) return language;
                language = "PT";
                try
                {
                    string l = File.ReadAllText(LangFile).Trim().ToUpperInvariant();
                    if (Languages.Any(x => x[0] == l)) language = l;
                }
                catch { }
                return language;
            }
            set
            {
                // As with Theme, the value is stored without a catalog check.
                Directory.CreateDirectory(Path.GetDirectoryName(LangFile));
                File.WriteAllText(LangFile, value);
                language = value;
            }
        }

        // Copia data\Translate_<idioma> para data\Translate (os textos do jogo).
        public void SyncTranslation()
        {
            // Uses Language rather than LoadingLanguage, so FR reads its own translation folder.
            string srcDir = Path.Combine(Config.GameDir, "data", "Translate_" + Language);
            string dstDir = Path.Combine(Config.GameDir, "data", "Translate");
            // With no folder for the language, the current translation is left as it is.
            if (!Directory.Exists(srcDir)) return;
            Directory.CreateDirectory(dstDir);
            int count = 0;
            // Only top-level files are copied, and files already in Translate with no counterpart
            // in the source stay.
            foreach (string src in Directory.GetFiles(srcDir))
            {
                string dst = Path.Combine(dstDir, Path.GetFileName(src));
                try
                {
                    // Unlike the loading screens, equality here is decided by length and then a
                    // full SHA-256 of both files, so dates don't matter.
                    if (File.Exists(dst) && new FileInfo(dst).Length == new FileInfo(src).Length && Util.Sha256File(dst) == Util.Sha256File(src))
                        continue;
                    string tmp = dst + ".gfa-copy";
                    File.Copy(src, tmp, true);
                    ReplaceFile(tmp, dst);
                    count++;
                }
                catch (Exception)
                {
                    LastFailures.Add("data\\Translate\\" + Path.GetFileName(src));
                }
            }
            // A count of zero means every file already matched.
            if (count > 0 && LastFailures.Count == 0)
                Report(string.Format(L.T("Textos do jogo atualizados ({0} arquivos).", "Textos del juego actualizados ({0} archivos).", "Game texts updated ({0} files)."), count), 1.0);
        }

        // Idioma das telas de carregamento: ES, EN (também para FR) ou PT.
        public static string LoadingLanguage
        {
            get
            {
                // Spanish and English have their own screens; French uses English and every other
                // code falls back to Portuguese.
                if (Language == "ES") return "ES";
                if (Language == "EN" || Language == "FR") return "EN";
                return "PT";
            }
        }

        // Copia UI\loadingframe_<idioma> para UI\loadingframe.
        public void SyncLoadingScreens()
        {
            string srcDir = Path.Combine(Config.GameDir, "UI", "loadingframe_" + LoadingLanguage);
            string dstDir = Path.Combine(Config.GameDir, "UI", "loadingframe");
            if (!Directory.Exists(srcDir)) return;
            Directory.CreateDirectory(dstDir);
            // Only top-level .dds files are synced.
            foreach (string src in Directory.GetFiles(srcDir, "*.dds"))
            {
                string dst = Path.Combine(dstDir, Path.GetFileName(src));
                try
                {
                    var si = new FileInfo(src);
                    var di = new FileInfo(dst);
                    // Skips on equal length and write time, the same test SameFile applies.
                    if (di.Exists && di.Length == si.Length && di.LastWriteTimeUtc == si.LastWriteTimeUtc) continue;
                    string tmp = dst + ".gfa-copy";
                    File.Copy(src, tmp, true);
                    ReplaceFile(tmp, dst);
                    // Copying the source time over makes the skip at the start of the loop work on
                    // later calls.
                    File.SetLastWriteTimeUtc(dst, si.LastWriteTimeUtc);
                }
                catch (Exception)
                {
                    LastFailures.Add("UI\\loadingframe\\" + Path.GetFileName(src));
                }
            }
        }

        // Auto-atualização do launcher: manifest.json traz "launcher": {version, url, sha256}.
        // Só troca se a versão do servidor for maior que 1.0.40 e o endereço for do host oficial.
        public async Task<bool> SelfUpdate(object manifest)
        {
            // Dotted keys read nested values of the "launcher" object.
            string mv = Json.Str(manifest, "launcher.version");
            string url = Json.Str(manifest, "launcher.url");
            string msha = Json.Str(manifest, "launcher.sha256").ToLowerInvariant();
            // A manifest without a version or a URL means no self-update.
            if (string.IsNullOrEmpty(mv) || string.IsNullOrEmpty(url)) return false;

            Version mine, baseVer;
            // Version compares numbers part by part: "1.0.41" proceeds, while "1.0.40" and "1.0.9"
            // stop. A single number like "2" fails to parse and stops too.
            if (!Version.TryParse(mv, out mine) || !Version.TryParse("1.0.40", out baseVer)) return false;
            if (mine <= baseVer) return false;                            // servidor não está mais novo
            // Only URLs starting with this fixed HTTPS prefix are accepted.
            if (!url.StartsWith("https://launcher-host.example/")) return false;     // o manifesto não escolhe o host

            Report(L.T("Atualizando o launcher para a versão ", "Actualizando el launcher a la versión ", "Updating the launcher to version ") + mv + "...", 0);
            string me = Application.ExecutablePath;
            string tmp = me + ".new";
            // The fraction is 0 whenever the total size is not known.
            await Net.DownloadFile(url, tmp, delegate(long d, long t) { Report(L.T("Atualizando o launcher...", "Actualizando el launcher...", "Updating the launcher..."), t > 0 ? (double)d / (double)t : 0); });
            // On a hash mismatch the download is deleted and the current executable stays in use.
            if (Util.Sha256File(tmp) != msha) { File.Delete(tmp); return false; }   // asset corrompido: fica na versão atual

            string old = me + ".old";
            // Clears the backup from an earlier update; a locked backup is ignored here, and the
            // move below would then throw.
            try { if (File.Exists(old)) File.Delete(old); } catch { }
            // Renaming frees the executable's path for the new file while the process keeps
            // running.
            File.Move(me, old);               // renomear o próprio exe em execução é permitido
            try { File.Move(tmp, me); }
            catch { File.Move(old, me); throw; }   // falhou na troca: restaura o que estava

            var psi = new ProcessStartInfo(me, "--after-update");
            psi.WorkingDirectory = Path.GetDirectoryName(me);
            // The new executable starts with "--after-update"; this method does not end the
            // current process, so it returns true and the caller must exit.
            Process.Start(psi);
            return true;
        }
    }

}
