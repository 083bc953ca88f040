using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using DiscordRPC;

namespace RallaLio
{
    // Rich presence do Discord: mostra que o jogador está no jogo, e desde quando, enquanto o jogo roda.
    public static class Presence
    {
        // Aplicativo do launcher no Discord (a arte "logo" é dele).
        const string AppId = "1180000000000000000";

        /// <summary>
        /// Presence is on unless this marker file exists, the same way as the ping overlay.
        /// </summary>
        static string DisabledFile { get { return Path.Combine(Config.GameDir, ".gfa", "nodiscord.txt"); } }
        public static bool Enabled
        {
            get { return !File.Exists(DisabledFile); }
            set { try { if (value) File.Delete(DisabledFile); else { Directory.CreateDirectory(Path.GetDirectoryName(DisabledFile)); File.WriteAllText(DisabledFile, "1"); } } catch { } }
        }

        // a second instance runs as the presence child ("--presence <pid>") while the game runs
        public static void StartFor(Process game)
        {
            if (!Enabled || game == null) return;
            try { Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--presence " + game.Id) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Config.GameDir }); }
            catch { }
        }

        public static void Run(int gamePid)
        {
            Process game;
            try { game = Process.GetProcessById(gamePid); } catch { return; }
            DateTime start;
            try { start = game.StartTime.ToUniversalTime(); } catch { start = DateTime.UtcNow; }
            using (var client = new DiscordRpcClient(AppId))
            {
                client.Initialize();
                client.SetPresence(new RichPresence
                {
                    Details = L.T("No jogo", "En el juego", "In game"),
                    State = L.T("Jogando agora", "Jugando ahora", "Playing now"),
                    Timestamps = new Timestamps(start),
                    Assets = new Assets { LargeImageKey = "logo" }
                });
                // Polled: under Mono, waiting on a process that is not a child returns at once.
                while (!game.HasExited) System.Threading.Thread.Sleep(2000);
                client.ClearPresence();
            }
        }
    }
}
