/*
 * MigrationPackage subclass that keeps the XmlWriter passed to its constructor for
 * FlushMigrationPackageDeletor.
 */
using System.Xml;

namespace MigrationPackageGenerator
{
	public class MigrationPackageDeletorWriter : MigrationPackage
	{
		private XmlWriter xwriter;
		public MigrationPackageDeletorWriter(XmlWriter w)
		{
			this.xwriter = w;
		}
		public void FlushMigrationPackageDeletor()
		{
		}
	}
}
