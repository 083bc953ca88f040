using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace RallaLio
{
    /// <summary>
    /// Themed modal alert of the protection. Without an owner (the guard child, which has no
    /// window of its own) it opens centred on the screen and on top of the game.
    /// </summary>
    public class GuardAlert : Form
    {
        GuardAlert(string title, string text)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = true;
            BackColor = Theme.Parch1;
            ForeColor = Theme.Ink;
            try { Icon = new Icon(new MemoryStream(Theme.Res("icon.ico"))); } catch { }
            const int w = 480;
            var head = new Panel();
            head.SetBounds(0, 0, w, 44);
            head.Paint += (s, e) => { var g = e.Graphics; Theme.Hq(g); Theme.BoxHead(g, new Rectangle(0, 0, w, 44), title); };
            Controls.Add(head);
            var body = new Label { Text = text, AutoSize = false, BackColor = Color.Transparent, ForeColor = Theme.Ink, Font = Theme.Body(10f) };
            // The label is as tall as the wrapped text needs, so long server messages fit.
            int h = TextRenderer.MeasureText(text, body.Font, new Size(w - 40, 2000), TextFormatFlags.WordBreak).Height + 8;
            body.SetBounds(20, 58, w - 40, h);
            Controls.Add(body);
            var ok = new FancyButton { Text = "OK", FontSize = 10f };
            ok.SetBounds((w - 120) / 2, 70 + h, 120, 36);
            ok.Click += (s, e) => Close();
            Controls.Add(ok);
            AcceptButton = ok;
            ClientSize = new Size(w, 120 + h);
        }

        public static void Show(IWin32Window owner, string title, string text)
        {
            using (var f = new GuardAlert(title, text))
            {
                if (owner != null) { f.StartPosition = FormStartPosition.CenterParent; f.ShowDialog(owner); }
                else { f.StartPosition = FormStartPosition.CenterScreen; f.TopMost = true; f.ShowDialog(); }
            }
        }
    }
}
