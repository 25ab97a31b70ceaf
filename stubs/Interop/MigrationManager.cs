// Stand-in for the MigrationManager COM type library (the TPM's key migration interface), which
// these machines can't have. One XML store file plays the TPM: the environment variable
// KTM_TPM_STORE names it, else tpm.xml in the application data folder. It holds the platform's
// enabled/owned state, its keys and its migration tickets; every change is saved to the file.
// Like the device it stands in for, it does no migration cryptography of its own: a package
// carries the key's blob and attributes as they are.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using MigrationPackageGenerator;

namespace MigrationManager
{
	public enum TK_KEY_USAGE
	{
		TK_KEY_USAGE_NONE,
		TK_KEY_USAGE_SIGNING,
		TK_KEY_USAGE_ENCRYPT,
		TK_KEY_USAGE_SIMPLE_SIG_AND_ENCRYPT,
		TK_KEY_USAGE_EPHEMERAL,
		TK_KEY_USAGE_IDENTITY
	}

	public enum STORAGE_TYPE
	{
		TM_STORAGE_TYPE_INVALID,
		TM_STORAGE_TYPE_SYSTEM,
		TM_STORAGE_TYPE_USER
	}

	public enum MIGRATION_KEY_TYPE
	{
	}

	public interface ITrustedKey
	{
		string UUID { get; }
		string ParentUuid { get; }
		string FriendlyName { get; }
		bool IsMigratable { get; }
		TK_KEY_USAGE KeyUsage { get; }
		string Certificate { get; }
		string B64ASN1EncodedPublicKey { get; }
	}

	public interface CTrustedKey : ITrustedKey
	{
	}

	public interface ITrustedKeyEnum
	{
		CTrustedKey Next();
	}

	public interface ITrustedKeyCollection
	{
		void Lock();
		void Unlock();
		ITrustedKeyEnum Enum();
		int Count { get; }
		CTrustedKey Find(string uuid);
		void Remove(CTrustedKey key);
	}

	public interface IMigrationTicket
	{
		string PublicKey { get; }
	}

	public interface CMigrationTicket : IMigrationTicket
	{
	}

	public interface IMigrationTicketEnum
	{
		CMigrationTicket Next();
	}

	public interface IMigrationTicketCollection
	{
		IMigrationTicketEnum Enum();
		int Count { get; }
	}

	public interface IMigrationPackage
	{
		string XmlBlob { get; }
	}

	public interface IManager
	{
		string OwnerPassword { get; set; }
		ITrustedKeyCollection GetTrustedKeyCollection();
		IMigrationTicketCollection GetMigrationTicketCollection();
		void SetMigrationKeyWithURL(MIGRATION_KEY_TYPE type, string publicKey, string url);
		void SetMigrationTicket(CMigrationTicket ticket);
		string ExportPubKey(string certificate);
		IMigrationPackage ExportMigrationPackage2(CTrustedKey key, string description, int flags);
		void ImportMigrationPackage(CTrustedKey parent, CMigrationPackageClass package);
	}

	public interface CManager : IManager
	{
	}

	public interface CMigrationPackageRequest
	{
		void CreateMigrationPackageRequest(CTrustedKey identityKey, CTrustedKey parent, out string request, out string signature);
	}

	/// <summary>
	/// One key of the platform; its attributes are what the store file holds.
	/// </summary>
	public class CTrustedKeyClass : CTrustedKey
	{
		[XmlAttribute("uuid")] public string UUID { get; set; }
		[XmlAttribute("parent")] public string ParentUuid { get; set; }
		[XmlAttribute("name")] public string FriendlyName { get; set; }
		[XmlAttribute("usage")] public TK_KEY_USAGE KeyUsage { get; set; }
		[XmlAttribute("migratable")] public bool IsMigratable { get; set; }
		[XmlAttribute("storage")] public STORAGE_TYPE StorageType { get; set; }
		[XmlAttribute("publicKey")] public string B64ASN1EncodedPublicKey { get; set; }
		[XmlAttribute("certificate")] public string Certificate { get; set; }
		[XmlAttribute("blob")] public string Blob { get; set; }
	}

	public class CMigrationTicketClass : CMigrationTicket
	{
		[XmlAttribute("publicKey")] public string PublicKey { get; set; }
		[XmlAttribute("url")] public string Url { get; set; }
	}

	/// <summary>
	/// The platform store file. A missing file is a new platform, enabled and owned, holding only
	/// the storage root key.
	/// </summary>
	[XmlRoot("tpm")]
	public class PlatformStore
	{
		public const string RootKeyUUID = "00000000-0000-0000-0000-000000000001";
		private static XmlSerializer serializer = new XmlSerializer(typeof(PlatformStore));

