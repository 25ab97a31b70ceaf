namespace Wave.Platform
{
	public class PolicyManager
	{
		/// <summary>
		/// Which values a settings manager reads: machine policy over the user's, or the user's
		/// only.
		/// </summary>
		public enum Scope
		{
			MachineOverUser,
			UserOnly
		}
	}
}
