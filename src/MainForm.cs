/*
 * Runs the game launcher's borderless main window: painted header art and a server status pill, a
 * left navigation column, a scrolling central panel rebuilt for each tab, a side card with
 * countdowns, and a footer with the progress bar, status line and play button. On first show,
 * Start loads the saved session, fetches the portal's home data and runs the updater. UpdatePlay
 * enables play only after an update with no failures, with a login token and with no game running.
 * The home object feeds the painting, the side card and the news, rank and war tabs; a 60-second
 * timer reloads it and a 1-second timer runs the countdown actions that the side card and the
 * current tab register. Play runs checks on worker threads, asks the server for a play session,
 * then starts the game process and hands it to watchers, while callbacks from other threads reach
 * the controls through BeginInvoke.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RallaLio
{
    /// <summary>
    /// Owns all launcher state. Each tab is rebuilt from scratch into the content panel by
    /// ShowView, and the side card is rebuilt by BuildSide, so neither keeps controls between
    /// rebuilds.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Client size of the window; OnPaint also uses W so that the background and header art
        /// span the full width.
        /// </summary>
        const int W = 1080, H = 680;
        /// <summary>
        /// Loaded once in the constructor and drawn on every paint; logo's width and height also
        /// set the scaled logo size.
        /// </summary>
        readonly Image header, logo, bg;
        readonly Panel content;            // área central (vitrine / formulários)
        readonly Card side;                // card lateral fixo (cronômetro / retrospecto)
        /// <summary>
        /// Set from updater progress callbacks and reset to 0 when an update throws.
        /// </summary>
        readonly GoldProgress progress;
        readonly Label status;
        readonly FancyButton play = new FancyButton();
        /// <summary>
        /// Navigation buttons; each Tag holds its view key, which ShowView reads to mark the
        /// selected one and RefreshTexts reads to translate the label again.
        /// </summary>
        readonly System.Collections.Generic.List<FancyButton> nav = new System.Collections.Generic.List<FancyButton>();
        /// <summary>
        /// tick fires every second to drive the countdowns; refresh fires every minute to reload
        /// the home data.
        /// </summary>
        readonly System.Windows.Forms.Timer tick = new System.Windows.Forms.Timer { Interval = 1000 }, refresh = new System.Windows.Forms.Timer { Interval = 60000 };
        readonly Updater updater = new Updater();
        /// <summary>
        /// Countdown actions for the side card; BuildSide clears and refills this list whenever it
        /// rebuilds the card.
        /// </summary>
        readonly System.Collections.Generic.List<Action> sideTicks = new System.Collections.Generic.List<Action>();
        /// <summary>
        /// Countdown actions for the current tab; ShowView clears it before building a tab, because
        /// the old actions point at controls that are being disposed.
        /// </summary>
        readonly System.Collections.Generic.List<Action> viewTicks = new System.Collections.Generic.List<Action>();
        /// <summary>
        /// Parsed home data from the portal; null until the first response with status 200, and a
        /// later failed request leaves the previous value in place.
        /// </summary>
        object home;
        /// <summary>
        /// A null token means signed out; gamePassword is the hash that Play passes to the game on
        /// its command line.
        /// </summary>
        string token, username, gamePassword;
        object account;
        /// <summary>
        /// updated is true only after the last RunUpdate ended with no failures; updating blocks a
        /// second run from starting while one is active.
        /// </summary>
        bool updated, updating;
        /// <summary>
        /// Current tab key; LoadHome rebuilds the panel only when this is news, rank or war.
        /// </summary>
        string view = "news";
        /// <summary>
        /// Static and keyed by URL, so an avatar downloaded for one tab is reused when that URL
        /// shows up again in another tab or after a rebuild.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, Image> avatarCache = new System.Collections.Generic.Dictionary<string, Image>();
        /// <summary>
        /// Selects which rankings list ShowRank reads; it survives tab switches, so the last chosen
        /// ranking shows again.
        /// </summary>
        string rankKind = "nivel";
        /// <summary>
        /// Null until the first launch; UpdatePlay and the play button text test HasExited on it.
        /// </summary>
        Process game;
        /// <summary>
        /// Client point where the drag in the top strip started; MouseMove offsets the window by
        /// the pointer's movement away from it.
        /// </summary>
        Point dragStart;
        readonly System.Collections.Generic.List<FancyButton> linkButtons = new System.Collections.Generic.List<FancyButton>();
        FancyButton indica;
        /// <summary>
        /// Set when RunUpdate is called while a run is active; the active run's finally block then
        /// starts one more run.
        /// </summary>
        bool rerunPending;
        /// <summary>
        /// Every Show method resets this to 0 before laying out its tab, and Lbl, Heading and the
        /// field helpers advance it as they add controls.
        /// </summary>
        int cy; // cursor vertical dos painéis

        public MainForm()
        {
            Text = "GF Armageddon";
            // With no system border, dragging and the close and minimize buttons are done by this
            // form itself.
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(W, H);
            DoubleBuffered = true;
            BackColor = Theme.Bg;
            // A missing or unreadable icon resource is ignored and the default icon stays.
            try { Icon = new Icon(new MemoryStream(Theme.Res("icon.ico"))); } catch { }
            header = Theme.Img("header.jpg");
            logo = Theme.Img("logo.png");
            bg = Theme.Img("bg.jpg");

            // Only presses in the top 150 pixels start a drag, so clicks on the panels below never
            // move the window.
            MouseDown += (s, e) => { if (e.Y < 150) dragStart = e.Location; };
            // Adding the pointer's offset from dragStart keeps the grabbed client point under the
            // cursor: a move of 5 pixels right moves the window 5 pixels right.
            MouseMove += (s, e) => { if (e.Button == MouseButtons.Left && e.Y < 150) Location = new Point(Location.X + e.X - dragStart.X, Location.Y + e.Y - dragStart.Y); };
            // The window buttons and navigation are placed straight on the form, outside the
            // content panel that tab switches clear.
            AddWindowButtons();
            AddNav();

            // Painéis alinhados com a arte: área central 214→814, card lateral 830→1064, eixo y 178→582
            content = new Panel();
            // Bounds match the parchment area that OnPaint draws, so the panel sits inside the
            // art.
            content.SetBounds(214, 178, 600, 404);
            // Tall tabs such as settings or a long news list scroll inside the panel instead of
            // growing it.
            content.AutoScroll = true;
            content.BackColor = Theme.Parch1;
            Controls.Add(content);
            // The side card has an empty title; BuildSide fills it with its own labels and boxes.
            side = new Card("");
            side.SetBounds(830, 178, 234, 404);
            Controls.Add(side);

            // Barra de progresso e status no rodapé.
            progress = new GoldProgress();
            progress.SetBounds(214, 612, 600, 18);
            Controls.Add(progress);
            status = new Label();
            status.SetBounds(214, 592, 600, 18);
            status.ForeColor = Theme.Cream;
            status.BackColor = Color.Transparent;
            status.Font = Theme.Body(9f);
            // Placeholder text until the updater or a check writes progress here.
            status.Text = L.T("Iniciando...", "Iniciando...", "Starting...");
            Controls.Add(status);
            // The test-channel suffix appears only when the config marks the test channel.
            var version = new Label { Text = "Launcher v1.0.40" + (Config.TestChannel ? "  (CANAL DE TESTE)" : ""), ForeColor = Color.FromArgb(150, 130, 110),
                BackColor = Color.Transparent, Font = Theme.Body(8f), AutoSize = true, Location = new Point(214, 640) };
            Controls.Add(version);

            // Botão JOGAR à direita da barra.
            play.SetBounds(830, 592, 234, 62);
            play.Text = L.T("JOGAR", "JUGAR", "PLAY");
            play.FontSize = 20f;
            // Stays disabled until UpdatePlay finds a finished update and a token.
            play.Enabled = false;
            // The handler awaits Play, so the click handler itself returns while the checks and
            // the launch continue.
            play.Click += async (s, e) => await Play();
            Controls.Add(play);

            // The updater may report from a worker thread, so the status text and progress value
            // are set on the UI thread through BeginInvoke.
            updater.Progress += (t, p) => BeginInvoke(new Action(() => { status.Text = t; progress.Value = p; }));
            // Side actions run before view actions, and the combined list is copied to an array so
            // the loop walks a fixed snapshot.
            tick.Tick += (s, e) => { foreach (var a in sideTicks.Concat(viewTicks).ToArray()) a(); };
            // Each minute the home data is fetched again, which repaints the header pill and
            // rebuilds the data tabs.
            refresh.Tick += async (s, e) => await LoadHome();
            // Start waits for the first Shown event, so the window is visible before the network
            // calls and the dialogs it opens.
            Shown += async (s, e) => await Start();
        }

        /// <summary>
        /// Draws from back to front: background parchment, dark veil, header, fades, logo, server
        /// pill, then the wooden plaques behind the navigation and the user name.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            // Turns on the shared high-quality settings before any drawing.
            var g = e.Graphics; Theme.Hq(g);
            // Pergaminho dobrado entre os painéis (desce do cabeçalho até o rodapé).
            g.DrawImage(bg, new Rectangle(0, 120, W, 560));
            // véu escuro suave o suficiente para o pergaminho continuar legível
            using (var shade = new SolidBrush(Color.FromArgb(150, Theme.Bg))) g.FillRectangle(shade, 0, 120, W, 560);
            // cabeçalho épico: logo em cima, header imediato abaixo
            g.DrawImage(header, new Rectangle(0, 0, W, 190));
            // A vertical gradient from transparent to the background color over the header's lower
            // part blends the header into the parchment below.
            using (var fade = new LinearGradientBrush(new Rectangle(0, 80, W, 112), Color.FromArgb(0, Theme.Bg), Theme.Bg, 90f)) g.FillRectangle(fade, 0, 80, W, 112);
            // A dark band fading out over the top 50 pixels sits behind the logo and the window
            // buttons.
            using (var fadeTop = new LinearGradientBrush(new Rectangle(0, 0, W, 50), Color.FromArgb(150, 0, 0, 0), Color.FromArgb(0, 0, 0, 0), 90f)) g.FillRectangle(fadeTop, 0, 0, W, 50);
            // Scales the logo to 128 pixels high and keeps its aspect ratio with integer math: a
            // 400×200 logo gives lw = 400·128/200 = 256.
            int lh = 128; int lw = logo.Width * lh / logo.Height;
            g.DrawImage(logo, new Rectangle(20, 18, lw, lh));

            // Status do servidor numa pílula no alto à direita.
            bool online = home != null && Json.Bool(home, "server.online");
            // Zero players is used until the first home data arrives.
            long players = home == null ? 0 : Json.Num(home, "server.players");
            // The pill is 360×30 at the top right, below the header art.
            var statusRect = new Rectangle(700, 132, 360, 30);
            using (var path = Theme.Round(statusRect, 15))
            using (var pill = new SolidBrush(Color.FromArgb(200, 20, 12, 8)))
            using (var pen = new Pen(Color.FromArgb(160, Theme.Gold)))
            { g.FillPath(pill, path); g.DrawPath(pen, path); }
            // Gray while no data has arrived, green when the server reports online, red otherwise.
            using (var dot = new SolidBrush(home == null ? Color.Gray : online ? Theme.Green : Theme.Red))
                g.FillEllipse(dot, statusRect.X + 14, statusRect.Y + 10, 10, 10);
            // The font and brush are disposed after the single DrawString.
            using (var font = Theme.Title(10f))
            using (var br = new SolidBrush(Theme.Cream))
            {
                // Three cases: connecting while home is null, online with the player count filled
                // into the localized format, or offline.
                string statusText = home == null ? L.T("Conectando...", "Conectando...", "Connecting...") : (online ? string.Format(L.T("SERVIDOR ONLINE · {0} jogando", "SERVIDOR ONLINE · {0} jugando", "SERVER ONLINE · {0} playing"), players) : L.T("SERVIDOR OFFLINE", "SERVIDOR OFFLINE", "SERVER OFFLINE"));
                g.DrawString(statusText, font, br, statusRect.X + 32, statusRect.Y + 6);
            }

            // Tabuletas de madeira da navegação e do usuário.
            Theme.Wood(g, new Rectangle(16, 178, 184, 404), 6);
            // The lower plaque holds the user name and is the area that UpdatePlay repaints.
            Theme.Wood(g, new Rectangle(16, 592, 184, 62), 6);
            // Shows a diamond and the user name when signed in; otherwise a localized
            // not-signed-in text, centered in the plaque.
            using (var font = Theme.Title(9f))
            using (var br = new SolidBrush(Theme.Gold))
                g.DrawString(username == null ? L.T("Não conectado", "Sin conexión", "Not signed in") : "◆ " + username, font, br,
                    new Rectangle(16, 592, 184, 62), new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
        }

        /// <summary>
        /// Places custom close and minimize buttons at the top right, needed because the form has
        /// no system border.
        /// </summary>
        void AddWindowButtons()
        {
            var close = new FancyButton { Text = "✕", Primary = true, FontSize = 10f };
            close.SetBounds(1036, 10, 32, 28); close.Click += (s, e) => Close(); Controls.Add(close);
            var min = new FancyButton { Text = "—", Primary = false, FontSize = 10f };
            min.SetBounds(998, 10, 32, 28); min.Click += (s, e) => WindowState = FormWindowState.Minimized; Controls.Add(min);
        }

        /// <summary>
        /// Builds the five tab buttons, four external link buttons in a two-column grid, and the
        /// invite button below them.
        /// </summary>
        void AddNav()
        {
            // The order here sets the top-to-bottom order of the tabs.
            var items = new[] { "news", "rank", "war", "account", "settings" };
            // Buttons start at y 190 and sit 46 pixels apart: 190, 236, 282, 328, 374.
            int y = 190;
            foreach (var key in items)
            {
                var b = new FancyButton { Text = NavText(key), Primary = false, FontSize = 9.5f, Tag = key };
                // Each lambda captures its own key, so every button opens its own tab.
                b.SetBounds(28, y, 160, 38); b.Click += (s, e) => ShowView(key); Controls.Add(b); nav.Add(b);
                y += 46;
            }
            // Each pair is a label and a key; only the key is used, for the button text and for
            // the home path links.<key>.
            var links = new[] { new[] { "Discord", "discord" }, new[] { "Site", "site" }, new[] { "Loja", "loja" }, new[] { "Escala", "escala" }, };
            // Cleared before filling, so RefreshTexts translates exactly these four buttons.
            linkButtons.Clear();
            int lx = 28, ly = 430; int i = 0;
            foreach (var l in links)
            {
                var key = l[1];
                var b = new FancyButton { Text = LinkText(key), Primary = false, FontSize = 8.5f, Tag = key };
                linkButtons.Add(b);
                // Two columns 82 pixels apart and rows 40 pixels apart: i = 0 at (28,430), 1 at
                // (110,430), 2 at (28,470), 3 at (110,470).
                b.SetBounds(lx + (i % 2) * 82, ly + (i / 2) * 40, 78, 34);
                // The URL is read from home when clicked, so it follows the latest refresh; before
                // any home data a fixed portal address is opened instead.
                b.Click += (s, e) => Util.Open(home == null ? "https://portal.example" : Json.Str(home, "links." + key)); Controls.Add(b); i++;
            }
            // The invite button keeps its own translated text, which RefreshTexts sets again on a
            // language change.
            indica = new FancyButton { Text = L.T("Indique e Ganhe", "Invita y Gana", "Invite & Earn"), Primary = true, FontSize = 8.5f };
            // Placed under the two link rows: y = 430 + 2·40 + 6 = 516, spanning both columns.
            indica.SetBounds(lx, ly + 2 * 40 + 6, 160, 34);
            indica.Click += (s, e) => Util.Open("https://portal.example/indicacao");
            Controls.Add(indica);
        }

        /// <summary>
        /// Any key not matched above falls through to the settings text.
        /// </summary>
        static string NavText(string key) => key == "news" ? L.T("Notícias", "Noticias", "News") : key == "rank" ? "Rankings" : key == "war" ? L.T("TW e GvG", "TW y GvG", "TW & GvG") : key == "account" ? L.T("Minha conta", "Mi cuenta", "My account") : L.T("Configurações", "Configuración", "Settings");
        /// <summary>
        /// Any key not matched falls through to the Discord label, which is also the text for the
        /// discord key.
        /// </summary>
        static string LinkText(string key) => key == "site" ? L.T("Site", "Web", "Website") : key == "loja" ? L.T("Loja", "Tienda", "Shop") : key == "escala" ? "Escala" : "Discord";

        // Troca o idioma na hora, sem reiniciar: atualiza todos os textos fixos.
        void RefreshTexts()
        {
            // Each label is rebuilt from the key kept in Tag, so no mapping from old text is
            // needed.
            foreach (var b in nav) { b.Text = NavText((string)b.Tag); b.Invalidate(); }
            foreach (var b in linkButtons) { b.Text = LinkText((string)b.Tag); b.Invalidate(); }
            if (indica != null) { indica.Text = L.T("Indique e Ganhe", "Invita y Gana", "Invite & Earn"); indica.Invalidate(); }
            // Sets the play button text again in the current language.
            UpdatePlay();
            // The side card builds its texts at build time, so it is rebuilt here to change
            // language.
            BuildSide();
            // Repaints the header pill and the user plaque, which are drawn in OnPaint.
            Invalidate();
        }

        /// <summary>
        /// Startup order: timers, saved session, news tab, home data, update, login tab if no
        /// session, then the one-time suggestion dialogs.
        /// </summary>
        async System.Threading.Tasks.Task Start()
        {
            // The timers start first, so countdowns tick and home refreshes even while the update
            // below runs.
            tick.Start();
            refresh.Start();
            // A saved session is an array of user name, token and game password, in that order.
            var session = Util.LoadSession();
            if (session != null) { username = session[0]; token = session[1]; gamePassword = session[2]; }
            // The news tab shows a loading text now and is rebuilt once LoadHome gets the data.
            ShowView("news");
            // Awaited before the update, so the header pill and the side card fill in while the
            // files are checked.
            await LoadHome();
            // Play stays disabled until this finishes with no failures.
            await RunUpdate();
            // Login é obrigatório: abre a conta direto na tela de entrada.
            if (token == null) ShowView("account");
            // The video and event-mode dialogs open only after the update, so they do not block
            // the file check.
            SuggestVideo();
            SuggestEventMode();
        }

        // Uma vez, na abertura do launcher: oferece o modo evento em PCs com pouca RAM.
        void SuggestEventMode()
        {
            try
            {
                // The flag file records that the question was asked, so it is shown at most once
                // per game folder.
                string flag = Path.Combine(Config.GameDir, ".gfa", "modoevento-sugerido.txt");
                // Skips when event mode is already on, the flag exists, or event mode is not
                // suggested for this machine.
                if (AdvGraphics.EventMode || File.Exists(flag) || !AdvGraphics.EventModeSuggested) return;
                // The flag is written before the dialog, so even a declined or closed dialog is
                // not asked again.
                Directory.CreateDirectory(Path.GetDirectoryName(flag));
                File.WriteAllText(flag, "1");
                // The message shows the detected RAM in whole gigabytes, then the reason and where
                // to change it.
                var r = MessageBox.Show(this, L.T("Seu PC tem ", "Tu PC tiene ", "Your PC has ") + Crash.RamGB.ToString("0") + L.T(" GB de RAM.\n\n", " GB de RAM.\n\n", " GB of RAM.\n\n")
                    + L.T("Quer ligar o MODO EVENTO? Ele mostra menos personagens, efeitos e sombras ao mesmo tempo, o que evita o jogo fechar sozinho (\"Send Bug\") em eventos e lugares lotados.\n\n", "¿Quieres activar el MODO EVENTO? Muestra menos personajes, efectos y sombras a la vez, lo que evita que el juego se cierre solo (\"Send Bug\") en eventos y lugares llenos.\n\n", "Turn on EVENT MODE? It shows fewer characters, effects and shadows at the same time, which keeps the game from closing by itself (\"Send Bug\") in events and crowded places.\n\n")
                    + L.T("Você pode mudar quando quiser em Configurações > Gráficos avançados.", "Puedes cambiarlo cuando quieras en Configuración > Gráficos avanzados.", "You can change this anytime in Settings > Advanced graphics."),
                    L.T("GF Armageddon - Modo Evento", "GF Armageddon - Modo Evento", "GF Armageddon - Event Mode"),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                // Only Yes turns the mode on; No leaves it off while the flag still records the
                // question.
                if (r == DialogResult.Yes) AdvGraphics.EventMode = true;
            }
            catch { }
        }

        // Primeira vez (sem configuração salva): identifica a placa e oferece o perfil + correção certos.
        void SuggestVideo()
        {
            // A saved video configuration means this first-run question never shows again.
            if (Video.Configured) return;
            string gpu = Video.DetectGpus();
            // The suggested profile index comes from the detected graphics card names.
            int suggested = Video.Suggest(gpu);
            // Only profiles 1 and 2 trigger the dialog; any other suggestion returns without
            // asking.
            if (suggested != 1 && suggested != 2) return;
            // The vendor name in the message is picked by the profile index, followed by the
            // detected card names.
            var r = MessageBox.Show(this,
                L.T("Detectamos uma placa de vídeo ", "Detectamos una tarjeta gráfica ", "We detected a graphics card ") + (suggested == 1 ? "NVIDIA" : "AMD") + L.T(" no seu PC:\n", " en tu PC:\n", " on your PC:\n") + gpu + "\n\n"
                + L.T("Quer ativar a configuração recomendada?\n", "¿Quieres activar la configuración recomendada?\n", "Turn on the recommended settings?\n")
                + L.T("• o jogo roda na placa de vídeo dedicada\n", "• el juego usa la tarjeta gráfica dedicada\n", "• the game runs on the dedicated graphics card\n")
                + L.T("• correção do travamento ao passar o mouse nos itens (dgVoodoo2)\n", "• corrección del lag al pasar el ratón por los ítems (dgVoodoo2)\n", "• fix for the lag when hovering over items (dgVoodoo2)\n")
                + L.T("• otimizações do Windows para jogos antigos\n\n", "• optimizaciones de Windows para juegos antiguos\n\n", "• Windows optimizations for older games\n\n")
                + L.T("Você pode mudar quando quiser em Configurações.", "Puedes cambiarlo cuando quieras en Configuración.", "You can change this anytime in Settings."),
                L.T("GF Armageddon - Vídeo", "GF Armageddon - Vídeo", "GF Armageddon - Video"),
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // No or a closed dialog saves profile 0 so that Configured is set from now on; an
            // error while saving is ignored.
            if (r != DialogResult.Yes)
            {
                try { Video.ApplyProfile(0); } catch { } // grava o perfil padrão para a sugestão não voltar
                return;
            }
            // Yes applies the suggested profile with the fix and the Windows tweaks both on.
            ApplyVideo(suggested, true, true);
        }

        /// <summary>
        /// Runs without being awaited; every failure is caught here and shown on the status line
        /// rather than raised to the caller.
        /// </summary>
        async void ApplyVideo(int profile, bool fix, bool tweaks)
        {
            try
            {
                // The profile is applied and the tweak flag set before the fix step, so they stay
                // saved even if enabling the fix fails.
                Video.ApplyProfile(profile);
                Video.WindowsTweaks = tweaks;
                // Fix progress may arrive off the UI thread, hence the BeginInvoke; otherwise the
                // fix is turned off.
                if (fix) await Video.EnableFix(t => BeginInvoke(new Action(() => status.Text = t)));
                else Video.DisableFix();
                // Reached only when no step above threw.
                status.Text = L.T("Configuração de vídeo aplicada. Bom jogo!", "Configuración de vídeo aplicada. ¡Buen juego!", "Video settings applied. Have fun!");
            }
            catch (Exception ex) { status.Text = L.T("Não foi possível aplicar a configuração de vídeo: ", "No se pudo aplicar la configuración de vídeo: ", "Could not apply the video settings: ") + ex.Message; }
        }

        /// <summary>
        /// Fetches the home data with the language query; only status 200 replaces home, and any
        /// other result keeps the previous data.
        /// </summary>
        async System.Threading.Tasks.Task LoadHome()
        {
            var r = await Net.Get("https://portal.example/api/launcher/home" + L.Query);
            if (r.Status == 200) home = r.Data;
            // The side card and the header are redrawn in both cases, so a failed first fetch
            // still shows the connecting state.
            BuildSide();
            Invalidate();
            // Only the data tabs are rebuilt; the account and settings tabs are left as they are,
            // so fields being typed into survive a refresh.
            if (view == "news" || view == "rank" || view == "war") ShowView(view);
        }

        /// <summary>
        /// Runs the update chain with at most one run at a time; several calls during a run
        /// collapse into one extra run started from the finally block.
        /// </summary>
        async System.Threading.Tasks.Task RunUpdate()
        {
            // A call during a run only marks the rerun and returns at once, without waiting for
            // either run.
            if (updating) { rerunPending = true; return; }
            updating = true;
            // Play is locked for the whole run; the finally block reopens it through UpdatePlay.
            play.Enabled = false;
            try
            {
                // Without the game executable in the game folder nothing is updated; the return
                // still goes through finally, which leaves updated unchanged.
                if (!File.Exists(Path.Combine(Config.GameDir, "GrandFantasia.exe")))
                {
                    status.Text = L.T("Coloque o launcher dentro da pasta do jogo (onde fica o GrandFantasia.exe).", "Coloca el launcher dentro de la carpeta del juego (donde está GrandFantasia.exe).", "Put the launcher inside the game folder (where GrandFantasia.exe is).");
                    return;
                }
                // The result of this run is passed on to SelfUpdate below.
                var fresh = await updater.Run(System.Threading.CancellationToken.None); // atualização do jogo
                // These three steps run one after another on the thread pool, so the window keeps
                // responding.
                await Task.Run(() => updater.SyncTranslation());    // mantém a tradução do jogo
                await Task.Run(() => updater.SyncLoadingScreens()); // telas personalizadas de carregamento
                await Task.Run(() => updater.ApplyTheme());          // aplica a interface escolhida
                // When SelfUpdate reports a new launcher, the window closes and nothing after this
                // runs except the finally block.
                if (await updater.SelfUpdate(fresh)) { Close(); return; } // launcher atualizado: fecha e sobe o novo sozinho
                // Any file that failed to update keeps play locked.
                updated = updater.LastFailures.Count == 0;
                // The success text depends on sign-in; on failures the status keeps what the
                // updater last wrote.
                if (updater.LastFailures.Count == 0) status.Text = token == null ? L.T("Jogo atualizado. Entre com sua conta para jogar.", "Juego actualizado. Inicia sesión con tu cuenta para jugar.", "Game updated. Sign in with your account to play.") : L.T("Tudo pronto. Bom jogo!", "Todo listo. ¡Buen juego!", "All set. Have fun!");
            }
            catch (Exception ex) { status.Text = L.T("Erro na atualização: ", "Error en la actualización: ", "Update error: ") + ex.Message; progress.Value = 0; }
            finally
            {
                // Cleared before the rerun check, so the rerun below is not caught by the updating
                // guard.
                updating = false;
                // A pending rerun marks the game as not updated and starts without being awaited;
                // that run ends in UpdatePlay itself.
                if (rerunPending) { rerunPending = false; updated = false; _ = RunUpdate(); }
                else UpdatePlay();
            }
        }

        /// <summary>
        /// Play needs all three: a finished update, a token and no live game process; for example a
        /// running game disables it and shows the in-game text.
        /// </summary>
        void UpdatePlay()
        {
            // game is null before the first launch, which counts as no game running.
            play.Enabled = updated && token != null && (game == null || game.HasExited);
            play.Text = game != null && !game.HasExited ? L.T("EM JOGO", "EN JUEGO", "IN GAME") : L.T("JOGAR", "JUGAR", "PLAY");
            // Repaints only the user-name plaque, the part of OnPaint that depends on the sign-in
            // state.
            Invalidate(new Rectangle(16, 592, 184, 62));
        }

        /// <summary>
        /// Launch sequence: visual setup on first use, forbidden-program scan, pending reports, the
        /// play request to the server, portraits and video repair, then starting and watching the
        /// game process.
        /// </summary>
        async System.Threading.Tasks.Task Play()
        {
            // Sessão salva (ex.: o launcher reiniciou sozinho após uma atualização).
            if (string.IsNullOrEmpty(gamePassword)) { Logout(); status.Text = L.T("Entre novamente para o launcher abrir o jogo já logado.", "Inicia sesión de nuevo para que el launcher abra el juego ya conectado.", "Sign in again so the launcher can open the game already logged in."); return; }
            // Locked at once so a second click cannot start another launch; the early returns
            // below open it again through UpdatePlay or Logout.
            play.Enabled = false;
            // A first run with no saved visual settings shows the visual dialog, modal to this
            // window, before anything else.
            if (!VisualSettings.Seen) using (var f = new VisualForm(true)) f.ShowDialog(this); // primeira vez: escolher o visual
            // Shown before the scan, which can take a while.
            status.Text = L.T("Verificando a segurança...", "Verificando la seguridad...", "Checking security...");
            // Todas as rotinas de segurança rodam em threads separadas.
            string tk = token;
            // The scan rules are fetched with the token copy tk, since the worker lambdas below
            // read only that copy.
            var rules = await Task.Run(() => Guard.Fetch(tk));
            // Only findings marked as blocking stop the launch; other findings are ignored here.
            var blocked = (await Task.Run(() => Guard.Scan(rules, null))).Where(f => f.Block).ToList();
            if (blocked.Count > 0)
            {
                // The blocking findings are reported to the server before the user sees the
                // warning.
                await Task.Run(() => Guard.Report(tk, "guard_warn", "antes de jogar: " + Guard.Summary(blocked)));
                status.Text = L.T("Feche o programa proibido para jogar.", "Cierra el programa prohibido para jugar.", "Close the forbidden program to play.");
                MessageBox.Show(this, Guard.BlockedMessage(blocked), "GF Armageddon", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                UpdatePlay();
                return;
            }
            status.Text = L.T("Preparando o jogo...", "Preparando el juego...", "Preparing the game...");
            await Task.Run(() => Crash.Collect(tk));            // envia relatórios de fechamento pendentes
            await Task.Run(() => Guard.FlushPending(tk));       // envia avisos pendentes
            var machineIds = await Task.Run(() => Machine.Ids());
            var weak = await Task.Run(() => Machine.Weak());
            string vm = await Task.Run(() => Machine.Vm());
            var integrity = await Task.Run(() => Guard.Integrity());
            // The body carries the token, the machine ids, the weak-machine value, the
            // virtual-machine result and the integrity result collected above.
            var r = await Net.Post("https://portal.example/api/launcher/play" + L.Query,
                new System.Collections.Generic.Dictionary<string, object> { { "token", token }, { "machine", machineIds }, { "weak", weak }, { "vm", vm }, { "integrity", integrity } });
            // Status 401 means the token is no longer accepted, so the session is cleared and the
            // login tab opens.
            if (r.Status == 401) { Logout(); status.Text = L.T("Sua sessão expirou. Entre novamente.", "Tu sesión expiró. Inicia sesión de nuevo.", "Your session expired. Please sign in again."); return; }
            // Status 409 shows the server's error text in a dialog and keeps the session.
            if (r.Status == 409) { status.Text = L.T("Limite de contas abertas neste computador.", "Límite de cuentas abiertas en esta computadora.", "Limit of open accounts on this computer reached."); MessageBox.Show(this, r.Error, "GF Armageddon", MessageBoxButtons.OK, MessageBoxIcon.Information); UpdatePlay(); return; }
            // Status 403 shows the server's reason in the blocked-access alert.
            if (r.Status == 403) { status.Text = r.Error; GuardAlert.Show(this, L.T("ACESSO BLOQUEADO", "ACCESO BLOQUEADO", "ACCESS BLOCKED"), r.Error); UpdatePlay(); return; }
            // Any other failure shows the server's error on the status line and opens play again.
            if (!r.Ok) { status.Text = r.Error; UpdatePlay(); return; }

            string txToken = Json.Str(r.Data, "session"); // liga este jogo ao heartbeat de segurança
            account = Json.Get(r.Data, "account"); // personagens + cash: usado para aplicar os rostos
            // A failure while applying the portraits falls back to the default portraits instead
            // of stopping the launch.
            try { status.Text = L.T("Preparando os retratos...", "Preparando los retratos...", "Preparing portraits..."); await Portraits.Apply(account); }
            catch { Portraits.EnsureDefaults(); }
            // Guarantees the game's video path (D3D9.dll, dgVoodoo2) before the game opens; its
            // progress goes to the status line.
            await Video.Repair(t => BeginInvoke(new Action(() => status.Text = t)));
            try
            {
                // The arguments are a fixed leading word, then the account name and the game
                // password after -a and -p, each wrapped by Util.Quote.
                string tail = "EasyFun -a " + Util.Quote(username) + " -p " + Util.Quote(gamePassword);
                // Saved graphics options are written again before every start, so they override
                // changes made inside the game.
                AdvGraphics.ApplyOnLaunch();
                // Started directly with the game folder as the working directory, so the game
                // finds its files by relative path.
                game = Process.Start(new ProcessStartInfo(Path.Combine(Config.GameDir, "GrandFantasia.exe"), tail) { WorkingDirectory = Config.GameDir, UseShellExecute = false });
                // Without this, the process's Exited event is never raised.
                game.EnableRaisingEvents = true;
                // Exited arrives off the UI thread, so BeginInvoke restores and activates the
                // window, updates the status and reopens play.
                game.Exited += (s, e) => BeginInvoke(new Action(() => { WindowState = FormWindowState.Normal; Activate(); status.Text = L.T("Jogo fechado. Até a próxima aventura!", "Juego cerrado. ¡Hasta la próxima aventura!", "Game closed. See you on the next adventure!"); UpdatePlay(); }));
                // The session token from the play response ties the continuous watch to this game
                // run.
                Guard.StartFor(game, txToken); // vigia contínua enquanto o jogo roda
                PingOverlay.StartFor(game);    // ping acima da janela do jogo
                Presence.StartFor(game);        // rich presence do Discord enquanto joga
                status.Text = L.T("Jogo iniciado. Bom jogo!", "Juego iniciado. ¡Buen juego!", "Game started. Have fun!");
                WindowState = FormWindowState.Minimized; // o launcher fica parado enquanto o jogo roda
                // When closing on play is set, the launcher waits 5 seconds and closes only if the
                // game is still running; a game that exits sooner leaves the launcher open.
                if (CloseOnPlay)
                {
                    await System.Threading.Tasks.Task.Delay(5000);
                    if (!game.HasExited) { Close(); return; } // o jogo continua aberto; o launcher fecha sozinho
                }
            }
            catch (Exception ex) { status.Text = L.T("Não foi possível abrir o jogo: ", "No se pudo abrir el juego: ", "Could not open the game: ") + ex.Message; }
            // With the game running this shows the in-game text and keeps play disabled.
            UpdatePlay();
        }

        // Fechar o launcher ao jogar: valor salvo no launcher, fora do jogo/login.
        static string KeepOpenFile { get { return Path.Combine(Config.GameDir, ".gfa", "keepopen.txt"); } }
        /// <summary>
        /// The file's presence means keep open, so with no file (the default) the launcher closes
        /// on play.
        /// </summary>
        static bool CloseOnPlay
        {
            // Only the file's existence counts; its content is never read.
            get { return !File.Exists(KeepOpenFile); }
            set
            {
                try
                {
                    // True deletes the file and false writes it; any IO error is ignored and the
                    // setting stays as it was.
                    if (value) { if (File.Exists(KeepOpenFile)) File.Delete(KeepOpenFile); }
                    else { Directory.CreateDirectory(Path.GetDirectoryName(KeepOpenFile)); File.WriteAllText(KeepOpenFile, "1"); }
                }
                catch { }
            }
        }

        // Traduzir o chat para o idioma do jogo: ligado por padrão.
        static string ChatTranslateFile { get { return Path.Combine(Config.GameDir, ".gfa", "chattr.txt"); } }
        /// <summary>
        /// On by default: a missing or unreadable file reads as true, and only a file whose trimmed
        /// content is "0" turns it off.
        /// </summary>
        static bool ChatTranslate
        {
            // Read errors return true, like a missing file.
            get { try { return !File.Exists(ChatTranslateFile) || File.ReadAllText(ChatTranslateFile).Trim() != "0"; } catch { return true; } }
            // Writes "1" or "0" explicitly, creating the folder first; errors are ignored.
            set { try { Directory.CreateDirectory(Path.GetDirectoryName(ChatTranslateFile)); File.WriteAllText(ChatTranslateFile, value ? "1" : "0"); } catch { } }
        }

        /// <summary>
        /// Clears the saved session and all in-memory credentials, then opens the account tab,
        /// which shows the login form because token is now null.
        /// </summary>
        void Logout()
        {
            Util.ClearSession();
            token = null; username = null; account = null; gamePassword = null;
            // Play locks because token is null.
            UpdatePlay();
            // Repaints the user plaque with the not-signed-in text.
            Invalidate();
            ShowView("account");
        }

        // Datas dos serviços chegam em UTC; o launcher mostra no horário de Brasília (padrão do servidor).
        static string BrDate(DateTime utc, bool withTime)
        {
            // A fixed offset of three hours back: 15:00 UTC is shown as 12:00, and 03:00 UTC
            // becomes 00:00.
            var d = utc.AddHours(-3);
            // A result of exactly midnight drops the time even when withTime is set, so the 03:00
            // UTC example shows only day and month.
            return withTime && !(d.Hour == 0 && d.Minute == 0) ? d.ToString("dd/MM HH:mm") : d.ToString("dd/MM");
        }

        /// <summary>
        /// Rebuilds the side card from home: a title, a live countdown, an optional timed promo box
        /// and the daily record. LoadHome and RefreshTexts call it.
        /// </summary>
        void BuildSide()
        {
            // Disposing a control also removes it from the card, so its window is released.
            while (side.Controls.Count > 0) side.Controls[0].Dispose();
            // Layout cursor shared by the banner lambda and the box code below; each addition
            // moves it down.
            int y = 10;
            // Adds a centered label of the given height at y and moves y down by that height; Bold
            // picks the title font, any other style the body font with that style.
            Func<string, float, Color, FontStyle, int, Label> banner = (text, size, color, style, h) =>
            {
                var b = new Label { Text = text, Font = style == FontStyle.Bold ? Theme.Title(size) : Theme.Body(size, style), ForeColor = color, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleCenter };
                b.SetBounds(8, y, side.Width - 16, h); side.Controls.Add(b); y += h; return b;
            };
            // The first banner's text is fixed; the next two start empty and tickBeta fills them.
            banner("OPEN BETA", 13f, Theme.Crimson, FontStyle.Bold, 26);
            var cd = banner("", 15f, Theme.Ink, FontStyle.Bold, 30);
            var sub = banner("", 8.5f, Theme.Muted, FontStyle.Regular, 18);
            // Actions from the previous build point at labels just disposed, so the list is
            // emptied before the new ones are added.
            sideTicks.Clear();
            // Three phases: before the start shows the time to start and the start date, during
            // the beta shows the time left and the end date, and after the end shows the launch
            // text.
            Action tickBeta = () =>
            {
                // Without home data the countdown labels stay empty.
                if (home == null) return;
                // A date that fails to parse stays at DateTime.MinValue, so a missing start counts
                // as already past.
                DateTime.TryParse(Json.Str(home, "beta.start"), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var bs);
                DateTime.TryParse(Json.Str(home, "beta.end"), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var be);
                // Compared in UTC, since both dates are parsed with AdjustToUniversal.
                var now = DateTime.UtcNow;
                // For example 1 day and 2 hours before the start, the countdown reads "1d 02h
                // 00m".
                if (now < bs) { cd.Text = TimeLeft(bs - now); sub.Text = L.T("para o início · " + BrDate(bs, true), "para el inicio · " + BrDate(bs, true), "until start · " + BrDate(bs, true)); }
                else if (now < be) { cd.Text = TimeLeft(be - now); sub.Text = L.T("OPEN BETA NO AR! termina " + BrDate(be, false), "¡OPEN BETA EN MARCHA! termina el " + BrDate(be, false), "OPEN BETA IS LIVE! ends " + BrDate(be, false)); }
                else { cd.Text = L.T("Lançamento oficial!", "¡Lanzamiento oficial!", "Official launch!"); sub.Text = ""; }
            };
            // Run once now so the labels are filled before the first timer tick.
            tickBeta();
            sideTicks.Add(tickBeta);
            y += 6;

            // Avisos programados no site (caixa de madeira).
            Func<string, string> pb = k =>
            {
                string pt = Json.Str(home, "promo_box." + k), es = Json.Str(home, "promo_box." + k + "_es"), en = Json.Str(home, "promo_box." + k + "_en");
                return L.T(pt, es != "" ? es : pt, en != "" ? en : pt);
            };
            // The end time is optional; a missing or unparsable end leaves the box without a
            // countdown line.
            bool hasBoxEnd = DateTime.TryParse(Json.Str(home, "promo_box.ends"), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var boxEnd);
            // Without home data both texts are empty, so no box is built.
            string boxTitle = home == null ? "" : pb("title"), boxText = home == null ? "" : pb("text");
            // The box appears only when the promo has a title.
            if (boxTitle != "")
            {
                var box = new Panel { BackColor = Theme.Crimson };
                // 140 pixels high with a countdown line, 118 without.
                box.SetBounds(10, y, side.Width - 20, hasBoxEnd ? 140 : 118);
                // Painted by hand: dark red gradient, gold border, centered title and text, then
                // the time left or the ended text.
                box.Paint += (s, e) =>
                {
                    var h = e.Graphics; Theme.Hq(h);
                    var br = new Rectangle(0, 0, box.Width - 1, box.Height - 1);
                    using (var b = new LinearGradientBrush(br, Color.FromArgb(122, 31, 22), Color.FromArgb(63, 12, 8), 90f)) h.FillRectangle(b, br);
                    using (var p = new Pen(Theme.Gold, 2f)) h.DrawRectangle(p, 1, 1, box.Width - 3, box.Height - 3);
                    using (var f = Theme.Title(11f)) using (var br2 = new SolidBrush(Theme.Gold))
                        h.DrawString(boxTitle, f, br2, new Rectangle(0, 6, box.Width, 22), new StringFormat { Alignment = StringAlignment.Center });
                    using (var f = Theme.Body(8.5f)) using (var br3 = new SolidBrush(Theme.Cream))
                        h.DrawString(boxText, f, br3, new RectangleF(10, 32, box.Width - 20, 80), new StringFormat { Alignment = StringAlignment.Center });
                    if (hasBoxEnd)
                    {
                        var left = boxEnd - DateTime.UtcNow;
                        // Once the end has passed the text changes to ended and stays there.
                        string txt = left.TotalSeconds > 0 ? L.T("termina em ", "termina en ", "ends in ") + TimeLeft(left) : L.T("encerrada", "terminada", "ended");
                        using (var f = Theme.Title(10f)) using (var br2 = new SolidBrush(Theme.Gold))
                            h.DrawString(txt, f, br2, new Rectangle(0, box.Height - 28, box.Width, 22), new StringFormat { Alignment = StringAlignment.Center });
                    }
                };
                side.Controls.Add(box);
                // Repaints once a second only when there is an end time to count down.
                if (hasBoxEnd) sideTicks.Add(() => box.Invalidate());
                // Leaves an 8-pixel gap under the box.
                y += box.Height + 8;
            }

            // Recorde do dia.
            if (home != null)
            {
                // The record section needs home data; before that the card shows only the
                // countdown part.
                banner(L.T("RECORDE DO DIA", "RÉCORD DEL DÍA", "DAILY RECORD"), 9f, Theme.GoldDark, FontStyle.Bold, 20);
                banner(string.Format(L.T("★ {0} personagens", "★ {0} personajes", "★ {0} characters"), Json.Num(home, "server.record")), 10.5f, Theme.Ink, FontStyle.Bold, 22);
                banner(string.Format(L.T("jogaram hoje: {0}", "jugaron hoy: {0}", "played today: {0}"), Json.Num(home, "server.today")), 8.5f, Theme.Muted, FontStyle.Regular, 18);
            }
        }

        /// <summary>
        /// Formats a span as "Nd HHh MMm" from one day up and as "HH:MM:SS" below that: 26 h 5 m
        /// gives "1d 02h 05m", 90 s gives "00:01:30".
        /// </summary>
        static string TimeLeft(TimeSpan t)
        {
            if (t.TotalDays >= 1) return string.Format("{0}d {1:00}h {2:00}m", (int)t.TotalDays, t.Hours, t.Minutes);
            // Total hours are used, so a span just under a day still shows its full hour count,
            // such as 23.
            return string.Format("{0:00}:{1:00}:{2:00}", (int)t.TotalHours, t.Minutes, t.Seconds);
        }

        // ─── Troca de aba ─────────────────────────────────────────────
        void ShowView(string v)
        {
            // Stored before building, so LoadHome can tell which tab to rebuild.
            view = v;
            // Marks only the button whose Tag matches the new tab.
            foreach (var b in nav) { b.Selected = (string)b.Tag == v; b.Invalidate(); }
            // The view's tick actions point at controls that are about to be disposed, so they are
            // dropped before the new view adds its own.
            viewTicks.Clear();
            // Layout is suspended while the old controls are disposed and the new ones added, and
            // resumed after the switch.
            content.SuspendLayout();
            while (content.Controls.Count > 0) content.Controls[0].Dispose();
            // Scrolled back to the top first, so the cy positions of the new controls are measured
            // from the panel's top and not from a scrolled offset.
            content.AutoScrollPosition = new Point(0, 0);
            // The account key shows the login form while signed out; a key not listed leaves the
            // panel empty.
            switch (v)
            {
                case "news": ShowNews(); break;
                case "rank": ShowRank(); break;
                case "war": ShowWar(); break;
                case "account": if (token == null) ShowLogin(); else ShowAccount(); break;
                case "settings": ShowSettings(); break;
            }
            content.ResumeLayout();
        }

        /// <summary>
        /// Adds a label at cy whose height is the measured height of the wrapped text plus 4, then
        /// moves cy below it; with client width 600 and x 16 the default width is 600 − 16 − 24 =
        /// 560.
        /// </summary>
        Label Lbl(string text, float size, Color color, bool title = false, int x = 16, int width = 0, ContentAlignment align = ContentAlignment.TopLeft)
        {
            var l = new Label { Text = text, ForeColor = color, BackColor = Color.Transparent, Font = title ? Theme.Title(size) : Theme.Body(size), TextAlign = align };
            int w = width > 0 ? width : content.ClientSize.Width - x - 24;
            // Measured with word breaks inside the given width, so a long text gets as many lines
            // as it needs.
            int h = TextRenderer.MeasureText(text, l.Font, new Size(w, 2000), TextFormatFlags.WordBreak).Height + 4;
            l.SetBounds(x, cy, w, h); content.Controls.Add(l); cy += h; return l;
        }

        /// <summary>
        /// Adds a 34-pixel panel painted as a section heading and moves cy down 42, leaving an
        /// 8-pixel gap.
        /// </summary>
        void Heading(string t)
        {
            var p = new Panel(); p.SetBounds(0, cy, content.ClientSize.Width, 34);
            p.Paint += (s, e) => { var g = e.Graphics; Theme.Hq(g); Theme.BoxHead(g, new Rectangle(0, 0, p.Width, 32), t); };
            content.Controls.Add(p); cy += 42;
        }

        // ─── Notícias ─────────────────────────────────────────────────
        void ShowNews()
        {
            // Each tab starts laying out from the top of the content panel.
            cy = 0;
            Heading(L.T("ÚLTIMAS NOTÍCIAS", "ÚLTIMAS NOTICIAS", "LATEST NEWS"));
            var news = Json.List(home, "news");
            // With no items it shows loading while home is null, or a coming-soon text once data
            // exists.
            if (news.Count == 0) { Lbl(home == null ? L.T("Carregando...", "Cargando...", "Loading...") : L.T("As primeiras novidades chegam em breve.", "Las primeras novedades llegarán pronto.", "The first news is coming soon."), 10f, Theme.Muted); return; }
            foreach (var item in news)
            {
                cy += 8;
                var cat = Json.Str(item, "category").ToUpperInvariant();
                // An unparsable date leaves the date part empty; a parsed one is shown in the
                // machine's local time.
                var date = DateTime.TryParse(Json.Str(item, "date"), out var d) ? d.ToLocalTime().ToString("dd/MM/yyyy") : "";
                // Meta line: a featured mark for pinned items, the upper-cased category and the
                // date.
                Lbl((Json.Bool(item, "pinned") ? L.T("★ DESTAQUE  ·  ", "★ DESTACADO  ·  ", "★ FEATURED · ") : "") + cat + "  ·  " + date, 8f, Theme.Crimson);
                // The title is clickable and opens the item's URL, like the link under the
                // summary.
                var title = Lbl(Json.Str(item, "title"), 12f, Theme.Ink, true);
                string url = Json.Str(item, "url");
                title.Cursor = Cursors.Hand;
                title.Click += (s, e) => Util.Open(url);
                string summary = Json.Str(item, "summary");
                // An empty summary adds no label.
                if (summary != "") Lbl(summary, 9.5f, Theme.Muted);
                var more = Lbl(L.T("Ler no site »", "Leer en la web »", "Read on the website »"), 9f, Theme.Crimson);
                // The font is replaced after Lbl measured the height, so bold underline is drawn
                // in the space measured for the plain font.
                more.Font = Theme.Body(9f, FontStyle.Bold | FontStyle.Underline);
                more.Cursor = Cursors.Hand;
                more.Click += (s, e) => Util.Open(url);
                cy += 8;
                // A 1-pixel line separates items and cy moves 4 past it.
                var sep = new Panel { BackColor = Color.FromArgb(185, 156, 114) };
                sep.SetBounds(16, cy, content.ClientSize.Width - 40, 1);
                content.Controls.Add(sep); cy += 4;
            }
        }

        // ─── Rankings ─────────────────────────────────────────────────
        void ShowRank()
        {
            cy = 0;
            Heading("RANKINGS");
            // Each entry is a key for the rankings path and a localized button label.
            var kinds = new[] { new[] { "nivel", L.T("Nível", "Nivel", "Level") }, new[] { "mvp", "MVP" }, new[] { "pvp", L.T("Batalha", "Batalla", "Battle") }, new[] { "guildas", L.T("Guildas", "Gremios", "Guilds") } };
            int kx = 16;
            foreach (var k in kinds)
            {
                var key = k[0];
                var b = new FancyButton { Text = k[1], Primary = false, Selected = rankKind == key, FontSize = 9f };
                // Clicking saves the key and rebuilds the whole rank tab, which marks the new
                // selected button; buttons sit 128 pixels apart.
                b.SetBounds(kx, cy, 120, 32); b.Click += (s, e) => { rankKind = key; ShowView("rank"); }; content.Controls.Add(b); kx += 128;
            }
            cy += 44;
            // Reads the list rankings.<key> for the selected ranking.
            var list = Json.List(home, "rankings." + rankKind);
            if (list.Count == 0) { Lbl(home == null ? L.T("Carregando...", "Cargando...", "Loading...") : L.T("Ninguém neste ranking ainda.", "Todavía no hay nadie en este ranking.", "Nobody in this ranking yet."), 10f, Theme.Muted); return; }
            // The first three rows show ordinal marks; later rows show their plain position, so
            // the fifth row shows "5".
            string[] medals = { "1º", "2º", "3º" };
            int i = 0;
            foreach (var row in list)
            {
                // Alternating light and dark rows; the avatar box uses the same color so it blends
                // in.
                var bg = i % 2 == 0 ? Color.FromArgb(250, 242, 222) : Color.FromArgb(226, 205, 168);
                var rowPanel = new Panel { BackColor = bg };
                rowPanel.SetBounds(16, cy, content.ClientSize.Width - 40, 36);
                if (rankKind != "guildas") // rankings de players mostram o rosto (avatar do site)
                {
                    string name = Json.Str(row, "name");
                    // The placeholder letter is the first character after any leading '['
                    // characters, upper-cased, or "?" when nothing is left.
                    var box = new AvatarBox { Letter = (name.TrimStart('[').Length > 0 ? name.TrimStart('[').Substring(0, 1) : "?").ToUpperInvariant(), BackColor = bg };
                    box.SetBounds(40, 3, 30, 30);
                    rowPanel.Controls.Add(box);
                    string avatar = Json.Str(row, "avatar");
                    // Only avatars whose URL starts with the portal prefix are downloaded; others
                    // keep the letter.
                    if (avatar.StartsWith("https://portal.example/")) LoadAvatar(box, avatar);
                }
                string pos = i < 3 ? medals[i] : (i + 1).ToString(), name2 = Json.Str(row, "name"), info = Json.Str(row, "info");
                // MVP and battle rankings add a unit after the value; the other kinds are reset on
                // the next line.
                string val = Json.Str(row, "value") + (rankKind == "mvp" ? " MVP" : rankKind == "pvp" ? L.T(" vitórias", " victorias", " wins") : rankKind == "guildas" ? "" : "");
                // Level and guild rankings show the value as a level, such as "Lv 80".
                if (rankKind == "nivel" || rankKind == "guildas") val = "Lv " + Json.Str(row, "value");
                // Drawn in Paint from strings captured for this row, so each row keeps its own
                // position, name, info and value.
                rowPanel.Paint += (s, e) =>
                {
                    var g = e.Graphics; Theme.Hq(g);
                    // Guild rows have no avatar, so their names start further left.
                    int nameX = rankKind == "guildas" ? 48 : 78;
                    using (var pf = Theme.Title(10f)) using (var pb = new SolidBrush(Theme.Crimson)) g.DrawString(pos, pf, pb, 8, 9);
                    using (var nf = Theme.Body(10f, FontStyle.Bold)) using (var nb = new SolidBrush(Theme.Ink)) g.DrawString(name2, nf, nb, nameX, 9);
                    using (var inf = Theme.Body(9f)) using (var ib = new SolidBrush(Theme.Muted)) g.DrawString(info, inf, ib, 270, 10);
                    using (var vf = Theme.Title(10f)) using (var vb = new SolidBrush(Theme.GoldDark))
                        g.DrawString(val, vf, vb, new Rectangle(0, 0, rowPanel.Width - 10, rowPanel.Height), new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center });
                };
                content.Controls.Add(rowPanel);
                cy += 36; i++;
            }
        }

        /// <summary>
        /// Runs without being awaited: takes the image from the cache or downloads and decodes it,
        /// then sets it on the box if the box still exists; any failure keeps the letter
        /// placeholder.
        /// </summary>
        async void LoadAvatar(AvatarBox box, string url)
        {
            try
            {
                if (!avatarCache.TryGetValue(url, out var img))
                {
                    var bytes = await Net.GetBytes(url);
                    // The decoded image is cached and shared by every box that shows this URL.
                    img = Image.FromStream(new MemoryStream(bytes));
                    avatarCache[url] = img;
                }
                // The tab may have been rebuilt during the download, which disposes the box, so
                // the image is set only on a live box.
                if (!box.IsDisposed) box.Image = img;
            }
            catch { }
        }

        // ─── Guerra: horários e donos dos territórios ──────────────────
        void ShowWar()
        {
            // Layout starts at the top of the panel.
            cy = 0;
            Heading(L.T("GUERRA DE TERRITÓRIOS (TW)", "GUERRA DE TERRITORIOS (TW)", "TERRITORY WAR (TW)"));
            // The label text from home has a note appended that times follow the server's zone.
            Lbl(Json.Str(home, "battles.tw.label") + L.T(" · horário de Brasília", " · hora de Brasil", " · Brasília time"), 9f, Theme.Muted);
            // A single space gives the countdown label one measured line at 20 points; tickWar
            // fills in the text.
            var twTime = Lbl(" ", 20f, Theme.Crimson, true);
            Heading("GVG EM KASLOW");
            Lbl(L.T("8 guildas → quartas → semifinal → campeã · ", "8 gremios → cuartos → semifinal → campeón · ", "8 guilds → quarterfinals → semifinal → champion · ") + Json.Str(home, "battles.gvg.label"), 9f, Theme.Muted);
            var gvgTime = Lbl(" ", 20f, Theme.Crimson, true);
            // Recomputes both countdowns from home each second; an unparsable time leaves that
            // label's previous text.
            Action tickWar = () =>
            {
                if (DateTime.TryParse(Json.Str(home, "battles.tw.next"), out var t))
                    twTime.Text = L.T("começa em ", "empieza en ", "starts in ") + TimeLeft(t.ToUniversalTime() - DateTime.UtcNow);
                if (DateTime.TryParse(Json.Str(home, "battles.gvg.next"), out var g))
                    gvgTime.Text = L.T("próxima em ", "próxima en ", "next in ") + TimeLeft(g.ToUniversalTime() - DateTime.UtcNow);
            };
            // Run once right away, then registered so the tick updates it until the next tab
            // switch clears viewTicks.
            tickWar(); viewTicks.Add(tickWar);
            Heading(L.T("DONOS DOS TERRITÓRIOS", "DUEÑOS DE LOS TERRITORIOS", "TERRITORY OWNERS"));
            // Each territory gets one line; territories without a guild show a muted no-owner
            // text.
            foreach (var t in Json.List(home, "battles.territories"))
            {
                string g = Json.Str(t, "guild");
                Lbl("◆  " + Json.Str(t, "name") + ":  " + (g == "" ? L.T("sem dono", "sin dueño", "no owner") : g), 10f, g == "" ? Theme.Muted : Theme.Ink);
            }
        }

        // ─── Conta ─────────────────────────────────────────────────────
        void ShowLogin()
        {
            // Layout starts at the top of the panel.
            cy = 0;
            Heading(L.T("ENTRAR NA SUA CONTA", "INICIAR SESIÓN", "SIGN IN TO YOUR ACCOUNT"));
            Lbl(L.T("Use o mesmo login e senha do site. No primeiro acesso deste computador, e depois a cada 15 dias, enviaremos um código para o seu e-mail.", "Usa el mismo usuario y contraseña de la web. En el primer acceso desde este ordenador, y después cada 15 días, enviaremos un código a tu correo.", "Use the same login and password as the website. On the first sign-in from this computer, and every 15 days after that, we will send a code to your e-mail."), 9.5f, Theme.Muted);
            cy += 8;
            // Adds a label and then a 300-pixel text box under it, and moves cy 38 past the box.
            Func<string, bool, TextBox> field = (label, isPass) =>
            {
                Lbl(label, 9f, Theme.Muted);
                var tb = new TextBox { Font = Theme.Body(11f), UseSystemPasswordChar = isPass, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.FromArgb(255, 250, 240) };
                tb.SetBounds(16, cy, 300, 28); content.Controls.Add(tb); cy += 38; return tb;
            };
            var user = field(L.T("LOGIN", "USUARIO", "LOGIN"), false);
            // The saved or last-used user name is filled in when known.
            user.Text = username ?? "";
            var pass = field(L.T("SENHA", "CONTRASEÑA", "PASSWORD"), true);
            // The code label and box are laid out now but hidden until the server asks for a code.
            var codeLabel = Lbl(L.T("CÓDIGO ENVIADO PARA O SEU E-MAIL", "CÓDIGO ENVIADO A TU CORREO", "CODE SENT TO YOUR E-MAIL"), 9f, Theme.Crimson);
            // At most 6 characters, matching the 6-digit code the message asks for.
            var code = new TextBox { Font = Theme.Title(16f), MaxLength = 6, BorderStyle = BorderStyle.FixedSingle, TextAlign = HorizontalAlignment.Center, BackColor = Color.FromArgb(255, 250, 240) };
            code.SetBounds(16, cy, 180, 36); content.Controls.Add(code); cy += 46;
            codeLabel.Visible = code.Visible = false;
            var msg = Lbl("", 9.5f, Theme.Red);
            // Reserves room for three lines of message, so a long error does not overlap the
            // button placed below it.
            int extra = TextRenderer.MeasureText("A\nA\nA", msg.Font).Height + 4 - msg.Height;
            // Only grows the label; if it is already three lines tall nothing changes.
            if (extra > 0) { msg.Height += extra; cy += extra; }
            var go = new FancyButton { Text = L.T("ENTRAR", "ENTRAR", "SIGN IN"), FontSize = 11f };
            go.SetBounds(16, cy, 180, 40); content.Controls.Add(go);
            var createLink = new LinkLabel { Text = L.T("Criar conta", "Crear cuenta", "Create account"), AutoSize = true, BackColor = Color.Transparent, LinkColor = Theme.Crimson, Font = Theme.Body(9.5f, FontStyle.Bold) };
            // The create-account and reset links sit to the right of the 180-pixel button.
            createLink.Location = new Point(214, cy + 4);
            createLink.Click += (s, e) => Util.Open("https://portal.example/cadastro");
            var resetLink = new LinkLabel { Text = L.T("Esqueci minha senha", "Olvidé mi contraseña", "Forgot my password"), AutoSize = true, BackColor = Color.Transparent, LinkColor = Theme.Muted, Font = Theme.Body(9f) };
            resetLink.Location = new Point(214, cy + 22);
            resetLink.Click += (s, e) => Util.Open("https://portal.example/recuperar-senha");
            content.Controls.Add(createLink); content.Controls.Add(resetLink);

            // The device id is read once and sent with every login and verify request.
            var device = Util.DeviceId();
            // Two-step sign-in: the first submit goes to the login endpoint; if the reply asks for
            // a code, the code box appears and the next submit goes to the verify endpoint with
            // the code.
            Func<System.Threading.Tasks.Task> doLogin = async () =>
            {
                go.Enabled = false; msg.ForeColor = Theme.Muted; msg.Text = L.T("Conectando...", "Conectando...", "Connecting...");
                // The user name is trimmed and lower-cased before it is sent and before it is
                // saved.
                string u = user.Text.Trim().ToLowerInvariant();
                var body = new System.Collections.Generic.Dictionary<string, object> { { "username", u }, { "password", pass.Text }, { "device", device } };
                ApiResult r;
                // The verify endpoint is chosen by whether the code box is showing; the password
                // is sent again with the code.
                if (code.Visible) { body["code"] = code.Text.Trim(); r = await Net.Post("https://portal.example/api/launcher/verify" + L.Query, body); }
                else r = await Net.Post("https://portal.example/api/launcher/login" + L.Query, body);
                // The button is re-enabled before the reply is handled, so every outcome below
                // leaves it usable.
                go.Enabled = true;
                // A need_code reply shows the code box with the e-mail the server names, changes
                // the button to confirm and focuses the code box.
                if (Json.Bool(r.Data, "need_code")) { codeLabel.Text = L.T("CÓDIGO ENVIADO PARA ", "CÓDIGO ENVIADO A ", "CODE SENT TO ") + Json.Str(r.Data, "email").ToUpperInvariant(); codeLabel.Visible = code.Visible = true; go.Text = L.T("CONFIRMAR", "CONFIRMAR", "CONFIRM"); msg.ForeColor = Theme.GoldDark; msg.Text = L.T("Confira seu e-mail (e a caixa de spam) e digite o código de 6 números.", "Revisa tu correo (y la carpeta de spam) y escribe el código de 6 números.", "Check your e-mail (and the spam folder) and type the 6-digit code."); code.Focus(); return; }
                // A failure shows the server's error in red and keeps the typed values.
                if (!r.Ok) { msg.ForeColor = Theme.Red; msg.Text = r.Error; return; }
                token = Json.Str(r.Data, "token");
                username = u;
                account = Json.Get(r.Data, "account");
                gamePassword = Util.Md5(pass.Text); // senha do jogo = MD5 da senha do login
                // The new session is saved, so the next launcher start signs in without the form.
                Util.SaveSession(username, token, gamePassword);
                // The ready text replaces the status only when the update has finished.
                status.Text = updated ? L.T("Tudo pronto. Bom jogo!", "Todo listo. ¡Buen juego!", "All set. Have fun!") : status.Text;
                // Play unlocks if the update is done, and the account tab now shows the account
                // page because token is set.
                UpdatePlay(); Invalidate(); ShowView("account");
            };
            // Enter and the button both submit, so this flag stops a second request while one is
            // in flight.
            bool busy = false;
            Func<System.Threading.Tasks.Task> submit = async () => { if (busy) return; busy = true; try { await doLogin(); } finally { busy = false; } };
            go.Click += async (s, e) => await submit();
            // Enter in any of the three boxes submits; SuppressKeyPress keeps the key from
            // reaching the box.
            KeyEventHandler key = async (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; await submit(); } };
            // Handlers attach to the code box too, so Enter works for the second step.
            user.KeyDown += key; pass.KeyDown += key; code.KeyDown += key;
            (user.Text == "" ? user : pass).Focus();
        }

        void ShowAccount()
        {
            // Layout starts at the top of the panel.
            cy = 0;
            Heading(L.T("MINHA CONTA", "MI CUENTA", "MY ACCOUNT"));
            // The placeholder letter is the user name's first character, or "?" when there is no
            // name.
            var avatar = new AvatarBox { Letter = string.IsNullOrEmpty(username) ? "?" : username.Substring(0, 1).ToUpperInvariant() };
            avatar.SetBounds(16, cy, 104, 104);
            content.Controls.Add(avatar);
            string mainPortrait = account != null ? Json.Str(account, "avatar") : "";
            // A portrait from account data is loaded only when it comes from the portal prefix.
            if (mainPortrait.StartsWith("https://portal.example/")) LoadAvatar(avatar, mainPortrait);
            // top marks where the avatar starts; the texts to its right start 18 pixels lower.
            int top = cy;
            cy = top + 18;
            Lbl(username, 18f, Theme.Ink, true, 136);
            if (account != null)
            {
                // Cash and the escala count come from the account data saved at sign-in or
                // returned by the play request.
                Lbl(string.Format("Cash: {0}    ·    Escala: {1} AP usados", Json.Num(account, "cash"), Json.Num(account, "escala")), 10f, Theme.GoldDark, false, 136);
            }
            // Continues below whichever is taller, the texts or the 104-pixel avatar, plus 14
            // pixels.
            cy = Math.Max(cy, top + 104) + 14;
            if (account != null)
            {
                Heading(L.T("PERSONAGENS", "PERSONAJES", "CHARACTERS"));
                var chars2 = Json.List(account, "characters");
                if (chars2.Count == 0) Lbl(L.T("Você ainda não criou personagens. Clique em JOGAR para começar!", "Todavía no creaste personajes. ¡Haz clic en JUGAR para empezar!", "You haven't created any characters yet. Click PLAY to start!"), 10f, Theme.Muted);
                // Columns are 162 pixels wide with at least one: a client width of 600 gives (600
                // − 24) / 162 = 3 per row.
                int perRow = Math.Max(1, (content.ClientSize.Width - 24) / 162);
                for (int i = 0; i < chars2.Count; i++)
                {
                    var c = chars2[i];
                    // Grid position from the index: with 3 per row, index 4 is column 1 and row 1,
                    // so x = 16 + 162 = 178 and y is 170 below the first row.
                    int cx = 16 + (i % perRow) * 162, cyRow = cy + (i / perRow) * 170;
                    string cname = Json.Str(c, "given_name");
                    // The letter is the first character after any leading '[' characters; a name
                    // made only of '[' gives an empty letter.
                    var box = new AvatarBox { Letter = (cname.TrimStart('[').Substring(0, Math.Min(1, cname.TrimStart('[').Length))).ToUpperInvariant() };
                    box.SetBounds(cx + 27, cyRow, 96, 96);
                    content.Controls.Add(box);
                    string pUrl = Json.Str(c, "portrait");
                    // Character portraits load only from the portal prefix, like the other
                    // avatars.
                    if (pUrl.StartsWith("https://portal.example/")) LoadAvatar(box, pUrl);
                    // Long names are cut with an ellipsis inside the 150-pixel cell.
                    var nm = new Label { Text = cname, ForeColor = Theme.Ink, BackColor = Color.Transparent, Font = Theme.Title(10.5f), TextAlign = ContentAlignment.TopCenter, AutoEllipsis = true };
                    nm.SetBounds(cx, cyRow + 100, 150, 22);
                    content.Controls.Add(nm);
                    var info = new Label { Text = Json.Str(c, "classe") + " · Lv " + Json.Num(c, "level"), ForeColor = Theme.Muted, BackColor = Color.Transparent, Font = Theme.Body(9f), TextAlign = ContentAlignment.TopCenter };
                    info.SetBounds(cx, cyRow + 122, 150, 18);
                    content.Controls.Add(info);
                }
                // Moves cy past every row by rounding up: 4 characters at 3 per row make 2 rows,
                // so cy grows by 340.
                if (chars2.Count > 0) cy += (((chars2.Count + perRow - 1) / perRow)) * 170;
                Lbl(L.T("Troque o rosto de cada personagem por uma imagem sua em Minha conta no site (1.000 de cash cada).", "Cambia la cara de cada personaje por una imagen tuya en Mi cuenta en la web (1.000 de cash cada una).", "Change each character's face to your own picture in My account on the website (1,000 cash each)."), 9f, Theme.Muted);
            }
            else Lbl(L.T("Clique em JOGAR para ver seus personagens aqui.", "Haz clic en JUGAR para ver tus personajes aquí.", "Click PLAY to see your characters here."), 10f, Theme.Muted);
            // Small gap before the buttons.
            cy += 12;
            var pageBtn = new FancyButton { Text = L.T("Minha conta no site", "Mi cuenta en la web", "My account on the website"), Primary = false, FontSize = 9f };
            // Opens the account page on the portal site.
            pageBtn.SetBounds(16, cy, 200, 36); pageBtn.Click += (s, e) => Util.Open("https://portal.example/conta"); content.Controls.Add(pageBtn);
            var logout = new FancyButton { Text = L.T("Sair da conta", "Cerrar sesión", "Sign out"), Primary = true, FontSize = 9f };
            // Sign-out clears the session through Logout, which brings back the login form.
            logout.SetBounds(228, cy, 160, 36); logout.Click += (s, e) => Logout(); content.Controls.Add(logout);
        }

        // ─── Configurações do jogo ─────────────────────────────────────
        void ShowSettings()
        {
            // Layout starts at the top of the panel.
            cy = 0;
            Heading(L.T("CONFIGURAÇÕES DO JOGO", "CONFIGURACIÓN DEL JUEGO", "GAME SETTINGS"));
            // The right-hand column later restarts at this height, so both columns line up under
            // the heading.
            int topY = cy;
            // The game's current settings, read as key and value pairs.
            var cfg = GameSettings.Read();
            // Adds a 260-pixel label, then a drop-down list holding the items with value selected,
            // or the first item when value is not among them, and moves cy 40.
            Func<string, string[], string, ComboBox> combo = (label, items, value) =>
            {
                Lbl(label, 9f, Theme.Muted, false, 16, 260);
                var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Body(10.5f) };
                cb.Items.AddRange(items);
                cb.SelectedItem = items.Contains(value) ? value : items[0];
                cb.SetBounds(16, cy, 240, 28); content.Controls.Add(cb); cy += 40;
                return cb;
            };
            // Missing keys leave null values, which produce "x" and select the first resolution.
            cfg.TryGetValue("ScreenWidth", out var w); cfg.TryGetValue("ScreenHeight", out var h); cfg.TryGetValue("FullScreenMode", out var fs);
            // Saved values of 1366 and 768 make "1366x768" the selection.
            var res = combo(L.T("RESOLUÇÃO", "RESOLUCIÓN", "RESOLUTION"), new[] { "1024x768", "1280x720", "1280x1024", "1366x768", "1600x900", "1920x1080", "2560x1440" }, w + "x" + h);
            // Only "1" counts as fullscreen; any other or missing value shows windowed.
            var mode = combo(L.T("MODO DE TELA", "MODO DE PANTALLA", "SCREEN MODE"), new[] { L.T("Janela", "Ventana", "Windowed"), L.T("Tela cheia", "Pantalla completa", "Fullscreen") }, fs == "1" ? L.T("Tela cheia", "Pantalla completa", "Fullscreen") : L.T("Janela", "Ventana", "Windowed"));
            // Idioma e interface do jogo.
            var langs = Updater.Languages.Select(x => x[1]).ToArray();
            // Languages entries hold a code and a display label; the current code is turned into
            // its label for the selection.
            string curLang = Updater.Languages.First(x => x[0] == Updater.Language)[1];
            var langBox = combo(L.T("IDIOMA DO JOGO", "IDIOMA DEL JUEGO", "GAME LANGUAGE"), langs, curLang);
            var themes = Updater.ThemeOptions.Select(x => x[0]).ToArray();
            // ThemeOptions entries hold a label, a theme value and an ultra flag, as the save
            // handler reads them.
            var themeBox = combo(L.T("INTERFACE DO JOGO", "INTERFAZ DEL JUEGO", "GAME INTERFACE"), themes, Updater.ThemeOptionLabel);
            // Pulls the warning up toward the last drop-down, which left 12 pixels of extra space
            // below it.
            cy -= 12;
            Lbl(L.T("Obrigatório ao trocar: SALVAR → esperar \"Verificar arquivos\" terminar → JOGAR.", "Obligatorio al cambiar: GUARDAR → esperar a que termine \"Verificar archivos\" → JUGAR.", "Required after changing: SAVE → wait for \"Verify files\" to finish → PLAY."), 8f, Theme.Crimson, false, 16, 260);
            cy += 4;
            // Checked means the launcher closes after the game starts; it reads and writes the
            // keep-open file.
            var closeBox = new CheckBox { Text = L.T("Fechar o launcher ao entrar no jogo", "Cerrar el launcher al entrar al juego", "Close the launcher when the game starts"), Checked = MainForm.CloseOnPlay, AutoSize = false, BackColor = Color.Transparent,
                ForeColor = Theme.Ink, Font = Theme.Body(9f) };
            closeBox.SetBounds(16, cy, 260, 24);
            content.Controls.Add(closeBox);
            cy += 26;
            // Reflects and later sets the in-game ping display.
            var pingBox = new CheckBox { Text = L.T("Mostrar o ping no jogo (ao lado do minimapa)", "Mostrar el ping en el juego (junto al minimapa)", "Show ping in game (next to the minimap)"), Checked = PingOverlay.ShowPing, AutoSize = false, BackColor = Color.Transparent, ForeColor = Theme.Ink, Font = Theme.Body(9f) };
            pingBox.SetBounds(16, cy, 280, 24); content.Controls.Add(pingBox); cy += 26;
            // Reflects and later sets the Discord presence shown while playing.
            var discordBox = new CheckBox { Text = L.T("Mostrar no Discord que estou jogando", "Mostrar en Discord que estoy jugando", "Show on Discord that I'm playing"), Checked = Presence.Enabled, AutoSize = false, BackColor = Color.Transparent, ForeColor = Theme.Ink, Font = Theme.Body(9f) };
            discordBox.SetBounds(16, cy, 260, 24); content.Controls.Add(discordBox); cy += 26;
            // Reflects the chat translation file, which is on by default.
            var chatBox = new CheckBox { Text = L.T("Traduzir o chat para o idioma do jogo", "Traducir el chat al idioma del juego", "Translate chat to the game language"), Checked = MainForm.ChatTranslate, AutoSize = false, BackColor = Color.Transparent, ForeColor = Theme.Ink, Font = Theme.Body(9f) };
            chatBox.SetBounds(16, cy, 270, 24); content.Controls.Add(chatBox); cy += 30;
            // ─── Coluna à direita: desempenho / vídeo ───
            int colX = 300, colY0 = cy;
            // The right column starts at x 300 and is at least 260 wide: a client width of 600
            // gives 600 − 300 − 30 = 270.
            int colW = Math.Max(260, content.ClientSize.Width - colX - 30);
            // Moves the cursor back up to lay out the right column beside the left one.
            cy = topY;

            // The detected card names, shown under the profile list and used for the suggestion.
            string gpus = Video.DetectGpus();
            Lbl(L.T("PLACA DE VÍDEO", "TARJETA GRÁFICA", "GRAPHICS CARD"), 9f, Theme.Muted, false, colX, colW);
            var gpuBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Body(10.5f) };
            // The list index is the profile number, so the saved profile selects its own entry.
            gpuBox.Items.AddRange(Video.Profiles); gpuBox.SelectedIndex = Video.Profile;
            gpuBox.SetBounds(colX, cy, 260, 28); content.Controls.Add(gpuBox); cy += 32;
            // The detected cards are shown only when detection found something.
            if (gpus.Length > 0) Lbl("Detectado: " + gpus, 8.5f, Theme.Muted, false, colX, colW);
            cy += 8;
            Lbl(L.T("CORREÇÃO DE TRAVAMENTO (dgVoodoo2)", "CORRECCIÓN DE LAG (dgVoodoo2)", "LAG FIX (dgVoodoo2)"), 9f, Theme.Muted, false, colX, colW);
            var fix = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Body(10.5f) };
            fix.Items.AddRange(new object[] { L.T("Desligada", "Desactivada", "Off"), L.T("Ligada (recomendado NVIDIA/AMD)", "Activada (recomendado NVIDIA/AMD)", "On (recommended for NVIDIA/AMD)") });
            // Index 1 means the fix is on.
            fix.SelectedIndex = Video.FixEnabled ? 1 : 0;
            fix.SetBounds(colX, cy, 260, 28); content.Controls.Add(fix); cy += 34;
            Lbl(L.T("Use se o jogo trava ou dá lag ao passar o mouse nos itens. Escolha sua placa: o launcher configura tudo sozinho. Se piorar, é só desligar.", "Úsala si el juego se traba o da lag al pasar el ratón por los ítems. Elige tu tarjeta: el launcher lo configura todo solo. Si empeora, solo desactívala.", "Use it if the game freezes or lags when hovering over items. Pick your card: the launcher sets everything up by itself. If it gets worse, just turn it off."), 8.5f, Theme.Muted, false, colX, colW);
            cy += 4;
            // Checked when the tweaks are saved as on, and also on a machine with no saved video
            // configuration.
            var tweakBox = new CheckBox { Text = L.T("Otimizações do Windows (tela cheia sem travadas e imagem nítida)", "Optimizaciones de Windows (pantalla completa sin tirones e imagen nítida)", "Windows optimizations (smooth fullscreen and sharp image)"), Checked = Video.WindowsTweaks || !Video.Configured, AutoSize = false,
                BackColor = Color.Transparent, ForeColor = Theme.Ink, Font = Theme.Body(9f) };
            tweakBox.SetBounds(colX, cy, colW, 36); content.Controls.Add(tweakBox); cy += 40;
            // Choosing profile 1 or 2 turns the fix on, profile 3 turns it off, and any other
            // profile leaves the fix choice as it is.
            gpuBox.SelectedIndexChanged += (s, e) =>
            {
                if (gpuBox.SelectedIndex == 1 || gpuBox.SelectedIndex == 2) fix.SelectedIndex = 1;
                else if (gpuBox.SelectedIndex == 3) fix.SelectedIndex = 0;
            };
            // The suggestion line shows only while the default profile is kept with the fix off
            // and a nonzero suggestion exists.
            if (Video.Profile == 0 && !Video.FixEnabled && Video.Suggest(gpus) > 0)
                Lbl(L.T("Sugestão para o seu PC: ", "Sugerencia para tu PC: ", "Suggestion for your PC: ") + Video.Profiles[Video.Suggest(gpus)], 8.5f, Theme.Crimson, false, colX, colW);

            // ─── Gráficos avançados ───
            cy = Math.Max(cy, colY0);
            // The advanced section starts below whichever column ended lower.
            Heading(L.T("GRÁFICOS AVANÇADOS", "GRÁFICOS AVANZADOS", "ADVANCED GRAPHICS"));
            Lbl(L.T("⚠ Ajuste aqui e clique em SALVAR. O que você salva no launcher vale mais que o menu de vídeo do jogo: toda vez que o jogo abre, o launcher reaplica estas opções. Não mude o FPS dentro do jogo (lá só existem 30/60/120).", "⚠ Ajusta aquí y haz clic en GUARDAR. Lo que guardas en el launcher vale más que el menú de vídeo del juego: cada vez que el juego se abre, el launcher vuelve a aplicar estas opciones. No cambies los FPS dentro del juego (allí solo hay 30/60/120).", "⚠ Adjust here and click SAVE. What you save in the launcher overrides the game's video menu: every time the game opens, the launcher reapplies these options. Don't change FPS inside the game (it only has 30/60/120)."), 9f, Theme.Crimson, false, 16);
            cy += 6;
            // Both advanced columns start at this height.
            int advTop = cy;
            // The FPS list comes from AdvGraphics, with the saved value selected.
            var fpsBox = combo(L.T("FPS MÁXIMO", "FPS MÁXIMO", "MAX FPS"), AdvGraphics.FpsValues, AdvGraphics.Fps);
            string off = L.T("Desligado", "Desactivado", "Off");
            // Built with off selected, then the next line replaces that with the saved index.
            var anisoBox = combo(L.T("FILTRO ANISOTRÓPICO", "FILTRO ANISOTRÓPICO", "ANISOTROPIC FILTER"), new[] { off, "4x", "8x", "16x" }, off);
            anisoBox.SelectedIndex = AdvGraphics.Aniso;
            // The cursor after the FPS and filter lists, used after the other column is done.
            int rightBottom = cy; // fim da coluna da esquerda
            cy = advTop; // vai para a coluna da direita
            Lbl("ANTIALIASING", 9f, Theme.Muted, false, colX, colW);
            var aaBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Body(10.5f) };
            aaBox.Items.AddRange(new object[] { off, "2x", "4x", "8x" });
            // The list index matches the saved antialias level.
            aaBox.SelectedIndex = AdvGraphics.Antialias;
            aaBox.SetBounds(colX, cy, 260, 28); content.Controls.Add(aaBox);
            cy += 40;
            var vsync = new CheckBox { Text = L.T("VSync (evita cortes na imagem)", "VSync (evita cortes en la imagen)", "VSync (prevents screen tearing)"), Checked = AdvGraphics.VSync, AutoSize = false, BackColor = Color.Transparent,
                ForeColor = Theme.Ink, Font = Theme.Body(9f) };
            vsync.SetBounds(colX, cy, colW, 24); content.Controls.Add(vsync);
            cy += 26;
            var perf = new CheckBox { Text = L.T("Modo de desempenho (FPS mais estável)", "Modo de rendimiento (FPS más estable)", "Performance mode (steadier FPS)"), Checked = AdvGraphics.Performance, AutoSize = false, BackColor = Color.Transparent,
                ForeColor = Theme.Ink, Font = Theme.Body(9f) };
            perf.SetBounds(colX, cy, colW, 24); content.Controls.Add(perf);
            cy += 28;
            var evt = new CheckBox { Text = L.T("Modo Evento — PC fraco (menos personagens e efeitos na tela, evita o Send Bug em eventos lotados)", "Modo Evento — PC débil (menos personajes y efectos en pantalla, evita el Send Bug en eventos llenos)", "Event Mode — weak PC (fewer characters and effects on screen, avoids Send Bug in crowded events)"), Checked = AdvGraphics.EventMode, AutoSize = false, BackColor = Color.Transparent,
                ForeColor = Theme.Ink, Font = Theme.Body(9f) };
            evt.SetBounds(colX, cy, colW, 36); content.Controls.Add(evt);
            cy += 38;
            // The recommendation shows only when event mode is suggested for this machine and
            // still off, with the RAM size in whole gigabytes.
            if (AdvGraphics.EventModeSuggested && !AdvGraphics.EventMode)
                Lbl(L.T("Recomendado para o seu PC (", "Recomendado para tu PC (", "Recommended for your PC (") + Crash.RamGB.ToString("0") + L.T(" GB de RAM).", " GB de RAM).", " GB of RAM)."), 8.5f, Theme.Crimson, false, colX, colW);
            // Continues below the lower of the two advanced columns.
            cy = Math.Max(cy, rightBottom);
            // When the dgVoodoo2 configuration is missing, the note adds that the fix must be on
            // for these three options to work.
            Lbl(L.T("Filtro, antialiasing e VSync usam a correção dgVoodoo2" + (AdvGraphics.HasConf ? "." : ": ligue a correção acima para eles valerem.") + " Valores altos pesam mais na placa de vídeo.", "Filtro, antialiasing y VSync usan la corrección dgVoodoo2" + (AdvGraphics.HasConf ? "." : ": activa la corrección de arriba para que funcionen.") + " Valores altos exigen más a la tarjeta gráfica.", "Filter, antialiasing and VSync use the dgVoodoo2 fix" + (AdvGraphics.HasConf ? "." : ": turn on the fix above for them to work.") + " High values are heavier on the graphics card."), 8.5f, Theme.Muted);

            // Gap before the message line and the buttons.
            cy += 8;
            // A single space reserves one line for the save result.
            var msg = Lbl(" ", 9.5f, Theme.GoldDark, false, 16);
            var save = new FancyButton { Text = L.T("SALVAR", "GUARDAR", "SAVE"), FontSize = 10f };
            // The save button sits under the message line at the cursor's final position.
            save.SetBounds(16, cy, 140, 36);
            // Applies every setting in a fixed order: video, toggles, fix, game settings, advanced
            // graphics, then the language and interface choices, which may force a file check.
            save.Click += async (s, e) =>
            {
                // Locked during the save; the finally block unlocks it on every outcome.
                save.Enabled = false;
                try
                {
                    // The profile and the toggles are written first, so they stay saved even if a
                    // later step throws.
                    Video.ApplyProfile(gpuBox.SelectedIndex);
                    Video.WindowsTweaks = tweakBox.Checked;
                    MainForm.CloseOnPlay = closeBox.Checked;
                    PingOverlay.ShowPing = pingBox.Checked;
                    Presence.Enabled = discordBox.Checked;
                    MainForm.ChatTranslate = chatBox.Checked;
                    // Enabling the fix reports its progress on the message line.
                    if (fix.SelectedIndex == 1) await Video.EnableFix(t => msg.Text = t);
                    else Video.DisableFix();
                    // The resolution text is split at 'x', so "1920x1080" gives width 1920 and
                    // height 1080.
                    string[] r = ((string)res.SelectedItem).Split('x');
                    var values = new System.Collections.Generic.Dictionary<string, string> {
                        { "ScreenWidth", r[0] }, { "ScreenHeight", r[1] },
                        { "FullScreenMode", mode.SelectedIndex == 1 ? "1" : "0" }, { "FpsLockValue", (string)fpsBox.SelectedItem } };
                    // Resolution, screen mode and the FPS lock are written together into the
                    // game's settings.
                    GameSettings.Write(values);
                    AdvGraphics.Fps = (string)fpsBox.SelectedItem;
                    // The filter, antialias and VSync choices go into the advanced graphics file
                    // as their list indexes.
                    AdvGraphics.WriteConf(anisoBox.SelectedIndex, aaBox.SelectedIndex, vsync.Checked);
                    AdvGraphics.Performance = perf.Checked;
                    AdvGraphics.EventMode = evt.Checked;
                    // Idioma e interface são aplicados na hora, sem reiniciar.
                    string sel = Updater.Languages.First(x => x[1] == (string)langBox.SelectedItem)[0];
                    // The chosen interface row gives the theme value and, in its third entry, the
                    // ultra flag.
                    var th = Updater.ThemeOptions.First(x => x[0] == (string)themeBox.SelectedItem);
                    string newTheme = th[1];
                    // Ultra is on only when the row's flag is "1"; it is set even when the theme
                    // itself does not change.
                    Updater.Ultra = th[2] == "1";
                    bool themeChanged = false, langFailed = false;
                    // Changing the interface throws while a game process is running; the catch
                    // then shows the reason, and the settings written above stay saved.
                    if (newTheme != Updater.Theme)
                    {
                        if (Process.GetProcessesByName("GrandFantasia").Length > 0) throw new Exception(L.T("feche o jogo para trocar a interface", "cierra el juego para cambiar la interfaz", "close the game to change the interface"));
                        Updater.Theme = newTheme;
                        themeChanged = true;
                    }
                    if (sel != Updater.Language)
                    {
                        // The new language is stored first, so the texts, the home query and the
                        // translation sync below all use it.
                        Updater.Language = sel;
                        RefreshTexts(); // idioma do launcher na hora
                        // The home data is fetched again in the new language without being
                        // awaited; its results rebuild the side card and the data tabs.
                        _ = LoadHome();
                        // Failures are cleared before the sync, so langFailed reflects only this
                        // sync.
                        updater.LastFailures.Clear();
                        updater.SyncTranslation();
                        langFailed = updater.LastFailures.Count > 0;
                        // A language change also needs the full file check below, just like an
                        // interface change.
                        themeChanged = true;
                    }
                    // Deleting the file list, which the update chain reads, makes the next run
                    // check every file again.
                    if (themeChanged)
                    {
                        // Arquivos da tradução/interface mudaram: JOGAR só libera depois de verificar tudo.
                        try { File.Delete(Path.Combine(Config.GameDir, ".gfa", "files.txt")); } catch { }
                        // Play locks until the new run finishes with no failures.
                        updated = false;
                        UpdatePlay();
                        status.Text = L.T("Aplicando a mudança: verificando arquivos (obrigatório). O JOGAR libera quando terminar.", "Aplicando el cambio: verificando archivos (obligatorio). JUGAR se habilita al terminar.", "Applying the change: verifying files (required). PLAY unlocks when it finishes.");
                        // Not awaited; if a run is already active, it is queued through
                        // rerunPending.
                        _ = RunUpdate();
                    }
                    // The message reports the translation sync done above, not the file check that
                    // RunUpdate has only started, nor failures left by an earlier run.
                    msg.Text = langFailed ? L.T("Não foi possível trocar o idioma: feche o jogo e tente de novo.", "No se pudo cambiar el idioma: cierra el juego e inténtalo de nuevo.", "Could not change the language: close the game and try again.") : (themeChanged ? L.T("Salvo. Aguarde a verificação de arquivos (obrigatória) terminar antes de JOGAR.", "Guardado. Espera a que termine la verificación de archivos (obligatoria) antes de JUGAR.", "Saved. Wait for the file check (required) to finish before PLAY.") : L.T("Configurações salvas. Valem na próxima vez que o jogo abrir.", "Configuración guardada. Se aplica la próxima vez que abras el juego.", "Settings saved. They apply the next time the game opens."));
                }
                catch (Exception ex) { msg.Text = L.T("Não foi possível salvar: ", "No se pudo guardar: ", "Could not save: ") + ex.Message + (Process.GetProcessesByName("GrandFantasia").Length > 0 ? L.T(" (feche o jogo antes)", " (cierra el juego antes)", " (close the game first)") : ""); }
                finally { save.Enabled = true; }
            };
            content.Controls.Add(save);
            // Verificar de novo os arquivos do jogo.
            var fixBtn = new FancyButton { Text = L.T("Verificar arquivos", "Verificar archivos", "Verify files"), Primary = false, FontSize = 9f };
            // Deletes the same file list and runs the update, awaiting it, so every game file is
            // checked again.
            fixBtn.SetBounds(168, cy, 170, 36);
            // A missing file list is fine; the delete error is ignored and the run still happens.
            fixBtn.Click += async (s, e) => { try { File.Delete(Path.Combine(Config.GameDir, ".gfa", "files.txt")); } catch { } updated = false; await RunUpdate(); };
            content.Controls.Add(fixBtn);
            // Brilho e cores do jogo.
            var visualBtn = new FancyButton { Text = L.T("Visual do jogo (brilho e cores)", "Visual del juego (brillo y colores)", "Game look (brightness and colors)"), Primary = false, FontSize = 9f };
            // Opens the brightness and color dialog modal to this window; false here differs from
            // the first-run call in Play.
            visualBtn.SetBounds(350, cy, 250, 36);
            visualBtn.Click += (s, e) => { using (var f = new VisualForm(false)) f.ShowDialog(this); };
            content.Controls.Add(visualBtn);
        }

        /// <summary>
        /// Stops both timers before the base close, so no countdown or refresh handler runs against
        /// a closing form.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            tick.Stop();
            refresh.Stop();
            base.OnFormClosing(e);
        }
    }
}
