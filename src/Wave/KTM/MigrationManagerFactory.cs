/*
 * Creates a CManagerClass on the first GetManager call and returns that same instance on every
 * later call.
 */
using MigrationManager;

namespace Wave.KTM 
{
	public class MigrationManagerFactory
	{
		public MigrationManagerFactory()
		{}

		static private CManager manager=null;
		static public CManager GetManager()
		{
			if(manager==null)
			{
				manager = new CManagerClass();
			}
			return(manager);
		}
	}
}
