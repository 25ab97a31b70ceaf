/*
 * Keeps the machine's migratable trusted keys and a remote key-archive service in step. Init binds
 * an account, gets a service from ServiceFactory and fills the working lists: remoteKeys holds the
 * upper-cased, sorted UUIDs of the packages the service reports, archives holds those packages,
 * and localKeys holds UUIDs from the migration manager's trusted-key store. Archive and
 * Synchronize upload local keys that are missing remotely, or whose remote package has no
 * certificate hashes, after picking the migration ticket that matches the account's public key.
 * Restore and Synchronize download remote packages and import them under their parent keys.
 * Restore, Synchronize, Archive() and IsNeeded share one static lock, and doArchive runs the
 * callback stored by the most recently initialized instance.
 */
using System;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using System.Collections;
using Wave.KTM.ktm2;
using System.Xml.Schema;
using System.Xml.XPath;
using System.Resources;
using System.IO;
using System.Threading;
using System.Xml;
using System.Text;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Reflection;
using System.Globalization;
using CAPICOM;
using MigrationPackageGenerator;

namespace Wave.KTM
{
    /// <summary>
    /// The archive was cancelled.
    /// </summary>
    public class ArchiveCancelledException : Exception
    {
        public ArchiveCancelledException()
        {
        }
    }

    /// <summary>
    /// Signifies that the Archiver has not been configured before use.
    /// </summary>
    public class ArchiverNotConfiguredException : Exception
    {
        public ArchiverNotConfiguredException()
        {
        }
    }

    /// <summary>
    /// Signifies that the platform has not been initialized before use.
    /// </summary>
    public class ArchiverLibraryPlatformNotInitializedException : Exception
    {
        public ArchiverLibraryPlatformNotInitializedException()
        {
        }
    }

    /// <summary>
    /// Signifies the specified key already exists in the trusted store.
    /// </summary>
    public class ArchiverLibraryTrustedKeyExistedException : Exception
    {
        public ArchiverLibraryTrustedKeyExistedException()
        {
        }
    }

    /// <summary>
    /// Signifies some other unknown issue.
    /// </summary>
    public class ArchiverLibraryUnknownException : Exception
    {
        public ArchiverLibraryUnknownException()
        {
        }
    }

	/// <summary>
	/// With only private constructors, neither this type nor ArchiveCompleteEventArgs can be
	/// created outside its own class.
	/// </summary>
	public class ArchiveCompleteEventArg
	{
		private string uuid;
		private ArchiveStatus status;
		private string message;

		private ArchiveCompleteEventArg()
		{
		}

		public string UUID
		{
			get{ return uuid; }
			set{ uuid = value; }
		}

		public ArchiveStatus Status
		{
			get{ return status; }
			set{ status = value; }
		}

		public string Message
		{
			get{ return message; }
			set{ message = value; }
		}
	}

	public class ArchiveCompleteEventArgs : System.Collections.CollectionBase 
	{
		private ArchiveCompleteEventArgs()
		{
		}
	}
}

