using System;
using System.Collections.Generic;
using System.IO;

namespace RallaLio
{
    /// <summary>Game client options stored in client.ini.</summary>
    public static class GameSettings
    {
        static string FilePath { get { return Path.Combine(Config.GameDir, "client.ini"); } }

        /// <summary>Reads the key/value pairs of the [Option] section.</summary>
        public static Dictionary<string, string> Read()
        {
            // Keys compare case-insensitively, and a repeated key keeps its last value.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                bool inOption = false;
                // System default code page, matching how the client file is stored rather than
                // UTF-8.
                foreach (var raw in File.ReadAllLines(FilePath, System.Text.Encoding.Default))
                {
                    var line = raw.Trim();
                    // Any section header resets the flag, so only lines under [Option] are read.
                    if (line.StartsWith("[")) inOption = line.Equals("[Option]", StringComparison.OrdinalIgnoreCase);
                    else if (inOption && !line.StartsWith("//"))
                    {
                        int eq = line.IndexOf('=');
                        if (eq > 0) values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
                }
            }
            catch { }
            return values;
        }

        public static void Write(Dictionary<string, string> values)
        {
            Write(values, "Option");
        }

        public static void Write(Dictionary<string, string> values, string section)
        {
            // An empty file is created first so IniPatch has a file to edit.
            if (!File.Exists(FilePath)) File.WriteAllText(FilePath, "");
            foreach (var kv in values) IniPatch.Set(FilePath, section, kv.Key, kv.Value);
        }
    }
}
