/*
 * Typed wrapper over CollectionBase; Add stores a MigrationPackage and returns its index.
 */
using System.Collections;

namespace MigrationPackageGenerator
{
	public class MigrationPackageCollection : CollectionBase
	{
		public int Add(MigrationPackage mp)
		{
			return List.Add(mp);
		}
	}
}
