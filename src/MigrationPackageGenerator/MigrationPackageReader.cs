/*
 * Fills the inherited package fields from an XML reader by walking its nodes until the reader
 * reaches end of input. For each recognised element name, Read takes the element's text, converts
 * it where needed (integer, Guid, base64, date) and stores it. For any other node it steps forward
 * one node. The listEntry flag decides whether the list-only elements are taken or skipped.
 */
using System;
using System.Xml;

namespace MigrationPackageGenerator
{
	/// <summary>
	/// Reads a package from XML: a whole package document as MigrationPackageWriter writes it, or
	/// one package entry of a list, which also carries the package id, upload time, data size and
	/// certificate hashes. Elements are matched by local name, so namespaces don't matter.
	/// </summary>
	public class MigrationPackageReader : MigrationPackage
	{
		private XmlReader xreader;
		private bool listEntry;
		/// <summary>
		/// Defaults listEntry to true, so the list-only fields are read.
		/// </summary>
		public MigrationPackageReader(XmlReader reader) : this(reader, true)
		{
		}
		public MigrationPackageReader(XmlReader reader, bool listEntry)
		{
			this.xreader = reader;
			this.listEntry = listEntry;
		}
		public void Read()
		{
			while (!xreader.EOF)
			{
				// Text, whitespace and end tags are stepped over one node at a time.
				if (xreader.NodeType != XmlNodeType.Element)
				{
					xreader.Read();
					continue;
				}
				// ReadElementContentAsString moves past the element, so only the other cases Read.
				switch (xreader.LocalName)
				{
					case "version":
						this.Version = XmlConvert.ToInt32(xreader.ReadElementContentAsString());
						break;
					case "packageDescription":
						this.Description = xreader.ReadElementContentAsString();
						break;
					case "key":
						this.StorageType = xreader.GetAttribute("storageType");
						// key holds child elements, so only its attribute is taken here; Read
						// steps inside, and the children are matched on later passes of the loop.
						xreader.Read();
						break;
					case "friendlyName":
						this.MigratingKey.FriendlyName = xreader.ReadElementContentAsString();
						break;
					case "UUID":
						this.MigratingKey.UUID = new Guid(xreader.ReadElementContentAsString());
						break;
					case "parentUUID":
						this.MigratingKey.ParentUUID = new Guid(xreader.ReadElementContentAsString());
						break;
					case "description":
						this.MigratingKey.Description = xreader.ReadElementContentAsString();
						break;
					case "keyAttributes":
						// Both the base64 text and the decoded bytes are kept; malformed base64
						// throws FormatException out of Read.
						this.KeyAttributesB64 = xreader.ReadElementContentAsString();
						this.KeyAttributes = Convert.FromBase64String(this.KeyAttributesB64);
						break;
					case "migrationBlob":
						this.MigrationBlobB64 = xreader.ReadElementContentAsString();
						this.MigrationBlob = Convert.FromBase64String(this.MigrationBlobB64);
						break;
					case "encryptedXorKey":
						this.EncryptedXorKey = Convert.FromBase64String(xreader.ReadElementContentAsString());
						break;
					case "applicationData":
						this.ApplicationDataB64 = xreader.ReadElementContentAsString();
						break;
					case "certificate":
						this.CertficateB64 = xreader.ReadElementContentAsString();
						// Each certificate element adds one more certificate, so repeated elements
						// accumulate.
						this.AddCertificate(Convert.FromBase64String(this.CertficateB64));
						break;
					// When listEntry is false, these names fall to default and their content is
					// passed over.
					case "pkgID" when listEntry:
						this.PackageID = new Guid(xreader.ReadElementContentAsString());
						break;
					case "uploadTime" when listEntry:
						this.UploadTime = XmlConvert.ToDateTime(xreader.ReadElementContentAsString(), XmlDateTimeSerializationMode.RoundtripKind);
						break;
					case "dataSize" when listEntry:
						this.DataSize = XmlConvert.ToInt64(xreader.ReadElementContentAsString());
						break;
					case "certHash" when listEntry:
						this.AddCertHash(Convert.FromBase64String(xreader.ReadElementContentAsString()));
						break;
					// Reading moves into an unknown element, so its children are still visited and
					// can match, e.g. entries inside a wrapping list element.
					default:
						xreader.Read();
						break;
				}
			}
		}
	}
}
