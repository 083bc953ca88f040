using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace RallaLio
{
    // Verificações profundas do vigilante, pelas APIs do Windows: código do jogo na memória,
    // processos com acesso de escrita ao jogo e assinatura dos arquivos. Onde o sistema não
    // responde, cada uma devolve null ou vazio, nunca uma exceção.
    public static class GuardDeep
    {
        /// <summary>Checksums of the game's executable code pages, taken at one moment.</summary>
        public class CodeSnapshot
        {
            public long[] Pages;     // endereço de cada página de código
            public uint[] Sums;      // soma da página, na mesma ordem
        }

        const uint QueryInformation = 0x0400, VmRead = 0x0010, QueryLimited = 0x1000;
        // VM_WRITE | VM_OPERATION | CREATE_THREAD: o que permite mexer no jogo
        const uint WriteAccess = 0x0020 | 0x0008 | 0x0002;
        const int PageSize = 4096, MaxPages = 8192;

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool ReadProcessMemory(IntPtr h, IntPtr addr, byte[] buf, IntPtr size, out IntPtr read);
        [DllImport("ntdll.dll")]
        static extern int NtQuerySystemInformation(int cls, IntPtr buf, int len, out int needed);
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, IntPtr data);

        static byte[] Read(IntPtr h, long addr, int size)
        {
            var b = new byte[size];
            IntPtr n;
            return ReadProcessMemory(h, new IntPtr(addr), b, new IntPtr(size), out n) && n.ToInt64() == size ? b : null;
        }

        static uint Sum(byte[] b)
        {
            uint h = 2166136261;
            foreach (byte x in b) h = (h ^ x) * 16777619;
            return h;
        }

        public static CodeSnapshot SnapCode(Process game)
        {
            IntPtr h = IntPtr.Zero;
            try
            {
                h = OpenProcess(QueryInformation | VmRead, false, game.Id);
                if (h == IntPtr.Zero) return null;
                long b = game.MainModule.BaseAddress.ToInt64();
                byte[] hdr = Read(h, b, PageSize);
                if (hdr == null) return null;
                // The PE header gives the section table; every executable section is code.
                int pe = BitConverter.ToInt32(hdr, 0x3C);
                if (pe <= 0 || pe > PageSize - 24) return null;
                int sections = BitConverter.ToUInt16(hdr, pe + 6), table = pe + 24 + BitConverter.ToUInt16(hdr, pe + 20);
                var pages = new List<long>();
                var sums = new List<uint>();
                for (int i = 0; i < sections && table + 40 * i + 40 <= PageSize; i++)
                {
                    int s = table + 40 * i;
                    uint vsize = BitConverter.ToUInt32(hdr, s + 8), va = BitConverter.ToUInt32(hdr, s + 12), ch = BitConverter.ToUInt32(hdr, s + 36);
                    if ((ch & 0x20000000) == 0) continue;   // IMAGE_SCN_MEM_EXECUTE
                    for (long p = b + va; p < b + va + vsize && pages.Count < MaxPages; p += PageSize)
                    {
                        byte[] page = Read(h, p, PageSize);
                        if (page == null) continue;
                        pages.Add(p); sums.Add(Sum(page));
                    }
                }
                return pages.Count == 0 ? null : new CodeSnapshot { Pages = pages.ToArray(), Sums = sums.ToArray() };
            }
            catch { return null; }
            finally { if (h != IntPtr.Zero) try { CloseHandle(h); } catch { } }
        }

        /// <summary>Pages of the snapshot whose code differs now; pages that can't be read don't count.</summary>
        public static int CodeChanged(Process game, CodeSnapshot snap)
        {
            if (snap == null) return 0;
            IntPtr h = IntPtr.Zero;
            try
            {
                h = OpenProcess(QueryInformation | VmRead, false, game.Id);
                if (h == IntPtr.Zero) return 0;
                int changed = 0;
                for (int i = 0; i < snap.Pages.Length; i++)
                {
                    byte[] page = Read(h, snap.Pages[i], PageSize);
                    if (page != null && Sum(page) != snap.Sums[i]) changed++;
                }
                return changed;
            }
            catch { return 0; }
            finally { if (h != IntPtr.Zero) try { CloseHandle(h); } catch { } }
        }

        /// <summary>
        /// Other processes holding a handle to the game with write access: pid and the access
        /// granted (all of a pid's handles joined). The game's kernel object is found through a
        /// handle this process opens on it; filter is asked once per pid.
        /// </summary>
        public static List<KeyValuePair<int, uint>> GameWriters(Process game, Func<int, bool> filter)
        {
            var found = new Dictionary<int, uint>();
            IntPtr own = IntPtr.Zero, buf = IntPtr.Zero;
            try
            {
                own = OpenProcess(QueryLimited, false, game.Id);
                if (own == IntPtr.Zero) return new List<KeyValuePair<int, uint>>();
                int len = 1 << 20, needed, st;
                // SystemExtendedHandleInformation (64); STATUS_INFO_LENGTH_MISMATCH asks for a bigger buffer.
                while (true)
                {
                    buf = Marshal.AllocHGlobal(len);
                    st = NtQuerySystemInformation(64, buf, len, out needed);
                    if (st != unchecked((int)0xC0000004) || len >= 256 << 20) break;
                    Marshal.FreeHGlobal(buf); buf = IntPtr.Zero;
                    len = Math.Max(len * 2, needed + 65536);
                }
                if (st != 0) return new List<KeyValuePair<int, uint>>();
                int ps = IntPtr.Size, entry = ps == 8 ? 40 : 28;
                long count = Marshal.ReadIntPtr(buf).ToInt64();
                int me = Process.GetCurrentProcess().Id;
                IntPtr gameObj = IntPtr.Zero;
                for (long i = 0; i < count; i++)
                {
                    IntPtr e = new IntPtr(buf.ToInt64() + 2 * ps + i * entry);
                    if (Marshal.ReadIntPtr(e, ps).ToInt64() == me && Marshal.ReadIntPtr(e, 2 * ps) == own) { gameObj = Marshal.ReadIntPtr(e); break; }
                }
                if (gameObj == IntPtr.Zero) return new List<KeyValuePair<int, uint>>();
                var asked = new Dictionary<int, bool>();
                for (long i = 0; i < count; i++)
                {
                    IntPtr e = new IntPtr(buf.ToInt64() + 2 * ps + i * entry);
                    if (Marshal.ReadIntPtr(e) != gameObj) continue;
                    int pid = (int)Marshal.ReadIntPtr(e, ps).ToInt64();
                    uint access = (uint)Marshal.ReadInt32(e, 3 * ps);
                    if (pid == me || pid == game.Id || (access & WriteAccess) == 0) continue;
                    bool ok;
                    if (!asked.TryGetValue(pid, out ok)) asked[pid] = ok = filter(pid);
                    if (!ok) continue;
                    uint prev;
                    found.TryGetValue(pid, out prev);
                    found[pid] = prev | access;
                }
            }
            catch { }
            finally
            {
                if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf);
                if (own != IntPtr.Zero) try { CloseHandle(own); } catch { }
            }
            return new List<KeyValuePair<int, uint>>(found);
        }

        static readonly Dictionary<string, string> signers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Name of the Authenticode signer when Windows trusts the file's signature, else null.</summary>
        public static string Signer(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string s;
            lock (signers) if (signers.TryGetValue(path, out s)) return s;
            s = null;
            IntPtr file = IntPtr.Zero, data = IntPtr.Zero, name = IntPtr.Zero;
            try
            {
                // WINTRUST_FILE_INFO and WINTRUST_DATA, laid out by hand: no UI, no revocation check.
                int ps = IntPtr.Size;
                name = Marshal.StringToHGlobalUni(path);
                file = Marshal.AllocHGlobal(4 * ps);
                Marshal.WriteInt32(file, 0, 4 * ps); Marshal.WriteIntPtr(file, ps, name);
                Marshal.WriteIntPtr(file, 2 * ps, IntPtr.Zero); Marshal.WriteIntPtr(file, 3 * ps, IntPtr.Zero);
                int size = ps == 8 ? 72 : 48;
                data = Marshal.AllocHGlobal(size);
                for (int i = 0; i < size; i += 4) Marshal.WriteInt32(data, i, 0);
                Marshal.WriteInt32(data, 0, size);
                Marshal.WriteInt32(data, 3 * ps, 2);                  // WTD_UI_NONE
                Marshal.WriteInt32(data, 3 * ps + 8, 1);              // WTD_CHOICE_FILE
                Marshal.WriteIntPtr(data, ps == 8 ? 32 : 24, file);
                var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");   // WINTRUST_ACTION_GENERIC_VERIFY_V2
                if (WinVerifyTrust(new IntPtr(-1), ref action, data) == 0)
                {
                    var c = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
                    string n = c.GetNameInfo(X509NameType.SimpleName, false);
                    s = string.IsNullOrEmpty(n) ? null : n;
                }
            }
            catch { s = null; }
            finally
            {
                if (data != IntPtr.Zero) Marshal.FreeHGlobal(data);
                if (file != IntPtr.Zero) Marshal.FreeHGlobal(file);
                if (name != IntPtr.Zero) Marshal.FreeHGlobal(name);
            }
            lock (signers) signers[path] = s;
            return s;
        }

        // overlays, gravadores e drivers de vídeo que entram no jogo ou abrem o processo dele
        static readonly HashSet<string> Legit = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "discordhook.dll", "discordhook64.dll", "discord.exe", "gameoverlayrenderer.dll", "gameoverlayrenderer64.dll", "steam.exe",
            "rtsshooks.dll", "rtsshooks64.dll", "rtss.exe", "msiafterburner.exe", "graphics-hook32.dll", "graphics-hook64.dll",
            "obs32.exe", "obs64.exe", "nvspcap.dll", "nvspcap64.dll", "nvcontainer.exe", "nvidia share.exe", "amdow.exe", "radeonsoftware.exe"
        };

        public static bool KnownLegit(string path)
        {
            return !string.IsNullOrEmpty(path) && Legit.Contains(Path.GetFileName(path));
        }

        // dlls de fábrica conhecidas pelo nome e hash: a correção dgVoodoo2 que o launcher instala
        static readonly Dictionary<string, string> Stock = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "D3D9.dll", "6a0ca214784be04b7c8b547105aa9d79acf4dc26c0b6f8702b437ddca54058b2" }
        };

        /// <summary>
        /// True for a stock file with its stock hash, false for a stock name with another hash,
        /// null when the name is not a stock file or the hash is unknown.
        /// </summary>
        public static bool? StockDll(string fileName, string hash)
        {
            string h;
            if (hash == null || fileName == null || !Stock.TryGetValue(fileName, out h)) return null;
            return string.Equals(h, hash, StringComparison.OrdinalIgnoreCase);
        }
    }
}