		[XmlAttribute("enabled")] public bool Enabled = true;
		[XmlAttribute("owned")] public bool Owned = true;
		[XmlElement("key")] public List<CTrustedKeyClass> Keys = new List<CTrustedKeyClass>();
		[XmlElement("ticket")] public List<CMigrationTicketClass> Tickets = new List<CMigrationTicketClass>();

		public static string FilePath
		{
			get
			{
				return Environment.GetEnvironmentVariable("KTM_TPM_STORE") ??
					Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "tpm.xml");
			}
		}

		public static PlatformStore Load()
		{
			PlatformStore store = new PlatformStore();
			if (File.Exists(FilePath))
			{
				using (Stream s = File.OpenRead(FilePath))
				{
					store = (PlatformStore)serializer.Deserialize(s);
				}
			}
			if (store.Find(RootKeyUUID) == null)
			{
				CTrustedKeyClass root = new CTrustedKeyClass();
				root.UUID = RootKeyUUID;
				root.ParentUuid = RootKeyUUID;
				root.FriendlyName = "Storage Root Key";
				root.KeyUsage = TK_KEY_USAGE.TK_KEY_USAGE_ENCRYPT;
				root.StorageType = STORAGE_TYPE.TM_STORAGE_TYPE_SYSTEM;
				using (RSA rsa = new RSACryptoServiceProvider(1024))
				{
					root.B64ASN1EncodedPublicKey = Convert.ToBase64String(rsa.ExportParameters(false).Modulus);
				}
				store.Keys.Insert(0, root);
				store.Save();
			}
			return store;
		}

		public void Save()
		{
			using (Stream s = File.Create(FilePath))
			{
				serializer.Serialize(s, this);
			}
		}

