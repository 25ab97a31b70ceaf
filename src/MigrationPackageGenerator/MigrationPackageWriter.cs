/*
 * Writes the inherited package properties as one MigrationPackage XML document to the writer given
 * at construction, then flushes and closes that writer. The storage type, key attributes,
 * migration blob and encrypted XOR key must be set first. If a check or a write fails, the writer
 * is closed and the exception rethrown, leaving a partial document. Byte arrays are written
 * Base64-encoded, and the Base64 string properties are not written.
 */
using System;
using System.Xml;

namespace MigrationPackageGenerator
{
	public class MigrationPackageWriter : MigrationPackage
	{
		private XmlWriter xwriter;
		public MigrationPackageWriter(XmlWriter w)
		{
			this.xwriter = w;
		}
		public void FlushMigrationPackage()
		{
			try
			{
				xwriter.WriteStartDocument();
				xwriter.WriteComment("Contoso Key Transfer Manager Migration Package");
				xwriter.WriteStartElement("MigrationPackage");
				xwriter.WriteAttributeString("xmlns", null, null, "http://ktm.galnotix.example/schemas/MigrationPackage");
				xwriter.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
				// A null value falls back to a fixed local schema path. Otherwise the namespace
				// and the value are joined by one space, which is the pair form xsi:schemaLocation
				// expects.
				if (this.SchemaLocation == null)
				{
					xwriter.WriteAttributeString("xsi", "schemaLocation", null, "http://ktm.galnotix.example/schemas/MigrationPackage C:\\MigrationPackage.xsd");
				}
				else
				{
					xwriter.WriteAttributeString("xsi", "schemaLocation", null, "http://ktm.galnotix.example/schemas/MigrationPackage " + this.SchemaLocation);
				}
				xwriter.WriteElementString("version", XmlConvert.ToString(this.Version));
				xwriter.WriteElementString("packageDescription", this.Description);
				xwriter.WriteStartElement("key");
					// The match is exact and case-sensitive, so the base default "Undefined", or
					// "system", throws here after the header is already written.
					if (this.StorageType == "System" || this.StorageType == "User")
					{
						xwriter.WriteAttributeString(null, "storageType", null, this.StorageType);
					}
					else
					{
						throw new Exception("storageType must be System or User");
					}
					xwriter.WriteStartElement("keyName");
						xwriter.WriteElementString("friendlyName", this.MigratingKey.FriendlyName);
						// Guid.ToString() gives the hyphenated 36-character form.
						xwriter.WriteElementString("UUID", this.MigratingKey.UUID.ToString());
						xwriter.WriteElementString("parentUUID", this.MigratingKey.ParentUUID.ToString());
						xwriter.WriteElementString("description", this.MigratingKey.Description);
					xwriter.WriteEndElement();
					// A null array throws, but an empty one passes and produces an empty element.
					if (this.KeyAttributes != null)
					{
						xwriter.WriteStartElement("keyAttributes");
							xwriter.WriteBase64(this.KeyAttributes, 0, this.KeyAttributes.Length);
						xwriter.WriteEndElement();
					}
					else
					{
						throw new Exception("keyAttributes element may not be NULL!");
					}
					if (this.MigrationBlob!= null)
					{
						xwriter.WriteStartElement("migrationBlob");
							xwriter.WriteBase64(this.MigrationBlob, 0, this.MigrationBlob.Length);
						xwriter.WriteEndElement();
					}
					else
					{
						throw new Exception("migrationBlob element may not be NULL!");
					}
					if (this.EncryptedXorKey != null)
					{
						xwriter.WriteStartElement("encryptedXorKey");
							xwriter.WriteBase64(this.EncryptedXorKey, 0, this.EncryptedXorKey.Length);
						xwriter.WriteEndElement();
					}
					else
					{
						throw new Exception("encryptedXorKey element may not be NULL!");
					}
					// Writes one certificate element per list entry, in order; an empty list
					// writes none.
					foreach (System.Security.Cryptography.X509Certificates.X509Certificate c in this.GetCertificates())
					{
						xwriter.WriteStartElement("certificate");
							// GetRawCertData returns the certificate's encoded bytes.
							xwriter.WriteBase64(c.GetRawCertData(), 0, c.GetRawCertData().Length);
						xwriter.WriteEndElement();
					}
				// Closes key, then the MigrationPackage root.
				xwriter.WriteEndElement();
				xwriter.WriteEndElement();
				xwriter.WriteEndDocument();
			}
			catch (Exception ex)
			{
				// Closing here releases the writer on failure, and the rethrown exception still
				// reaches the caller.
				this.xwriter.Close();
				throw ex;
			}
				// Reached only when writing succeeded.
				xwriter.Flush();
				xwriter.Close();
		}
	}
}
