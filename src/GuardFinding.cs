namespace RallaLio
{
	// Un finding del anticheat (vigilante).
	public class GuardFinding
	{
		/// <summary>
		/// Block stops the launch; Strong marks a firm automatic finding.
		/// </summary>
		public bool Block;   // bloquear el lanzamiento
		public bool Strong;  // automático y firme (no técnico)
		public string Kind;
		public string Text;
		public string Name;
	}
}
