/*
 * Runs the launcher's networked and process-watching parts against the programs under the
 * repository's stubs folder. The Updater runs against the portal's patch folder, the Guard's
 * rules, reports, module scans and in-game block against the portal, Presence against the Discord
 * stub's activity log, and self-update and the ping overlay as separate mono processes. Tests that
 * need a running game copy GameStub into the game folder through StartGame and end it with Kill in
 * a finally block. Results are read from the stubs' logs starting at the length recorded before
 * the action. Static settings and stored sessions that a test changes are put back in finally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace RallaLio.Tests
{
    // Update, guard, self-update and presence against the stand-ins.
    public class StandInTests : GameDirTest
    {
        /// <summary>
        /// The folder the portal serves the game patch from. SameAsPatch compares a file there byte
        /// for byte with its copy in the game folder, and inGame lets a theme file be checked at
        /// the place it is copied to.
        /// </summary>
        static readonly string Patch = Path.Combine(Repo, "stubs", "portal", "data", "patch");

        static void SameAsPatch(string rel, string inGame = null)
        {
            Assert.Equal(File.ReadAllBytes(Path.Combine(Patch, rel)), File.ReadAllBytes(G(inGame ?? rel)));
        }

        [Fact]
        public async Task GameUpdateDownloadsChecksAndRemoves()
        {
            Write(G("data", "old_file.txt"), "listed in remove.txt");
            var u = new Updater();
            // Run fetches the patch, checks the files, and deletes data/old_file.txt. It fetches
            // only the PT language files and the default theme.
            await u.Run(CancellationToken.None);
            Assert.Empty(u.LastFailures);
            foreach (string rel in new[] { "data/info.txt", "UI/readme.txt", "data/Translate_PT/strings.txt", "UI/loadingframe_PT/load.dds" })
                SameAsPatch(rel);
            Assert.False(Directory.Exists(G("UI", "loadingframe_EN")));   // other languages' files stay out
            Assert.False(Directory.Exists(G("UI_temas")));                // and so do other themes'
            Assert.False(File.Exists(G("data", "old_file.txt")));
            // .gfa/files.txt keeps one line per installed file: the path with backslashes, the
            // size (130 here), then further fields.
            Assert.Contains(@"data\info.txt|130|", File.ReadAllText(G(".gfa", "files.txt")));

            // A file changed by hand, even at the same size, comes back.
            byte[] b = File.ReadAllBytes(G("data", "info.txt"));
            // Flipping one bit keeps the size the same. Because the next Run still restores the
            // file, the check looks at content, not only length.
            b[0] ^= 1;
            File.WriteAllBytes(G("data", "info.txt"), b);
            await u.Run(CancellationToken.None);
            Assert.Empty(u.LastFailures);
            SameAsPatch("data/info.txt");
        }

        [Fact]
        public async Task ThemeReplacesGameFilesAndGivesThemBack()
        {
            Write(G("UI", "x.dds"), "the game's own file");
            var u = new Updater();
            try
            {
                // With the dark theme, Run fetches UI_temas/dark. ApplyTheme copies its UI/x.dds
                // over the game's file after saving the original in .gfa/tema-orig, and writes no
                // tema.txt in the game folder.
                Updater.Theme = "dark";
                await u.Run(CancellationToken.None);
                u.ApplyTheme();
                SameAsPatch("UI_temas/dark/UI/x.dds", "UI/x.dds");
                Assert.False(File.Exists(G("tema.txt")));
                Assert.Equal("the game's own file", File.ReadAllText(G(".gfa", "tema-orig", "UI", "x.dds")));

                Updater.Theme = "armageddon";
                // Going back to armageddon copies the saved original back into UI.
                await u.Run(CancellationToken.None);
                u.ApplyTheme();
                Assert.Equal("the game's own file", File.ReadAllText(G("UI", "x.dds")));
            }
            finally { Updater.Theme = "armageddon"; }
            Assert.Empty(u.LastFailures);
        }

        [Fact]
        public void GuardRulesAndReports()
        {
            string token = Json.Str(SignIn("jogador").Data, "token");
            // With a valid token the portal's rules come back: three patterns, a hash list and a
            // 15-second interval.
            GuardRules rules = Guard.Fetch(token);
            Assert.Equal(new[] { "stub-forbidden-tool", "stubhack", "demo injector" }, rules.Patterns);
            Assert.Contains(new string('0', 64), rules.Hashes);
            Assert.Equal(15, rules.Interval);
            // Without a session, or when the server refuses it, the built-in patterns apply.
            Assert.Contains("cheat engine", Guard.Fetch(null).Patterns);
            Assert.Equal(Guard.Fetch(null).Patterns, Guard.Fetch("bogus").Patterns);

            string log = Path.Combine(PortalState, "reports.log"), mark = Guid.NewGuid().ToString("N");
            long from = Length(log);
            // The 2032-character detail is cut to 1400 characters: the 32-character mark plus 1368
            // x's end the logged line.
            Assert.True(Guard.Report(token, "guard_warn", mark + new string('x', 2000)));
            string line = LogSince(log, from).Single(l => l.Contains(mark));
            Assert.Contains(" kind=guard_warn login=jogador ", line);
            Assert.EndsWith(" detail=" + mark + new string('x', 1400 - mark.Length), line);
        }

        [Fact]
        public void GuardScanFindsAForbiddenModuleInTheGame()
        {
            Process game = StartGame();
            try
            {
                // Polls the game's module list until the WinForms assembly has loaded.
                Func<ProcessModule> forms = () => { game.Refresh(); return game.Modules.Cast<ProcessModule>().FirstOrDefault(m => m.ModuleName == "System.Windows.Forms.dll"); };
                Assert.True(WaitFor(() => forms() != null, 30));
                // The scan goes by the module's file, which Mono gives as the runtime's own for
                // every module (mono-sgen); on Windows it is System.Windows.Forms.dll itself.
                string file = Path.GetFileName(forms().FileName);
                // A pattern equal to that file name in lower case gives a strong dll finding that
                // blocks. A pattern that matches nothing gives no strong or blocking finding.
                var hit = Guard.Scan(new GuardRules { Patterns = { file.ToLowerInvariant() } }, game).Single(f => f.Strong && f.Kind == "dll");
                Assert.True(hit.Block);
                Assert.Equal("dll", hit.Kind);
                Assert.Equal(file, hit.Name);
                Assert.DoesNotContain(Guard.Scan(new GuardRules { Patterns = { "stub-forbidden-tool" } }, game), f => f.Strong || f.Block);
            }
            finally { Kill(game); }
        }

        [Fact]
        public void PresenceShowsTheGameWhileItRuns()
        {
            string log = Path.Combine(Repo, "stubs", "discord", "state", "activity.log");
            long from = Length(log);
            Process game = StartGame();
            Exception failed = null;
            // Presence.Run keeps going until the game exits, so it runs on its own thread, and any
            // exception is kept to be asserted after the join.
            var run = new Thread(() => { try { Presence.Run(game.Id); } catch (Exception e) { failed = e; } });
            run.Start();
            try
            {
                // The activity lines carry this test process's pid, which tells them apart from
                // older lines.
                string me = " pid=" + Process.GetCurrentProcess().Id + " ";
                Assert.True(WaitFor(() => LogSince(log, from).Any(l => l.Contains(me)), 30), "no activity");
                string line = LogSince(log, from).First(l => l.Contains(me));
                Assert.Contains("\"details\":\"No jogo\"", line);
                Assert.Contains("\"state\":\"Jogando agora\"", line);
                long start = long.Parse(Regex.Match(line, "\"timestamps\":\\{\"start\":(\\d+)").Groups[1].Value);
                // The start timestamp is in Unix milliseconds and has to fall within the last two
                // minutes.
                Assert.InRange(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - start, 0, 120000);
            }
            finally { Kill(game); }
            // After the game is killed, Run has to return within 30 seconds.
            Assert.True(run.Join(30000), "still running after the game exited");
            Assert.Null(failed);
        }

        [Fact]
        public void SelfUpdateSwapsAndRestartsTheLauncher()
        {
            string dir = Path.Combine(Path.GetTempPath(), "rallalio-selfupdate-" + Guid.NewGuid().ToString("N"));
            string offer = Path.Combine(PortalState, "launcher"), exe = Path.Combine(dir, "RallaLio.exe");
            Directory.CreateDirectory(dir);
            foreach (string f in Directory.GetFiles(Path.Combine(Repo, "src", "bin", "Debug", "net48")))
                File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
            File.Copy(GameStub, Path.Combine(dir, "GrandFantasia.exe"));
            File.WriteAllText(Path.Combine(dir, "connect.ini"), "[Server]\r\nIP=127.0.0.1\r\nPort=6543\r\n");
            Directory.CreateDirectory(offer);
            // The offered launcher is the game program, at version 1.0.41 (one above the 1.0.40
            // the crash test sees), so the restart can be seen through main.log.
            File.Copy(GameStub, Path.Combine(offer, "RallaLio.exe"), true);
            File.WriteAllText(Path.Combine(offer, "version.txt"), "1.0.41");
            var psi = new ProcessStartInfo("mono", "RallaLio.exe") { WorkingDirectory = dir, UseShellExecute = false };
            // MONO_IOMAP=all has mono map Windows-style paths to files regardless of case and
            // separators.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process launcher = Process.Start(psi);
            try
            {
                // The game stand-in, now in the launcher's place, logs the arguments it got.
                Assert.True(WaitFor(() => File.Exists(Path.Combine(dir, "main.log")), 120), "no restart");
                // The program now in the launcher's place was started with --after-update.
                Assert.EndsWith(" --after-update", File.ReadAllText(Path.Combine(dir, "main.log")).Trim());
                // RallaLio.exe now has the offered file's hash, and the previous one is kept as
                // RallaLio.exe.old.
                Assert.Equal(Util.Sha256File(GameStub), Util.Sha256File(exe));
                Assert.True(File.Exists(exe + ".old"));
                Assert.True(launcher.WaitForExit(30000), "the old launcher kept running");
                Assert.True(File.Exists(Path.Combine(dir, "data", "info.txt")));   // the game was updated first
            }
            finally
            {
                // Removing the offer keeps later launcher runs from finding a newer version.
                Directory.Delete(offer, true);
                Kill(launcher);
                // The restarted copy is a child of the launcher: found by its folder.
                foreach (string p in Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(x => x.All(char.IsDigit)))
                {
                    try
                    {
                        // Finds the restarted copy by its command line in /proc. A process that
                        // exits while it is being read causes an IOException, which is skipped.
                        if (File.ReadAllText("/proc/" + p + "/cmdline").Contains(dir)) Kill(Process.GetProcessById(int.Parse(p)));
                    }
                    catch (IOException) { }
                }
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void GuardClosesTheGameWhenACheatRuns()
        {
            string token = Json.Str(SignIn("jogador").Data, "token"), session = PlaySession(token);
            // Stores the session with the password's MD5, as a signed-in launcher would have it.
            Util.SaveSession("jogador", token, Util.Md5("segredo123"));
            // A harmless native program under a name the guard's rules forbid.
            string dir = Path.Combine(Path.GetTempPath(), "rallalio-guard-" + Guid.NewGuid().ToString("N")), cheat = Path.Combine(dir, "stubhack");
            Directory.CreateDirectory(dir);
            // /bin/sleep under the name stubhack, which is one of the portal's patterns. It sleeps
            // 120 seconds.
            File.Copy("/bin/sleep", cheat);
            string reports = Path.Combine(PortalState, "reports.log"), portal = Path.Combine(PortalState, "portal.log");
            long fromReports = Length(reports), fromPortal = Length(portal);
            // Guard.Run is started on FormHost's UI thread through BeginInvoke, so the test thread
            // stays free to poll for the alert.
            Process game = StartGame(), hack = Process.Start(new ProcessStartInfo(cheat, "120") { UseShellExecute = false });
            // On the tests' UI thread: under Mono a window on another thread breaks the later ones.
            IAsyncResult run = FormHost.Pump().BeginInvoke(new Action(() => Guard.Run(game.Id, session)));
            try
            {
                Form alert = null;
                // Polls Application.OpenForms until a GuardAlert window opens, for up to 60
                // seconds.
                Assert.True(WaitFor(() => (alert = Application.OpenForms.OfType<GuardAlert>().FirstOrDefault()) != null, 60), "no cheat alert");
                Assert.Equal("TRAPAÇA DETECTADA", (string)alert.Invoke(new Func<string>(() => alert.Text)));
                // By the time the alert shows, the game has been closed and a guard_block report
                // naming stubhack has been logged for the login.
                Assert.True(game.HasExited);
                string line = LogSince(reports, fromReports).Single(l => l.Contains(" kind=guard_block "));
                Assert.Contains(" login=jogador ", line);
                Assert.Contains("stubhack", line);
                // Closing the alert lets Guard.Run return. The wait below fails if it does not.
                alert.Invoke(new Action(alert.Close));
                Assert.True(run.AsyncWaitHandle.WaitOne(30000), "the guard kept running");
                // The closing heartbeat ends the play session.
                Assert.True(LogSince(portal, fromPortal).Count(l => l.EndsWith(" POST launcher.example/api/launcher/alive 200")) >= 2);
                // The play session opened by PlaySession is gone from the portal's state.json.
                var sessions = (IDictionary<string, object>)Json.Get(Json.Parse(File.ReadAllText(Path.Combine(PortalState, "state.json"))), "Sessions");
                Assert.False(sessions.ContainsKey(session));
            }
            finally
            {
                // Kill skips processes that already exited. The stored session is cleared so other
                // tests start signed out.
                Kill(hack);
                Kill(game);
                Util.ClearSession();
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void GuardDiagnosisWritesTheRulesAndTheManifest()
        {
            string file = Path.GetTempFileName();
            Util.SaveSession("jogador", Json.Str(SignIn("jogador").Data, "token"), "");
            try
            {
                // The first line sums up the fetched rules: 3 patterns, 1 hash, and the policy for
                // unknown DLLs.
                Guard.Diagnose(file);
                string[] lines = File.ReadAllLines(file);
                Assert.Equal("regras: 3 trechos, 1 hashes, dll desconhecida=avisa", lines[0]);
                // The stand-in's patch has no .dll or .exe to compare.
                Assert.Contains("manifesto: sem", lines);
            }
            finally
            {
                Util.ClearSession();
                File.Delete(file);
            }
        }

        [Fact]
        public void PingOverlayLeavesWithTheGame()
        {
            Process game = StartGame();
            // The launcher started as the ping overlay for the game's pid.
            var psi = new ProcessStartInfo("mono", Util.Quote(Path.Combine(Repo, "src", "bin", "Debug", "net48", "RallaLio.exe")) + " --ping " + game.Id) { UseShellExecute = false };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process overlay = Process.Start(psi);
            try
            {
                // The overlay has to still be running 5 seconds in, then exit with code 0 within
                // 15 seconds of the game being killed.
                Assert.False(overlay.WaitForExit(5000), "the overlay left while the game runs");
                Kill(game);
                Assert.True(overlay.WaitForExit(15000), "the overlay stayed after the game exited");
                Assert.Equal(0, overlay.ExitCode);
            }
            finally
            {
                // Both calls are harmless after an exit, since Kill checks HasExited and ignores
                // InvalidOperationException.
                Kill(overlay);
                Kill(game);
            }
        }
    }
}
