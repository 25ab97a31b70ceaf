/*
 * Keeps the user's archive accounts on disk and turns them back into objects.
 * AccountCollectionCreator loads one shared AccountCollection from accounts.xml in the roaming
 * application-data folder with a SOAP formatter, and AccountCollection.Serialize writes the
 * collection back to the same path. Each Account level writes and reads its own fields through
 * ISerializable under fixed string keys, so the names in GetObjectData must match those read by
 * the matching deserialization constructor. LocalAccount, RemoteAccount and
 * DomainCredentialsRemoteAccount call the base GetObjectData first. Assigning PubKey, which
 * several public constructors do, also queries the migration manager and may register the key with
 * it. DefaultStatusHandler appends status text to a file.
 */
using System;
using System.Collections;
using System.Net;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Soap;
using Wave.KTM.ktm2;
using System.IO;
using System.Resources;
using System.Threading;
using System.Globalization;


namespace Wave.KTM
{
    /// <summary>
    /// No account was created error.
    /// </summary>
	public class NoAccountCreatedException : Exception {}

    /// <summary>
    /// Stores a MigrationManager MigrationTicket.
    /// </summary>
	[Serializable()]
	public class MigrationTicket
	{
	    /// <summary>
        /// Contains the Ticket blob.
        /// </summary>
		private byte[] blob;

        /// <summary>
        /// Initializes a new instance of the <see cref="MigrationTicket"/> class.
        /// </summary>
        /// <param name="t">The blob contents.</param>
		public MigrationTicket(byte[] t)
		{
            blob = t;
		}
	}

    /// <summary>
    /// Creates an AccountCollection.  Deserializes the AccountCollection via soap serialization.
    /// </summary>
	public class AccountCollectionCreator
	{
        /// <summary>
        /// Contains the AccountCollection if it has been created.
        /// </summary>
		private static AccountCollection accounts = null;
        /// <summary>
        /// Creates the AccountCollection if needed, otherwise returns the static AccountCollection instance.
        /// </summary>
        /// <returns></returns>
		public static AccountCollection Create()
		{
			// After the first call the cached instance is handed to every caller for the rest of
			// the process, so an edit made through one reference is seen by all; nothing in this
			// class reads the file again.
			if (accounts != null)
				return accounts;

			Stream stream = null;
			SoapFormatter serializer = null;

			// The path is built by plain concatenation, and Serialize builds the same expression
			// on its own, so both must change together if the file moves.
			string file = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\accounts.xml";

			try
			{
				serializer = new SoapFormatter();
				// Reading with the simple assembly format matches what Serialize writes, so type
				// references are resolved without full assembly version data.
				serializer.AssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple;

				// FileShare.None keeps other openers out while the file is read; the stream is
				// closed by hand on every path below because there is no using block.
				stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None);

				accounts = (AccountCollection)serializer.Deserialize(stream);
				
				stream.Close();
			}
			catch (FileNotFoundException e)
			{
				//no accounts
				if (stream != null)
					stream.Close();

                Debug.WriteLine(e.Message);

				// A missing file is a normal first run and yields an empty collection whose
				// Default is null.
				accounts = new AccountCollection();				
			}
			catch (Exception e)
			{
				if (stream != null)
					stream.Close();

                Debug.WriteLine(e.Message);

				// Any other read failure is treated as a bad assembly reference: the file is
				// rewritten in place with that reference stripped, then read once more with the
				// same formatter.
				RemoveAssemblyVersionInfo(file);

				try
				{
					stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None);
					
					accounts = (AccountCollection)serializer.Deserialize(stream);

					stream.Close();
				}
				catch (Exception f)
				{
					if (stream != null)
						stream.Close();

                    Debug.WriteLine(f.Message);

					// If the second read also fails, the stored accounts are given up for an empty
					// collection; the rewritten file stays on disk until Serialize overwrites it.
					accounts = new AccountCollection();
				}
			}

