using System;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace RallaLio
{
    /// <summary>
    /// Video fix: replaces the game's DirectX 9 translation layer with
    /// dgVoodoo2 and applies Windows graphics tweaks: GPU choice, legacy
    /// scaling and high-DPI awareness.
    /// </summary>
    public static class Video
    {
        /// <summary>
        /// The release zip is pinned by URL and SHA-256 below, so changing the version means
        /// updating ZipSha and DllSha together.
        /// </summary>
        const string ZipUrl = "https://github.com/dege-diosg/dgVoodoo2/releases/download/v2.87.5/dgVoodoo2_87_5.zip";
        // Integrity pins
        const string ZipSha = "5ffde6927f7355ca3fdd5d785b581256a8e6539fa13e395a891ade6ba1040850";
        /// <summary>
        /// Hash of the extracted MS/x86/D3D9.dll; FixEnabled also compares against it, so any other
        /// D3D9.dll counts as the game's own.
        /// </summary>
        const string DllSha = "6a0ca214784be04b7c8b547105aa9d79acf4dc26c0b6f8702b437ddca54058b2";

        // === Windows compatibility tweaks (HKCU registry) ===
        const string CompatKey = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
        // DISABLEDXMAXIMIZEDWINDOWEDMODE = legacy scaling; HIGHDPIAWARE = crisp on scaled displays
        const string CompatFlags = "~ DISABLEDXMAXIMIZEDWINDOWEDMODE HIGHDPIAWARE";

        /// <summary>
        /// Index order matters: Suggest and ApplyProfile treat 1 and 2 as dedicated cards and 3 as
        /// integrated, and Profile clamps to this length.
        /// </summary>
        public static string[] Profiles
        {
            get
            {
                if (L.En) return new[] { "Automatic (Windows decides)", "NVIDIA (dedicated card)", "AMD (dedicated card)", "Intel / integrated graphics" };
                if (L.Es) return new[] { "Automático (Windows decide)", "NVIDIA (tarjeta dedicada)", "AMD (tarjeta dedicada)", "Intel / gráfica integrada" };
                return new[] { "Automático (Windows decide)", "NVIDIA (placa dedicada)", "AMD (placa dedicada)", "Intel / placa integrada" };
            }
        }
        /// <summary>
        /// The wrapper is installed under the exact name the game loads, replacing its DirectX 9
        /// layer in place.
        /// </summary>
        static string Dll { get { return Path.Combine(Config.GameDir, "D3D9.dll"); } }
        static string Conf { get { return Path.Combine(Config.GameDir, "dgVoodoo.conf"); } }
        /// <summary>
        /// Holds the game's own D3D9.dll; DisableFix moves it back only when no D3D9.dll remains.
        /// </summary>
        static string Backup { get { return Path.Combine(Config.GameDir, "D3D9.dll.antes-gfa"); } }
        static string ProfileFile { get { return Path.Combine(Config.GameDir, ".gfa", "video.txt"); } }
        /// <summary>Full path of the game executable.</summary>
        static string GameExe { get { return Path.GetFullPath(Path.Combine(Config.GameDir, "GrandFantasia.exe")); } }
        /// <summary>
        /// Counts as configured once a profile has been saved, whatever value it holds.
        /// </summary>
        public static bool Configured { get { return File.Exists(ProfileFile); } }

        /// <summary>Windows compatibility tweaks (DPI + legacy window scaling) on the game
        /// executable (AppCompatFlags Layers in HKCU), effective on next launch.</summary>
        public static bool WindowsTweaks
        {
            get
            {
                try
                {
                    using (var k = Registry.CurrentUser.OpenSubKey(CompatKey))
                    {
                        // Only the exact flag string counts as on, so flags set by the user or
                        // other tools read as off.
                        return k != null && Convert.ToString(k.GetValue(GameExe)) == CompatFlags;
                    }
                }
                catch { return false; }
            }
            set
            {
                using (var k = Registry.CurrentUser.CreateSubKey(CompatKey))
                {
                    // Turning off deletes the value only when it still holds our flags, leaving
                    // other compatibility settings untouched.
                    if (value) k.SetValue(GameExe, CompatFlags);
                    else if (Convert.ToString(k.GetValue(GameExe)) == CompatFlags) k.DeleteValue(GameExe, false);
                }
            }
        }

        public static int Profile
        {
            // A missing, unreadable or out-of-range file falls back to 0 (automatic).
            get { try { int p; return int.TryParse(File.ReadAllText(ProfileFile).Trim(), out p) && p >= 0 && p < Profiles.Length ? p : 0; } catch { return 0; } }
            set { Directory.CreateDirectory(Path.GetDirectoryName(ProfileFile)); File.WriteAllText(ProfileFile, value.ToString()); }
        }

        /// <summary>
        /// Reports on only when the installed file matches the pinned hash; read errors count as
        /// off.
        /// </summary>
        public static bool FixEnabled { get { try { return File.Exists(Dll) && Util.Sha256File(Dll) == DllSha; } catch { return false; } } }

        /// <summary>GPUs detected in the computer (WMI).</summary>
        public static string DetectGpus()
        {
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController"))
                    return string.Join(" + ", s.Get().Cast<ManagementObject>().Select(m => Convert.ToString(m["Name"])).Where(n => !string.IsNullOrWhiteSpace(n)));
            }
            catch { return ""; }
        }

        /// <summary>Suggests the launcher profile based on the detected GPU.</summary>
        public static int Suggest(string gpus)
        {
            var s = (gpus ?? "").ToUpperInvariant();
            // NVIDIA names are checked before AMD and Intel, so a hybrid laptop listing "Intel ...
            // + NVIDIA ..." suggests 1.
            if (s.Contains("NVIDIA") || s.Contains("GEFORCE") || s.Contains("RTX") || s.Contains("GTX")) return 1;
            if (s.Contains("RADEON") || s.Contains("AMD")) return 2;
            if (s.Contains("INTEL")) return 3;
            return 0;
        }

        /// <summary>Applies the per-app GPU preference in
        /// Windows (GpuPreference=1 iGPU / 2 high-performance / absent = auto).</summary>
        public static void ApplyProfile(int profile)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\DirectX\UserGpuPreferences"))
            {
                // NVIDIA and AMD both map to the high-performance GPU, since Windows only tells
                // integrated from high-performance.
                if (profile == 1 || profile == 2) k.SetValue(GameExe, "GpuPreference=2;"); // dedicated
                else if (profile == 3) k.SetValue(GameExe, "GpuPreference=1;");             // integrated
                else k.DeleteValue(GameExe, false);                                          // automatic
            }
            // Saved only after the registry write succeeds, so a registry failure leaves the old
            // profile.
            Profile = profile;
        }

        /// <summary>Replaces the DirectX 9 translation layer with dgVoodoo2 (reversible).</summary>
        public static async Task EnableFix(Action<string> status)
        {
            // Already installed: only the configuration is refreshed, with no download.
            if (FixEnabled) { WriteConf(); return; }
            var zip = Path.Combine(Path.GetTempPath(), "gfa-dgvoodoo.zip");
            status(L.T("Baixando a correção (dgVoodoo2, 9 MB)...", "Descargando la corrección (dgVoodoo2, 9 MB)...", "Downloading the fix (dgVoodoo2, 9 MB)..."));
            await Net.DownloadFile(ZipUrl, zip, (d, t) => status(string.Format(
                L.T("Baixando a correção... {0}", "Descargando la corrección... {0}", "Downloading the fix... {0}"), Util.FormatSize(d))));
            // Checked before opening the archive so an altered or truncated download is never
            // unpacked.
            if (Util.Sha256File(zip) != ZipSha)
            {
                File.Delete(zip);
                throw new Exception(L.T("o arquivo baixado não confere (segurança). Tente de novo mais tarde.", "el archivo descargado no coincide (seguridad). Inténtalo de nuevo más tarde.", "the downloaded file doesn't match (security). Try again later."));
            }
            // Extracted beside the game under a temporary name so the live D3D9.dll is touched
            // only after the new one passes its hash.
            var newDll = Dll + ".gfa-new";
            using (var archive = ZipFile.OpenRead(zip))
            {
                // Zip entries may use either slash, so names are normalised before matching the
                // 32-bit DLL path.
                var entry = archive.Entries.FirstOrDefault(e => e.FullName.Replace('\\', '/').Equals("MS/x86/D3D9.dll", StringComparison.OrdinalIgnoreCase));
                if (entry == null) throw new Exception(L.T("arquivo da correção incompleto.", "archivo de la corrección incompleto.", "fix file incomplete."));
                entry.ExtractToFile(newDll, true);
            }
            File.Delete(zip);
            if (Util.Sha256File(newDll) != DllSha)
            {
                File.Delete(newDll);
                throw new Exception(L.T("o arquivo da correção não confere (segurança).", "el archivo de la corrección no coincide (seguridad).", "the fix file doesn't match (security)."));
            }
            // The first original is backed up only once; re-enabling after a manual swap never
            // overwrites that backup.
            if (File.Exists(Dll) && !File.Exists(Backup)) File.Move(Dll, Backup);
            if (File.Exists(Dll)) File.Delete(Dll);
            // Delete then move because File.Move fails when the target exists on .NET Framework.
            File.Move(newDll, Dll);
            WriteConf();
        }

        /// <summary>Restores the game's original translation layer.</summary>
        public static void DisableFix()
        {
            // Only our own DLL is removed; a D3D9.dll with another hash is left in place.
            if (FixEnabled) File.Delete(Dll);
            // The marker line written by WriteConf keeps a configuration the user supplied from
            // being deleted.
            if (File.Exists(Conf) && File.ReadAllText(Conf).Contains("gfa-armageddon")) File.Delete(Conf);
            // Restoring after the delete means the backup never overwrites a DLL still present.
            if (!File.Exists(Dll) && File.Exists(Backup)) File.Move(Backup, Dll);
        }

        /// <summary>Writes the bundled dgVoodoo2 configuration, marked as the launcher's.</summary>
        static void WriteConf()
        {
            // Latin-1 (code page 28591) maps bytes one-to-one, so the resource is copied unchanged
            // apart from the marker line.
            using (var s = typeof(Video).Assembly.GetManifestResourceStream("dgVoodoo.conf"))
            using (var r = new StreamReader(s, System.Text.Encoding.GetEncoding(28591)))
            { File.WriteAllText(Conf, ";gfa-armageddon\r\n" + r.ReadToEnd(), System.Text.Encoding.GetEncoding(28591)); }
        }
    }

    /// <summary>Visual settings: contrast/saturation/brightness go to the dgVoodoo2
    /// configuration; the cool tint (and brightness without dgVoodoo2) is stored
    /// as a color tint file.
    /// </summary>
    public class VisualSettings
    {
        /// <summary>Presets: Brightness/Contrast/Saturation/Cool.</summary>
        public static readonly object[][] Presets = new[] {
            new object[] { "Padrão Armageddon", 100, 100, 100, 0 },
            new object[] { "Clássico GF", 90, 100, 85, 50 },
            new object[] { "Escuro", 78, 108, 90, 40 },
        };

        /// <summary>
        /// Load clamps Brightness to 50-120, Contrast to 80-130 and Saturation to 40-120; these
        /// fields themselves are unchecked.
        /// </summary>
        public int Brightness = 100, Contrast = 100, Saturation = 100, Cool = 0; // Cool 0-100

        static string File_ { get { return Path.Combine(Config.GameDir, ".gfa", "visual.txt"); } }
        static string TintFile { get { return Path.Combine(Config.GameDir, ".gfa", "visual.tint"); } }
        static string SeenFile { get { return Path.Combine(Config.GameDir, ".gfa", "visual-visto.txt"); } }
        static string Conf { get { return Path.Combine(Config.GameDir, "dgVoodoo.conf"); } }

        public static string PresetName(int i)
        {
            if (i == 0) return L.T("Padrão Armageddon (como era)", "Estándar Armageddon (como era)", "Armageddon default (as before)");
            if (i == 1) return L.T("Clássico GF (mais suave e frio)", "Clásico GF (más suave y frío)", "Classic GF (softer and cooler)");
            if (i == 2) return L.T("Escuro", "Oscuro", "Dark");
            return L.T("Personalizado", "Personalizado", "Custom");
        }
        /// <summary>
        /// The index must be below Presets.Length; the values are boxed ints, so the casts need int
        /// literals in Presets.
        /// </summary>
        public static VisualSettings Preset(int i)
        { var p = Presets[i]; return new VisualSettings { Brightness = (int)p[1], Contrast = (int)p[2], Saturation = (int)p[3], Cool = (int)p[4] }; }
        public int PresetIndex
        {
            get
            {
                for (int i = 0; i < Presets.Length; i++) { var p = Preset(i); if (p.Brightness == Brightness && p.Contrast == Contrast && p.Saturation == Saturation && p.Cool == Cool) return i; }
                // Presets.Length means no preset matches, which PresetName shows as custom.
                return Presets.Length; // custom
            }
        }

        public static VisualSettings Load()
        {
            var v = new VisualSettings();
            try
            {
                foreach (var line in File.ReadAllLines(File_))
                {
                    int eq = line.IndexOf('='); int n;
                    // Unknown keys, lines without a name and non-numeric values are skipped,
                    // keeping defaults.
                    if (eq > 0 && int.TryParse(line.Substring(eq + 1).Trim(), out n))
                        switch (line.Substring(0, eq).Trim())
                        {
                            case "brilho": v.Brightness = Clamp(n, 50, 120); break;
                            case "contraste": v.Contrast = Clamp(n, 80, 130); break;
                            case "saturacao": v.Saturation = Clamp(n, 40, 120); break;
                            case "frio": v.Cool = Clamp(n, 0, 100); break;
                        }
                }
            }
            catch { }
            return v;
        }
        static int Clamp(int v, int a, int b) { return v < a ? a : (v > b ? b : v); }
        /// <summary>Whether the user has already seen the visual settings choice.</summary>
        public static bool Seen
        {
            // Only existence matters; the file content is not read.
            get { return System.IO.File.Exists(SeenFile); }
            set
            {
                try
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(SeenFile));
                    if (value) System.IO.File.WriteAllText(SeenFile, "1");
                    else System.IO.File.Delete(SeenFile);
                }
                catch { }
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(File_));
            File.WriteAllText(File_, $"brilho={Brightness}\r\ncontraste={Contrast}\r\nsaturacao={Saturation}\r\nfrio={Cool}\r\n");
            Apply();
        }

        /// <summary>Multipliers of the "cool" tint (each unit removes from Red/Green,
        /// Blue stays).</summary>
        public float[] CoolMul { get { return new[] { 1f - 0.14f * Cool / 100f, 1f - 0.05f * Cool / 100f, 1f }; } }

        /// <summary>Writes the settings and applies them. Contrast/saturation/brightness
        /// go into the dgVoodoo2 configuration when present; the cool tint (and
        /// brightness when dgVoodoo2 is absent) is stored in the tint file, which is
        /// removed when the tint is neutral.</summary>
        public void Apply()
        {
            bool ini = File.Exists(Conf);
            if (ini)
            {
                IniPatch.Set(Conf, "General", "Brightness", Brightness.ToString());
                IniPatch.Set(Conf, "General", "Contrast", Contrast.ToString());
                IniPatch.Set(Conf, "General", "Color", Saturation.ToString());
            }

            var fc = CoolMul;
            // Brightness above 100 cannot be expressed by a multiplier capped at 255, so it is
            // limited to 1; e.g. 78 gives 0.78.
            float bg = ini ? 1f : Math.Min(1f, Brightness / 100f); // no dgVoodoo: brightness also goes via the tint
            var tint = new byte[3];
            // Example: Cool 50 with dgVoodoo gives 0.93, 0.975, 1 times 255, bytes 237, 249, 255.
            for (int i = 0; i < 3; i++) tint[i] = (byte)Math.Max(0, Math.Min(255, (int)Math.Round((double)(fc[i] * bg * 255f))));
            Directory.CreateDirectory(Path.GetDirectoryName(TintFile));
            // A neutral tint removes the file, so nothing is applied when no change is wanted.
            if (tint[0] == 255 && tint[1] == 255 && tint[2] == 255)
            { if (File.Exists(TintFile)) File.Delete(TintFile); }
            else File.WriteAllBytes(TintFile, tint);
        }

        /// <summary>Re-applies the saved visual settings at launch.</summary>
        public static void ApplyOnLaunch()
        {
            // Runs only when settings were saved, so a fresh install keeps the game untouched;
            // errors never block launch.
            try { if (File.Exists(File_)) Load().Apply(); } catch { }
        }

        /// <summary>Color matrix combining saturation, contrast, brightness and the cool tint.</summary>
        public ColorMatrix Matrix()
        {
            float s = Saturation / 100f, k = Contrast / 100f, br = Brightness / 100f;
            // Luma weights scaled by (1 - s): s = 1 leaves colours unchanged, s = 0 gives
            // greyscale.
            float lr = (1 - s) * 0.299f, lg = (1 - s) * 0.587f, lb = (1 - s) * 0.114f;

            var f = CoolMul;
            var matrix = new[] {
                new[]{lr + s, lr,     lr,     0f, 0f}, // R   = (lum + s*R) * k + offs
                new[]{lg,     lg + s, lg,     0f, 0f},
                new[]{lb,     lb,     lb + s, 0f, 0f},
                new[]{0f,     0f,     0f,     1f, 0f}, // alpha
                new[]{0f,     0f,     0f,     0f, 1f}, // bias identity
            };
            // Pulls mid-grey fixed while scaling contrast: with k = 1.2 the offset is -0.1, so 0.5
            // stays 0.5.
            float offs = 0.5f * (1 - k);
            var m = new float[5][];
            for (int r = 0; r < 5; r++)
            {
                m[r] = new float[5];
                for (int c = 0; c < 3; c++)
                    m[r][c] = (r < 3 ? matrix[r][c] * k : (r == 4 ? offs : 0f)) * br * f[c];
                m[r][3] = r == 3 ? 1f : 0f;
                m[r][4] = r == 4 ? 1f : 0f;
            }
            return new ColorMatrix(m);
        }
    }
}
