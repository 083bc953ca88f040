using System;
using System.Diagnostics;
using System.Threading;

namespace RallaLio
{
    // Vigia de travamento: avisa uma vez quando a janela do jogo para de responder.
    public static class Hang
    {
        /// <summary>
        /// Watches the game on a background thread until it exits. Once its main window has not
        /// responded for the given seconds in a row, one report goes out and the watch ends. A
        /// game without a main window (still opening, or a system that does not tell) never
        /// counts as hung.
        /// </summary>
        public static void Watch(Process game, string token, int seconds)
        {
            var t = new Thread(() =>
            {
                DateTime since = DateTime.MinValue;
                try
                {
                    // Polled: under Mono, waiting on a process that is not a child returns at once.
                    while (!game.HasExited)
                    {
                        Thread.Sleep(2000);
                        game.Refresh();
                        if (game.MainWindowHandle == IntPtr.Zero || game.Responding) { since = DateTime.MinValue; continue; }
                        if (since == DateTime.MinValue) since = DateTime.UtcNow;
                        else if ((DateTime.UtcNow - since).TotalSeconds >= seconds)
                        {
                            Guard.Report(token, "hang", "janela do jogo sem responder há " + (int)(DateTime.UtcNow - since).TotalSeconds + "s");
                            return;
                        }
                    }
                }
                catch { }
            }) { IsBackground = true };
            t.Start();
        }
    }
}