		public CTrustedKeyClass Find(string uuid)
		{
			return Keys.Find(k => string.Compare(k.UUID, uuid, true) == 0);
		}
	}

	internal class Enumerator<T> : ITrustedKeyEnum, IMigrationTicketEnum where T : class
	{
		private IEnumerator<T> items;

		public Enumerator(IEnumerable<T> list)
		{
			items = list.GetEnumerator();
		}

		private T NextItem()
		{
			return items.MoveNext() ? items.Current : null;
		}

		CTrustedKey ITrustedKeyEnum.Next()
		{
			return NextItem() as CTrustedKey;
		}

		CMigrationTicket IMigrationTicketEnum.Next()
		{
			return NextItem() as CMigrationTicket;
		}
	}

	/// <summary>
	/// The platform's keys as they were when the collection was made; Remove changes the store.
	/// </summary>
	internal class TrustedKeyCollection : ITrustedKeyCollection
	{
		private static object platformLock = new object();
		private PlatformStore store = PlatformStore.Load();

		public void Lock()
		{
			Monitor.Enter(platformLock);
		}

		public void Unlock()
		{
			Monitor.Exit(platformLock);
		}

		public ITrustedKeyEnum Enum()
		{
			return new Enumerator<CTrustedKeyClass>(store.Keys);
		}

		public int Count
		{
			get { return store.Keys.Count; }
		}

		/// <summary>
		/// Case-insensitive; null for an unknown UUID.
		/// </summary>
		public CTrustedKey Find(string uuid)
		{
			return store.Find(uuid);
		}

		public void Remove(CTrustedKey key)
		{
			PlatformStore current = PlatformStore.Load();
			current.Keys.Remove(current.Find(key.UUID));
			current.Save();
		}
	}

	internal class MigrationTicketCollection : IMigrationTicketCollection
	{
		private List<CMigrationTicketClass> tickets = PlatformStore.Load().Tickets;

		public IMigrationTicketEnum Enum()
		{
			return new Enumerator<CMigrationTicketClass>(tickets);
		}

		public int Count
		{
			get { return tickets.Count; }
		}
	}

	/// <summary>
	/// A package on its way out of (XmlBlob) or into (the other fields) the platform.
	/// </summary>
	public class CMigrationPackageClass : IMigrationPackage
	{
		public string XmlBlob { get; set; }
		public string Blob { get; set; }
		public string Random { get; set; }
		public string FriendlyName { get; set; }
		public string ApplicationData { get; set; }
		public string KeyAttributes { get; set; }
		public string Certificate { get; set; }
		public string UUID { get; set; }
		public STORAGE_TYPE StorageType { get; set; }
	}

	public class CManagerClass : CManager
	{
		private const int ErrorNoMigrationTicket = -2147219976;
		private const int ErrorInvalidStorageType = -2147219981;
		private const int ErrorKeyExists = -2147220724;
		private CMigrationTicket ticket;

		public string OwnerPassword { get; set; }

		public ITrustedKeyCollection GetTrustedKeyCollection()
		{
			return new TrustedKeyCollection();
		}

		public IMigrationTicketCollection GetMigrationTicketCollection()
		{
			return new MigrationTicketCollection();
		}

		public void SetMigrationKeyWithURL(MIGRATION_KEY_TYPE type, string publicKey, string url)
		{
			PlatformStore store = PlatformStore.Load();
			CMigrationTicketClass t = new CMigrationTicketClass();
			t.PublicKey = publicKey;
			t.Url = url;
			store.Tickets.Add(t);
			store.Save();
		}

		/// <summary>
		/// Makes the ticket the one that later exports are bound to.
		/// </summary>
		public void SetMigrationTicket(CMigrationTicket ticket)
		{
			this.ticket = ticket;
		}

		/// <summary>
		/// The public key (base64) of a base64 DER certificate.
		/// </summary>
		public string ExportPubKey(string certificate)
		{
			return Convert.ToBase64String(new X509Certificate(Convert.FromBase64String(certificate)).GetPublicKey());
		}

		/// <summary>
		/// Writes the key's package XML with MigrationPackageWriter.
		/// </summary>
		public IMigrationPackage ExportMigrationPackage2(CTrustedKey key, string description, int flags)
		{
			if (ticket == null)
			{
				throw new COMException("No migration ticket was set", ErrorNoMigrationTicket);
			}
			CTrustedKeyClass k = (CTrustedKeyClass)key;
			StringWriter text = new StringWriter();
			MigrationPackageWriter writer = new MigrationPackageWriter(new XmlTextWriter(text));
			writer.Description = description;
			writer.StorageType = k.StorageType == STORAGE_TYPE.TM_STORAGE_TYPE_SYSTEM ? "System" : "User";
			writer.MigratingKey.FriendlyName = k.FriendlyName;
			writer.MigratingKey.UUID = new Guid(k.UUID);
			writer.MigratingKey.ParentUUID = new Guid(k.ParentUuid);
			writer.MigratingKey.Description = description;
			writer.KeyAttributes = Encoding.UTF8.GetBytes((int)k.KeyUsage + "|" + k.IsMigratable + "|" + k.B64ASN1EncodedPublicKey);
			writer.MigrationBlob = Convert.FromBase64String(k.Blob ?? "");
			byte[] xorKey = new byte[16];
			new RNGCryptoServiceProvider().GetBytes(xorKey);
			writer.EncryptedXorKey = xorKey;
			if (k.Certificate != null)
			{
				writer.AddCertificate(Convert.FromBase64String(k.Certificate));
			}
			writer.FlushMigrationPackage();
			CMigrationPackageClass package = new CMigrationPackageClass();
			package.XmlBlob = text.ToString();
			return package;
		}

		/// <summary>
		/// Adds the package's key back under the parent.
		/// </summary>
		public void ImportMigrationPackage(CTrustedKey parent, CMigrationPackageClass package)
		{
			PlatformStore store = PlatformStore.Load();
			if (store.Find(package.UUID) != null)
			{
				throw new COMException("The key already exists", ErrorKeyExists);
			}
			if (package.StorageType == STORAGE_TYPE.TM_STORAGE_TYPE_INVALID)
			{
				throw new COMException("Invalid storage type", ErrorInvalidStorageType);
			}
			string[] attributes = Encoding.UTF8.GetString(Convert.FromBase64String(package.KeyAttributes)).Split('|');
			CTrustedKeyClass k = new CTrustedKeyClass();
			k.UUID = package.UUID;
			k.ParentUuid = parent.UUID;
			k.FriendlyName = package.FriendlyName;
			k.KeyUsage = (TK_KEY_USAGE)int.Parse(attributes[0]);
			k.IsMigratable = bool.Parse(attributes[1]);
			k.B64ASN1EncodedPublicKey = attributes[2];
			k.StorageType = package.StorageType;
			k.Certificate = package.Certificate;
			k.Blob = package.Blob;
			store.Keys.Add(k);
			store.Save();
		}
	}

	/// <summary>
	/// A request for a package made with an identity key: the request is the SHA-1 digest of the
	/// parent's public key, the signature the digest of the identity key's public key and that
	/// request.
	/// </summary>
	public class CMigrationPackageRequestClass : CMigrationPackageRequest
	{
		public void CreateMigrationPackageRequest(CTrustedKey identityKey, CTrustedKey parent, out string request, out string signature)
		{
			SHA1 sha = SHA1.Create();
			byte[] digest = sha.ComputeHash(Convert.FromBase64String(parent.B64ASN1EncodedPublicKey));
			request = Convert.ToBase64String(digest);
			signature = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(identityKey.B64ASN1EncodedPublicKey + request)));
		}
	}
}
