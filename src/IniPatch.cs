using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace RallaLio
{
    // A minimal editor for INI-style files that are patched in place.
    //
    // Everything outside the single value we touch is preserved: line endings and
    // any leading bytes are kept, since the file is read and written as Latin-1, or
    // in the encoding its byte-order mark names, written back with the mark.
    // The whole file is re-read and re-written so that the key is looked up inside
    // its own section only.
    public static class IniPatch
    {
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        private static IEnumerable<int[]> Lines(string text)
        {
            int start = 0;
            while (start < text.Length)
            {
                int nl = text.IndexOf('\n', start);
                // The last line may have no terminator, and then it runs to the end of the text.
                int next = nl < 0 ? text.Length : nl + 1;            // line including terminator
                int end = nl < 0 ? text.Length : nl;                 // content end
                // The returned bounds exclude the CR of a CRLF ending, so the content never
                // includes '\r'.
                if (end > start && text[end - 1] == '\r') end--;
                yield return new[] { start, end };
                start = next;
            }
        }

        private static bool IsComment(string t)
        {
            return t.StartsWith(";") || t.StartsWith("//") || t.StartsWith("#");
        }

        public static string Get(string path, string section, string key)
        {
            try
            {
                string text = File.ReadAllText(path, Latin1);
                bool inSection = false;
                foreach (int[] bounds in Lines(text))
                {
                    string t = text.Substring(bounds[0], bounds[1] - bounds[0]).Trim();
                    if (t.StartsWith("["))
                    {
                        // Any line starting with '[' ends the current section, and section names
                        // are compared case-insensitively.
                        inSection = t.Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase);
                        continue;
                    }
                    if (!inSection || IsComment(t)) continue;
                    int eq = t.IndexOf('=');
                    // A key needs a non-empty name before '='. The first match inside the section
                    // wins.
                    if (eq > 0 && t.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                        return t.Substring(eq + 1).Trim();
                }
            }
            catch { }
            return null;
        }

        // Update an existing "key=value" inside [section]; if absent, append it at the
        // end of that section (or create the section). Returns false only if the file
        // does not exist.
        public static bool Set(string path, string section, string key, string value)
        {
            if (!File.Exists(path)) return false;
            string text;
            Encoding enc;
            using (var sr = new StreamReader(path, Latin1, true)) { text = sr.ReadToEnd(); enc = sr.CurrentEncoding; }
            // CRLF is used when the file has any CRLF or no newline at all, and LF only when the
            // file uses bare LF.
            string eol = text.Contains("\r\n") || !text.Contains("\n") ? "\r\n" : "\n";

            bool inSection = false;
            bool sawSection = false;
            int insertAt = -1;

            foreach (int[] bounds in Lines(text))
            {
                string raw = text.Substring(bounds[0], bounds[1] - bounds[0]);
                string t = raw.Trim();

                if (t.StartsWith("["))
                {
                    // Only the first matching section is scanned, and a later duplicate section is
                    // ignored.
                    if (inSection) break;                              // left our section, done
                    inSection = t.Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase);
                    sawSection |= inSection;
                    if (inSection) insertAt = LineEnd(text, bounds[1]);
                    continue;
                }

                if (inSection)
                {
                    // Comments do not end a section, but they are not keys either.
                    if (t.Length > 0 && !t.StartsWith(";-")) insertAt = LineEnd(text, bounds[1]);
                    if (IsComment(t)) continue;

                    // Searching raw rather than the trimmed line keeps v as an offset into the
                    // original line, so indentation survives the edit.
                    int eq = raw.IndexOf('=');
                    if (eq > 0 && raw.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                    {
                        int v = eq + 1;
                        while (v < raw.Length && (raw[v] == ' ' || raw[v] == '\t')) v++;
                        string current = raw.Substring(v).Trim();

                        if (current == value) return true;             // already patched

                        // The value is everything up to the line end.
                        text = text.Substring(0, bounds[0]) + raw.Substring(0, v) + value + text.Substring(bounds[1]);
                        File.WriteAllText(path, text, enc);
                        return true;
                    }
                }
            }

            if (!sawSection)
            {
                if (text.Length > 0 && !text.EndsWith("\n")) text += eol;
                text += "[" + section + "]" + eol + key + "=" + value + eol;
            }
            else
            {
                string line = key + "=" + value + eol;
                // When the section ends at EOF without a newline, the line break goes before the
                // new key, not after it.
                if (insertAt == text.Length && !text.EndsWith("\n")) line = eol + key + "=" + value;
                text = text.Insert(insertAt, line);
            }
            File.WriteAllText(path, text, enc);
            return true;
        }

        private static int LineEnd(string text, int contentEnd)
        {
            int p = contentEnd;
            if (p < text.Length && text[p] == '\r') p++;
            if (p < text.Length && text[p] == '\n') p++;
            return p;
        }
    }
}
