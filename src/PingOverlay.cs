/*
 * Runs a borderless overlay in a second instance of this executable, showing the measured
 * round-trip time to the game server next to the game window. StartFor launches that instance with
 * the game's process id, and Run opens the form for that game. After that, two loops share the
 * form. A background thread pings the server and stores the result in a volatile field, while a
 * 200 ms UI timer re-anchors the form to the game window, rescales it and closes it when the game
 * exits. Painting reads the stored result to choose colour and text, and a marker file under the
 * game directory switches the feature off.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace RallaLio
{
    // Small window that follows the game window's client area top-right corner and
    // shows the round-trip time to the game server.
    public class PingOverlay : Form
    {
        const int RadarWidth = 165;
        const int GWLP_HWNDPARENT = -8;

        /// <summary>
        /// While this file exists the overlay is off; only its presence matters, never its content.
        /// </summary>
        static string DisabledFile { get { return Path.Combine(Config.GameDir, ".gfa", "noping.txt"); } }
        public static bool ShowPing
        {
            get { return !File.Exists(DisabledFile); }
            set
            {
                // Any I/O failure is swallowed, so the setting can silently stay as it was.
                try
                {
                    if (value) { if (File.Exists(DisabledFile)) File.Delete(DisabledFile); }
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(DisabledFile));
                        File.WriteAllText(DisabledFile, "1");
                    }
                }
                catch { }
            }
        }

        // called right after the game starts: a second instance runs as a ping child and
        // owns a window pinned over the game's top-right corner.
        public static void StartFor(Process game)
        {
            // Nothing is launched when the overlay is disabled or there is no game process, and
            // launch failures are swallowed here so starting the game goes on.
            if (!ShowPing || game == null) return;
            try
            {
                // The child gets the game's process id after a --ping argument; no shell and
                // CreateNoWindow keep a console from opening.
                var psi = new ProcessStartInfo(Application.ExecutablePath, "--ping " + game.Id);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WorkingDirectory = Config.GameDir;
                Process.Start(psi);
            }
            catch { }
        }

        public static void Run(int gamePid)
        {
            // Declaring DPI awareness makes GetClientRect and ClientToScreen report physical
            // pixels; a failing call is ignored.
            try { SetProcessDPIAware(); } catch { }
            Process game;
            // If the game has already exited, the process ends without showing a window.
            try { game = Process.GetProcessById(gamePid); } catch { return; }
            Application.EnableVisualStyles();
            Application.Run(new PingOverlay(game));
        }

        /// <summary>
        /// Written by the ping thread and read by OnPaint on the UI thread, hence volatile.
        /// </summary>
        volatile int ping = -2;       // -2 unknown, -1 timeout, >= 0 ms

        readonly System.Windows.Forms.Timer follow = new System.Windows.Forms.Timer { Interval = 200 };
        readonly Process game;
        readonly Font font = new System.Drawing.Font("Segoe UI Semibold", 9f, FontStyle.Regular, GraphicsUnit.Point);
        /// <summary>
        /// The game window currently owning the overlay; when it changes, Follow re-owns and
        /// rescales.
        /// </summary>
        IntPtr owner = IntPtr.Zero;
        float scale = 1f;

        PingOverlay(Process game)
        {
            this.game = game;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(24, 14, 12);
            Opacity = 0.85;
            Size = new Size(84, 20);
            // Parked off-screen until the first Follow tick places it.
            Location = new Point(-2000, -2000);
            DoubleBuffered = true;

            follow.Tick += (s, e) => Follow();
            follow.Start();

            // A background thread does not keep the process alive once the message loop ends.
            var t = new Thread(PingLoop) { IsBackground = true };
            t.Start();
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams p = base.CreateParams;
                p.ExStyle |= 0x08000000 | 0x00080000 | 0x00000080 | 0x00000020;   // noactivate | layered | toolwindow | transparent
                return p;
            }
        }

        /// <summary>
        /// Showing the overlay must not take focus away from the game.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        // the first IPv4 address in connect.ini, otherwise the launcher's server host
        static string ServerHost()
        {
            try
            {
                // Matches four dot-separated groups of one to three digits, without range checks;
                // a missing or unreadable file falls through to the fallback host.
                Match m = Regex.Match(File.ReadAllText(Path.Combine(Config.GameDir, "connect.ini")),
                    @"\b(\d{1,3}(?:\.\d{1,3}){3})\b");
                if (m.Success) return m.Groups[1].Value;
            }
            catch { }
            return new Uri("https://game-portal.example").Host;
        }

        void PingLoop()
        {
            // The host is resolved once, so later edits to connect.ini are not picked up.
            string host = ServerHost();
            using (var p = new Ping())
            {
                while (true)
                {
                    try
                    {
                        // A 1500 ms timeout plus the 2000 ms sleep gives one sample roughly every
                        // 2 to 3.5 seconds; a non-success status or an exception is stored as -1.
                        PingReply r = p.Send(host, 1500);
                        ping = r.Status == IPStatus.Success ? (int)r.RoundtripTime : -1;
                    }
                    catch { ping = -1; }
                    // BeginInvoke throws until the window exists and once the form is disposed; only
                    // the latter ends the thread.
                    try { BeginInvoke((Action)Invalidate); } catch { if (IsDisposed) return; }
                    Thread.Sleep(2000);
                }
            }
        }

        // keep the overlay left of the radar at the game window's client top-right corner,
        // scaled by the game window's DPI scale, and hide it while the game is minimized.
        void Follow()
        {
            // Closing the only form ends Application.Run and with it this process.
            if (game.HasExited) { Close(); return; }
            // Refresh drops the cached process data so MainWindowHandle reflects the game's
            // current main window.
            game.Refresh();
            IntPtr hwnd = game.MainWindowHandle;
            // Checked on every tick, so the overlay reappears on its own once the game window is
            // restored.
            if (hwnd == IntPtr.Zero || IsIconic(hwnd) || !IsWindowVisible(hwnd))
            {
                if (Visible) Hide();
                return;
            }
            if (hwnd != owner)
            {
                owner = hwnd;
                // Making the game window the owner keeps the overlay above it in z-order and
                // minimizes it along with it.
                SetWindowLong(Handle, GWLP_HWNDPARENT, hwnd);
                scale = GameScale(hwnd);
                Size = new Size((int)(84 * scale), (int)(20 * scale));
            }
            RECT rc;
            // If the client rectangle cannot be read, the overlay keeps its last position.
            if (!GetClientRect(hwnd, out rc)) return;
            POINT pt = new POINT { X = rc.Right, Y = 0 };
            ClientToScreen(hwnd, ref pt);
            // Example at scale 1.5 with the client's right edge at screen x 1920 and top at y 30:
            // width 126, x = 1920 - 256 - 126 = 1538, y = 30 + 9 = 39.
            var pos = new Point(pt.X - (int)(171f * scale) - Width, pt.Y + (int)(6f * scale));
            if (Location != pos) Location = pos;
            if (!Visible) Show();
        }

        /// <summary>
        /// Only a DPI-unaware game window gets a factor from the system DPI, e.g. 144 dpi gives
        /// 1.5, never below 1; aware windows and any failure give 1.
        /// </summary>
        static float GameScale(IntPtr hwnd)
        {
            try
            {
                IntPtr ctx = GetWindowDpiAwarenessContext(hwnd);
                if (GetAwarenessFromDpiAwarenessContext(ctx) == 0)   // DPI_AWARENESS_UNAWARE: bitmap-scaled
                using (Graphics gg = Graphics.FromHwnd(IntPtr.Zero))
                    return Math.Max(1f, gg.DpiX / 96f);
            }
            catch { }
            return 1f;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics gg = e.Graphics;
            gg.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            using (var border = new Pen(Color.FromArgb(150, 110, 60)))
                gg.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
            // Read once, so colour and text agree even if the ping thread updates the field
            // mid-paint.
            int p = ping;
            // Under 80 ms is green, under 150 yellow, otherwise red; unknown and timeout share a
            // neutral grey.
            Color c = p < 0 ? Color.FromArgb(200, 190, 175)
                : p < 80 ? Color.FromArgb(110, 220, 120)
                : p < 150 ? Color.FromArgb(240, 200, 80)
                : Color.FromArgb(240, 90, 80);
            // -2 shows "Ping ...", -1 shows "Ping --", 42 shows "Ping 42 ms".
            string txt = "Ping " + (p == -2 ? "..." : p < 0 ? "--" : p + " ms");
            // A scaled font is created per paint only when scale is not 1; a null f is allowed in
            // using, and the base font is drawn instead.
            using (Font f = scale == 1f ? null : new Font(font.FontFamily, font.Size * scale, font.Style, font.Unit))
            using (var b = new SolidBrush(c))
            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                gg.DrawString(txt, f ?? font, b, new RectangleF(0, 0, Width, Height), sf);
        }

        /// <summary>
        /// Sequential layout matches the Win32 POINT and RECT structures passed to the user32
        /// calls.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct POINT { public int X, Y; }

        [StructLayout(LayoutKind.Sequential)]
        struct RECT { public int Left, Top, Right, Bottom; }

        [DllImport("user32.dll")]
        static extern bool GetClientRect(IntPtr hWnd, out RECT rc);

        [DllImport("user32.dll")]
        static extern bool ClientToScreen(IntPtr hWnd, ref POINT pt);

        [DllImport("user32.dll")]
        static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        static extern IntPtr SetWindowLong(IntPtr hWnd, int index, IntPtr value);

        [DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();

        [DllImport("user32.dll")]
        static extern IntPtr GetWindowDpiAwarenessContext(IntPtr hWnd);

        [DllImport("user32.dll")]
        static extern int GetAwarenessFromDpiAwarenessContext(IntPtr ctx);
    }
}
