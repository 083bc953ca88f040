/*
 * Reads and writes the game's graphics settings in client.ini and dgVoodoo.conf, and keeps small
 * marker files under the .gfa folder that outlast the game's own edits to client.ini. The Fps
 * setter stores the chosen value in fps.txt. ApplyOnLaunch copies that value back into client.ini,
 * reapplies the event-mode values and then hands off to VisualSettings. Event mode saves the
 * client.ini values it replaces into its marker file, which is both its on/off flag and the backup
 * restored when it is turned off.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace RallaLio
{
	public static class AdvGraphics
	{
		static string ClientIni { get { return Path.Combine(Config.GameDir, "client.ini"); } }
		static string Conf { get { return Path.Combine(Config.GameDir, "dgVoodoo.conf"); } }
		static string PerfFile { get { return Path.Combine(Config.GameDir, ".gfa", "perf.txt"); } }

		public static readonly string[] FpsValues = { "30", "60", "120", "144", "165", "240" };
		public static readonly string[] AnisoValues = { "appdriven", "4", "8", "16" };
		public static readonly string[] AaValues = { "appdriven", "2x", "4x", "8x" };

		public static bool HasConf { get { return File.Exists(Conf); } }

		// --- FPS ---
		public static string Fps
		{
			get
			{
				string v = IniPatch.Get(ClientIni, "Option", "FpsLockValue");
				double n;
				// A missing or unparsable value falls back to "60", and a stored "59.6" is rounded
				// to "60".
				if (v == null || !double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out n)) return "60";
				return ((int)Math.Round(n)).ToString();
			}
			set
			{
				IniPatch.Set(ClientIni, "Option", "FpsLockValue", value);
				Directory.CreateDirectory(Path.GetDirectoryName(FpsFile));
				File.WriteAllText(FpsFile, value);
			}
		}
		static string FpsFile { get { return Path.Combine(Config.GameDir, ".gfa", "fps.txt"); } }

		public static void ApplyOnLaunch()
		{
			try
			{
				if (File.Exists(FpsFile))
				{
					string v = File.ReadAllText(FpsFile).Trim();
					// Only values listed in FpsValues are copied back, so a hand-edited fps.txt
					// holding "75" is ignored.
					if (Array.IndexOf(FpsValues, v) >= 0) IniPatch.Set(ClientIni, "Option", "FpsLockValue", v);
				}
			}
			catch { }
			try
			{
				if (EventMode)
				{
					foreach (string[] kv in EventValues) IniPatch.Set(ClientIni, "Option", kv[0], kv[1]);
				}
			}
			catch { }
			VisualSettings.ApplyOnLaunch();
		}

		// --- Modo evento (client.ini) ---
		// For events: a fixed set of client.ini display values. The original
		// client.ini values are saved and restored when event mode is turned off.
		static readonly string[][] EventValues =
		{
			new[] { "ViewCharacterRange", "15" },  // characters
			new[] { "CharacterEffectNum", "5" },   // character effects
			new[] { "ViewRange", "3" },            // fog / draw distance
			new[] { "ShadowLevel", "1" },
			new[] { "ShadowType", "1" },
			new[] { "DepthOfField", "0" }
		};
		static string EventFile { get { return Path.Combine(Config.GameDir, ".gfa", "modoevento.txt"); } }
		public static bool EventMode
		{
			get { return File.Exists(EventFile); }
			set
			{
				// Returning when nothing changes keeps a second enable from overwriting the saved
				// originals with the event values.
				if (value == EventMode) return;
				if (value)
				{
					StringBuilder b = new StringBuilder();
					foreach (string[] kv in EventValues)
					{
						string old = IniPatch.Get(ClientIni, "Option", kv[0]);
						// Keys missing from client.ini are not saved, so turning event mode off
						// leaves their event values in place.
						if (old != null) b.Append(kv[0]).Append('=').Append(old).Append("\r\n");
					}
					Directory.CreateDirectory(Path.GetDirectoryName(EventFile));
					File.WriteAllText(EventFile, b.ToString());
					foreach (string[] kv in EventValues) IniPatch.Set(ClientIni, "Option", kv[0], kv[1]);
				}
				else
				{
					foreach (string line in File.ReadAllLines(EventFile))
					{
						int i = line.IndexOf('=');
						// Lines with no '=', or with '=' as the first character, are skipped.
						if (i > 0) IniPatch.Set(ClientIni, "Option", line.Substring(0, i), line.Substring(i + 1).Trim());
					}
					File.Delete(EventFile);
				}
			}
		}
		/// <summary>
		/// Suggested only when the reported RAM is above zero and below 7.5 GB, so 4 GB suggests it
		/// and 8 GB does not.
		/// </summary>
		public static bool EventModeSuggested { get { double r = Crash.RamGB; return r > 0 && r < 7.5; } }

		// --- Filtering / anisotropy ---
		static int Index(string[] values, string v)
		{
			// Null becomes empty and "off" maps to "appdriven", and any unlisted value gives index
			// 0: "16" gives 3, while "32" gives 0.
			v = (v ?? "").Trim().ToLowerInvariant();
			if (v == "off") v = "appdriven";
			int i = Array.IndexOf(values, v);
			return i < 0 ? 0 : i;
		}
		public static int Aniso { get { return Index(AnisoValues, IniPatch.Get(Conf, "DirectX", "Filtering")); } }
		public static int Antialias { get { return Index(AaValues, IniPatch.Get(Conf, "DirectX", "Antialiasing")); } }
		public static bool VSync { get { return (IniPatch.Get(Conf, "DirectX", "ForceVerticalSync") ?? "").Trim().Equals("true", StringComparison.OrdinalIgnoreCase); } }

		public static bool WriteConf(int aniso, int aa, bool vsync)
		{
			if (!HasConf) return false;
			// aniso and aa index the value arrays directly, so callers must pass indices within
			// their ranges.
			IniPatch.Set(Conf, "DirectX", "Filtering", AnisoValues[aniso]);
			IniPatch.Set(Conf, "DirectX", "Antialiasing", AaValues[aa]);
			IniPatch.Set(Conf, "DirectX", "ForceVerticalSync", vsync ? "true" : "false");
			return true;
		}

		// --- Renderer: performance mode ---
		public static bool Performance
		{
			// A missing file or any read error counts as on, and only the content "0" turns it
			// off.
			get { try { return !File.Exists(PerfFile) || File.ReadAllText(PerfFile).Trim() != "0"; } catch { return true; } }
			set { Directory.CreateDirectory(Path.GetDirectoryName(PerfFile)); File.WriteAllText(PerfFile, value ? "1" : "0"); }
		}
	}
}
