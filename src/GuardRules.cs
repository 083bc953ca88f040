using System.Collections.Generic;

namespace RallaLio
{
	// Rules: patterns to look for in the files we open, known SHA-256 hashes of
	// those files, which game files are already known (by where they are and their
	// size) and the re-check interval.
	public class GuardRules
	{
		public List<string> Patterns = new List<string>();
		public HashSet<string> Hashes = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Key example: "data/x.dll|1024"; the path must be lowercase to match.
		/// </summary>
		public Dictionary<string, string> GameFiles; // relpath (lowercase) + "|" + size -> sha256
		public bool BlockUnknownDll;
		/// <summary>
		/// Seconds or other unit between re-checks is set by the caller; defaults to 15.
		/// </summary>
		public int Interval = 15;
	}
}
