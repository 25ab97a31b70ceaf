// Stand-in for the TrustedPlatformManager COM type library (the platform's TPM state), which these
// machines can't have. It reads the platform store file that MigrationManager.PlatformStore keeps.
using MigrationManager;

namespace TrustedPlatformManager
{
	public interface IPlatformManager
	{
		bool Enabled { get; }
		bool Owned { get; }
	}

	public class CPlatformManagerClass : IPlatformManager
	{
		public bool Enabled
		{
			get { return PlatformStore.Load().Enabled; }
		}

		public bool Owned
		{
			get { return PlatformStore.Load().Owned; }
		}
	}
}
