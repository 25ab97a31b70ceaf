/*
 * Holds one key's identity as plain settable properties: friendly name, own GUID, parent GUID and
 * description. A new instance starts with empty strings and Guid.Empty for both GUIDs, and the
 * setters accept any value, null included.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Xml.XPath;

namespace MigrationPackageGenerator
{
	public class KeyDescriptor
	{	
		private string friendlyName;
		private Guid keyUUID;
		private Guid parentUUID;
		private string description;

		public KeyDescriptor()
		{
			this.friendlyName = "";
			this.keyUUID = Guid.Empty;
			this.parentUUID = Guid.Empty;
			this.description = "";
		}
		public string FriendlyName
		{
			get { return this.friendlyName; }
			set { this.friendlyName = value; }
		}
		public Guid UUID
		{
			get { return this.keyUUID; }
			set { this.keyUUID = value; }
		}
		public Guid ParentUUID
		{
			get { return this.parentUUID; }
			set { this.parentUUID = value; }
		}
		public string Description
		{
			get { return this.description; }
			set { this.description = value; }
		}
}
}
