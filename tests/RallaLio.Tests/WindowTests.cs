/*
 * Drives the launcher window through FormHost against the stub servers and a fresh game folder,
 * covering sign-in with a mailed code, PLAY, the home data views, the account view, saving
 * settings, the visual dialog and first-run suggestions. Most tests start from LoginView. They
 * then set and read the form's private fields with host.Set and host.Get, run its private methods
 * with host.Call, and touch controls only inside host.Ui so the work happens on the UI thread.
 * WaitFor polls a condition until a timeout given in seconds. Static settings and the saved
 * session that a test changes are reset at its end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace RallaLio.Tests
{
    // The launcher window against the stand-ins: sign-in and PLAY.
    public class WindowTests : GameDirTest
    {
        // Without the game in the folder the update stops at once and the window asks for the login.
        static FormHost LoginView()
        {
            // Clearing the saved session first keeps a session from an earlier test from skipping
            // past the login view this helper waits for.
            Util.ClearSession();
            var host = new FormHost();
            // Polls for up to 60 seconds until an ENTRAR button appears among the content
            // controls, and fails with "no login view" otherwise.
            Assert.True(host.WaitFor(() => host.Content.Controls.OfType<FancyButton>().Any(b => b.Text == "ENTRAR"), 60), "no login view");
            // The fresh folder has no GrandFantasia.exe, so this status shows the update stopped
            // before the login appeared.
            Assert.Equal("Coloque o launcher dentro da pasta do jogo (onde fica o GrandFantasia.exe).", host.Status);
            return host;
        }

        [Fact]
        public void SignInWithTheMailedCode()
        {
            // Forgetting this device makes the server ask for the mailed code instead of accepting
            // the password alone.
            ForgetDevice("jogador", Util.DeviceId());
            using (var host = LoginView())
            {
                // Fields come back in order: login, password, then the code field, which stays
                // hidden until the password is accepted.
                var fields = host.InView<TextBox>();
                // The login has a capital letter and a trailing space, yet the saved session at
                // the end holds "jogador", so the login is normalized before use. The lambda
                // returns 0 only to fit the value-returning Ui.
                host.Ui(() => { fields[0].Text = "Jogador "; fields[1].Text = "errada"; return 0; });
                host.Click("ENTRAR");
                Assert.True(host.WaitFor(() => host.HasLabel("Login ou senha incorretos."), 30), "no error shown");

                host.Ui(() => fields[1].Text = "segredo123");
                host.Click("ENTRAR");
                Assert.True(host.WaitFor(() => fields[2].Visible, 30), "no code field");
                // MailedCode reads the code that the stub mail received for this account.
                host.Ui(() => fields[2].Text = MailedCode("jogador"));
                host.Click("CONFIRMAR");
                Assert.True(host.WaitFor(() => host.HasLabel("jogador"), 30), "no account view");
                Assert.True(host.HasLabel("Aldara") && host.HasLabel("Borin"));
                Assert.Equal("jogador", Util.LoadSession()[0]);
            }
            // Runs outside the using block so the signed-in session does not leak into other
            // tests.
            Util.ClearSession();
        }

        [Fact]
        public void PlayStartsTheGameSignedIn()
        {
            // Tokens for a normal and a blocked account are fetched straight from the stub server,
            // without going through the window.
            string token = Json.Str(SignIn("jogador").Data, "token"), banned = Json.Str(SignIn("banido").Data, "token");
            using (var host = LoginView())
            {
                // The game stub is copied only after the login view is up, so the update has
                // already stopped; the "updated" field is then set by hand to unlock Play.
                File.Copy(GameStub, G("GrandFantasia.exe"));
                VisualSettings.Seen = true;
                PingOverlay.ShowPing = false;
                Presence.Enabled = false;
                // keepopen.txt is written with "1", so the window stays up after the game starts;
                // the rest of the test keeps using it.
                File.WriteAllText(G(".gfa", "keepopen.txt"), "1");
                // Sets the form's private fields as a sign-in would. gamePassword is the MD5 of
                // the password, and it later appears on the game's command line.
                Action<string, string> session = (tk, login) =>
                {
                    host.Set("token", tk);
                    host.Set("username", login);
                    host.Set("gamePassword", Util.Md5("segredo123"));
                };
                session(token, "jogador");
                host.Set("updated", true);
                Func<bool> closed = () => host.Status == "Jogo fechado. Até a próxima aventura!";
                try
                {
                    // Call starts the private Play method, and Done waits up to 60 seconds for
                    // what it returns to finish.
                    Assert.True(host.Done(host.Call("Play"), 60));
                    Assert.Equal("Jogo iniciado. Bom jogo!", host.Status);
                    Assert.True(WaitFor(() => File.Exists(G("main.log")), 30));
                    // The game stub writes its command line to main.log, which must end with
                    // "EasyFun -a <login> -p <md5 of the password>".
                    Assert.EndsWith(" EasyFun -a jogador -p " + Util.Md5("segredo123"), File.ReadAllText(G("main.log")).Trim());
                }
                finally
                {
                    // The window must see the game exit before it closes.
                    var game = host.Get("game") as Process;
                    // The stub is killed and the test waits for the closing status, so the next
                    // Play starts with no game running.
                    if (game != null) { Kill(game); WaitFor(closed, 15); }
                }
                Assert.True(closed());

                // A token the server no longer accepts signs out.
                session("bogus", "jogador");
                // With a token the server rejects, Play clears the token, sets the expiry status
                // and brings the ENTRAR button back.
                Assert.True(host.Done(host.Call("Play"), 60));
                Assert.Null(host.Get("token"));
                Assert.Equal("Sua sessão expirou. Entre novamente.", host.Status);
                Assert.NotNull(host.Button("ENTRAR"));

                // A blocked account gets the server's text in the protection alert.
                session(banned, "banido");
                // Play is not awaited here, because it stays open while the GuardAlert is shown;
                // the test finds the alert, checks its text and closes it, then waits for Play.
                var play = host.Call("Play");
                Form alert = null;
                // The assignment inside the lambda keeps the found alert for the next steps.
                Assert.True(host.WaitFor(() => (alert = Application.OpenForms.OfType<GuardAlert>().FirstOrDefault()) != null, 60));
                Assert.True(host.Ui(() => alert.Controls.OfType<Label>().Any(l => l.Text == "Esta conta está bloqueada. Fale com a equipe do jogo.")));
                host.Ui(() => { alert.Close(); return 0; });
                Assert.True(host.Done(play, 15));
                Assert.Equal("Esta conta está bloqueada. Fale com a equipe do jogo.", host.Status);
            }
        }

        // Clicks one of the window's fixed buttons: navigation and links carry their key in Tag.
        static void Nav(FormHost host, string key)
        {
            // Single fails unless exactly one button carries the key. Calling key.Equals(b.Tag)
            // also skips buttons whose Tag is null.
            host.Ui(() => { host.Form.Controls.OfType<FancyButton>().Single(b => key.Equals(b.Tag)).PerformClick(); return 0; });
        }

        static List<string> Labels(FormHost host, Control parent)
        {
            // Label texts come back in the parent's control order, which the card checks below
            // rely on.
            return host.Ui(() => parent.Controls.OfType<Label>().Select(l => l.Text).ToList());
        }

        [Fact]
        public void HomeDataFillsTheWindowAndItsViews()
        {
            // An open play session counts as a player in the status pill.
            PlaySession(Json.Str(SignIn("jogador").Data, "token"));
            using (var host = LoginView())
            {
                object home = host.Get("home");
                Assert.True(Json.Bool(home, "server.online"));
                Assert.InRange(Json.Num(home, "server.players"), 1, 10000);
                var side = (Control)host.Get("side");
                var card = Labels(host, side);
                Assert.Equal("OPEN BETA", card[0]);
                // The countdown format is days, then two-digit hours and minutes.
                Assert.Matches(@"^\d+d \d\dh \d\dm$", card[1]);
                Assert.Equal("OPEN BETA NO AR! termina 31/12", card[2]);
                Assert.Equal(new[] { "RECORDE DO DIA", "★ 1234 personagens", "jogaram hoje: 87" }, card.Skip(3));
                // The promo box shows only with a title; with an end time it has room for the countdown.
                Assert.Equal(140, host.Ui(() => side.Controls.OfType<Panel>().Single().Height));
                // Only the buttons that carry a Tag are listed, in the form's control order.
                Assert.Equal(new[] { "news:Notícias", "rank:Rankings", "war:TW e GvG", "account:Minha conta", "settings:Configurações",
                    "discord:Discord", "site:Site", "loja:Loja", "escala:Escala" },
                    host.Ui(() => host.Form.Controls.OfType<FancyButton>().Where(b => b.Tag != null).Select(b => b.Tag + ":" + b.Text).ToList()));

                Nav(host, "news");
                Assert.Subset(new HashSet<string>(Labels(host, host.Content)), new HashSet<string> { "Manutenção concluída", "Evento de inverno", "Notas da atualização" });

                // Each ranking kind shows its rows; player rows carry the initial and the portal avatar.
                Nav(host, "rank");
                // Each tuple holds the tab text, the number of 36-high row panels, and the
                // concatenated avatar letters; guild rows have no avatars.
                foreach (var k in new[] { ("Nível", 3, "ABS"), ("MVP", 2, "BA"), ("Batalha", 1, "C"), ("Guildas", 2, "") })
                {
                    host.Click(k.Item1);
                    Assert.Equal(k.Item2, host.Ui(() => host.Content.Controls.OfType<Panel>().Count(p => p.Height == 36)));
                    Assert.Equal(k.Item3, string.Concat(host.Ui(() => host.Content.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<AvatarBox>()).Select(b => b.Letter).ToList())));
                }
                host.Click("Nível");
                var boxes = host.Ui(() => host.Content.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<AvatarBox>()).ToList());
                // Avatars load in the background, so only the first two rows are waited on; the
                // third row has no portal avatar, and its Image stays null.
                Assert.True(host.WaitFor(() => boxes[0].Image != null && boxes[1].Image != null, 30), "no avatars");
                Assert.Null(host.Ui(() => boxes[2].Image));

                // The countdowns get a line's height and the owners list names an empty guild.
                Nav(host, "war");
                // Avatar boxes captured from the rank view must be disposed once another view
                // replaces it.
                Assert.True(host.Ui(() => boxes.All(b => b.IsDisposed)), "the rank view's controls were kept");
                // Tall means the label is at least one font line high, so a countdown line cannot
                // be squeezed out of sight.
                var war = host.Ui(() => host.Content.Controls.OfType<Label>().Select(l => new { l.Text, Tall = l.Height >= l.Font.Height }).ToList());
                foreach (string prefix in new[] { "começa em ", "próxima em " })
                {
                    var countdown = war.Single(l => l.Text.StartsWith(prefix));
                    Assert.Matches("^" + prefix + @"\d+d \d\dh \d\dm$", countdown.Text);
                    Assert.True(countdown.Tall, prefix + "has no height");
                }
                Assert.Contains("◆  Vale Verde:  Lobos do Norte", war.Select(l => l.Text));
                Assert.Contains("◆  Porto Cinza:  sem dono", war.Select(l => l.Text));
            }
        }

        [Fact]
        public void AccountViewShowsCashCharactersAndSignsOut()
        {
            ApiResult r = SignIn("jogador");
            using (var host = LoginView())
            {
                // The signed-in state is set through fields; account holds the JSON object from
                // the sign-in reply.
                host.Set("token", Json.Str(r.Data, "token"));
                host.Set("username", "jogador");
                host.Set("account", Json.Get(r.Data, "account"));
                // A saved session is needed so the test can prove that signing out deletes it.
                Util.SaveSession("jogador", Json.Str(r.Data, "token"), Util.Md5("segredo123"));
                Nav(host, "account");
                Assert.Subset(new HashSet<string>(Labels(host, host.Content)), new HashSet<string> { "jogador", "Cash: 1500    ·    Escala: 12 AP usados",
                    "Aldara", "Guerreira · Lv 80", "Borin", "Mago · Lv 42" });
                host.Click("Sair da conta");
                Assert.Null(Util.LoadSession());
                Assert.Null(host.Get("token"));
                Assert.NotNull(host.Button("ENTRAR"));
            }
        }

        [Fact]
        public void SettingsSaveAndVerifyFiles()
        {
            // With the game stub in place before the window opens, the update can finish and
            // unlock PLAY.
            File.Copy(GameStub, G("GrandFantasia.exe"));
            Util.SaveSession("jogador", Json.Str(SignIn("jogador").Data, "token"), Util.Md5("segredo123"));
            FileTests.CopyConf();
            // The full path is needed because the GPU preference is stored as a registry value
            // named after the exe's full path.
            string exe = Path.GetFullPath(G("GrandFantasia.exe"));
            using (var host = new FormHost())
            {
                try
                {
                    var play = (FancyButton)host.Get("play");
                    Assert.True(host.WaitFor(() => play.Enabled, 60), "PLAY stayed locked after the update");
                    Nav(host, "settings");
                    host.Ui(() =>
                    {
                        var combos = host.Content.Controls.OfType<ComboBox>().ToList();
                        // The combos have no names, so each one is found by an item only it
                        // contains.
                        Func<string, ComboBox> with = item => combos.First(c => c.Items.Contains(item));
                        with("1920x1080").SelectedItem = "1920x1080";
                        with("Tela cheia").SelectedItem = "Tela cheia";
                        with("144").SelectedItem = "144";
                        with("16x").SelectedItem = "16x";   // filter
                        // The antialiasing combo is found by its "2x" item, and "4x" is then
                        // selected.
                        with("2x").SelectedItem = "4x";     // antialiasing
                        with(Video.Profiles[3]).SelectedIndex = 3;
                        foreach (var c in host.Content.Controls.OfType<CheckBox>()) c.Checked = c.Text.StartsWith("VSync") || c.Text.StartsWith("Otimizações");
                        return 0;
                    });
                    host.Click("SALVAR");
                    Assert.True(host.WaitFor(() => host.HasLabel("Configurações salvas. Valem na próxima vez que o jogo abrir."), 30), "not saved");
                    // The saved message must be at least one line of Body 9.5 text tall.
                    Assert.True(host.Ui(() => host.Content.Controls.OfType<Label>().First(l => l.Text.StartsWith("Configurações salvas")).Height >= TextRenderer.MeasureText("A", Theme.Body(9.5f)).Height), "the message can't hold a line");
                    // "Tela cheia" is stored as FullScreenMode 1, and the resolution is split into
                    // width and height.
                    Assert.Equal(new[] { "1920", "1080", "1", "144" },
                        new[] { "ScreenWidth", "ScreenHeight", "FullScreenMode", "FpsLockValue" }.Select(k => IniPatch.Get(G("client.ini"), "Option", k)));
                    Assert.Equal(new[] { "1", "1", "1", "0", "0" },
                        new[] { "keepopen.txt", "noping.txt", "nodiscord.txt", "chattr.txt", "perf.txt" }.Select(f => File.ReadAllText(G(".gfa", f))));
                    // The "16x" filter choice is stored as the number 16, while antialiasing keeps
                    // its "4x" text.
                    Assert.Equal(new[] { "16", "4x", "true" },
                        new[] { "Filtering", "Antialiasing", "ForceVerticalSync" }.Select(k => IniPatch.Get(G("dgVoodoo.conf"), "DirectX", k)));
                    Assert.Equal(3, Video.Profile);
                    using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\DirectX\UserGpuPreferences"))
                        Assert.Equal("GpuPreference=1;", k.GetValue(exe));
                    Assert.True(Video.WindowsTweaks);

                    // A file changed by hand after the update is fetched again; PLAY waits for the check.
                    byte[] b = File.ReadAllBytes(G("data", "info.txt"));
                    // Flipping the low bit of the first byte changes the content but not the size.
                    b[0] ^= 1;
                    File.WriteAllBytes(G("data", "info.txt"), b);
                    var verify = host.Button("Verificar arquivos");
                    // The click and the read share one UI call, which shows that PLAY locks as
                    // soon as the check starts.
                    Assert.False(host.Ui(() => { verify.PerformClick(); return play.Enabled; }));
                    Assert.True(host.WaitFor(() => play.Enabled, 60), "PLAY stayed locked after the check");
                    // The repaired file must equal the copy in the stub portal's patch folder.
                    Assert.Equal(File.ReadAllBytes(Path.Combine(Repo, "stubs", "portal", "data", "patch", "data", "info.txt")), File.ReadAllBytes(G("data", "info.txt")));
                }
                finally
                {
                    // Resets the session, the video profile and the Windows tweaks, which the save
                    // step changed.
                    Util.ClearSession();
                    Video.ApplyProfile(0);
                    Video.WindowsTweaks = false;
                }
            }
        }

        [Fact]
        public void GameLookDialogSavesAPreset()
        {
            using (var host = LoginView())
            {
                Nav(host, "settings");
                var open = host.Button("Visual do jogo (brilho e cores)");
                // The button shows the dialog modally on the UI thread, whose loop keeps serving the test.
                host.Form.BeginInvoke(new Action(open.PerformClick));
                VisualForm dialog = null;
                Assert.True(host.WaitFor(() => (dialog = Application.OpenForms.OfType<VisualForm>().FirstOrDefault()) != null, 30), "no dialog");
                host.Ui(() => dialog.Controls.OfType<ComboBox>().Single().SelectedItem = "Escuro");
                // Choosing the "Escuro" preset sets the four sliders to these values.
                Assert.Equal(new[] { 78, 108, 90, 40 }, host.Ui(() => dialog.Controls.OfType<TrackBar>().Select(t => t.Value).ToArray()));
                Assert.Equal(DialogResult.OK, host.Ui(() =>
                {
                    dialog.Controls.OfType<FancyButton>().Single(x => x.Text == "SALVAR").PerformClick();
                    // SALVAR sets DialogResult to OK, which is read in the same UI call.
                    return dialog.DialogResult;
                }));
                Assert.True(host.WaitFor(() => !Application.OpenForms.OfType<VisualForm>().Any(), 15), "the dialog stayed open");
                // visual.txt holds one CRLF-terminated key=value line per slider, in slider order.
                Assert.Equal("brilho=78\r\ncontraste=108\r\nsaturacao=90\r\nfrio=40\r\n", File.ReadAllText(G(".gfa", "visual.txt")));
            }
        }

        [Fact]
        public void FirstRunSuggestionsFollowTheCardAndTheRam()
        {
            // Suggest maps a card name to a profile index without regard to case. A name listing
            // Intel with a NVIDIA or AMD card takes the other card's value, and a basic adapter,
            // an empty name or null give 0.
            Assert.Equal(new[] { 1, 1, 1, 1, 1, 2, 2, 2, 3, 0, 0, 0 },
                new[] { "NVIDIA Quadro P400", "geforce gt 730", "RTX 3060", "GTX 1650", "Intel(R) UHD Graphics 630 + NVIDIA GeForce GTX 1650",
                    "AMD Radeon RX 580", "radeon hd 5450", "Intel(R) HD Graphics + AMD Radeon(TM)", "Intel(R) UHD Graphics 620",
                    "Microsoft Basic Display Adapter", "", null }.Select(Video.Suggest));

            // Without WMI there is no card and the RAM is unknown: neither suggestion asks anything.
            using (var host = LoginView())
            {
                Assert.Equal("", Video.DetectGpus());
                Assert.False(AdvGraphics.EventModeSuggested);
                foreach (string name in new[] { "SuggestVideo", "SuggestEventMode" })
                {
                    // Both suggestion methods are private instance methods, so they are reached by
                    // reflection.
                    MethodInfo m = typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance);
                    IAsyncResult done = host.Form.BeginInvoke(new Action(() => m.Invoke(host.Form, null)));
                    // If either method opened a modal dialog, the queued call would not complete
                    // within 15 seconds.
                    Assert.True(done.AsyncWaitHandle.WaitOne(15000), name + " is waiting on a dialog");
                }
                // Neither suggestion may mark video as configured or write the event-mode marker
                // file.
                Assert.False(Video.Configured);
                Assert.False(File.Exists(G(".gfa", "modoevento-sugerido.txt")));
            }
        }
    }
}
