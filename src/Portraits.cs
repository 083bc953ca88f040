/*
 * Fills the three roster portrait slots and the HUD avatar in the game's UI folder with DDS
 * textures built from the account's image URLs. Apply reads the URLs, and Load fetches each
 * through a hashed on-disk cache, returning a detached bitmap or null. WriteDds cover-scales and
 * crops the image into a fixed frame inside a 128x128 texture, masks the alpha to a circle for the
 * HUD, then writes a raw header and the pixels. A null image gives a fully transparent texture,
 * which EnsureDefaults also writes for each missing file.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace RallaLio
{
    // Downloads the account's portrait images and converts them to the UI\ DDS files
    // the game client renders: three roster slots and the HUD avatar.
    public static class Portraits
    {
        static string UiDir { get { return Path.Combine(Config.GameDir, "UI"); } }
        static string CacheDir { get { return Path.Combine(Config.GameDir, ".gfa", "portraits"); } }

        // writes transparent placeholder files for any portrait that does not exist yet
        public static void EnsureDefaults()
        {
            try
            {
                // Slots use an 88x105 frame at the texture's top-left and the HUD an 80x80 frame;
                // existing files are left untouched, and any failure stops the rest silently.
                for (int i = 1; i <= 3; i++)
                {
                    string slot = Path.Combine(UiDir, "avatar_s" + i + ".dds");
                    if (!File.Exists(slot)) WriteDds(slot, null, 128, 128, 88, 105, false);
                }
                string hud = Path.Combine(UiDir, "avatar_hud.dds");
                if (!File.Exists(hud)) WriteDds(hud, null, 128, 128, 80, 80, false);
            }
            catch { }
        }

        public static async Task Apply(object account)
        {
            var game = Json.Get(account, "game");
            IList slots = Json.List(game, "slots");
            for (int i = 0; i < 3; i++)
            {
                // A missing, null or short slot entry gives an empty URL, so Load returns null and
                // the slot file is overwritten with a transparent texture.
                string u = i < slots.Count && slots[i] != null ? Convert.ToString(slots[i]) : "";
                using (Image img = await Load(u))
                    WriteDds(Path.Combine(UiDir, "avatar_s" + (i + 1) + ".dds"), img, 128, 128, 88, 105, false);
            }
            // Only the HUD image is written with the circular mask.
            using (Image hudImg = await Load(Json.Str(game, "hud")))
                WriteDds(Path.Combine(UiDir, "avatar_hud.dds"), hudImg, 128, 128, 80, 80, true);
        }

        // circle mask: alpha channel of the embedded 128x128 PNG
        static Bitmap hudMask;
        static Bitmap HudMask()
        {
            // Loaded lazily on first use and kept for the rest of the process.
            if (hudMask == null)
                using (Stream s = typeof(Portraits).Assembly.GetManifestResourceStream("hudmask.png"))
                    hudMask = new Bitmap(s);
            return hudMask;
        }

        static async Task<Image> Load(string url)
        {
            // Only URLs under the portal's own prefix are fetched; anything else gives no image.
            if (string.IsNullOrEmpty(url) || !url.StartsWith("https://game-portal.example/"))
                return null;
            try
            {
                Directory.CreateDirectory(CacheDir);
                // The cache name is the first 24 hex characters of the URL's SHA-256, so a URL is
                // downloaded once and a cached file is not refreshed.
                string cache = Path.Combine(CacheDir, Util.Sha256(url).Substring(0, 24) + ".png");
                if (!File.Exists(cache)) File.WriteAllBytes(cache, await Net.GetBytes(url));
                // Copying into a new Bitmap lets the stream be disposed, since an image from
                // Image.FromStream needs its stream while it lives; any download or decode error
                // gives null.
                using (var ms = new MemoryStream(File.ReadAllBytes(cache)))
                using (var i = Image.FromStream(ms))
                    return new Bitmap(i);
            }
            catch { return null; }
        }

        // image -> uncompressed 32-bit DDS of the given size, scaled to cover the frame
        // and centre-cropped
        static void WriteDds(string path, Image img, int texW, int texH, int frameW, int frameH, bool round)
        {
            using (var bmp = new Bitmap(texW, texH, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.Transparent);
                    if (img != null)
                    {
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        // The larger ratio makes the image cover the frame: a 200x100 image into
                        // 88x105 scales by max(0.44, 1.05) = 1.05, is drawn 210x105 at x = -61, y
                        // = 0, and the clip keeps the middle 88 columns.
                        float scale = Math.Max(frameW / (float)img.Width, frameH / (float)img.Height);
                        float sw = img.Width * scale, sh = img.Height * scale;
                        var dst = new RectangleF((frameW - sw) / 2f, (frameH - sh) / 2f, sw, sh);
                        g.SetClip(new Rectangle(0, 0, frameW, frameH));
                        g.DrawImage(img, dst);
                        g.ResetClip();
                    }
                }
                // Rows are copied one at a time using Stride, so any row padding is dropped and px
                // is tightly packed BGRA.
                var data = bmp.LockBits(new Rectangle(0, 0, texW, texH), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                var px = new byte[texW * texH * 4];
                for (int y = 0; y < texH; y++)
                    Marshal.Copy(data.Scan0 + y * data.Stride, px, y * texW * 4, texW * 4);
                bmp.UnlockBits(data);
                // round avatars: multiply the alpha by the circle mask
                if (round && img != null)
                {
                    Bitmap mask = HudMask();
                    for (int y = 0; y < texH; y++)
                        for (int x = 0; x < texW; x++)
                        {
                            // Mask pixels outside the mask's size count as 0, making those texels
                            // transparent; alpha 200 under mask alpha 128 becomes 200*128/255 =
                            // 100.
                            int m = (x < mask.Width && y < mask.Height) ? mask.GetPixel(x, y).A : 0;
                            int idx = (y * texW + x) * 4 + 3;       // A of BGRA
                            px[idx] = (byte)(px[idx] * m / 255);
                        }
                }
                // The 128-byte header holds the magic, header size 124, flags, height, width, row
                // pitch texW*4, then a pixel format with 32 bits per pixel and channel masks
                // matching the BGRA byte order of px, then caps.
                var h = new byte[128];
                Action<int, int> W = (off, v) => BitConverter.GetBytes(v).CopyTo(h, off);
                h[0] = 68; h[1] = 68; h[2] = 83; h[3] = 32;          // "DDS "
                W(4, 124); W(8, 0x100F); W(12, texH); W(16, texW); W(20, texW * 4);
                W(76, 32); W(80, 0x41); W(88, 32);
                W(92, 0xFF0000); W(96, 0x00FF00); W(100, 0x0000FF); W(104, unchecked((int)0xFF000000));
                W(108, 0x1000);
                // write to a temporary file and move it into place
                string tmp = path + ".tmp";
                // Writing a temp file first keeps readers from seeing a half-written texture; the
                // old file is deleted before the move because File.Move does not overwrite.
                using (var fs = File.Create(tmp)) { fs.Write(h, 0, 128); fs.Write(px, 0, px.Length); }
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
        }
    }
}
