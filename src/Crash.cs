/*
 * Turns game crashes and very short sessions into one-line text reports sent through Guard.Report.
 * Collect finds crash zips in the game folder and has Summarize read each zip's error.log and
 * minidump. It reports a limited number of them, then moves every zip into an archive folder,
 * which it prunes to the ten newest. Summarize combines values matched in the log, DumpInfo's
 * decoding of the dump's exception, modules and stack, and machine facts such as RAM and the exe's
 * large-address flag. QuickExit separately reports sessions shorter than a minute, with the exit
 * code, system details and length-limited tails of two logs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace RallaLio
{
    // Crash: player machine -> report. The launcher watches the game and, after an
    // abnormal exit, summarizes the crash .zip the game itself generates
    // (dump + error.log) and reports it to the Guard service.
    public static class Crash
    {
        /// <summary>
        /// Archive folder for zips that Collect has handled. It is rebuilt from Config.GameDir on
        /// every access, so it follows any change to that setting.
        /// </summary>
        private static string Store
        {
            get { return Path.Combine(Config.GameDir, ".gfa", "crashes"); }
        }

        /// <summary>
        /// Sequential layout matches the native structure field for field. Being a class, it is
        /// passed by reference, so the API fills this same instance.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class MEMORYSTATUSEX
        {
            /// <summary>
            /// The API expects dwLength to hold the structure size before the call, and this
            /// initializer sets it on every new instance.
            /// </summary>
            public uint dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", EntryPoint = "GlobalMemoryStatusEx", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX m);

        public static double RamGB
        {
            get
            {
                // Installed physical RAM in GB, 0 when it cannot be read.
                try
                {
                    MEMORYSTATUSEX m = new MEMORYSTATUSEX();
                    // Converts bytes to GB, so 8589934592 bytes becomes 8.0. A failed call returns
                    // 0, as does an exception.
                    return GlobalMemoryStatusEx(m) ? m.ullTotalPhys / (1024.0 * 1024.0 * 1024.0) : 0;
                }
                catch { return 0; }
            }
        }

        // Is LARGE_ADDRESS_AWARE (IMAGE_FILE_LARGE_ADDRESS_AWARE) set in the header of
        // the game's exe? A file that cannot be read is reported as "nao".
        private static bool ExeLaa()
        {
            try
            {
                // Only the first 4096 bytes are read. If the PE header lies beyond them, the reads
                // below throw, and the catch turns that into false.
                byte[] b = new byte[4096];
                using (FileStream f = File.OpenRead(Path.Combine(Config.GameDir, "GrandFantasia.exe")))
                    f.Read(b, 0, b.Length);
                // Offset 0x3C of the DOS header holds the file offset of the PE header. Adding 22
                // skips the 4-byte signature and 18 bytes of the file header, which lands on the
                // Characteristics flags.
                int o = BitConverter.ToInt32(b, 0x3C);
                return (BitConverter.ToUInt16(b, o + 22) & 0x0020) != 0;
            }
            catch { return false; }
        }

        // A MiniDump (MDMP) stores streams with RVAs, and the exception names the
        // faulting address. Reading the module list turns a raw address into
        // "module.dll+offset".
        private class DMod { public string Name; public ulong Base, End; public bool Exe, Sys; }

        /// <summary>
        /// Returns null when the buffer is not a minidump, and "exc=?" when it has no exception
        /// stream. Otherwise it returns the exception code and location, any third-party modules,
        /// and a stack guess. Summarize catches anything thrown by reads past the buffer.
        /// </summary>
        public static string DumpInfo(byte[] b)
        {
            if (b == null || b.Length < 32 || BitConverter.ToUInt32(b, 0) != 0x504D444D) return null; // MDMP
            // The header stores the stream count at +8 and the RVA of the stream directory at +12.
            int n = BitConverter.ToInt32(b, 8), dir = BitConverter.ToInt32(b, 12);
            Dictionary<uint, int[]> st = new Dictionary<uint, int[]>();
            // Each directory entry is 12 bytes: stream type, data size, then RVA. Only the first
            // entry of each type is kept, and the loop stops before reading an entry that would
            // run past the buffer.
            for (int i = 0; i < n && dir + 12 * i + 12 <= b.Length; i++)
            {
                uint t = BitConverter.ToUInt32(b, dir + 12 * i);
                if (!st.ContainsKey(t)) st[t] = new[] { BitConverter.ToInt32(b, dir + 12 * i + 4), BitConverter.ToInt32(b, dir + 12 * i + 8) };
            }
            List<DMod> mods = new List<DMod>();
            // MINIDUMP_MODULE entries are 108 bytes; the name RVA sits at +20.
            if (st.TryGetValue(4u, out int[] m))
            {
                int c = BitConverter.ToInt32(b, m[1]);
                for (int i = 0; i < c && i < 400; i++)
                {
                    int e = m[1] + 4 + 108 * i;
                    ulong bs = BitConverter.ToUInt64(b, e);
                    uint sz = BitConverter.ToUInt32(b, e + 8);
                    int np = BitConverter.ToInt32(b, e + 20);
                    // The name RVA points to a 32-bit byte length followed by UTF-16 text. At most
                    // 1024 bytes of it are decoded.
                    int nl = BitConverter.ToInt32(b, np);
                    string path = Encoding.Unicode.GetString(b, np + 4, Math.Min(nl, 1024));
                    string nm = Path.GetFileName(path).ToLowerInvariant();
                    mods.Add(new DMod
                    {
                        Name = nm, Base = bs, End = bs + sz,
                        Exe = nm.Equals("GrandFantasia.exe", StringComparison.OrdinalIgnoreCase),
                        Sys = path.IndexOf("\\windows\\", StringComparison.OrdinalIgnoreCase) >= 0
                    });
                }
            }
            // Stream type 6 is the exception stream. Without it, the module list already built is
            // not used.
            if (!st.TryGetValue(6u, out m)) return "exc=?";
            int ex = m[1];
            // Layout of the exception stream: thread id at +0, exception code at +8, faulting
            // address at +24, parameter count at +32 and the parameter array from +40.
            uint tid = BitConverter.ToUInt32(b, ex);
            uint code = BitConverter.ToUInt32(b, ex + 8);
            ulong addr = BitConverter.ToUInt64(b, ex + 24);
            int nparam = BitConverter.ToInt32(b, ex + 32);
            ulong p0 = BitConverter.ToUInt64(b, ex + 40), p1 = BitConverter.ToUInt64(b, ex + 48);

            StringBuilder sb = new StringBuilder();
            // Gives "exc=c0000005 @mod.dll+1a2b" when the address falls inside a non-exe module.
            // Otherwise the address is shown as raw hex.
            sb.Append("exc=").Append(code.ToString("x8")).Append(" @").Append(DWhere(mods, addr) ?? ("0x" + addr.ToString("x")));
            // For an access violation, the first parameter gives the kind of access (0 read, 1
            // write, anything else execute) and the second gives the address touched.
            if (code == 0xC0000005u && nparam >= 2)
                sb.Append(p0 == 0 ? " le " : p0 == 1 ? " escreve " : " executa ").Append("0x").Append(p1.ToString("x"));

            // The stack at the moment it died. The thread context descriptor is at
            // +160 (size) and +164 (RVA); on x86 Esp is at +196 of the context.
            int ctxSz = BitConverter.ToInt32(b, ex + 160), ctxRva = BitConverter.ToInt32(b, ex + 164);
            List<string> dlls = new List<string>();
            // Lists every module that is neither the game exe nor under \windows\, so third-party
            // DLLs present at the crash show up.
            foreach (DMod md in mods) if (!md.Exe && !md.Sys) dlls.Add(md.Name);
            if (dlls.Count > 0) sb.Append(" | dlls: ").Append(string.Join(" / ", dlls));
            // Stream type 3 is the thread list. The stack scan needs both a context large enough
            // to hold Esp and this stream.
            if (ctxRva > 0 && ctxSz >= 200 && ctxRva + 200 <= b.Length && st.TryGetValue(3u, out m))
            {
                uint esp = BitConverter.ToUInt32(b, ctxRva + 196);
                int cnt = BitConverter.ToInt32(b, m[1]);
                for (int i = 0; i < cnt && i < 1000; i++)
                {
                    // Thread entries are 48 bytes. Only the thread that raised the exception is
                    // examined. Its stack memory start is at +24, and its captured size and RVA
                    // are at +32 and +36.
                    int e = m[1] + 4 + 48 * i;
                    if (BitConverter.ToUInt32(b, e) != tid) continue;
                    ulong bs = BitConverter.ToUInt64(b, e + 24);
                    int len = BitConverter.ToInt32(b, e + 32), at = BitConverter.ToInt32(b, e + 36);
                    // The scan starts at Esp's offset within the captured stack. For example, base
                    // 0x19F000 and Esp 0x19F840 give start 0x840. If Esp lies outside the capture,
                    // the scan starts at 0.
                    int start = esp >= bs && esp < bs + (ulong)len ? (int)(esp - bs) : 0;
                    // Words on the stack from Esp upwards that point into a module.
                    List<string> fr = new List<string>();
                    // Scans 4-byte words and stops after 40 frames or at the end of the stack or
                    // buffer.
                    for (int k = start; k + 4 <= len && at + k + 4 <= b.Length && fr.Count < 40; k += 4)
                    {
                        string to = DWhere(mods, BitConverter.ToUInt32(b, at + k));
                        // Words that point into no module are dropped. A repeat of the previous
                        // frame is collapsed, but a frame seen earlier may appear again.
                        if (to != null && (fr.Count == 0 || fr[fr.Count - 1] != to)) fr.Add(to);
                    }
                    if (fr.Count > 0) sb.Append(" | pilha: ").Append(string.Join(" / ", fr));
                    // Stops after the faulting thread, whether or not any frames were found.
                    break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the first module whose [Base, End) range contains the address, or null. A module
        /// at 0x10000000 of size 0x5000 turns 0x10001234 into "name+1234". Addresses in the exe
        /// stay as absolute hex.
        /// </summary>
        private static string DWhere(List<DMod> mods, ulong ip)
        {
            foreach (DMod md in mods) if (ip >= md.Base && ip < md.End)
                    return md.Exe ? ("0x" + ip.ToString("x")) : (md.Name + "+" + (ip - md.Base).ToString("x"));
            return null;
        }

        /// <summary>
        /// Returns null when the zip has no error.log, and callers then skip it. A .dmp entry is
        /// decoded only if it is between 1 byte and 64MB, and a failure becomes "exc=erro" plus the
        /// exception type name.
        /// </summary>
        private static string Summarize(string zip)
        {
            string log = null, info = null;
            using (ZipArchive a = ZipFile.OpenRead(zip))
            {
                // Latin-1 keeps every byte of error.log as it was written.
                ZipArchiveEntry e = System.Linq.Enumerable.FirstOrDefault(a.Entries, x =>
                    x.Name.Equals("error.log", StringComparison.OrdinalIgnoreCase));
                if (e != null)
                    using (StreamReader r = new StreamReader(e.Open(), Encoding.GetEncoding(28591))) log = r.ReadToEnd();
                ZipArchiveEntry d = System.Linq.Enumerable.FirstOrDefault(a.Entries, x =>
                    x.Name.EndsWith(".dmp", StringComparison.OrdinalIgnoreCase));
                if (d != null && d.Length > 0 && d.Length < 64L * 1024 * 1024)
                    try { using (MemoryStream ms = new MemoryStream()) { using (Stream s = d.Open()) s.CopyTo(ms); info = DumpInfo(ms.ToArray()); } }
                    catch (Exception ex) { info = "exc=erro " + ex.GetType().Name; }
            }
            if (log == null) return null;

            // The end of the file holds the crash block; each value is taken from the
            // occurrence nearest the crash.
            int at = log.LastIndexOf("System Crash", StringComparison.Ordinal);
            // When "System Crash" is missing or sits at index 0, the whole log becomes head and
            // the crash block is empty. The lookups then fall back to head.
            string head = at > 0 ? log.Substring(0, at) : log;
            string last = at > 0 ? log.Substring(at) : "";

            string va = Last(last, @"Virtual Memory Available : ([\d.]+)") ?? Last(head, @"Virtual Memory Available : ([\d.]+)");
            string pk = Last(last, @"PeakWorkingSetSize : ([\d.]+)") ?? Last(head, @"PeakWorkingSetSize : ([\d.]+)");
            // The map is taken only from before the crash block, so it is the last zone loaded
            // before the crash.
            string map = Last(head, @"Load CZone: (\S+)");
            string ch = Last(log, @"PlayerName:\s*([^\r\n]+)");
            // The version the game reports for itself.
            string cv = Last(log, @"Client Version:\s*([^\r\n]+)");
            double v;
            // Labels the report "memoria" only when the available-memory value parses below 400.
            // For example, "312.5" gives memoria, while a missing or unparsable value gives outro.
            bool mem = va != null && double.TryParse(va, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v < 400;

            StringBuilder sb = new StringBuilder();
            sb.Append(mem ? "memoria" : "outro");
            sb.Append(" | va=").Append(va ?? "?").Append("MB");
            sb.Append(" | pico=").Append(pk ?? "?").Append("MB");
            sb.Append(" | mapa=").Append(map ?? "?");
            sb.Append(" | char=").Append(ch ?? "?");
            // The last part of the zip name tells crashes of the same day apart.
            sb.Append(" | quando=").Append(System.Linq.Enumerable.Last(Path.GetFileNameWithoutExtension(zip).Split('_')));
            sb.Append(" | ram=").Append(RamGB.ToString("0.0", CultureInfo.InvariantCulture)).Append("GB");
            sb.Append(" | laa=").Append(ExeLaa() ? "sim" : "nao");
            sb.Append(" | evento=").Append(AdvGraphics.EventMode ? "sim" : "nao");
            // Whether this machine was using dgvoodoo2.
            sb.Append(" | dgvoodoo=").Append(AdvGraphics.HasConf ? "sim" : "nao");
            sb.Append(" | cliente=").Append(cv ?? "?");
            // Both report kinds carry the same fixed launcher version string.
            sb.Append(" | launcher=").Append("1.0.40");
            if (info != null) sb.Append(" || ").Append(info);
            // Caps the report at 1480 characters. Dump details come last, so they are the first to
            // be cut.
            return sb.Length > 1480 ? sb.ToString(0, 1480) : sb.ToString();
        }

        /// <summary>
        /// Returns the trimmed first group of the last match, or null when there is none.
        /// </summary>
        private static string Last(string text, string pattern)
        {
            MatchCollection m = Regex.Matches(text, pattern);
            return m.Count > 0 ? m[m.Count - 1].Groups[1].Value.Trim() : null;
        }

        // The last lines the game wrote to one of its logs, within a character budget.
        private static string Tail(string name, DateTime since, int max)
        {
            try
            {
                string p = Path.Combine(Config.GameDir, name);
                // The 2-second slack on the write time below allows for small differences between
                // the file timestamp and the recorded start time.
                if (!File.Exists(p)) return name + ": (não existe)";
                // A log not written during this launch says nothing about this exit.
                if (File.GetLastWriteTimeUtc(p) < since.AddSeconds(-2))
                    return name + ": (não foi escrito nesta abertura)";
                // Only the last 16KB is read, shared with a game that may still hold the file.
                string text;
                using (FileStream fs = new FileStream(p, FileMode.Open, FileAccess.Read,
                       FileShare.ReadWrite | FileShare.Delete))
                {
                    // Seeking may land mid-line, and that partial line is kept like any other.
                    if (fs.Length > 16 * 1024) fs.Seek(-16 * 1024, SeekOrigin.End);
                    using (StreamReader r = new StreamReader(fs, Encoding.GetEncoding(28591)))
                        text = r.ReadToEnd();
                }
                string[] all = text.Split('\n');
                // Strips a leading date and time stamp and any "[Desc]" marker, then drops lines
                // that become empty.
                List<string> lines = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(
                    System.Linq.Enumerable.Select(all, l => Regex.Replace(l, @"^\s*\d{4}/\d+/\d+\s+[\d:]+\s+|\[Desc\]", "").Trim()),
                    l => l.Length > 0));
                // Most recent last, as many lines as fit in the budget.
                StringBuilder sb = new StringBuilder();
                // Builds the text backwards from the newest line, and each line costs its length
                // plus 3 for " / ". It stops at the first line that does not fit, so older short
                // lines never fill the gap.
                for (int i = lines.Count - 1; i >= 0 && sb.Length + lines[i].Length + 3 <= max; i--)
                    sb.Insert(0, " / " + lines[i]);
                return name + ":" + sb;
            }
            catch (Exception ex) { return name + ": (erro ao ler: " + ex.GetType().Name + ")"; }
        }

        /// <summary>
        /// Reads build and update revision, such as 22631 and 2861 giving "22631.2861". A missing
        /// key throws, and that falls back to Environment.OSVersion.
        /// </summary>
        private static string WindowsBuild()
        {
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    return Convert.ToString(k.GetValue("CurrentBuild")) + "." + Convert.ToString(k.GetValue("UBR"));
            }
            catch { return Environment.OSVersion.Version.ToString(); }
        }

        // A session that ends less than a minute after it starts is reported with
        // the machine's details and the tails of the game's logs.
        public static void QuickExit(string token, Process game, DateTime startUtc)
        {
            try
            {
                double secs = (DateTime.UtcNow - startUtc).TotalSeconds;
                // Sessions of 60 seconds or more are not reported here.
                if (secs >= 60) return;
                string code = "?";
                // Reading ExitCode throws if the process has not exited or cannot be queried, and
                // the code then stays "?".
                try { code = "0x" + game.ExitCode.ToString("X8"); } catch { }

                StringBuilder sb = new StringBuilder();
                sb.Append("fechou em ").Append((int)secs).Append("s | saida=").Append(code);
                sb.Append(" | idioma=").Append(Updater.Language);
                sb.Append(" | windows=").Append(WindowsBuild()).Append(Environment.Is64BitOperatingSystem ? " 64" : " 32");
                sb.Append(" | locale=").Append(CultureInfo.CurrentCulture.Name).Append(" acp=").Append(Encoding.Default.CodePage);
                sb.Append(" | ram=").Append(RamGB.ToString("0.0", CultureInfo.InvariantCulture)).Append("GB");
                // "sim" only when every character of the game path is ASCII.
                sb.Append(" | pasta_ascii=").Append(System.Linq.Enumerable.All(Config.GameDir, c => c < 128) ? "sim" : "nao");
                sb.Append(" | dgvoodoo=").Append(AdvGraphics.HasConf ? "sim" : "nao");
                sb.Append(" | launcher=").Append("1.0.40");
                // Budget the two log tails so the whole report stays bounded.
                sb.Append(" || ").Append(Tail("error.log", startUtc, 520));
                // main.log gets whatever remains of about 1390 characters after the report so far
                // and the 4-character separator, with a floor of 100. A 900-character report
                // leaves 486.
                sb.Append(" || ").Append(Tail("main.log", startUtc, Math.Max(100, 1390 - sb.Length - 4)));
                Guard.Report(token, "startfail", sb.ToString());
            }
            catch { }
        }

        // Summarize every crash found, report up to 5 of them and archive the zips,
        // keeping the 10 newest.
        private static readonly Regex ZipName = new Regex(@"_\d{4}-\d{4}-\d{2}\.zip$",
                                                          RegexOptions.IgnoreCase);

        /// <summary>
        /// Zips are matched by name pattern and taken oldest first. Any failure is swallowed, so an
        /// error never reaches the caller.
        /// </summary>
        public static void Collect(string token)
        {
            try
            {
                List<string> found = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(
                    System.Linq.Enumerable.Where(Directory.GetFiles(Config.GameDir, "*.zip"),
                        f => ZipName.IsMatch(Path.GetFileName(f))),
                    f => File.GetLastWriteTimeUtc(f)));

                int sent = 0;
                try
                {
                    // One-time re-send of recently archived crashes, marked by a file
                    // in the archive folder so it happens only once.
                    string mark = Path.Combine(Store, ".reenvio-1039");
                    // The marker file is written before anything is re-sent, so an interrupted
                    // re-send is not retried on a later launch.
                    if (Directory.Exists(Store) && !File.Exists(mark))
                    {
                        File.WriteAllText(mark, DateTime.UtcNow.ToString("o"));
                        // Takes archived zips written in the last 5 days, newest first: 2 of them
                        // when new crashes are waiting, otherwise 4. These re-sends count toward
                        // the limit of 5 reports below.
                        List<string> old = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(
                            System.Linq.Enumerable.OrderByDescending(
                                System.Linq.Enumerable.Where(Directory.GetFiles(Store, "*.zip"),
                                    f => File.GetLastWriteTimeUtc(f) > DateTime.UtcNow.AddDays(-5)),
                                f => File.GetLastWriteTimeUtc(f)), found.Count > 0 ? 2 : 4));
                        foreach (string old1 in old)
                        {
                            string line = null;
                            try { line = Summarize(old1); } catch { }
                            if (line != null) { Guard.Report(token, "crash", "reenvio " + line); sent++; }
                        }
                    }
                }
                catch { }

                if (found.Count == 0) return;
                Directory.CreateDirectory(Store);

                foreach (string zip in found)
                {
                    string line = null;
                    try { line = Summarize(zip); } catch { }
                    // Once 5 reports have gone out, later zips are still summarized and archived
                    // but not reported.
                    if (line != null && sent < 5) { Guard.Report(token, "crash", line); sent++; }
                    try
                    {
                        string dest = Path.Combine(Store, Path.GetFileName(zip));
                        // An archived zip with the same name is replaced by the new one.
                        if (File.Exists(dest)) File.Delete(dest);
                        File.Move(zip, dest);
                    }
                    catch { }
                }

                // Keeps the 10 newest archived zips by write time. The re-sent ones are included
                // in this count.
                foreach (string z in System.Linq.Enumerable.Skip(
                        System.Linq.Enumerable.OrderByDescending(Directory.GetFiles(Store, "*.zip"), f => File.GetLastWriteTimeUtc(f)),
                        10))
                    try { File.Delete(z); } catch { }
            }
            catch { }
        }
    }
}