			return accounts;
		}

        /// <summary>
        /// Removes the Assembly Version info from the account xml data.
        /// </summary>
        /// <param name="path">The path to the accounts file.</param>
		private static void RemoveAssemblyVersionInfo(string path)
		{
			// The file is rewritten in place at its original length: bytes dropped by the scan
			// leave the end of the output buffer holding spaces, so the size on disk does not
			// change.
			Stream edit_file = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
			
			// Seeking to the end returns the length in bytes, which sizes the output buffer before
			// the stream is rewound.
			long len = edit_file.Seek(0, SeekOrigin.End);
			byte[] newstream = new byte[len];
			int b;
			int count = -1;
			string find = "ArchiverLibrary";
			edit_file.Seek(0, SeekOrigin.Begin);

			//fill it with spaces
			for (int i = 0; i < len; i++)
				newstream[i] = 0x20;

			//remove the archiver.dll reference from the stream
			int j = 0;
			//while we are not at the end of the stream
			while ((b = edit_file.ReadByte()) != -1)
			{
				// The switch tracks a run of consecutive bytes: one listed value restarts the
				// count at 1, each other listed value adds 1, and any byte outside the list resets
				// the count to -1.
				switch (b)
				{
					case 0x41:
						count = 1; break;
					case 0x72:
						count++; break;
					case 0x63:
						count++; break;
					case 0x68:
						count++; break;
					case 0x69:
						count++; break;
					case 0x76:
						count++; break;
					case 0x65:
						count++; break;
					case 0x4C:
						count++; break;
					case 0x62:
						count++; break;
					case 0x61:
						count++; break;
					case 0x79:
						count++; break;
					case 0x25:
						count++; break;
					default:
						count = -1; break;
				}
				// find has 15 characters, so a count of 16 means a full run plus one more listed
				// byte has been read. Only when that last byte is the marker value are the
				// following bytes read without being copied, up to the next byte of a second
				// value, which the line below still copies.
				if (count == find.Length + 1)
				{
					if (b == 0x25)
						while ((b = edit_file.ReadByte()) != -1)
						{
							if (b == 0x22)
							{
								break;
							}
						}
				}
				// Every byte read is copied except those consumed by the skip loop, so j never
				// passes len and the unused tail keeps its spaces.
				newstream[j++] = (byte)b;
			}
			edit_file.Seek(0, SeekOrigin.Begin);
			edit_file.Write(newstream, 0, (int)len);
			edit_file.Close();
		}


	}
    /// <summary>
    /// Stores a collection of Accounts, and the current default account.
    /// </summary>
	[Serializable()]
	public class AccountCollection : System.Collections.CollectionBase 
	{
		/// <summary>
		/// The default account is stored apart from the list: setting Default does not add the
		/// account, and removing an account from the list does not clear Default. Both are saved
		/// together because the whole collection is serialized.
		/// </summary>
		Account selected = null;

		/// <summary>
		/// Truncates and overwrites accounts.xml with the whole collection, Default included.
		/// Failures are only written to debug output, so the caller is never told that a save did
		/// not happen.
		/// </summary>
		public void Serialize()
		{
            SoapFormatter serializer = new SoapFormatter();
            try
            {
                string file = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\accounts.xml";

                Stream stream = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None);

                serializer.AssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple;

                serializer.Serialize(stream, this);

                stream.Close();
            }
            catch (Exception e)
            {
                Debug.WriteLine(e.Message);
                Exception je = e.InnerException;
                if (je != null)
                    Debug.WriteLine(je.Message);
                Debug.WriteLine(e.Message);
            }
		}

			/// <summary>
			/// Typed indexer over CollectionBase.List; an index outside 0..Count-1 throws
			/// ArgumentOutOfRangeException.
			/// </summary>
			public Account this[int index]
			{
				get{return ((Account) (List[index]));}
				set{ List[index]=value;}
			}
			public void Add(Account account)
			{ List.Add(account); }

			/// <summary>
			/// Default is the account that Archiver(AccountCollection) and Archiver.Reconfig use as
			/// the active one; it may be null.
			/// </summary>
			public Account Default
			{
				get{ return selected; }

				set{ selected = value; }
			}

	}


	/// <summary>
	/// Base of every account type, holding the archive location, name, ticket, public key, new
	/// member text and a selection flag, all saved under fixed keys that the deserialization
	/// constructor reads back.
	/// </summary>
	[Serializable()]
	public abstract class Account :  ISerializable, IAccount
	{
        protected Uri location;
        protected string ticket;
        protected bool selected;
        protected string name;
        protected string pubkey;
        protected string new_member;

        /// <summary>
        /// The formatter calls this constructor instead of the public ones, so the PubKey setter
        /// and its migration-manager calls do not run on load. Keys are read in a fixed order, and
        /// one missing key leaves the later fields at their defaults. For example, a file written
        /// without new_member loads every other field and gets an empty new_member from the catch.
        /// </summary>
        protected Account(SerializationInfo info, StreamingContext context)
		{
            string nm = null;
			try
			{
                string loc = info.GetString("location");
                // An empty string stands for a null location, matching what GetObjectData writes
                // when location is null.
                if (loc != "")
                    location = new Uri(loc);
                ticket = info.GetString("ticket");
                selected = info.GetBoolean("selected");
                name = info.GetString("name");
                pubkey = info.GetString("pubkey");
                nm = info.GetString("new_member");
                new_member = nm;
			} 
			catch (Exception)
			{
				if (nm == null)
					new_member = "";
			}
		}

        /// <summary>
        /// Leaves ticket, name, pubkey and new_member null and selected false, unlike the protected
        /// parameterless constructor, which sets selected to true.
        /// </summary>
        public Account(Uri l)
		{
			location = l;
		}

        protected Account()
		{
			location = null;
			ticket = null;
			selected = true;
			name = null;
            pubkey = null;
			new_member = null;
		}

		/// <summary>
		/// Replaces the location by parsing the given text; a string that is not a valid URI makes
		/// the Uri constructor throw UriFormatException.
		/// </summary>
		public void Init(string archive_path)
		{
			location = new Uri(archive_path);
		}

		public Uri Location
		{
			get{return location;}
			set{ location = value; }
		}

        /// <summary>
        /// Protected, so only subclasses read or change the selected flag; it is separate from
        /// AccountCollection.Default.
        /// </summary>
        protected bool Default
		{
			get{return selected;}
			set{selected = value;}
		}

		public string Name
		{
			get{return name;}
			set{name = value;}
		}

		public string Ticket
		{
			get{return ticket;}
			set{ticket = value;}
		}

		/// <summary>
		/// Setting the key queries the migration manager: it walks all migration tickets, and when
		/// none carries an identical public key string it registers this key, passing the account
		/// location as the URL, or an empty string when location is null.
		/// </summary>
		public string PubKey
		{
			get{return pubkey;}
			set
			{
				pubkey = value;
                MigrationManager.CManager mgr = MigrationManagerFactory.GetManager();
                mgr.OwnerPassword = null;

                MigrationManager.IMigrationTicketCollection c = mgr.GetMigrationTicketCollection();
                MigrationManager.IMigrationTicketEnum ticket_enum = c.Enum();
                bool found = false;

                // The loop reads exactly c.Count items from the enumerator and does not stop at
                // the first match, so found reflects the whole collection.
                for (int i = 0; i < c.Count; i++)
                {
                    MigrationManager.IMigrationTicket ticket = ticket_enum.Next();
                    if (ticket.PublicKey == pubkey)
                        found = true;
                }

                if (!found)
                {
				    if (location != null)
				    {
                	    mgr.OwnerPassword = null;
					    mgr.SetMigrationKeyWithURL((MigrationManager.MIGRATION_KEY_TYPE) 2, pubkey, location.ToString());
				    }
				    else
				    {
                        mgr.OwnerPassword = null;
                        mgr.SetMigrationKeyWithURL((MigrationManager.MIGRATION_KEY_TYPE) 2, pubkey, "");
				    }
                }
            }
		}

		public string NewMember
		{
			get{ return new_member; }
			set{ new_member = value; }
		}

		/// <summary>
		/// Writes the base fields; a null location is stored as an empty string so the
		/// deserialization constructor can turn it back into null. Subclasses that re-list
		/// ISerializable hide this method with new, so the formatter calls their version.
		/// </summary>
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			if (location != null)
                info.AddValue("location", location.ToString());
			else
                info.AddValue("location", "");
            info.AddValue("ticket", ticket);
            info.AddValue("selected", selected);
            info.AddValue("name", name);
            info.AddValue("pubkey", pubkey);
            info.AddValue("new_member", new_member);
		}
		/// <summary>
		/// Type and Description give display text: a localized type label and a table of
		/// label/value pairs. SecureSocketRemoteAccount returns null for both, and LocalAccount can
		/// return a null table.
		/// </summary>
		public abstract string Type { get; }

		public abstract IDictionary Description{get;}

	}


	[Serializable()]
    [System.Runtime.InteropServices.GuidAttribute("4C11BF8F-A6B1-4ec1-AECD-A79C144F3113")]
	[System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    public class LocalAccount : Account, ISerializable, IAccount
	{
        /// <summary>
        /// Location of the key file. When null it is saved as the archive location, so after a save
        /// and reload it equals Location.
        /// </summary>
        protected Uri keyfile;

        /// <summary>
        /// The description table is only a cache and is not saved; it is rebuilt on the first read
        /// after load.
        /// </summary>
        [NonSerialized]
        private Hashtable description;

        /// <summary>
        /// Reads keyfile after the base fields; an empty value leaves keyfile null, which happens
        /// only when both keyfile and location were null at save time.
        /// </summary>
        protected LocalAccount(SerializationInfo info, StreamingContext context) : base (info, context)
		{
            string key = info.GetString("keyfile");
            if (key != "")
                keyfile = new Uri(key);
		}

        /// <summary>
        /// The base constructor has already set location, so the PubKey setter, run last, registers
        /// the key with this archive URL.
        /// </summary>
        public LocalAccount(Uri archive, Uri key, string pub)
            : base(archive)
        {
            this.description = null;
            keyfile = key;
            name = "Localhost";
            PubKey = pub;
        }

        /// <summary>
        /// PubKey = null still runs the setter, which compares each ticket's key with null.
        /// </summary>
        public LocalAccount(Uri archive)
            : base(archive)
        {
            this.description = null;
            keyfile = null;
            name = "Localhost";
            PubKey = null;
        }

        public LocalAccount(Uri archive, string pub)
            : base(archive)
        {
            keyfile = null;
            name = "Localhost";
            PubKey = pub;
        }

        /// <summary>
        /// This overload and the parameterless one do not assign PubKey, so they make no
        /// migration-manager call and leave pubkey null.
        /// </summary>
        public LocalAccount(Uri archive, Uri key)
            : base(archive)
        {
            keyfile = key;
            name = "Localhost";
        }

        public LocalAccount()
        {
            keyfile = null;
            name = "Localhost";
        }


        public Uri KeyLocation
		{
			get{return keyfile;}
		}

        /// <summary>
        /// Built once and cached. With a null location it returns null and clears the cache, so a
        /// later read after Location is set tries again. The restore-key entry shows keyfile or,
        /// when that is null, the location.
        /// </summary>
        public override IDictionary Description
        {
            get
            {
                if (description == null)
                {
                    description = new Hashtable();
                    // The thread's UI culture is reset to the current culture before lookup, so
                    // resource strings come from that culture's resources.
                    Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(CultureInfo.CurrentCulture.Name);
                    ResourceManager r = new ResourceManager("Wave.KTM.Resource1", this.GetType().Assembly);
                    description.Add(r.GetString("resstrType"), r.GetString("resstrClient"));

                    if (location != null)
                        description.Add(r.GetString("resstrArchiveFile"), location.ToString());
                    else
                    {
                        description = null;
                        return null;
                    }

                    if (keyfile != null)
                        description.Add(r.GetString("resstrRestoreKeyFile"), keyfile.ToString());
                    else
                        description.Add(r.GetString("resstrRestoreKeyFile"), location.ToString());
                }

                return description;
            }
        }


		/// <summary>
		/// Not cached: every read resets the thread's UI culture and creates a new ResourceManager.
		/// </summary>
		public override string Type
		{
			get
			{
                Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(CultureInfo.CurrentCulture.Name);
                ResourceManager r = new ResourceManager("Wave.KTM.Resource1", this.GetType().Assembly);
                return r.GetString("resstrClient");
			}
		}

        /// <summary>
        /// Because LocalAccount re-lists ISerializable, the formatter calls this method rather than
        /// Account.GetObjectData. It writes the base fields first, then keyfile, using the same
        /// fallback to location as Description.
        /// </summary>
        public new void GetObjectData(SerializationInfo info, StreamingContext context)
		{
            base.GetObjectData(info, context);
			if (keyfile != null)
                info.AddValue("keyfile", keyfile.ToString());
			else if (location != null)
                info.AddValue("keyfile", location.ToString());
			else
                info.AddValue("keyfile", "");
		}
    }


    [Serializable()]
    public abstract class RemoteAccount : Account, ISerializable
    {
        /// <summary>
        /// Certificate of the remote service, saved as base64 of its raw data.
        /// </summary>
        protected X509Certificate certificate;

        /// <summary>
        /// Name comes from the certificate subject. PubKey is set from the migration manager's
        /// export of the certificate, which runs the PubKey setter and may register the key. A null
        /// cert throws NullReferenceException before any key is set.
        /// </summary>
        public RemoteAccount(Uri url, X509Certificate cert)
            : base (url)
        {
            certificate = cert;
            name = cert.GetName();
            MigrationManager.CManager manager = MigrationManagerFactory.GetManager();
            this.PubKey = manager.ExportPubKey(Convert.ToBase64String(cert.GetRawCertData()));
        }


        /// <summary>
        /// Rebuilds the certificate from the base64 certificate value. A missing value makes
        /// GetString throw SerializationException, and malformed text makes FromBase64String throw
        /// FormatException.
        /// </summary>
        protected RemoteAccount(SerializationInfo info, StreamingContext context) : base (info, context)
		{
            string b64 = info.GetString("certificate");

            byte[] cert_bin_data = Convert.FromBase64String(b64);

            certificate = new X509Certificate(cert_bin_data);
		}

        /// <summary>
        /// Writes the Account fields, then the certificate; DomainCredentialsRemoteAccount reaches
        /// this method through its own base call.
        /// </summary>
        public new void GetObjectData(SerializationInfo info, StreamingContext context)
		{
            base.GetObjectData(info, context);
            info.AddValue("certificate", Convert.ToBase64String(certificate.GetRawCertData()));
		}
	}


	[Serializable()]
	public class SecureSocketRemoteAccount : RemoteAccount, ISerializable
	{
        public SecureSocketRemoteAccount(Uri url, X509Certificate cert) : base (url, cert)
		{}

        protected SecureSocketRemoteAccount(SerializationInfo info, StreamingContext context) : base (info, context)
		{ }

		/// <summary>
		/// Callers of Description and Type must handle null for this type.
		/// </summary>
		public override IDictionary Description
		{
			get
			{
				return null;
			}
		}
		public override string Type
		{
			get
			{
				return null;
			}
		}
        public new void GetObjectData(SerializationInfo info, StreamingContext context)
		{}
	}


	[Serializable()]
	public class DomainCredentialsRemoteAccount : RemoteAccount, ISerializable
	{
        public string username;
        public string domain;

        /// <summary>
        /// The plain password is never saved; only encrypted_password, produced through DPAPI, goes
        /// into the file.
        /// </summary>
        [NonSerialized]
        public string password;

        public string encrypted_password;

        [NonSerialized]
        private Hashtable description;

        [NonSerialized]
        private ICredentials credentials = null;

        /// <summary>
        /// When the credentials cache is empty, this flag decides between the process's default
        /// credentials and a NetworkCredential built from the three fields.
        /// </summary>
        private bool defaultCredentials = false;

        /// <summary>
        /// Two saved forms are accepted. An older password value is encrypted on load; when that
        /// key is absent, GetString throws SerializationException and encrypted_password is read
        /// and decrypted instead. Either way both fields end up set, or both null.
        /// </summary>
        protected DomainCredentialsRemoteAccount(SerializationInfo info, StreamingContext context) : base (info, context)
        {
            username = info.GetString("username");
            domain = info.GetString("domain");
            try
            {
                password = info.GetString("password");
                if (password != null)
                    encrypted_password = Encrypt(password);
                else
                    encrypted_password = null;
            }
            catch (SerializationException)
            {
                encrypted_password = info.GetString("encrypted_password");
                if (encrypted_password != null)
                    password = Decrypt(encrypted_password);
                else
                    password = null;
            }
            // Not in the file: the constructor's rule gives it back.
            defaultCredentials = username == null || domain == null || password == null;
        }

        /// <summary>
        /// Chains with null user, domain and password, so the other constructor already picks
        /// default credentials; setting the flag makes a later rebuild of Credentials do the same.
        /// </summary>
        public DomainCredentialsRemoteAccount(Uri url, X509Certificate cert)
            : this(url, cert, null, null, null)        
        {
            defaultCredentials = true;
        }

        /// <summary>
        /// Replaces the certificate-subject name set by RemoteAccount with the URL text. A
        /// NetworkCredential is built only when user, domain and password are all non-null; for
        /// example, a user and domain with a null password still fall back to the default
        /// credentials.
        /// </summary>
        public DomainCredentialsRemoteAccount(Uri url, X509Certificate cert, string user, string dom, string pass)
            : base(url, cert)
        {
            username = user;
            domain = dom;
            password = pass;
            if (pass != null)
                encrypted_password = Encrypt(password);
            else
                encrypted_password = null;
            name = url.ToString();
            if (username != null && domain != null && password != null)
                this.credentials = new NetworkCredential(username, password, domain);
            else
                this.credentials = CredentialCache.DefaultCredentials;
        }



		/// <summary>
		/// Built lazily, since the cached value is not saved. Assigning null through the setter
		/// makes the next read rebuild it from defaultCredentials and the stored fields.
		/// </summary>
		public ICredentials Credentials
		{
			get
			{
				if (credentials == null)
				{
					if (defaultCredentials)
						credentials = CredentialCache.DefaultCredentials;
					else
						credentials = new NetworkCredential(username, password, domain);
			
				}
				return credentials;
			}
			set
			{
				credentials = value;
			}
		}

        /// <summary>
        /// Cached like LocalAccount's table, but a null location gives an empty URL entry instead
        /// of a null table; user and domain may be stored as null values.
        /// </summary>
        public override IDictionary Description
		{
			get
			{
				if (description == null)
				{   
					description = new Hashtable(); 
                    Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(CultureInfo.CurrentCulture.Name);
                    ResourceManager r = new ResourceManager("Wave.KTM.Resource1", this.GetType().Assembly);
					description.Add(r.GetString("resstrType"), r.GetString("resstrServer"));
					if (location != null)
						description.Add(r.GetString("resstrURL"), location.ToString());
					else
						description.Add(r.GetString("resstrURL"), "");
					description.Add(r.GetString("resstrDomainUser"), username);
					description.Add(r.GetString("resstrDomain"), domain);
				}

				return description;
			}
		}

		public override string Type
		{
			get
			{
                Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(CultureInfo.CurrentCulture.Name);
                ResourceManager r = new ResourceManager("Wave.KTM.Resource1", this.GetType().Assembly);
				return r.GetString("resstrServer");
			}
		}

        /// <summary>
        /// Because the class re-lists ISerializable, the formatter calls this method for this type.
        /// It writes RemoteAccount's values, which include Account's, then user, domain and the
        /// encrypted password, never the plain one.
        /// </summary>
        public new void GetObjectData(SerializationInfo info, StreamingContext context)
		{
            base.GetObjectData(info, context);
			info.AddValue("username", username);
			info.AddValue("domain", domain);
			info.AddValue("encrypted_password", encrypted_password);
		}

		private string Encrypt(string data)
		{
			return DPAPI.Encrypt(data);
		}

		private string Decrypt(string data)
		{
			return DPAPI.Decrypt(data);
		}
    }
}

namespace Wave
{
    /// <summary>
    /// Default status handler that Archiver.Init installs; every status or error message is
    /// appended to one text file in a fixed subfolder of the roaming application-data folder.
    /// </summary>
    public class DefaultStatusHandler : IStatusHandler
    {
        public DefaultStatusHandler()
        {
        }

        /// <summary>
        /// Each call opens the file in append mode, creating it if missing, and writes the text,
        /// its line break and one more blank line before closing it. The subfolder must already
        /// exist, or StreamWriter throws DirectoryNotFoundException.
        /// </summary>
        public void SetStatus(string s)
        {
            
            string userpath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + @"\Example Vendor\com.examplevendor.status.txt";
            System.IO.StreamWriter file = new System.IO.StreamWriter(userpath, true);
            file.WriteLine(s);
            file.Write(file.NewLine);
            file.Close();
        }

        /// <summary>
        /// Errors go to the same file in the same form as status lines.
        /// </summary>
        public void SetError(string s)
        {
            SetStatus(s);
        }
    }
}
