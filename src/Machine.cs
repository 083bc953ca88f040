using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.Management;

namespace RallaLio
{
    /// <summary>
    /// Fingerprints are cached per process on first call, so hardware or account changes made while
    /// the process is running are not seen until it restarts.
    /// </summary>
    public static class Machine
    {
        /// <summary>HIGH/STRONG IDs cache (computed once): MachineGuid, UUID, Serial do BIOS/Board, serial de disco físico, GPU + RAM.</summary>
        private static List<string> cached;
        /// <summary>WEAK IDs cache: Windows user, physical disk serials and hardware parts.</summary>
        private static List<string> cachedWeak;
        private static string cachedVm;

        /// <summary>HIGH (strong) device IDs, sha256-hashed: MachineGuid ("g:"), mainboard UUID/BIOS/board serials ("b:")
        /// and hardware parts combined with the first physical disk ("h:").
        /// </summary>
        public static List<string> Ids()
        {
            // The list returned is the cached instance itself, so a caller that modifies it
            // changes every later result.
            if (cached != null) return cached;
            var ids = new List<string>();

            // 1) MachineGuid
            string guid = "";
            // SOFTWARE\Microsoft\Cryptography is in the 64-bit view; read it explicitly so a 32-bit process
            // is not redirected to WOW6432Node.
            try { using (var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                  { if (k != null) guid = System.Convert.ToString(k.GetValue("MachineGuid")).Trim().ToLowerInvariant(); } } catch { }
            // The guid is hashed with a fixed prefix, so the raw registry value never appears in
            // the ID and the same guid gives a different hash than under any other key.
            if (!Generic(guid)) ids.Add("g:" + Util.Sha256("gfa-machine:" + guid));

            // 2) Mainboard — three fields: ComputerSystemProduct UUID + BIOS serial + baseboard serial.
            //    Generic values are blanked; the key is added if at least one field is usable.
            string[] board = new[] {
                Wmi("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID"),
                Wmi("SELECT SerialNumber FROM Win32_BIOS", "SerialNumber"),
                Wmi("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber") };
            // Blanked fields keep their position in the join, so "uuid||board" and "uuid|bios|"
            // produce different keys.
            string[] bparts = board.Select(v => Generic(v) ? "" : v.ToLowerInvariant()).ToArray();
            if (bparts.Any(p => p.Length > 0)) ids.Add("b:" + Util.Sha256("gfa-board:" + string.Join("|", bparts)));

            var disks = Disks();

            // 3) Hardware key: GPU PCI IDs + RAM serials, combined with the first physical disk serial.
            string hw = Hardware();
            // The hardware key needs both a disk serial and a RAM serial; if either is missing the
            // "h:" key is left out rather than built from partial data.
            if (disks.Count > 0 && hw.Length > 0) ids.Add("h:" + Util.Sha256("gfa-hw:" + hw + "|" + disks[0]));

            cached = ids;
            return ids;
        }

        /// <summary>WEAK IDs, sha256-hashed: Windows user ("u:"), up to 2 physical disks ("d:", generic-filtered)
        /// and hardware parts ("r:", GPU + RAM).</summary>
        public static List<string> Weak()
        {
            if (cachedWeak != null) return cachedWeak;
            var w = new List<string>();

            // Windows user: generic account names ("User", "Admin"...) are skipped.
            string un = (Environment.UserName ?? "").Trim().ToLowerInvariant();
            // Names shorter than three characters or on the generic list would be shared by many
            // machines, so they give no key at all.
            if (un.Length >= 3 && !GenericUsers.Contains(un)) w.Add("u:" + Util.Sha256("gfa-user:" + un));

            // Serial(s) of physical DISKS (first two).
            foreach (string dv in Disks().Take(2)) w.Add("d:" + Util.Sha256("gfa-disk:" + dv));

            string hp = Hardware();
            if (hp.Length > 0) w.Add("r:" + Util.Sha256("gfa-parts:" + hp));

            cachedWeak = w;
            return w;
        }

        static readonly string[] VmWords = new[] { "vmware", "virtualbox", "innotek", "vbox", "qemu", "kvm", "hvm domu", "parallels", "bochs" };
        /// <summary>VM/hypervisor signature visible to the guest, or "". Easily spoofable — a deterrent, not a lock.</summary>
        public static string Vm()
        {
            if (cachedVm != null) return cachedVm;
            // ComputerSystem manufacturer/model and BIOS manufacturer/version are matched against known signatures.
            // Hyper-V reports Manufacturer "Microsoft Corporation" and Model "Virtual Machine", which match none of
            // them, so that combination is checked separately.
            string m = (Wmi("SELECT Manufacturer FROM Win32_ComputerSystem", "Manufacturer") + " " + Wmi("SELECT Model FROM Win32_ComputerSystem", "Model")).ToLowerInvariant();
            string b = (Wmi("SELECT Manufacturer FROM Win32_BIOS", "Manufacturer") + " " + Wmi("SELECT SMBIOSBIOSVersion FROM Win32_BIOS", "SMBIOSBIOSVersion")).ToLowerInvariant();
            string all = m + " " + b;
            string found = "";
            // The first matching signature in VmWords order wins, so "vbox" is never reported when
            // "virtualbox" also matches.
            foreach (string s in VmWords) { if (all.Contains(s)) { found = s; break; } }
            // This runs only when no signature matched, so a known signature always takes priority
            // over the Hyper-V label.
            if (found == "" && m.Contains("microsoft") && m.Contains("virtual machine")) found = "hyper-v";
            cachedVm = found;
            return found;
        }

        /// <summary>Serial(s) dos discos físicos NÃO-USB, em ordem de índice do drive (estável), normalizados e filtrados.</summary>
        static List<string> Disks()
        {
            var disks = new List<string>();
            try
            {
                // Sorting by Index keeps disks[0] the same between runs whatever order WMI returns
                // them in, which keeps the "h:" key stable.
                using (var q = new ManagementObjectSearcher("SELECT SerialNumber, InterfaceType, Index FROM Win32_DiskDrive"))
                    foreach (ManagementObject o in q.Get().Cast<ManagementObject>().OrderBy(x => Convert.ToInt32(x["Index"])))
                    {
                        string dv = Convert.ToString(o["SerialNumber"]).Trim().ToLowerInvariant();
                        // USB disks are left out because removable drives would make the ID change
                        // whenever a stick is plugged in.
                        if (!String.Equals(Convert.ToString(o["InterfaceType"]), "USB", StringComparison.OrdinalIgnoreCase)
                            && !Generic(dv) && !disks.Contains(dv)) disks.Add(dv);
                    }
            }
            catch { }
            return disks;
        }

        /// <summary>Fallback hardware identity: GPU PCI IDs + RAM module serials, sorted and joined with fixed separators.
        /// Empty when no RAM serial is read.</summary>
        static string Hardware()
        {
            var gpus = new List<string>();
            var rams = new List<string>();
            try
            {
                using (var q = new ManagementObjectSearcher("SELECT PNPDeviceID FROM Win32_VideoController"))
                    foreach (ManagementObject o in q.Get())
                    {
                        string d = Convert.ToString(o["PNPDeviceID"]).Trim().ToLowerInvariant();
                        // Only PCI devices are kept; other video adapters are not part of the
                        // hardware identity.
                        if (d.StartsWith(@"pci\")) gpus.Add(d);
                    }
                using (var q = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_PhysicalMemory"))
                    foreach (ManagementObject o in q.Get())
                    {
                        string s = Convert.ToString(o["SerialNumber"]).Trim().ToLowerInvariant();
                        if (!Generic(s)) rams.Add(s);
                    }
            }
            catch { }
            if (rams.Count == 0) return "";   // without RAM serial there is no identity fingerprint (avoids hashing generic GPUs)
            // Ordinal sorting makes the string independent of enumeration order and culture, e.g.
            // gpus [b,a] and rams [y,x] always give "a,b|x,y".
            gpus.Sort(StringComparer.Ordinal); rams.Sort(StringComparer.Ordinal);
            return string.Join(",", gpus) + "|" + string.Join(",", rams);
        }

        /// <summary>First usable WMI field (trimmed, not null) or "".</summary>
        static string Wmi(string query, string field)
        {
            try
            {
                using (var q = new ManagementObjectSearcher(query))
                    foreach (ManagementObject o in q.Get())
                    {
                        string raw = Convert.ToString(o[field]);
                        // Objects whose field is null or blank are skipped, so the first instance
                        // with real data is used.
                        if (!String.IsNullOrWhiteSpace(raw)) return raw.Trim();
                    }
            }
            catch { }
            return "";
        }

        /// <summary>Sentinel/generic serial (OEM placeholder)? Then the value does NOT identify the machine.</summary>
        static bool Generic(string v)
        {
            v = (v ?? "").Trim().ToLowerInvariant();
            // Values under four characters are treated as placeholders before any other check.
            if (v.Length < 4) return true;
            // Strip separators; fewer than 4 distinct characters means a placeholder ("0000...", "1-2-1-2").
            string nr = new string(v.Where(char.IsLetterOrDigit).ToArray());
            // Counting distinct characters after removing separators catches repeated patterns,
            // e.g. "1-2-1-2" leaves "1212" with two distinct chars.
            if (nr.Length == 0 || Enumerable.Count(Enumerable.Distinct(nr)) < 4) return true;
            if (nr == "03000200040005000006000700080009") return true;  // known sequential placeholder
            // This is a substring match against the lower-cased value, so any serial containing a
            // listed word, such as "none", is rejected.
            return GenericWords.Any(w => v.Contains(w));
        }

        // Generic Windows USERNAMES: if the key is built with them, MULTIPLE distinct machines share the same key.
        static readonly HashSet<string> GenericUsers = new HashSet<string>() { "usuario", "usuário", "user", "users", "admin", "administrator", "administrador", "administrateur", "pc", "owner", "public", "windows", "win10", "win11", "home", "casa", "convidado", "guest", "aluno", "default", "dono", "desktop", "notebook", "lenovo", "dell", "asus", "acer", "samsung" };

        // Words that indicate a placeholder/virtual hardware — the serial (or manufacturer) does NOT identify the machine.
        static readonly string[] GenericWords = new string[] { "o.e.m", "oem", "default", "not specified", "not applicable", "none", "n/a",
            "system serial", "serial number", "123456789", "0123456789", "chassis", "base board", "invalid", "unknown", "empty", "no asset" };
    }
}
