/*
 * Builds a fixed-size dialog that lets the player tune the game's brightness, contrast, saturation
 * and temperature and see the result on a sample image. The constructor loads the settings object
 * `v`, lays out the controls top to bottom, and wires the handlers. A preset pick or a slider move
 * writes into `v` and calls Sync. Sync pushes `v` back into every control under the `loading`
 * guard and then redraws the preview through `v`'s colour matrix. Nothing is written to disk until
 * the save button calls `v.Save()`.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace RallaLio
{
    /// <summary>Painel CONFIGURÁVEL de visual do jogo (brilho, contraste, cores,
    /// temperatura). No início mostra uma prévia aplicada e deixa trocar o
    /// visual (ex.: do quente original pro claro clássico do GF).</summary>
    public class VisualForm : Form
    {
        /// <summary>
        /// Single source of truth for the four values; sliders and presets write into it and Sync
        /// reads from it, so the controls never hold state of their own.
        /// </summary>
        private readonly VisualSettings v;
        /// <summary>
        /// Stays null if the preview image fails to load; Preview then does nothing and the picture
        /// box stays empty.
        /// </summary>
        private readonly Image src;
        private readonly PictureBox pic = new PictureBox();
        private readonly ComboBox preset = new ComboBox();
        private readonly List<TrackBar> bars = new List<TrackBar>();
        private readonly List<Label> vals = new List<Label>();
        /// <summary>
        /// Set while Sync is assigning control values, so the ValueChanged and SelectedIndexChanged
        /// handlers ignore those programmatic changes instead of writing back into `v` and calling
        /// Sync again recursively.
        /// </summary>
        private bool loading;

        /// <summary>
        /// `onPlay` switches the texts and buttons to the before-launch variant, and makes Cancel
        /// also mark the screen as seen.
        /// </summary>
        public VisualForm(bool onPlay)
        {
            v = VisualSettings.Load();
            Text = L.T("GF Armageddon - Visual do jogo", "GF Armageddon - Visual del juego", "GF Armageddon - Game look");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Parch1;
            ForeColor = Theme.Ink;
            Font = Theme.Body(9.5f);
            ClientSize = new Size(760, 440);
            // Icon and preview loading failures are swallowed so the dialog still opens; only the
            // preview is lost.
            try { Icon = new Icon(new MemoryStream(Theme.Res("icon.ico"))); } catch { }
            try { src = Theme.Img("visual-preview.jpg"); } catch { }

            int top = 14;
            Label lt = new Label { Text = L.T("VISUAL DO JOGO", "VISUAL DEL JUEGO", "GAME LOOK"), Font = Theme.Title(14), ForeColor = Theme.Crimson, AutoSize = false, BackColor = Color.Transparent };
            lt.SetBounds(16, top, 728, 30); Controls.Add(lt);
            top += 34;
            Label desc = new Label
            {
                Text = onPlay
                    ? L.T("Novo! Antes de entrar, confira o visual do jogo. Achou claro ou quente demais? Escolha \"Clássico GF\" ou \"Escuro\", ou ajuste do seu jeito. Você pode mudar quando quiser em Configurações > Visual do jogo.",
                          "¡Nuevo! Antes de entrar, revisa el visual del juego. ¿Muy claro o cálido? Elige \"Clásico GF\" u \"Oscuro\", o ajústalo a tu gusto. Puedes cambiarlo cuando quieras en Configuración > Visual del juego.",
                          "New! Before you play, check the game's look. Too bright or too warm? Pick \"Classic GF\" or \"Dark\", or adjust it your way. You can change it anytime in Settings > Game look.")
                    : L.T("Ajuste o brilho e as cores do jogo. A prévia ao lado mostra o resultado; vale na próxima vez que o jogo abrir.",
                          "Ajusta el brillo y los colores del juego. La vista previa muestra el resultado; se aplica la próxima vez que abras el juego.",
                          "Adjust the game's brightness and colors. The preview shows the result; it applies the next time the game opens."),
                AutoSize = false,
                BackColor = Color.Transparent,
                ForeColor = Theme.Ink,
                Font = Theme.Body(9.5f)
            };
            desc.SetBounds(16, top, 728, 40); Controls.Add(desc);
            top += 48;

            // Prévia à esquerda
            pic.SetBounds(16, top, 448, 210);
            pic.SizeMode = PictureBoxSizeMode.StretchImage;
            pic.BorderStyle = BorderStyle.FixedSingle;
            Controls.Add(pic);
            Label pl = new Label
            {
                Text = L.T("Prévia (tela de login do jogo)", "Vista previa (pantalla de inicio del juego)", "Preview (game login screen)"),
                AutoSize = false,
                ForeColor = Theme.Muted,
                BackColor = Color.Transparent,
                Font = Theme.Body(8.5f)
            };
            pl.SetBounds(16, top + 214, 448, 18); Controls.Add(pl);

            // Controles à direita
            int rx = 484, rw = 260, ry = top;
            Label l1 = new Label { Text = L.T("ESTILO", "ESTILO", "STYLE"), ForeColor = Theme.Muted, AutoSize = false, BackColor = Color.Transparent, Font = Theme.Body(9) };
            l1.SetBounds(rx, ry, rw, 18); Controls.Add(l1); ry += 20;
            preset.DropDownStyle = ComboBoxStyle.DropDownList;
            preset.Font = Theme.Body(10.5f);
            // The loop runs to `Presets.Length` inclusive, so the list has one entry more than
            // there are presets; selecting that last entry is ignored by the handler below, so it
            // only labels values that match no preset.
            for (int i = 0; i <= VisualSettings.Presets.Length; i++) preset.Items.Add(VisualSettings.PresetName(i));
            preset.SetBounds(rx, ry, rw, 28); Controls.Add(preset); ry += 38;

            // The call order fixes each slider's index (0 brightness, 1 contrast, 2 saturation, 3
            // temperature), and the switch in Bar and the array in Sync both rely on that order;
            // each call advances `ry` by 50 pixels.
            Bar(L.T("BRILHO", "BRILLO", "BRIGHTNESS"), 50, 120, rx, ref ry, rw);
            Bar(L.T("CONTRASTE", "CONTRASTE", "CONTRAST"), 80, 130, rx, ref ry, rw);
            Bar(L.T("SATURAÇÃO (cores)", "SATURACIÓN (colores)", "SATURATION (colors)"), 40, 120, rx, ref ry, rw);
            Bar(L.T("TEMPERATURA (quente → fria)", "TEMPERATURA (cálida → fría)", "TEMPERATURE (warm → cool)"), 0, 100, rx, ref ry, rw);

            top += 240;
            // Only checks whether `dgVoodoo.conf` exists in the game folder, to choose which
            // explanatory note to show; it does not change what the sliders store.
            bool glide = File.Exists(Path.Combine(Config.GameDir, "dgVoodoo.conf"));
            Label note = new Label
            {
                Text = glide
                    ? L.T("Brilho, contraste e saturação usam a correção dgVoodoo2; a temperatura funciona sempre.", "Brillo, contraste y saturación usan la corrección dgVoodoo2; la temperatura funciona siempre.", "Brightness, contrast and saturation use the dgVoodoo2 fix; temperature always works.")
                    : L.T("Sem a correção dgVoodoo2 (Configurações) só o brilho (para escurecer) e a temperatura funcionam.",
                          "Sin la corrección dgVoodoo2 (Configuración) solo funcionan el brillo (para oscurecer) y la temperatura.",
                          "Without the dgVoodoo2 fix (Settings) only brightness (to darken) and temperature work."),
                AutoSize = false,
                ForeColor = Theme.Muted,
                BackColor = Color.Transparent,
                Font = Theme.Body(8.5f)
            };
            note.SetBounds(16, top, 728, 20); Controls.Add(note);
            top += 30;

            FancyButton save = new FancyButton { Text = onPlay ? L.T("SALVAR E JOGAR", "GUARDAR Y JUGAR", "SAVE AND PLAY") : L.T("SALVAR", "GUARDAR", "SAVE"), FontSize = 10 };
            save.SetBounds(16, top, 190, 38);
            save.Click += (s, e) =>
            {
                // Seen is set and the dialog closed only after Save returns, so a failed save
                // shows the error and leaves the dialog open with Seen unchanged.
                try { v.Save(); VisualSettings.Seen = true; DialogResult = DialogResult.OK; }
                catch (Exception ex) { MessageBox.Show(this, L.T("Não foi possível salvar: ", "No se pudo guardar: ", "Could not save: ") + ex.Message, "GF Armageddon"); }
            };
            Controls.Add(save);
            FancyButton back = new FancyButton { Text = onPlay ? L.T("Jogar sem mudar", "Jugar sin cambiar", "Play without changes") : L.T("Cancelar", "Cancelar", "Cancel"), Primary = false, FontSize = 9 };
            back.SetBounds(218, top, 170, 38);
            // Cancel from the settings menu leaves Seen untouched; only the before-play variant
            // records that the screen was shown.
            back.Click += (s, e) => { if (onPlay) VisualSettings.Seen = true; DialogResult = DialogResult.Cancel; };
            Controls.Add(back);

            preset.SelectedIndexChanged += (s, e) =>
            {
                // Ignores the extra last entry (index equal to `Presets.Length`) and changes made
                // by Sync itself.
                if (loading || preset.SelectedIndex >= VisualSettings.Presets.Length) return;
                VisualSettings p = VisualSettings.Preset(preset.SelectedIndex);
                // Copies only the four values from the preset into `v`, keeping the same object
                // that Save later writes.
                v.Brightness = p.Brightness; v.Contrast = p.Contrast; v.Saturation = p.Saturation; v.Cool = p.Cool;
                Sync();
            };
            // Initial fill of the sliders, labels, preset choice and preview from the loaded
            // settings.
            Sync();
        }

        /// <summary>Cria um controle deslizante e seu rótulo com valor.</summary>
        private void Bar(string label, int min, int max, int x, ref int y, int w)
        {
            Label l = new Label { Text = label, ForeColor = Theme.Muted, AutoSize = false, BackColor = Color.Transparent, Font = Theme.Body(9) };
            l.SetBounds(x, y, w - 50, 18); Controls.Add(l);
            Label val = new Label { ForeColor = Theme.Ink, AutoSize = false, BackColor = Color.Transparent, Font = Theme.Body(9, FontStyle.Bold), TextAlign = ContentAlignment.TopRight };
            val.SetBounds(x + w - 50, y, 50, 18); Controls.Add(val);
            y += 18;
            TrackBar tb = new TrackBar { Minimum = min, Maximum = max, TickStyle = TickStyle.None, SmallChange = 1, LargeChange = 5, BackColor = Theme.Parch1 };
            tb.SetBounds(x - 4, y, w + 8, 30);
            // Captured before the add below, so the first slider gets 0, the second 1, and so on;
            // any index above 2 falls to the temperature case.
            int idx = bars.Count;
            tb.ValueChanged += (s, e) =>
            {
                if (loading) return;
                switch (idx)
                {
                    case 0: v.Brightness = tb.Value; break;
                    case 1: v.Contrast = tb.Value; break;
                    case 2: v.Saturation = tb.Value; break;
                    default: v.Cool = tb.Value; break;
                }
                Sync();
            };
            Controls.Add(tb);
            bars.Add(tb);
            vals.Add(val);
            // Each slider block uses 50 pixels of height: 18 for the labels plus 32 for the track
            // bar.
            y += 32;
        }

        /// <summary>Atualiza barras, rótulos, item de estilo e a prévia.</summary>
        private void Sync()
        {
            // Must be set before assigning the values, because setting TrackBar.Value and
            // SelectedIndex raises the change events.
            loading = true;
            int[] vs = { v.Brightness, v.Contrast, v.Saturation, v.Cool };
            for (int i = 0; i < bars.Count; i++)
            {
                // Clamps only what the slider shows, since setting a value outside Minimum and
                // Maximum would throw; e.g. a stored brightness of 140 puts the bar at 120, while
                // `v` and the label keep 140.
                bars[i].Value = Math.Max(bars[i].Minimum, Math.Min(bars[i].Maximum, vs[i]));
                // Temperature shows a number, or the word "original" when it is 0; the other three
                // get a percent sign, e.g. contrast 95 shows "95%".
                vals[i].Text = (i == 3) ? (vs[i] == 0 ? L.T("original", "original", "original") : vs[i].ToString()) : (vs[i] + "%");
            }
            // Lets `v` decide which entry to show, so a manual slider change can move the
            // selection to the extra last entry without applying a preset.
            preset.SelectedIndex = v.PresetIndex;
            loading = false;
            // Called after `loading` is cleared, since drawing does not raise control events.
            Preview();
        }

        /// <summary>Desenha a prévia com o visual atual.</summary>
        private void Preview()
        {
            if (src == null) return;
            // Renders at the source image's full size; the picture box stretches it to fit.
            Bitmap b = new Bitmap(src.Width, src.Height);
            using (Graphics g = Graphics.FromImage(b))
            using (ImageAttributes ia = new ImageAttributes())
            {
                // Every pixel of the source is transformed through the matrix built from the
                // current four values, so the preview reflects `v` exactly as it is now.
                ia.SetColorMatrix(v.Matrix());
                g.DrawImage(src, new Rectangle(0, 0, b.Width, b.Height), 0, 0, src.Width, src.Height, GraphicsUnit.Pixel, ia);
            }
            // The old bitmap is disposed only after the new one is assigned, so the picture box
            // never holds a disposed image and each Sync frees the previous render.
            Image old = pic.Image;
            pic.Image = b;
            if (old != null) old.Dispose();
        }
    }
}
