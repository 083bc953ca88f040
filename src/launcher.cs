/*
 * Persists launcher settings for one game directory: the [Option] entries of client.ini, the
 * dgVoodoo D3D9.dll and its dgVoodoo.conf, per-executable GPU and compatibility values under HKCU,
 * and picture settings. EnableFix, DisableFix and Repair agree on two things: a DLL whose digest
 * equals DllSha belongs to the launcher, and a dgVoodoo.conf containing the gfa-armageddon marker
 * was written by WriteConf. VisualSettings turns its percentages into dgVoodoo.conf entries plus a
 * three-byte tint file, or into a GDI+ ColorMatrix. All state lives in files under Config.GameDir
 * and its .gfa folder, or in the registry, so calls see each other's results only through those.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace RallaLio
{
    /// <summary>
    /// Reads and writes key=value pairs of client.ini; reading only looks at the [Option] section.
    /// </summary>
    public static class GameSettings
    {
        static string FilePath { get { return Path.Combine(Config.GameDir, "client.ini"); } }
        public static Dictionary<string, string> Read()
        {
            // Keys compare case-insensitively, so "width" and "Width" land in the same entry.
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Any I/O error, including a missing client.ini, ends parsing and returns whatever was
            // collected so far, possibly an empty dictionary.
            try
            {
                // True while the current lines belong to [Option]; every section header resets it.
                bool opt = false;
                foreach (var raw in File.ReadAllLines(FilePath, Encoding.Default))
                {
                    string s = raw.Trim();
                    if (s.StartsWith("["))
                    {
                        opt = s.Equals("[Option]", StringComparison.OrdinalIgnoreCase);
                        continue;
                    }
                    // Lines outside [Option] and lines starting with "//" are skipped.
                    if (!opt || s.StartsWith("//")) continue;
                    int eq = s.IndexOf('=');
                    // eq > 0 drops lines with no '=' or an empty key. "Width = 800" gives key
                    // "Width", value "800"; a repeated key keeps the last value.
                    if (eq > 0) d[s.Substring(0, eq).Trim()] = s.Substring(eq + 1).Trim();
                }
            }
            catch { }
            return d;
        }
        public static void Write(Dictionary<string, string> values)
        {
            Write(values, "Option");
        }

        public static void Write(Dictionary<string, string> values, string section)
        {
            // Creates an empty client.ini first so IniPatch.Set has a file to patch.
            if (!File.Exists(FilePath))
                System.IO.File.WriteAllText(FilePath, "");
            foreach (var kv in values)
                IniPatch.Set(FilePath, section, kv.Key, kv.Value);
        }
    }

    /// <summary>Low-level video options that are written directly into dgVoodoo.conf.</summary>
    public static class Video
    {
        // dgVoodoo2 2.87.5 (x86). SHA-256 values below are pinned so the
        // launcher refuses to run a tampered download.
        const string ZipUrl =
            "https://github.com/dege-diosg/dgVoodoo2/releases/download/v2.87.5/dgVoodoo2_87_5.zip";
        /// <summary>
        /// ZipSha is checked against the downloaded archive before extraction. DllSha is checked
        /// against the extracted DLL, and FixEnabled and Repair use it to recognise the launcher's
        /// own D3D9.dll.
        /// </summary>
        const string ZipSha = "5ffde6927f7355ca3fdd5d785b581256a8e6539fa13e395a891ade6ba1040850";
        const string DllSha = "6a0ca214784be04b7c8b547105aa9d79acf4dc26c0b6f8702b437ddca54058b2";

        const string CompatKey =
            @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";

        static string Dll { get { return Path.Combine(Config.GameDir, "D3D9.dll"); } }
        static string Conf { get { return Path.Combine(Config.GameDir, "dgVoodoo.conf"); } }
        /// <summary>
        /// Holds the D3D9.dll that was in place before the first install; EnableFix never
        /// overwrites an existing backup.
        /// </summary>
        static string Backup { get { return Path.Combine(Config.GameDir, "D3D9.dll.antes-gfa"); } }
        /// <summary>
        /// Its existence makes Configured true; its content is the profile index read by Profile.
        /// </summary>
        static string ProfileFile { get { return Path.Combine(Config.GameDir, ".gfa", "video.txt"); } }
        /// <summary>
        /// Stored as the compatibility layer value for the game executable; both accessors compare
        /// against this exact string.
        /// </summary>
        const string CompatFlags = "~ DISABLEDXMAXIMIZEDWINDOWEDMODE HIGHDPIAWARE";
        static string GameExe
        {
            get { return Path.GetFullPath(Path.Combine(Config.GameDir, "GrandFantasia.exe")); }
        }

        /// <summary>True once a GPU profile has been saved.</summary>
        public static bool Configured
        {
            get { return File.Exists(ProfileFile); }
        }

        /// <summary>Opt-in stability checkbox for DWM/HiDPI resizing and input issues.</summary>
        public static bool WindowsTweaks
        {
            get
            {
                // Only an exact match reads as true, so a different layer string set outside the
                // launcher shows as unchecked; any registry error gives false.
                try
                {
                    using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(CompatKey))
                        return k != null && Convert.ToString(k.GetValue(GameExe)) == CompatFlags;
                }
                catch { return false; }
            }
            set
            {
                using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(CompatKey))
                {
                    // Clearing deletes the value only when it still equals CompatFlags, leaving
                    // other layer settings alone.
                    if (value) k.SetValue(GameExe, CompatFlags);
                    else if (Convert.ToString(k.GetValue(GameExe)) == CompatFlags)
                        k.DeleteValue(GameExe, false);
                }
            }
        }

        public static string[] Profiles
        {
            get
            {
                // The entry order is the index used by Profile, Suggest and ApplyProfile: 0
                // automatic, 1 and 2 dedicated cards, 3 integrated. All three language arrays have
                // four entries.
                return L.En ? new[] { "Automatic (Windows decides)",
                                      "NVIDIA (dedicated card)",
                                      "AMD (dedicated card)",
                                      "Intel / integrated graphics" }
                     : L.Es ? new[] { "Automático (Windows decide)",
                                      "NVIDIA (tarjeta dedicada)",
                                      "AMD (tarjeta dedicada)",
                                      "Intel / gráfica integrada" }
                            : new[] { "Automático (Windows decide)",
                                      "NVIDIA (placa dedicada)",
                                      "AMD (placa dedicada)",
                                      "Intel / placa integrada" };
            }
        }

        public static int Profile
        {
            get
            {
                try
                {
                    int v;
                    // A missing file, text that is not a number, or a value outside 0..3 (for
                    // example "7") all read as 0.
                    return int.TryParse(File.ReadAllText(ProfileFile).Trim(), out v)
                        && v >= 0 && v < Profiles.Length ? v : 0;
                }
                catch { return 0; }
            }
            set
            {
                // Creates the .gfa folder on first save; this write is what makes Configured true.
                Directory.CreateDirectory(Path.GetDirectoryName(ProfileFile));
                File.WriteAllText(ProfileFile, value.ToString());
            }
        }

        /// <summary>True when the real dgVoodoo D3D9.dll is in place.</summary>
        public static bool FixEnabled
        {
            get
            {
                // Any error while hashing reads as "not enabled" instead of throwing.
                try { return File.Exists(Dll) && Util.Sha256File(Dll) == DllSha; }
                catch { return false; }
            }
        }

        /// <summary>Names of the machine's display adapters, e.g. "Intel(R) ... + AMD ...".</summary>
        public static string DetectGpus()
        {
            try
            {
                // WMI query over all video controllers; names are joined with " + " and blank
                // names are dropped. Any failure returns "".
                using (var s = new System.Management.ManagementObjectSearcher(
                    "SELECT Name FROM Win32_VideoController"))
                    return string.Join(" + ", System.Linq.Enumerable.Where(
                        System.Linq.Enumerable.Select(
                            System.Linq.Enumerable.Cast<System.Management.ManagementObject>(s.Get()),
                            m => Convert.ToString(m["Name"])),
                        n => !string.IsNullOrWhiteSpace(n)));
            }
            catch { return ""; }
        }

        /// <summary>Best profile for the detected adapters: 0 auto, 1 NVIDIA, 2 AMD,
        /// 3 Intel.</summary>
        public static int Suggest(string gpus)
        {
            string g = (gpus ?? "").ToUpperInvariant();
            // The checks run in order, so a hybrid system listing both an integrated adapter and a
            // dedicated card gets the dedicated profile (1 or 2). Null, empty or unrecognised
            // input gives 0.
            if (g.Contains("NVIDIA") || g.Contains("GEFORCE") || g.Contains("RTX") ||
                g.Contains("GTX")) return 1;
            if (g.Contains("RADEON") || g.Contains("AMD")) return 2;
            if (g.Contains("INTEL")) return 3;
            return 0;
        }

        /// <summary>Writes the Windows per-application GPU preference for the game
        /// executable only (HKCU), and records the choice.</summary>
        public static void ApplyProfile(int profile)
        {
            using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                @"Software\Microsoft\DirectX\UserGpuPreferences"))
            {
                // Both dedicated profiles write GpuPreference=2 (high performance); profile 3
                // writes 1 (power saving). Any other number deletes the value, and the false
                // argument keeps that from throwing when the value is absent.
                if (profile == 1 || profile == 2) k.SetValue(GameExe, "GpuPreference=2;");
                else if (profile == 3) k.SetValue(GameExe, "GpuPreference=1;");
                else k.DeleteValue(GameExe, false);   // 0 = let Windows decide
            }
            // The choice is recorded only after the registry write succeeds.
            Profile = profile;
        }

        /// <summary>
        /// Checks that a file looks like a complete 32-bit Windows DLL by reading its PE headers;
        /// any read error counts as invalid.
        /// </summary>
        static bool IsValidDll32(string path)
        {
            try
            {
                using (var fs = File.OpenRead(path))
                using (var br = new BinaryReader(fs))
                {
                    long size = fs.Length;
                    // Must be at least 1 KiB and start with the "MZ" DOS signature; offset 0x3C
                    // holds the PE header offset.
                    if (size < 1024 || br.ReadUInt16() != 0x5A4D) return false;
                    fs.Position = 0x3C;
                    int peOffset = br.ReadInt32();
                    // 248 bytes is a PE32 header set (4-byte signature, 20-byte file header,
                    // 224-byte optional header), which must fit inside the file.
                    if (peOffset <= 0 || peOffset > size - 248) return false;
                    fs.Position = peOffset;
                    if (br.ReadUInt32() != 0x00004550) return false;
                    // 0x4550 is the "PE\0\0" signature and 0x014C the x86 machine type, so 64-bit
                    // DLLs are rejected.
                    if (br.ReadUInt16() != 0x014C) return false;
                    int sections = br.ReadUInt16();
                    // Offset 20 holds SizeOfOptionalHeader followed by Characteristics; bit 0x2000
                    // marks a DLL, and the section count must be 1..96.
                    fs.Position = peOffset + 20;
                    int optionalSize = br.ReadUInt16();
                    int characteristics = br.ReadUInt16();
                    if ((characteristics & 0x2000) == 0 || sections <= 0 || sections > 96)
                        return false;
                    // The section table follows the optional header in 40-byte entries, with
                    // SizeOfRawData at +16 and PointerToRawData at +20. A section whose raw data
                    // runs past the end of the file means the file is truncated.
                    long table = peOffset + 24 + optionalSize;
                    for (int i = 0; i < sections; i++)
                    {
                        fs.Position = table + (i * 40) + 16;
                        uint rawSize = br.ReadUInt32();
                        uint rawPointer = br.ReadUInt32();
                        if (rawSize > 0 && (long)rawPointer + rawSize > size) return false;
                    }
                    // For files over 4 KiB, 4096 bytes sampled from the middle that are all zero
                    // mark a zero-filled file.
                    if (size > 4096)
                    {
                        fs.Position = size / 2;
                        byte[] sample = br.ReadBytes(4096);
                        if (System.Linq.Enumerable.All(sample, x => x == 0)) return false;
                    }
                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Reads and writes with code page 28591 (Latin-1), so every byte of the embedded text
        /// passes through unchanged. The marker line goes first and any existing dgVoodoo.conf is
        /// replaced.
        /// </summary>
        static void WriteConf()
        {
            // Embedded straight into the launcher at build time.
            using (var s = typeof(Video).Assembly.GetManifestResourceStream("dgVoodoo.conf"))
            using (var r = new StreamReader(s, Encoding.GetEncoding(28591)))
                File.WriteAllText(Conf, ";gfa-armageddon\r\n" + r.ReadToEnd(), Encoding.GetEncoding(28591));
        }

        public static async System.Threading.Tasks.Task EnableFix(Action<string> status)
        {
            // When the launcher's DLL is already present, only the config is rewritten; nothing is
            // downloaded.
            if (FixEnabled)
            {
                WriteConf();
                return;
            }
            string zip = Path.Combine(Path.GetTempPath(), "gfa-dgvoodoo.zip");
            status(L.T("Baixando a correção (dgVoodoo2, 9 MB)...",
                       "Descargando la corrección (dgVoodoo2, 9 MB)...",
                       "Downloading the fix (dgVoodoo2, 9 MB)..."));
            // The progress callback gets the downloaded byte count d and the total t; only d is
            // shown.
            await Net.DownloadFile(ZipUrl, zip,
                (d, t) => status(string.Format(
                    L.T("Baixando a correção... {0}",
                        "Descargando la corrección... {0}",
                        "Downloading the fix... {0}"), Util.FormatSize(d))));

            // On a digest mismatch the archive is deleted and the exception carries a localised
            // message to the caller.
            if (Util.Sha256File(zip) != ZipSha)
            {
                File.Delete(zip);
                throw new Exception(L.T(
                    "o arquivo baixado não confere (segurança). Tente de novo mais tarde.",
                    "el archivo descargado no coincide (seguridad). Inténtalo de nuevo más tarde.",
                    "the downloaded file doesn't match (security). Try again later."));
            }

            string tmp = Dll + ".gfa-new";
            using (var archive = System.IO.Compression.ZipFile.OpenRead(zip))
            {
                // Only the x86 D3D9.dll entry is used; backslashes are normalised and the path
                // compares case-insensitively.
                var entry = archive.Entries.FirstOrDefault(e =>
                    e.FullName.Replace('\\', '/').Equals("MS/x86/D3D9.dll", StringComparison.OrdinalIgnoreCase));
                if (entry == null)
                    throw new Exception(L.T("arquivo da correção incompleto.",
                        "archivo de la corrección incompleto.", "fix file incomplete."));
                // The DLL is extracted to a side file, so the current D3D9.dll stays untouched
                // until the new one is verified.
                entry.ExtractToFile(tmp, true);
            }
            File.Delete(zip);

            if (Util.Sha256File(tmp) != DllSha)
            {
                File.Delete(tmp);
                throw new Exception(L.T("o arquivo da correção não confere (segurança).",
                    "el archivo de la corrección no coincide (seguridad).",
                    "the fix file doesn't match (security)."));
            }

            // On the first install the existing DLL becomes the backup; later installs just delete
            // the current DLL and keep the earliest backup.
            if (File.Exists(Dll) && !File.Exists(Backup))
                File.Move(Dll, Backup);
            if (File.Exists(Dll)) File.Delete(Dll);
            File.Move(tmp, Dll);

            // Rewrites the config last, so the marker only appears once the DLL is in place.
            WriteConf();
        }

        public static void DisableFix()
        {
            // Only a DLL matching DllSha is deleted; any other D3D9.dll stays.
            if (FixEnabled) File.Delete(Dll);
            if (File.Exists(Conf))
            {
                string txt = File.ReadAllText(Conf);
                // dgVoodoo.conf is removed only if it carries the marker WriteConf adds.
                if (txt.Contains("gfa-armageddon")) File.Delete(Conf);
            }
            // The backup comes back only when no DLL remains, so a DLL that does not match DllSha
            // is never overwritten.
            if (!File.Exists(Dll) && File.Exists(Backup))
                File.Move(Backup, Dll);
        }

        /// <summary>
        /// Guarantees the game's video path is intact before launching. Returns a short
        /// description of what was repaired, or null if nothing was needed.
        /// </summary>
        public static async System.Threading.Tasks.Task<string> Repair(Action<string> status)
        {
            // Builds up the description that is returned.
            string fixed_ = null;
            // An unexpected error returns null if nothing was changed yet, or the repair made so
            // far plus the error message.
            try
            {
                // The marker is read before any file is touched; it decides below whether a fresh
                // download is attempted.
                bool disabledByUs = File.Exists(Conf) &&
                                    File.ReadAllText(Conf, Encoding.GetEncoding(28591)).Contains("gfa-armageddon");
                bool exists = File.Exists(Dll);

                // A DLL that matches DllSha or passes the PE checks needs no repair. A missing DLL
                // without the marker also ends with null further down.
                if (exists && Util.Sha256File(Dll) == DllSha) return null;
                if (exists && IsValidDll32(Dll)) return null;

                // A truncated or corrupt file can't be loaded by Windows.
                if (exists)
                {
                    // The broken DLL is renamed to .quebrado, replacing an earlier one; if the
                    // rename fails it is deleted instead.
                    string broke = Dll + ".quebrado";
                    try { if (File.Exists(broke)) File.Delete(broke); File.Move(Dll, broke); }
                    catch { File.Delete(Dll); }
                    fixed_ = "D3D9.dll quebrado removido";
                }
                // An invalid backup is useless too.
                if (File.Exists(Backup) && !IsValidDll32(Backup)) { try { File.Delete(Backup); } catch { } }

                // Without the marker the fix was not installed by the launcher, so only the
                // cleanup above is reported.
                if (!disabledByUs) return fixed_;

                status(L.T("Consertando a correção de vídeo (dgVoodoo2)...",
                           "Reparando la corrección de video (dgVoodoo2)...",
                           "Repairing the video fix (dgVoodoo2)..."));
                try
                {
                    await EnableFix(status);
                    // A missing DLL with the marker and a successful download returns "D3D9.dll
                    // ausente, dgVoodoo baixado de novo".
                    return (fixed_ ?? "D3D9.dll ausente") + ", dgVoodoo baixado de novo";
                }
                catch (Exception e)
                {
                    // Don't leave a corrupt D3D9.dll in place with no fix installed.
                    try { if (File.Exists(Dll) && Util.Sha256File(Dll) != DllSha && !IsValidDll32(Dll)) File.Delete(Dll); }
                    catch { }
                    // Failures are not thrown; the download error text is folded into the returned
                    // description.
                    return (fixed_ ?? "D3D9.dll ausente") + ", falha ao baixar dgVoodoo: " + e.Message;
                }
            }
            catch (Exception e) { return fixed_ == null ? null : fixed_ + " (" + e.Message + ")"; }
        }
    }

    public class VisualSettings
    {
        /// <summary>
        /// Each row holds a name, then brightness, contrast, saturation and cool as boxed ints,
        /// which Preset unboxes. Row 0 is the neutral setting that a new VisualSettings also starts
        /// with.
        /// </summary>
        public static readonly object[][] Presets = new object[][]
        {
            // name, brightness, contrast, saturation, cool
            new object[] { "Padrão Armageddon", 100, 100, 100, 0 },
            new object[] { "Clássico GF",        90, 100,  85, 50 },
            new object[] { "Escuro",             78, 108,  90, 40 },
        };

        /// <summary>
        /// Percentages where 100 means no change.
        /// </summary>
        public int Brightness = 100, Contrast = 100, Saturation = 100;
        /// <summary>
        /// Cooling strength from 0 (none) to 100, turned into channel factors by CoolMul.
        /// </summary>
        public int Cool;

        static string File_
        { get { return Path.Combine(Config.GameDir, ".gfa", "visual.txt"); } }

        static string TintFile
        { get { return Path.Combine(Config.GameDir, ".gfa", "visual.tint"); } }

        static string SeenFile
        { get { return Path.Combine(Config.GameDir, ".gfa", "visual-visto.txt"); } }

        static string Conf
        { get { return Path.Combine(Config.GameDir, "dgVoodoo.conf"); } }

        public static string PresetName(int i)
        {
            // Any index from Presets.Length (3) up gives the custom label.
            return i == 0 ? L.T("Padrão Armageddon (como era)", "Estándar Armageddon (como era)", "Armageddon default (as before)")
                 : i == 1 ? L.T("Clássico GF (mais suave e frio)", "Clásico GF (más suave y frío)", "Classic GF (softer and cooler)")
                 : i == 2 ? L.T("Escuro", "Oscuro", "Dark")
                 : L.T("Personalizado", "Personalizado", "Custom");
        }
        public static VisualSettings Preset(int i)
        {
            // i must be within Presets; any other index throws.
            var p = Presets[i];
            return new VisualSettings { Brightness = (int)p[1], Contrast = (int)p[2],
                Saturation = (int)p[3], Cool = (int)p[4] };
        }
        /// <summary>Index of the preset these values match; Presets.Length = Personalizado.</summary>
        public int PresetIndex
        {
            get
            {
                // Returns the first preset whose four values all match. For example 90/100/85/50
                // gives 1, and any combination that is not a preset gives 3.
                for (int i = 0; i < Presets.Length; i++)
                {
                    var v = Preset(i);
                    if (v.Brightness == Brightness && v.Contrast == Contrast &&
                        v.Saturation == Saturation && v.Cool == Cool) return i;
                }
                return Presets.Length;
            }
        }

        public static VisualSettings Load()
        {
            // Defaults, the same values as preset 0, remain for a missing file or for any key that
            // is absent.
            var v = new VisualSettings();
            try
            {
                foreach (var line in File.ReadAllLines(File_))
                {
                    int eq = line.IndexOf('=');
                    int val;
                    // Lines with no key or a non-integer value are skipped; unknown keys are
                    // ignored and a repeated key keeps its last value.
                    if (eq <= 0 || !int.TryParse(line.Substring(eq + 1).Trim(), out val)) continue;
                    switch (line.Substring(0, eq).Trim())
                    {
                        // Values are clamped rather than rejected, so brilho=200 loads as 120.
                        case "brilho": v.Brightness = Clamp(val, 50, 120); break;
                        case "contraste": v.Contrast = Clamp(val, 80, 130); break;
                        case "saturacao": v.Saturation = Clamp(val, 40, 120); break;
                        case "frio": v.Cool = Clamp(val, 0, 100); break;
                    }
                }
            }
            catch { }
            return v;
        }

        static int Clamp(int v, int a, int b) { return v < a ? a : (v > b ? b : v); }

        /// <summary>True once the first-run prompt has been answered, whatever the
        /// answer.</summary>
        public static bool Seen
        {
            get { return File.Exists(SeenFile); }
            set
            {
                try
                {
                    // Errors are swallowed, so a failed write only means the prompt may show
                    // again.
                    Directory.CreateDirectory(Path.GetDirectoryName(SeenFile));
                    if (value) File.WriteAllText(SeenFile, "1");
                    else File.Delete(SeenFile);
                }
                catch { }
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(File_));
            // Writes the same keys Load reads, so a save followed by a load gives the same values
            // after clamping.
            File.WriteAllText(File_, "brilho=" + Brightness + "\r\ncontraste=" + Contrast +
                "\r\nsaturacao=" + Saturation + "\r\nfrio=" + Cool + "\r\n");
            // Every save is applied to the game files right away.
            Apply();
        }

        /// <summary>
        /// With Cool 50 this gives {0.93, 0.975, 1}.
        /// </summary>
        public float[] CoolMul
        {
            // Takes up to 14% off red and 5% off green, keeping blue: shifts white
            // toward a cooler tone. All 1.0 at 0.
            get { return new[] { 1f - 0.14f * Cool / 100f, 1f - 0.05f * Cool / 100f, 1f }; }
        }

        /// <summary>Writes brightness, contrast and color into dgVoodoo.conf when it
        /// exists, and stores the remaining per-channel tint (cool, plus dimming when
        /// dgVoodoo.conf is absent) as three bytes in the tint file. Identity deletes
        /// any tint file.</summary>
        public void Apply()
        {
            // When dgVoodoo.conf exists, it takes brightness, contrast and saturation; otherwise
            // only brightness can be approximated through the tint.
            bool hasOption = File.Exists(Conf);
            if (hasOption)
            {
                IniPatch.Set(Conf, "General", "Brightness", Brightness.ToString());
                IniPatch.Set(Conf, "General", "Contrast", Contrast.ToString());
                IniPatch.Set(Conf, "General", "Color", Saturation.ToString());
            }
            float[] c = CoolMul;
            // Dimming is capped at 1, so brightness above 100 has no tint effect without
            // dgVoodoo.conf. Brightness 80 without the conf gives dim 0.8.
            float dim = hasOption ? 1f : Math.Min(1f, Brightness / 100f);
            var trio = new byte[3];
            for (int i = 0; i < 3; i++)
            {
                // Each channel is factor times dim scaled to 0..255. Cool 50 with the conf gives
                // bytes 237, 249, 255; Brightness 80 and Cool 0 without it gives 204, 204, 204.
                trio[i] = (byte)Math.Max(0, Math.Min(255,
                    (int)Math.Round(c[i] * dim * 255f)));
            }
            Directory.CreateDirectory(Path.GetDirectoryName(TintFile));
            // Three 255 bytes mean no tint, so any old tint file is deleted instead of written.
            if (trio[0] == 255 && trio[1] == 255 && trio[2] == 255)
            {
                if (File.Exists(TintFile)) File.Delete(TintFile);
            }
            else File.WriteAllBytes(TintFile, trio);
        }

        /// <summary>Called at every launch: keeps an existing tint file in sync (reset to
        /// Padrão erases it). Leaves the game untouched until the person has saved a
        /// video setting once.</summary>
        public static void ApplyOnLaunch()
        {
            // Any failure is swallowed so that launching continues.
            try { if (File.Exists(File_)) Load().Apply(); }
            catch { }
        }

        /// <summary>The picture correction as one GDI+ matrix (5x5, row = output RGBA).</summary>
        public ColorMatrix Matrix()
        {
            // Percentages become factors: 100 becomes 1.0.
            float s = Saturation / 100f, k = Contrast / 100f, b = Brightness / 100f;
            // Standard luma weights used to build the saturation matrix.
            const float r = 0.299f, g = 0.587f, bl = 0.114f;
            // With s = 1 the saturation matrix is the identity; with s = 0 every output channel
            // equals the luma, a grey picture.
            float sr = (1 - s) * r, sg = (1 - s) * g, sb = (1 - s) * bl;

            float[][] sat = {
                new[] { sr + s, sr, sr, 0f, 0f },
                new[] { sg, sg + s, sg, 0f, 0f },
                new[] { sb, sb, sb + s, 0f, 0f },
                new[] { 0f, 0f, 0f, 1f, 0f },
                new[] { 0f, 0f, 0f, 0f, 1f }
            };

            var m = new float[5][];
            float[] mul = CoolMul;            // cool: per-channel output multiplier

            for (int i = 0; i < 5; i++)
            {
                m[i] = new float[5];
                for (int j = 0; j < 3; j++)
                    m[i][j] = (i < 3 ? sat[i][j] * k : i == 4 ? 0.5f * (1 - k) : 0f) * b * mul[j];
                // Alpha passes through unchanged, and the last column keeps the constant 1 that
                // GDI+ needs for the offset row.
                m[i][3] = i == 3 ? 1 : 0;
                m[i][4] = i == 4 ? 1 : 0;
            }
            return new ColorMatrix(m);
        }
    }
}
