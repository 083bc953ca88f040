using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace RallaLio.Tests
{
    // The launcher window against the stand-ins: sign-in and PLAY.
    public class WindowTests : GameDirTest
    {
        // Without the game in the folder the update stops at once and the window asks for the login.
        static FormHost LoginView()
        {
            Util.ClearSession();
            var host = new FormHost();
            Assert.True(host.WaitFor(() => host.Content.Controls.OfType<FancyButton>().Any(b => b.Text == "ENTRAR"), 60), "no login view");
            Assert.Equal("Coloque o launcher dentro da pasta do jogo (onde fica o GrandFantasia.exe).", host.Status);
            return host;
        }

        [Fact]
        public void SignInWithTheMailedCode()
        {
            ForgetDevice("jogador", Util.DeviceId());
            using (var host = LoginView())
            {
                var fields = host.InView<TextBox>();
                host.Ui(() => { fields[0].Text = "Jogador "; fields[1].Text = "errada"; return 0; });
                host.Click("ENTRAR");
                Assert.True(host.WaitFor(() => host.HasLabel("Login ou senha incorretos."), 30), "no error shown");

                host.Ui(() => fields[1].Text = "segredo123");
                host.Click("ENTRAR");
                Assert.True(host.WaitFor(() => fields[2].Visible, 30), "no code field");
                host.Ui(() => fields[2].Text = MailedCode("jogador"));
                host.Click("CONFIRMAR");
                Assert.True(host.WaitFor(() => host.HasLabel("jogador"), 30), "no account view");
                Assert.True(host.HasLabel("Aldara") && host.HasLabel("Borin"));
                Assert.Equal("jogador", Util.LoadSession()[0]);
            }
            Util.ClearSession();
        }

        [Fact]
        public void PlayStartsTheGameSignedIn()
        {
            string token = Json.Str(SignIn("jogador").Data, "token"), banned = Json.Str(SignIn("banido").Data, "token");
            using (var host = LoginView())
            {
                File.Copy(GameStub, G("GrandFantasia.exe"));
                VisualSettings.Seen = true;
                PingOverlay.ShowPing = false;
                Presence.Enabled = false;
                File.WriteAllText(G(".gfa", "keepopen.txt"), "1");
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
                    Assert.True(host.Done(host.Call("Play"), 60));
                    Assert.Equal("Jogo iniciado. Bom jogo!", host.Status);
                    Assert.True(WaitFor(() => File.Exists(G("main.log")), 30));
                    Assert.EndsWith(" EasyFun -a jogador -p " + Util.Md5("segredo123"), File.ReadAllText(G("main.log")).Trim());
                }
                finally
                {
                    // The window must see the game exit before it closes.
                    var game = host.Get("game") as Process;
                    if (game != null) { Kill(game); WaitFor(closed, 15); }
                }
                Assert.True(closed());

                // A token the server no longer accepts signs out.
                session("bogus", "jogador");
                Assert.True(host.Done(host.Call("Play"), 60));
                Assert.Null(host.Get("token"));
                Assert.Equal("Sua sessão expirou. Entre novamente.", host.Status);
                Assert.NotNull(host.Button("ENTRAR"));

                // A blocked account gets the server's text in the protection alert.
                session(banned, "banido");
                var play = host.Call("Play");
                Form alert = null;
                Assert.True(host.WaitFor(() => (alert = Application.OpenForms.OfType<GuardAlert>().FirstOrDefault()) != null, 60));
                Assert.True(host.Ui(() => alert.Controls.OfType<Label>().Any(l => l.Text == "Esta conta está bloqueada. Fale com a equipe do jogo.")));
                host.Ui(() => { alert.Close(); return 0; });
                Assert.True(host.Done(play, 15));
                Assert.Equal("Esta conta está bloqueada. Fale com a equipe do jogo.", host.Status);
            }
        }
    }
}