namespace Wave.KTM
{
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("09ED73CD-F6B2-4936-96C6-1C141AD5738B")]
    public class Archiver : ISimpleArchiver
    {
        /// <summary>
        /// Trusted keys whose own UUID or parent UUID equals this value are never uploaded and are
        /// ignored by IsNeeded.
        /// </summary>
        public static string usrUUID = "00000000-0000-0000-0000-000000000007";

        /// <summary>
        /// Static, so Restore, Synchronize, Archive() and IsNeeded are serialized across every
        /// Archiver in the process, not just per object; IsLocked probes the same lock.
        /// </summary>
        private static object synchronizeVariable = "locking variable";
        /// <summary>
        /// Guards the static callback, which Init replaces and doArchive invokes.
        /// </summary>
        private static object syncCallback        = new object();
        /// <summary>
        /// Points at archiveCallback of the last instance on which Init ran; it stays null until
        /// then, so doArchive does nothing before any Archiver is initialized.
        /// </summary>
        private static TimerCallback callback     = null;

        private string service_pubkey;
        private string service_uri;
        /// <summary>
        /// localKeys and remoteKeys are kept sorted for BinarySearch. archives is refilled together
        /// with remoteKeys but stays in service order, so the two lists' indexes do not line up.
        /// </summary>
        private ArrayList localKeys;
        private ArrayList remoteKeys;
        private ArrayList archives;
        private IStatusHandler sHandler;
        private Service service;
        private IAccount account;
        private System.Resources.ResourceManager LocRM;

        private System.Windows.Forms.IWin32Window ownerWindow = null;

        private MigrationManager.CManager mm = null;
        /// <summary>
        /// Passed to InstallPackage by RestoreKeys; when true, an existing key brings up a Yes/No
        /// overwrite prompt instead of being replaced without asking.
        /// </summary>
        private bool interactive_delete = false;

        public Archiver()
        {
        }

        public string uri
        {
            get
            {
                return this.service_uri;
            }
        }

        /// <summary>
        /// Must run before any other member, since it creates the lists, the status handler and
        /// LocRM used everywhere else. It also queries the service once through
        /// UpdateRemoteKeyList, so building an Archiver already needs the service to answer.
        /// </summary>
        public void Init( IAccount account )
        {
            this.account   = account;
            this.mm        = MigrationManagerFactory.GetManager();
            this.localKeys = new ArrayList();
            this.remoteKeys = new ArrayList();
            this.archives = new ArrayList();
            this.sHandler  = new DefaultStatusHandler();

            ServiceFactory factory = new ServiceFactory();
            
            try
            {
                this.service = null;
                
                try 
                {
                    // For a remote account the service is first created from it; any failure there
                    // is swallowed, and the LocalAccount overload is then tried with the account
                    // cast to LocalAccount.
                    RemoteAccount rAccount = this.account as RemoteAccount;
                    
                    if( rAccount != null )
                        this.service = factory.CreateService( rAccount );
                }
                catch{}
                
                if( this.service == null )
                {
                    LocalAccount lAccount = this.account as LocalAccount;

                    this.service = factory.CreateService( lAccount );
                }
            }

            catch( COMException e )
            {
                // COM failures are rethrown as a plain Exception whose message is the Error text,
                // so callers no longer see the COMException type or its error code.
                string err = new Error( e ).ToString();
                throw( new Exception( err ) );
            }
            catch( Exception e )
            {
                throw e;
            }
            
            // A null Location on the account throws NullReferenceException here, after the service
            // has been created.
            this.service_uri    = account.Location.ToString();

            System.Threading.Thread.CurrentThread.CurrentUICulture = new CultureInfo( CultureInfo.CurrentCulture.Name );
            LocRM = new System.Resources.ResourceManager("Wave.KTM.Resource1", this.GetType().Assembly);
            
            // Fills remoteKeys and archives now, so Archive(string, string) has a sorted list for
            // its BinarySearch even before any other call.
            this.UpdateRemoteKeyList();

            // Each Init replaces the static callback, so with several instances doArchive always
            // works on the last one initialized.
            lock( syncCallback )
            {
                callback = new TimerCallback(archiveCallback);
            }
        }

        /// <summary>
        /// Throws ArchiverNotConfiguredException for a null account; Archiver(AccountCollection)
        /// arrives here with accounts.Default.
        /// </summary>
        public Archiver( Account account )
        {
            if( account == null )
            {
                throw ( new ArchiverNotConfiguredException() );
            }

            this.Init( account );
        }
        
        public Archiver( AccountCollection accounts )
            : this( accounts.Default )
        {
        }

        /// <summary>
        /// Setting Account reruns Init in full, which replaces the lists and resets StatusHandler
        /// to a new DefaultStatusHandler, so a custom handler must be set after the account, not
        /// before.
        /// </summary>
        public IAccount Account
        {
            set
            {
                this.account = value;
                this.Init( account );
            }
        }
        
        /// <summary>
        /// Owner window for the message boxes shown by InstallPackage and DownloadPackageAIK; while
        /// it is null they appear without an owner.
        /// </summary>
        public System.Windows.Forms.IWin32Window Owner           
        {
            set
            {  
                this.ownerWindow = value;
            }
        }
        /// <summary>
        /// UpdateRemoteKeyList clears and refills whatever list is stored here, so an assigned list
        /// is overwritten on the next refresh.
        /// </summary>
        public ArrayList Archives
        {
            get
            {
                return this.archives;
            }
            set
            {
                this.archives = value;
            }
        }

        public IStatusHandler StatusHandler
        {
            get
            {
                return this.sHandler;
            }
            set
            {
                this.sHandler = value;
            }
        }

        public bool InteractiveDelete
        {
            get
            { 
                return this.interactive_delete;
            }
            set
            {
                this.interactive_delete = value;
            }
        }

		/// <summary>
		/// Static entry point matching TimerCallback. It holds syncCallback for the whole archive
		/// run, so an Init on another thread waits until the run ends.
		/// </summary>
		public static void doArchive( object state )
		{
            lock(syncCallback)
            {
                if( callback != null )
                    callback( state );
            }
        }

        /// <summary>
        /// state is ignored. The thread's UI culture is set before Archive so that LocRM returns
        /// text for the current culture on whatever thread called doArchive.
        /// </summary>
        private void archiveCallback( object state )
        {
            System.Threading.Thread.CurrentThread.CurrentUICulture = new CultureInfo( CultureInfo.CurrentCulture.Name );
            this.Archive();
        }

        /// <summary>
        /// Refreshes both lists, then tries to restore every remote key, including keys already
        /// present locally, which go through the existing-key handling in InstallPackage.
        /// RestoreKeys throws when nothing is restored, including when the service holds no
        /// packages.
        /// </summary>
        public void Restore()
        {
            lock( synchronizeVariable )
            {
                System.Threading.Thread.CurrentThread.CurrentUICulture = new CultureInfo( CultureInfo.CurrentCulture.Name );
                this.sHandler.SetStatus( this.LocRM.GetString("resstrGetKeyList") );

                this.UpdateRemoteKeyList();
                this.UpdateLocalKeyList();
                this.RestoreKeys( this.remoteKeys, this.localKeys );
            }
        }

        /// <summary>
        /// Uploads first, then restores every remote key, then re-queries so that remoteKeys and
        /// archives reflect the uploads.
        /// </summary>
        public void Synchronize()
        {
            lock( synchronizeVariable )
            {
                System.Threading.Thread.CurrentThread.CurrentUICulture = new CultureInfo( CultureInfo.CurrentCulture.Name );
                this.sHandler.SetStatus( this.LocRM.GetString("resstrGetKeyList") );

                this.UpdateRemoteKeyList();
                this.UpdateLocalKeyList();
                
                this.UploadKeys( this.localKeys, this.remoteKeys );
                this.RestoreKeys( this.remoteKeys, this.localKeys );
                this.UpdateRemoteKeyList();
            }
        }

        /// <summary>
        /// Unlike Init, this swaps only the service, account, public key and URI, then re-queries;
        /// the local list, status handler and static callback stay as they were. A null Default
        /// throws NullReferenceException.
        /// </summary>
        public void Reconfig( AccountCollection accounts )
        {
            Account account = accounts.Default as Account;
            
            ServiceFactory factory = new ServiceFactory();
            service = factory.CreateService( account );
            
            this.account   = account;
            service_pubkey = account.PubKey;
            service_uri    = account.Location.ToString();
           
            this.UpdateRemoteKeyList();
        }

        /// <summary>
        /// A negative service result throws; zero or more refreshes remoteKeys and archives, which
        /// clears any list a caller is iterating over.
        /// </summary>
        public void Delete( System.Guid id )
        {
            int result = service.DeleteMP( id.ToString() );

            if( result >= 0 )
            {
                this.UpdateRemoteKeyList();
            }
            else
            {
                string err = "Delete operation failed";
                throw new Exception( err );
            }
        }
        public void Delete( MigrationPackage m )
        {
            this.Delete( m.PackageID );
        }

        /// <summary>
        /// True when at least one migratable local key not tied to usrUUID is missing from
        /// remoteKeys; for example, local A and B with only A on the server gives true. Exceptions
        /// inside are swallowed, so the answer rests on whatever was found before the failure.
        /// </summary>
        public bool IsNeeded()
        {
            ArrayList	        needed;
            MigrationManager.ITrustedKeyCollection    keys;
            CaseInsensitiveComparer comparer;

            needed	= new ArrayList();

            keys = mm.GetTrustedKeyCollection();

            try 
            {
                keys.Lock();

                lock( synchronizeVariable )
                {
                    UpdateLocalKeyList();

                    comparer = new CaseInsensitiveComparer();

                    foreach ( string uuid in localKeys ) 
                    {
                        MigrationManager.ITrustedKey key = keys.Find(uuid);
    
                        if( key.IsMigratable &&
                            key.UUID.CompareTo(Archiver.usrUUID) != 0 &&
                            key.ParentUuid.CompareTo(Archiver.usrUUID) != 0 )
                        {

                            // remoteKeys is not refreshed here, so the answer reflects the last
                            // UpdateRemoteKeyList; the case-insensitive comparer lets lower-case
                            // local UUIDs match the upper-cased remote ones.
                            int i = remoteKeys.BinarySearch(uuid, comparer );

                            if(i<0)
                                needed.Add(uuid);
                        }
                    }
                } // end lock
            }
            catch{}
            finally 
            {
                keys.Unlock();
            }
            if (needed.Count>0)
                return true;
            else
                return false;
        }
        
        public bool IsLocked()
        {
            // TryEnter with no timeout returns at once. Monitor is reentrant, so on a thread that
            // already holds the lock this reports not locked even while an operation is running.
            bool result = System.Threading.Monitor.TryEnter( synchronizeVariable );
            if( result == true )
                System.Threading.Monitor.Exit( synchronizeVariable );
            
            if( result == true )
            {
                return false;
            }
            else
            {
                return true;
            }
        }
        
        /// <summary>
        /// Installs the first package in archives whose key UUID matches, ignoring case, and
        /// reports its description. It returns true whether or not a match was found, so failures
        /// show up only as exceptions from InstallPackage.
        /// </summary>
        public bool RestoreKey( string uuid, bool Interactive )
        {
            foreach( MigrationPackage m in this.archives )
            {
                KeyDescriptor kd = m.MigratingKey;

                string keyUUID = kd.UUID.ToString();

                if( string.Compare( uuid, keyUUID, true ) == 0 )
                {
                    this.InstallPackage( m, Interactive );
                    string str =  this.LocRM.GetString("resstrDownLoadKey");
                    this.sHandler.SetStatus( str + kd.Description ); 
                    break;
                }
            }
            return true;
        }

        /// <summary>
        /// Only the local list is refreshed first, so the remoteKeys from the previous refresh
        /// decides what is missing; it is re-queried after the upload.
        /// </summary>
        public void Archive()
        {
            lock( synchronizeVariable )
            {
                string str = this.LocRM.GetString("resstrSearchNewKeys");
                this.sHandler.SetStatus( str );

                this.UpdateLocalKeyList();
                if( !this.UploadKeys( this.localKeys, this.remoteKeys ) )
                    throw new Exception( this.LocRM.GetString("resstrNoKeysToArchive") );
                this.UpdateRemoteKeyList();
            }
        }

        public void Archive( Guid uuid )
        {
            throw new Exception( this.LocRM.GetString("resstrNotYetImpl") );
        }

        /// <summary>
        /// Relies on remoteKeys being sorted and upper-cased, and the case-insensitive comparer
        /// lets uuid be found in any casing. Throws when the key is already archived; otherwise
        /// returns UploadKey's result, which is false when the key is not migratable or is tied to
        /// usrUUID.
        /// </summary>
        public bool Archive( string uuid, string label ) // label is running text
        {
            bool ret;

            CaseInsensitiveComparer comparer = new CaseInsensitiveComparer();

            int i = remoteKeys.BinarySearch(uuid, comparer );

            if( i >= 0 )
            {
                throw new Exception( this.LocRM.GetString("resstrKeyArchived") );
            }

            ret = this.UploadKey(uuid,label);
            this.UpdateRemoteKeyList();
            return ret;
        }

		public void Archive( MigrationManager.CTrustedKey key )
		{
            throw new Exception( this.LocRM.GetString("resstrNotYetImpl") );
		}

        /// <summary>
        /// Both lists are cleared before the query, so a failing query leaves them empty.
        /// remoteKeys gets upper-cased UUID text and is sorted at the end, which every BinarySearch
        /// caller depends on; archives keeps service order.
        /// </summary>
        private bool UpdateRemoteKeyList()
        {
            remoteKeys.Clear();
            archives.Clear();
            
            MigrationPackageCollection mPacks;
            
            this.service.QueryMPList( 100, out mPacks );
                        
            foreach( MigrationPackage  m in mPacks )
            {
                KeyDescriptor kd = m.MigratingKey;
                
                string uuidString = kd.UUID.ToString();
                this.remoteKeys.Add( uuidString.ToUpper() );
                this.archives.Add(m);
            }

            this.remoteKeys.Sort();

            return true;
        }

        /// <summary>
        /// Reads exactly keys.Count entries while the collection is locked. Any exception is
        /// swallowed: if Enum fails the old list is kept, a later failure leaves it empty or partly
        /// filled, and the method still returns true. The lock is released in finally.
        /// </summary>
        private bool UpdateLocalKeyList()
        {
            MigrationManager.ITrustedKeyCollection    keys;

            keys = this.mm.GetTrustedKeyCollection();

            try 
            {
                keys.Lock();
                MigrationManager.ITrustedKeyEnum    e = keys.Enum();
                this.localKeys.Clear();

                for( int i=0; i<keys.Count; i++ )
                {
                    MigrationManager.ITrustedKey    key = e.Next();
                    string uuid = key.UUID;
                    this.localKeys.Add(uuid);
                }

                this.localKeys.Sort();
            } catch {
            }
            finally 
            {
                keys.Unlock();
            }

            return true;
        }

        /// <summary>
        /// Returns false without contacting the service when the key is not migratable or is tied
        /// to usrUUID. Otherwise it selects the migration ticket whose public key equals the
        /// account's, exports the key as a package under label, deletes any remote package for the
        /// same UUID, uploads the new one and adds the UUID to remoteKeys.
        /// </summary>
        private bool UploadKey( string uuid, string label )
        {
            MigrationManager.ITrustedKeyCollection    keys;

            keys = this.mm.GetTrustedKeyCollection();

            MigrationManager.ITrustedKey export = keys.Find( uuid );

            if( export.IsMigratable ) 
            {
                if( ( export.UUID.CompareTo(Archiver.usrUUID) != 0 ) && ( export.ParentUuid.CompareTo(Archiver.usrUUID) != 0 ) ) 
                {
                    MigrationManager.IMigrationTicketCollection tickets = this.mm.GetMigrationTicketCollection();
                    MigrationManager.IMigrationTicketEnum te = tickets.Enum();

                    bool ticketSet = false;
                    
                    for( int i=0; i<tickets.Count; i++ )
                    {
                        MigrationManager.CMigrationTicket ticket = te.Next();
                            
                        string pubKey = ticket.PublicKey;
                        
                        // String.Equals is exact and case-sensitive, so the account's PubKey must
                        // match the ticket's text exactly; only the first matching ticket is used.
                        if( this.account.PubKey.Equals( pubKey ) )
                        {
                            this.mm.SetMigrationTicket( ticket );
                            ticketSet = true;
                            break;
                        }
                    }

                    if( ticketSet == false )
                    {
                        // We have no meaningful migration tickets
                        throw new Exception( this.LocRM.GetString("resstrNoMigTicket") );
                    }

                    try 
                    {
                        string str = this.LocRM.GetString("resstrArchivingKeyBubbleMsg") + label;
                        this.sHandler.SetStatus( str );
                        
                        MigrationManager.CTrustedKey k = keys.Find( uuid );
                        MigrationManager.IMigrationPackage p = this.mm.ExportMigrationPackage2(k, label, 0 );
                        string blob = p.XmlBlob;
                        int blobLength = blob.Length;
                        
                        // The old remote package is deleted before the upload, so if the upload
                        // then fails the server holds no package for this key. Delete also
                        // refreshes remoteKeys and archives.
                        this.DeleteRemotePackage( uuid );
                        int result = this.service.UploadMP( blob );
                        
                        // A positive result from UploadMP is treated as a user cancel and a
                        // negative one as a failure; only zero counts as success.
                        if( result > 0 )
                            throw new ArchiveCancelledException();
                        else if( result < 0 )
                            throw new Exception( this.LocRM.GetString("resstrErrUploadKey") );

                        // Added as given, not upper-cased like the entries from
                        // UpdateRemoteKeyList.
                        this.remoteKeys.Add( uuid );
                    } 
                        
                    catch( COMException e ) 
                    {
                        // COM errors get the archive-error text followed by the Error description.
                        string message = this.LocRM.GetString("resstrErrArchiveKey");
                        message       += new Error(e).ToString();
                        throw new Exception( message );
                    }
                    catch( ArchiveCancelledException )
                    {
                        // A cancel has to reach the caller unwrapped, and this clause must come
                        // before catch(Exception), since C# requires the more derived catch first.
                        throw;
                    }
                    catch( Exception e ) 
                    {
                        // Other exceptions, including the upload error thrown above, are wrapped
                        // with the archive-error prefix; for example, a negative UploadMP result
                        // reaches the caller as that prefix followed by the upload-error text.
                        string message = this.LocRM.GetString("resstrErrArchiveKey") + e.Message;
                        throw new Exception( message );
                    }
                    catch
                    {
                        string message = this.LocRM.GetString("resstrErrArchiveKey");
                        throw new Exception( message );
                    }

                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Looks only at the first package whose key UUID matches. It returns true when that
        /// package has at least one certificate hash, and false when it has none or when no package
        /// matches.
        /// </summary>
        private bool CheckIfRemotePackageHasCert( string uuid )
        {
            bool ret = false;
            foreach( MigrationPackage  m in this.archives )
            {
                KeyDescriptor kd = m.MigratingKey;
                
                string keyUUID = kd.UUID.ToString() ;

                if( string.Compare(uuid, keyUUID, true) == 0 )
                {
                    ArrayList certHashes = m.GetCertHashes();

                    if( certHashes.Count <= 0 )
                        break;

                    ret = true;
                    break;
                }
            }

            return ret;
        }

        /// <summary>
        /// Deletes at most one remote package, the first whose key UUID matches while ignoring
        /// case.
        /// </summary>
        private void DeleteRemotePackage( string uuid ) 
        {
            foreach( MigrationPackage  m in this.archives )
            {
                KeyDescriptor kd = m.MigratingKey;
                
                string keyUUID = kd.UUID.ToString() ;

                if( string.Compare(uuid, keyUUID, true) == 0 )
                {
                    this.Delete( m );
                    // The break is required: Delete refreshes and clears archives, so moving the
                    // foreach enumerator on would throw InvalidOperationException.
                    break;
                }
            }            
        }

        /// <summary>
        /// Builds the friendly name followed by a localized usage word and the word for key in
        /// parentheses, so a signing key named Mail becomes Mail plus the resstrSigning and
        /// resstrKey texts in parentheses. A usage not listed gets only the key word. UploadKeys
        /// compares this text with stored package descriptions, so changing the format changes
        /// duplicate detection.
        /// </summary>
        private string MakeLabel( MigrationManager.CTrustedKey export ) // Like: "Nizza deceiving key (Signing Key)"
        {
            string outval = export.FriendlyName + " (";
            
            switch(export.KeyUsage)
            {
                case MigrationManager.TK_KEY_USAGE.TK_KEY_USAGE_ENCRYPT:
                    outval += this.LocRM.GetString("resstrStorage") + " " + this.LocRM.GetString("resstrKey") + ")";
                    break;

                case MigrationManager.TK_KEY_USAGE.TK_KEY_USAGE_NONE:
                    outval += this.LocRM.GetString("resstrBinding") + " " + this.LocRM.GetString("resstrKey") + ")";
                    break;
                
                case MigrationManager.TK_KEY_USAGE.TK_KEY_USAGE_SIGNING:
                    outval += this.LocRM.GetString("resstrSigning") + " " + this.LocRM.GetString("resstrKey") + ")";
                    break;
                
                case MigrationManager.TK_KEY_USAGE.TK_KEY_USAGE_SIMPLE_SIG_AND_ENCRYPT:
                    outval += this.LocRM.GetString("resstrBinding") + "/" + this.LocRM.GetString("resstrSigning") + " " + this.LocRM.GetString("resstrKey") + ")";
                    break;
                
                case MigrationManager.TK_KEY_USAGE.TK_KEY_USAGE_EPHEMERAL:
                    outval += this.LocRM.GetString("resstrEphemeral") + " " + this.LocRM.GetString("resstrKey") + ")";
                    break;
                
                case MigrationManager.TK_KEY_USAGE.TK_KEY_USAGE_IDENTITY:
                    outval += this.LocRM.GetString("resstrIdentity") + " " + this.LocRM.GetString("resstrKey") + ")";
                    break;
                
                default:
                    outval += this.LocRM.GetString("resstrKey") + ")";
                    break;
                
            }
            
            return outval;
        }
        
        /// <summary>
        /// Collects migratable keys not tied to usrUUID that are absent from remote, plus those
        /// present remotely whose local copy has a certificate while the remote package has no
        /// certificate hashes. For example, with local A (which has a certificate) and B, and
        /// remote A without hashes, both A and B are sent.
        /// </summary>
        private bool UploadKeys( ArrayList local, ArrayList remote )
        {
            MigrationManager.ITrustedKeyCollection    keys;

            keys = mm.GetTrustedKeyCollection();

            ArrayList toBeUploaded = new ArrayList();

            CaseInsensitiveComparer comparer = new CaseInsensitiveComparer();

            foreach ( string uuid in local ) 
            {
                MigrationManager.ITrustedKey export = keys.Find(uuid);

                if( export.IsMigratable ) 
                {
                    if( ( export.UUID.CompareTo(Archiver.usrUUID) != 0 ) && ( export.ParentUuid.CompareTo(Archiver.usrUUID) != 0 ) ) 
                    {
                        // remote must be sorted for BinarySearch; callers pass remoteKeys, which
                        // UpdateRemoteKeyList sorts.
                        int i = remote.BinarySearch(uuid, comparer);
                        if( i >= 0 )
                        {
                            // Key side exists in remote server; check to see if certificates are included as well
                            
                            string certificate =  export.Certificate;
                            if( certificate != null )
                            {
                                bool remoteHasCert = this.CheckIfRemotePackageHasCert( uuid );
                                if( remoteHasCert == false )
                                    toBeUploaded.Add(uuid);
                            }
                        }
                        else
                        {
                            // This is the exception to the above; Key has not been uploaded yet, so send it
                            toBeUploaded.Add(uuid);
                        }
                    }
                }
            }

            // An empty upload set is a false return: Archive() reports it as an exception, and
            // Synchronize goes on to RestoreKeys.
            if( toBeUploaded.Count == 0 )
            {
                return false;
            }

            MigrationManager.IMigrationTicketCollection tickets = mm.GetMigrationTicketCollection();
            MigrationManager.IMigrationTicketEnum te = tickets.Enum();
            
            bool ticketSet = false;
            
            // The ticket is chosen once here so that a missing ticket fails before anything is
            // uploaded; UploadKey repeats the same choice for each key.
            for( int i=0; i<tickets.Count; i++ )
            {
                MigrationManager.CMigrationTicket ticket = te.Next();
                
                string pubKey = ticket.PublicKey;
                
                if( this.account.PubKey.Equals( pubKey ) )
                {
                    this.mm.SetMigrationTicket( ticket );
                    ticketSet = true;
                    break;
                }
            }

            if( ticketSet == false )
            {
                // We have no meaningful migration tickets
                throw new Exception( this.LocRM.GetString("resstrNoMigTicket") );
            }
            
            string label;
            
            // At this point, if we are trying to salvage a bunch of keys and one fails during the above, 
            // the keys will be in an unstable state and we cannot reasonably proceed. Therefore we must
            // report the error and halt operation

            bool found = false;
            
            // Before anything is uploaded, each pending key's friendly name and generated label
            // are compared with every archived package of another key. One match stops the whole
            // batch with a duplicate-entry error, even if the other keys are new.
            foreach( string uuidString in toBeUploaded )
            {
                foreach( MigrationPackage m in this.archives )
                {
                    KeyDescriptor kd = m.MigratingKey;
                        
                    MigrationManager.CTrustedKey key = keys.Find( uuidString );
                    label = this.MakeLabel( key );
                        
                    if( ( key.FriendlyName == kd.FriendlyName) && (label == kd.Description) &&
                        string.Compare( uuidString, kd.UUID.ToString(), true ) != 0 )
                    {
                        found = true;
                        break;
                    }
                }

                if( found == true ) 
                    break;
            }
            
            if( found == true )
            {
                throw(new Exception( this.LocRM.GetString("resstrDupMigrPackEntry") ));
            }
                                  
            int n = 0;
            
            // Keys are uploaded in list order, and the first failure stops the batch; keys already
            // sent stay on the server.
            foreach( string uuid in  toBeUploaded )
            {
                MigrationManager.CTrustedKey key = keys.Find( uuid );
                label = this.MakeLabel( key );
                    
                try
                {
                    if( this.UploadKey( uuid, label ) == true )
                    {
                        // remote is normally remoteKeys itself, which UploadKey may already have
                        // refreshed and extended; the Sort below restores the order BinarySearch
                        // needs.
                        remote.Add( uuid );
                        n++;
                    }
                }
                catch( Exception e )
                {
                    // There was some foul thing going with a key, we cannot go on
                    throw e;
                }
            }
            
            // n counts only keys for which UploadKey returned true.
            sHandler.SetStatus( this.LocRM.GetString("resstrSucArchived") + n  + " " + this.LocRM.GetString("resstrKeys")  );
            
            remote.Sort();

            return true;
        }

        /// <summary>
        /// Fetches the package XML for import under the parent key. One COM error code while
        /// reading the parent's public key becomes ArchiverLibraryPlatformNotInitializedException
        /// and any other becomes ArchiverLibraryUnknownException. During the download one COM code
        /// means the user cancelled, other COM errors add the Error text, and all other failures
        /// give the plain download error.
        /// </summary>
        private string DownloadPackage( Service service, MigrationPackage package, MigrationManager.CTrustedKey parent ) 
		{
            string pubkey = null;
            try 
            {
                pubkey = parent.B64ASN1EncodedPublicKey;
            }
            catch(COMException e)
            {
                if( e.ErrorCode == -2147219980 )
                    throw( new ArchiverLibraryPlatformNotInitializedException() );

                throw( new ArchiverLibraryUnknownException() );
            }
            
			string blob;

            try 
            {
                service.DownloadMP( package.PackageID.ToString(), pubkey, out blob );
            }

            catch( COMException e )
            {
                if( e.ErrorCode == -2147220989 )
                    throw( new ArchiveCancelledException() );

                throw( new Exception( this.LocRM.GetString("resstrErrDownloadKey") + " " + new Error(e).ToString() ) );
            }
			catch
			{
				throw(new Exception( this.LocRM.GetString("resstrErrDownloadKey") ));
			}

			return blob;
		}

		/// <summary>
		/// Downloads while proving identity with a certificate: it takes a certificate from a fixed
		/// issuer in the current user's personal store, finds the trusted key holding that
		/// certificate, builds a signed package request from that key and the parent, and sends it
		/// along with the parent public key. Download exceptions are rethrown unchanged.
		/// </summary>
		private string DownloadPackageAIK( Service service, MigrationPackage package, MigrationManager.CTrustedKey parent ) 
		{
            MigrationManager.CTrustedKey inputKey = null;
            string blob;
            
            MigrationManager.CMigrationPackageRequest request = new MigrationManager.CMigrationPackageRequestClass();
            
            string parentPublicKey = parent.B64ASN1EncodedPublicKey;
            
            string reqMigPack;
            string reqMigPackSig;

            CAPICOM.Store callStoreB = new CAPICOM.StoreClass();
            CAPICOM.Certificates certsB;
            CAPICOM.Certificates filteredB;
            
            // Get caller's cert (used to wrap package request)
             
            callStoreB.Open( CAPICOM.CAPICOM_STORE_LOCATION.CAPICOM_CURRENT_USER_STORE, "My", CAPICOM.CAPICOM_STORE_OPEN_MODE.CAPICOM_STORE_OPEN_READ_ONLY );
            
            if( callStoreB.Certificates.Count == 0 )
            {
                throw( new Exception( this.LocRM.GetString("resstrNoIdCred") ) );
            }

            certsB    = callStoreB.Certificates;
            // The last argument true keeps only currently valid certificates.
            filteredB = certsB.Find(CAPICOM.CAPICOM_CERTIFICATE_FIND_TYPE.CAPICOM_CERTIFICATE_FIND_ISSUER_NAME, "ArbiTrust Enterprise CA", true);

            if( filteredB.Count == 0 )
            {
                throw( new Exception( this.LocRM.GetString("resstrNoIdCred") ) );
            }

            // CAPICOM collections are 1-based, so index 1 is the first match.
            CAPICOM.Certificate cert = (CAPICOM.Certificate)filteredB[1];
            string adminCert = cert.Export(CAPICOM.CAPICOM_ENCODING_TYPE.CAPICOM_ENCODE_BASE64);
            
            // Caller must come up with an AIK that can be used to decrypt the EMK (or all of them).
            // This is presented to the Service along with a reference to the target package.
            
            inputKey = this.FindAIK( cert );

            // When no trusted key holds the certificate, the user is shown a message box and the
            // method then throws.
            if( inputKey == null )
            {
                MessageBox.Show( this.ownerWindow, this.LocRM.GetString("resstrNoKeyInTPM") );

                throw( new Exception( this.LocRM.GetString("resstrNoKeyForCert") ) );
            }

            request.CreateMigrationPackageRequest( inputKey, parent, out reqMigPack, out reqMigPackSig );
            
            try 
            {
                service.DownloadMP( package.PackageID.ToString(), adminCert, reqMigPack, reqMigPackSig, parentPublicKey, null, out blob );
            }
            catch( COMException e )
            {
                throw( e );
            }
            catch( Exception e )
            {
                throw( e );
            }

            return blob;
		}

        /// <summary>
        /// Downloads a package and imports it under its parent key, holding the trusted-key
        /// collection lock for the whole operation, any dialog included. It returns true on
        /// success; every failure leaves as an exception, and the lock is released in finally.
        /// </summary>
        private bool InstallPackage( MigrationPackage package, bool Interactive )
        {
            MigrationManager.CMigrationPackageClass package_info = new MigrationManager.CMigrationPackageClass();

            KeyDescriptor kd = package.MigratingKey;
            string parentUUID = kd.ParentUUID.ToString();

            MigrationManager.CManager mm = MigrationManagerFactory.GetManager();
            MigrationManager.ITrustedKeyCollection keys = mm.GetTrustedKeyCollection();

            try 
            {
                keys.Lock();
                MigrationManager.CTrustedKey parent = keys.Find(parentUUID);

                // An unknown parent UUID gives a null from Find, and the key is then imported
                // under the fixed fallback UUID instead.
                if( object.Equals( parent, null ) ) 
                { 
                    parent = keys.Find("00000000-0000-0000-0000-000000000001");
                }
                
                string blob = "";
                bool useAIK = false;
                try
                {
                    // A missing or unreadable setting counts as false and selects the plain
                    // download.
                    useAIK = (bool)SettingsManager.GetValue( SettingsManager.TypeCode.APP_USEIDENITYKEY, System.TypeCode.Boolean );
                }
                catch
                {
                }
                if( useAIK )
                {
                    blob = this.DownloadPackageAIK( this.service, package, parent );
                }
                else
                { 
                    blob = this.DownloadPackage( this.service, package, parent );
                }
                StringReader sr = new StringReader(blob);
                XmlTextReader tr = new XmlTextReader(sr);
                MigrationPackageReader reader = new MigrationPackageReader(tr,false);

                reader.Read();
                
                package_info.Blob = reader.MigrationBlobB64;
                // The reader's byte array is turned into a string as UTF-16 little-endian before
                // being handed to the manager.
                package_info.Random = UnicodeEncoding.Unicode.GetString(reader.EncryptedXorKey);
                package_info.FriendlyName = reader.MigratingKey.FriendlyName;
                package_info.ApplicationData = reader.ApplicationDataB64;
                package_info.KeyAttributes = reader.KeyAttributesB64;

                ArrayList certs = reader.GetCertificates();
                
                // Only the first certificate is kept; if it cannot be converted the error is
                // ignored and the package is imported without one.
                if( certs.Count > 0 )
                {
                    try
                    {
                        System.Security.Cryptography.X509Certificates.X509Certificate xc = 
                            certs[0] as System.Security.Cryptography.X509Certificates.X509Certificate;
                        package_info.Certificate = Convert.ToBase64String( xc.GetRawCertData() );
                    }
                    catch{}
                }

				package_info.UUID = reader.MigratingKey.UUID.ToString();

				// object.Equals compares the string values here; any text other than the two known
				// ones maps to the invalid storage type.
				if( object.Equals( reader.StorageType, "System" ) )
				{
					package_info.StorageType = MigrationManager.STORAGE_TYPE.TM_STORAGE_TYPE_SYSTEM;
				}
				else if( object.Equals( reader.StorageType, "User" ) )
				{
					package_info.StorageType = MigrationManager.STORAGE_TYPE.TM_STORAGE_TYPE_USER;
				}
				else 
				{
					package_info.StorageType = MigrationManager.STORAGE_TYPE.TM_STORAGE_TYPE_INVALID;
				}

                try 
                {
					mm.ImportMigrationPackage( parent, package_info );
                }

                catch( COMException e ) 
                {
                    // Import errors are mapped by COM code. One becomes
                    // ArchiverLibraryPlatformNotInitializedException, one
                    // ArchiverLibraryTrustedKeyExistedException, which RestoreKeys counts as an
                    // existing key, and one starts the overwrite path below; any other code is
                    // rethrown.
                    if( e.ErrorCode == -2147220725 )
                    {
                        throw( new ArchiverLibraryPlatformNotInitializedException() );
                    }
                    else if( e.ErrorCode == -2147220723 )
                    {
                        throw( new ArchiverLibraryTrustedKeyExistedException() );
                    }
                    else if( e.ErrorCode == -2147220724 )
                    {
                        MigrationManager.CTrustedKey existKey = keys.Find(package_info.UUID);
                        
                        if( !object.Equals( existKey, null ) ) 
                        {
                            // Interactive: No throws, and Yes removes the existing key. After each
                            // COM failure an invalid-password message is reported and removal is
                            // tried again, except for one error code, which is rethrown. The loop
                            // repeats until Remove succeeds or that code appears.
                            if (Interactive==true) {
				                        DialogResult ans = MessageBox.Show(ownerWindow, LocRM.GetString("resstrOverwriteKeyQuestion") , LocRM.GetString("resstrWarning"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
				                        if (ans ==DialogResult.No)
				                        {
                            throw( new Exception( LocRM.GetString("resstrCantOverwriteKey") ) );
                        }
                                else if (ans == DialogResult.Yes)
                                {
                                    bool Bad;
                                    do
                                    {
                                        Bad=false;    
                                        try
                                        {
                                            keys.Remove(existKey);
                            this.sHandler.SetStatus( "" );
                                        }
                                        catch(COMException ex) 
                                        {
                                            if(ex.ErrorCode == -2147220736)	throw(ex);
                                            this.sHandler.SetError(this.LocRM.GetString("resstrInvalidKeyPassword"));
                                            Bad=true;
                                        }
                                    } while(Bad==true);
                                }
                            }
                            else
                            {
                                // Non-interactive: the existing key is removed once, and any COM
                                // error goes straight to the caller.
                                try
                                {
                                    keys.Remove(existKey);
                                }
                                catch(COMException ex) 
                                {
                                    throw(ex);
                                }
                            }
                        }
                        // Has to be reloaded
                        
                        try 
                        {
							// The package is imported again after removal, and also when the
							// existing key could not be found; a second failure is rethrown
							// unchanged.
							mm.ImportMigrationPackage( parent, package_info );
                        }
                        catch(COMException ex) 
                        {
                            throw(ex);
                        }
                    }
                    else 
                    {
                        throw( e );
                    }
                }
            }
            catch(Exception e) 
            {
                throw( e );
            }
            finally 
            {              
                keys.Unlock();
            } 		

            return true;
        }

        /// <summary>
        /// Walks the trusted keys until the enumerator returns null and returns the first key whose
        /// stored certificate has the same thumbprint as inCert, or null if none does. Keys without
        /// a certificate are skipped, and the collection is not locked during the walk.
        /// </summary>
        private MigrationManager.CTrustedKey FindAIK( CAPICOM.Certificate inCert )
        {
            try 
            {
                MigrationManager.CManager mm = MigrationManagerFactory.GetManager();
                MigrationManager.ITrustedKeyCollection keys = mm.GetTrustedKeyCollection();
                MigrationManager.ITrustedKeyEnum en = keys.Enum();

                for( MigrationManager.CTrustedKey key = en.Next(); object.Equals( key, null ) == false; key = en.Next() ) 
                {
                    CAPICOM.Certificate cert = new CertificateClass();

                    string attrCert = key.Certificate;

                    if( attrCert != null )
                    {
                        cert.Import( attrCert );
                        if( cert.Thumbprint == inCert.Thumbprint ) 
                        {
                            return key;
                        }
                    }
                }
            }
            catch 
            {
                throw;
            }
            
            return null;
        }

        /// <summary>
        /// Tries every UUID in remote. A cancel aborts the whole run with an exception; any other
        /// failure is counted and reported through the status handler, and an existing-key failure
        /// is counted in both bad and exists.
        /// </summary>
        private bool RestoreKeys( ArrayList remote, ArrayList local)
        {
            int ok=0;
            int bad=0;
            int exists=0;

            foreach ( string uuid in remote) 
            {
                try 
                {
					this.RestoreKey( uuid, this.InteractiveDelete );
                    ok++;
                }
                catch( ArchiverLibraryTrustedKeyExistedException )
                {
                    this.sHandler.SetStatus( this.LocRM.GetString("resstrFailToRestore") + " " + this.LocRM.GetString("resstrKey") + " " + uuid + ": "+ LocRM.GetString("resstrErrKeyExists") );
                    exists++;
                    bad++;
                }
                catch( ArchiveCancelledException )
                {
                    throw new Exception( this.LocRM.GetString("resstrErrKeyWasNotRestored") );
                }
                catch( Exception )
                {
                    this.sHandler.SetStatus( this.LocRM.GetString("resstrFailToRestore") + " " + this.LocRM.GetString("resstrKey") + " " + uuid );
                    bad++;
                }
            }
            
            UpdateLocalKeyList();
            
            // For example, ok 3 and bad 0 gives one restored-count line, and ok 2 with bad 1 gives
            // restored and failed counts on two lines. With ok 0 and bad 2, it throws, adding the
            // key-exists text only when both failures were existing keys. With ok 0 and bad 0,
            // meaning remote was empty, it throws the no-keys message.
            if( ok > 0 && bad == 0 ) 
            {
                this.sHandler.SetStatus( this.LocRM.GetString("resstrRestored") + " " + ok + " " + this.LocRM.GetString("resstrKeys") );
            }
            else if( ok > 0 && bad > 0 )
            {
                string s1 = this.LocRM.GetString("resstrRestored") + " " + ok + " " + this.LocRM.GetString("resstrKeys") + "\r\n";
                string s2 = this.LocRM.GetString("resstrFailToRestore") + " " + bad + " " + this.LocRM.GetString("resstrKeys") ;
                this.sHandler.SetStatus( s1 + s2 );
            }
            else if( ok == 0 && bad > 0 ) 
            {
                if( exists != bad )
                {
                    throw new Exception(LocRM.GetString("resstrFailToRestore"));
                }
                else
                {
                    string ret = this.LocRM.GetString("resstrFailToRestore") + ": " + LocRM.GetString("resstrErrKeyExists");
                    
                    throw new Exception(ret);
                }
            }
            else
            {
                throw new Exception( this.LocRM.GetString("resstrNoKeysToRestore") );
            }
            return true;
        }
    } 
}
