/*
 * Shared helpers: lowercase hex hashes of files and strings, a device id per machine and Windows
 * user, a remembered login protected with DPAPI, URL opening, command-line argument quoting and
 * byte-size formatting. SaveSession and LoadSession form a pair over the same newline-separated
 * format and entropy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace RallaLio
{
    public static class Util
    {
        public static string Sha256File(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(path))
                return Hex(sha.ComputeHash(fs));
        }

        /// <summary>
        /// The string's UTF-8 bytes are hashed, giving 64 lowercase hex characters.
        /// </summary>
        public static string Sha256(string s)
        {
            using (var sha = SHA256.Create())
                return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(s)));
        }

        /// <summary>
        /// Same as Sha256 but yields 32 hex characters.
        /// </summary>
        public static string Md5(string s)
        {
            using (var md5 = MD5.Create())
                return Hex(md5.ComputeHash(Encoding.UTF8.GetBytes(s)));
        }

        static string Hex(byte[] b)
        {
            // Two lowercase hex digits per byte, e.g. bytes 0x0A and 0xFF give "0aff".
            var sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        // machine fingerprint: hash of the machine GUID and the Windows user name
        public static string DeviceId()
        {
            string guid = "";
            try
            {
                // The 64-bit registry view is read so a 32-bit process sees the machine's value;
                // if the key or read fails, guid stays empty and only the user name varies the id.
                using (var k = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                             Microsoft.Win32.RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    if (k != null) guid = Convert.ToString(k.GetValue("MachineGuid"));
            }
            catch { }
            // The prefix and separators are part of the hashed text, so changing them changes
            // every device id.
            return Sha256("gfa-device:" + guid + ":" + Environment.UserName);
        }

        // remember-me data is protected with DPAPI, tied to this Windows user
        static string SessionFile { get { return Path.Combine(Config.DataDir, "session.dat"); } }

        public static void SaveSession(string username, string token, string password)
        {
            Directory.CreateDirectory(Config.DataDir);
            // Three newline-separated fields; a null password becomes an empty third field.
            byte[] data = Encoding.UTF8.GetBytes(username + "\n" + token + "\n" + (password ?? ""));
            // The same entropy bytes must be used in LoadSession, and only the same Windows user
            // can unprotect the data.
            File.WriteAllBytes(SessionFile, ProtectedData.Protect(data, Encoding.UTF8.GetBytes("gfa"),
                DataProtectionScope.CurrentUser));
        }

        public static string[] LoadSession()
        {
            try
            {
                byte[] data = ProtectedData.Unprotect(File.ReadAllBytes(SessionFile),
                    Encoding.UTF8.GetBytes("gfa"), DataProtectionScope.CurrentUser);
                string[] p = Encoding.UTF8.GetString(data).Split('\n');
                // Two fields count as a session without password; any other count, a missing file
                // or failed decryption gives null.
                if (p.Length == 2) return new[] { p[0], p[1], "" };
                return p.Length == 3 ? p : null;
            }
            catch { return null; }
        }

        public static void ClearSession()
        {
            try { File.Delete(SessionFile); } catch { }
        }

        public static void Open(string url)
        {
            try { Process.Start(url); } catch { }
        }

        /// <summary>
        /// Empty or whitespace/quote-containing arguments are quoted; embedded quotes become \"
        /// inside the quotes, and the backslashes before a quote or the closing quote are doubled,
        /// so C:\dir\ gives "C:\dir\\".
        /// </summary>
        public static string Quote(string arg)
        {
            // Arguments without space, tab or quote pass unchanged; an empty one becomes a pair of
            // quotes, and a null one throws.
            if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
                return arg;
            // Example: a, backslash, quote, b gives "a\\\"b": the backslash before the quote is
            // doubled and the quote escaped.
            return "\"" + Regex.Replace(arg, @"(\\*)(""|\z)", m => m.Groups[1].Value + m.Groups[1].Value + (m.Groups[2].Length > 0 ? "\\\"" : "")) + "\"";
        }

        public static string FormatSize(long bytes)
        {
            // Binary units with one decimal for GB and MB and none for KB, using the current
            // culture's separator; 1,572,864 gives 1.5 MB and 500 gives 0 KB.
            if (bytes >= 1024L * 1024 * 1024) return (bytes / (1024.0 * 1024 * 1024)).ToString("0.0") + " GB";
            if (bytes >= 1024L * 1024) return (bytes / (1024.0 * 1024)).ToString("0.0") + " MB";
            return (bytes / 1024.0).ToString("0") + " KB";
        }
    }
}
