// Stand-in for the KeyTransferManager COM type library (the local key archive), which these
// machines can't have. An archive is an XML file holding the archive's public RSA modulus, the
// packages uploaded to it (id, upload time, size, package XML) and, unless it was created with a
// separate restoration key file, the private restoration key that downloads need. A key file
// that is itself a key archive gives that archive's restoration key.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Serialization;
using MigrationPackageGenerator;

namespace KeyTransferManager
{
	public interface CKeyTransferer
	{
		void Create(string uri, string keyUri, string password);
		string URI { get; set; }
		string PUBKEYMODULUS { get; }
	}

	public class StoredPackage
	{
		[XmlAttribute("id")] public string Id;
		[XmlAttribute("uploadTime")] public DateTime UploadTime;
		[XmlAttribute("size")] public long Size;
		[XmlText] public string Xml;
	}

	[XmlRoot("keyArchive")]
	public class KeyArchive
	{
		[XmlElement("modulus")] public string Modulus;
		[XmlElement("restorationKey")] public string RestorationKey;
		[XmlElement("package")] public List<StoredPackage> Packages = new List<StoredPackage>();
	}

	public class CKeyTransfererClass : CKeyTransferer
	{
		private const int ErrorInvalidKeyFileLocation = -2147220990;
		private const int ErrorFileNotFound = -2147220988;
		private const int ErrorInvalidPackageID = -2147220982;
		private const int ErrorMismatchedRestorationKey = -2147220976;
		private const int ErrorInvalidArchive = -2147220726;
		private static XmlSerializer serializer = new XmlSerializer(typeof(KeyArchive));

		/// <summary>
		/// The archive file, as a path or a file URI.
		/// </summary>
		public string URI { get; set; }

		/// <summary>
		/// The separate restoration key file, as a path or a file URI, or null.
		/// </summary>
		public string KEYURI { get; set; }

		public string PUBKEYMODULUS
		{
			get { return Load().Modulus; }
		}

		/// <summary>
		/// Makes a new archive with a new RSA key; the private key goes to keyUri when one is
		/// given, else into the archive. The stand-in keeps no password.
		/// </summary>
		public void Create(string uri, string keyUri, string password)
		{
			KeyArchive archive = new KeyArchive();
			using (RSA rsa = new RSACryptoServiceProvider(1024))
			{
				archive.Modulus = Convert.ToBase64String(rsa.ExportParameters(false).Modulus);
				if (keyUri != null)
				{
					File.WriteAllText(LocalPath(keyUri), rsa.ToXmlString(true));
				}
				else
				{
					archive.RestorationKey = rsa.ToXmlString(true);
				}
			}
			URI = uri;
			KEYURI = keyUri;
			Save(archive);
		}

		public void UploadMP(string mpXML)
		{
			KeyArchive archive = Load();
			StoredPackage package = new StoredPackage();
			package.Id = Guid.NewGuid().ToString();
			package.UploadTime = DateTime.UtcNow;
			package.Size = mpXML.Length;
			package.Xml = mpXML;
			archive.Packages.Add(package);
			Save(archive);
		}

		/// <summary>
		/// The list of at most recCount packages, as MigrationPackageMessageReader reads it.
		/// </summary>
		public void QueryMP(int recCount, out string listXML)
		{
			StringWriter text = new StringWriter();
			XmlTextWriter w = new XmlTextWriter(text);
			w.WriteStartElement("packageList");
			w.WriteElementString("version", "1");
			List<StoredPackage> packages = Load().Packages;
			foreach (StoredPackage p in packages.GetRange(0, Math.Min(recCount, packages.Count)))
			{
				MigrationPackageReader r = new MigrationPackageReader(new XmlTextReader(new StringReader(p.Xml)), false);
				r.Read();
				w.WriteStartElement("package");
				w.WriteElementString("pkgID", p.Id);
				w.WriteElementString("uploadTime", XmlConvert.ToString(p.UploadTime, XmlDateTimeSerializationMode.RoundtripKind));
				w.WriteElementString("dataSize", XmlConvert.ToString(p.Size));
				w.WriteElementString("packageDescription", r.Description);
				w.WriteStartElement("key");
				w.WriteAttributeString("storageType", r.StorageType);
				w.WriteElementString("friendlyName", r.MigratingKey.FriendlyName);
				w.WriteElementString("UUID", r.MigratingKey.UUID.ToString());
				w.WriteElementString("parentUUID", r.MigratingKey.ParentUUID.ToString());
				w.WriteElementString("description", r.MigratingKey.Description);
				w.WriteEndElement();
				foreach (X509Certificate c in r.GetCertificates())
				{
					w.WriteElementString("certHash", Convert.ToBase64String(c.GetCertHash()));
				}
				w.WriteEndElement();
			}
			w.WriteEndElement();
			w.Close();
			listXML = text.ToString();
		}

		/// <summary>
		/// Gives a stored package back; it needs the restoration key that belongs to the archive.
		/// </summary>
		public void DowloadMP(string mpID, string signerCertificate, string certifyInfo, string signature, string parentPubKey, string xorEncryptionKey, out string mpXML)
		{
			KeyArchive archive = Load();
			string key = archive.RestorationKey;
			if (KEYURI != null)
			{
				try
				{
					key = File.ReadAllText(LocalPath(KEYURI));
					// A key archive named as the key file is one that holds its own restoration key.
					if (serializer.CanDeserialize(new XmlTextReader(new StringReader(key))))
					{
						key = ((KeyArchive)serializer.Deserialize(new StringReader(key))).RestorationKey;
					}
				}
				catch (IOException)
				{
					key = null;
				}
			}
			if (key == null)
			{
				throw new COMException("No restoration key", ErrorInvalidKeyFileLocation);
			}
			RSA rsa = new RSACryptoServiceProvider();
			rsa.FromXmlString(key);
			if (Convert.ToBase64String(rsa.ExportParameters(false).Modulus) != archive.Modulus)
			{
				throw new COMException("The restoration key does not belong to the archive", ErrorMismatchedRestorationKey);
			}
			mpXML = Find(archive, mpID).Xml;
		}

		public void DeleteMP(string mpID)
		{
			KeyArchive archive = Load();
			archive.Packages.Remove(Find(archive, mpID));
			Save(archive);
		}

		private static StoredPackage Find(KeyArchive archive, string mpID)
		{
			StoredPackage package = archive.Packages.Find(p => string.Compare(p.Id, mpID, true) == 0);
			if (package == null)
			{
				throw new COMException("Unknown package " + mpID, ErrorInvalidPackageID);
			}
			return package;
		}

		private static string LocalPath(string uri)
		{
			Uri u;
			return Uri.TryCreate(uri, UriKind.Absolute, out u) && u.IsFile ? u.LocalPath : uri;
		}

		private KeyArchive Load()
		{
			string path = LocalPath(URI);
			if (!File.Exists(path))
			{
				throw new COMException("Archive not found: " + path, ErrorFileNotFound);
			}
			try
			{
				using (Stream s = File.OpenRead(path))
				{
					return (KeyArchive)serializer.Deserialize(s);
				}
			}
			catch (InvalidOperationException)
			{
				throw new COMException("Unreadable archive: " + path, ErrorInvalidArchive);
			}
		}

		private void Save(KeyArchive archive)
		{
			using (Stream s = File.Create(LocalPath(URI)))
			{
				serializer.Serialize(s, archive);
			}
		}
	}
}
