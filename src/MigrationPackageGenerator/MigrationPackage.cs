/*
 * Holds the data for one migration package: header fields, the key descriptor, raw and Base64
 * forms of the key data, and a certificate list. Upload time, package ID, data size and
 * certificate hashes sit in a nested MigrationPackageInfo reached through the protected pkinfo
 * field. MigrationPackageWriter writes the byte and header properties to XML, and the remote
 * service fills the info fields from its list query. Every setter stores the value as given, with
 * no checks.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Xml.XPath;

namespace MigrationPackageGenerator
{
    public class MigrationPackage
    {
        private string filename;
        private	int version;
        private	string schemaLocation;
        private	string storageType; //Should be User or System
        private	string packageDescription;
        /// <summary>
        /// The byte and Base64 forms are separate fields, so setting one never updates the other.
        /// MigrationPackageWriter writes only the byte arrays.
        /// </summary>
        private	byte[] keyAttributes;
        private string keyAttributesB64;
        private string applicationDataB64;
        private	byte[] migrationBlob;
        private string migrationBlobB64;
        private	byte[] encryptedXorKey;
        /// <summary>
        /// Holds X509Certificate objects, which the writer emits in insertion order.
        /// </summary>
        private	System.Collections.ArrayList certificates;  
				private string certificateB64;
        private	KeyDescriptor migratingKey;
        protected MigrationPackageInfo pkinfo;
    
        public MigrationPackage()
        {
            filename = "MigrationPackage.xml";
            version = 0;
            // This default is not null, so the writer appends it after the namespace. Only a null
            // SchemaLocation makes the writer use its built-in path.
            schemaLocation = "http://ktm.galnotix.example/schemas/";
            // MigrationPackageWriter rejects this default, so StorageType must be set to exactly
            // "System" or "User" before writing.
            storageType = "Undefined";
            packageDescription = "No description available";
            migratingKey = new KeyDescriptor();
            certificates = new System.Collections.ArrayList();
			pkinfo = new MigrationPackageInfo();
        }
        public DateTime UploadTime
        {
			get { return pkinfo.uploadTime; }
			set { pkinfo.uploadTime = value; }
        }
        public Guid PackageID
        {
			get { return pkinfo.pkgID; }
			set { pkinfo.pkgID = value; }
        }
        public long DataSize
        {
            get { return pkinfo.dataSize; }
            set { pkinfo.dataSize = value; }
        }
        public string Filename
        {
            get { return this.filename; }
            set { this.filename = value; }
        }
        public string SchemaLocation
        {
            get { return this.schemaLocation; }
            set { this.schemaLocation = value; }
        }
        public int Version
        {
            get { return this.version; }
            set { this.version = value; }
        }
        public string Description
        {
            get { return this.packageDescription; }
            set { this.packageDescription = value; }
        }
        public string StorageType
        {
            get { return storageType; }
            set { this.storageType = value; }
        }
        public KeyDescriptor MigratingKey
        {
            get { return this.migratingKey; }
            set { this.migratingKey = value; }
        }
        public byte[] KeyAttributes
        {
            get { return this.keyAttributes; }
            set { this.keyAttributes = value; }
        }
        public string KeyAttributesB64
        {
            get { return this.keyAttributesB64; }
            set { this.keyAttributesB64 = value; }
        }
        public string ApplicationDataB64
        {
            get { return this.applicationDataB64; }
            set { this.applicationDataB64 = value; }
        }
        /// <summary>
        /// A single string kept apart from the certificate list; neither AddCertificate nor the
        /// writer touches it.
        /// </summary>
        public string CertficateB64
        {
            get { return this.certificateB64; }
            set { this.certificateB64 = value; }
        }
		public string MigrationBlobB64
		{
			get { return this.migrationBlobB64; }
			set { this.migrationBlobB64 = value; }
		}
		public byte[] MigrationBlob
		{
			get { return this.migrationBlob; }
			set { this.migrationBlob = value; }
		}

        public byte[] EncryptedXorKey
        {
            get { return this.encryptedXorKey; }
            set { this.encryptedXorKey = value; }
        }
        /// <summary>
        /// The X509Certificate constructor parses the bytes and throws if they are not a
        /// certificate, in which case nothing is added.
        /// </summary>
        public void AddCertificate(byte[] certificate)
        {
			X509Certificate cert = new X509Certificate(certificate);
			certificates.Add(cert);
        }
        public void AddCertificate(X509Certificate certificate)
        {
            this.certificates.Add(certificate);
        }
        /// <summary>
        /// Returns the live list rather than a copy, so a caller's changes show up in later writes.
        /// </summary>
        public System.Collections.ArrayList GetCertificates()
        {
            return this.certificates;
        }
		/// <summary>
		/// Stores the array as given, with no null or duplicate check.
		/// </summary>
		public void AddCertHash(byte[] certhash)
		{
			pkinfo.certHashes.Add(certhash);
		}

		public System.Collections.ArrayList GetCertHashes()
		{
			return pkinfo.certHashes;
		}

		///<remarks>
		/// This class is used internally to store information parsed from MPList to enable query with criteria functionality
		///</remarks>
		public class MigrationPackageInfo
		{
			/// <summary>
			/// Until they are set, these stay at Guid.Empty, DateTime.MinValue and 0.
			/// </summary>
			public Guid pkgID;
			public DateTime uploadTime;
			public long dataSize;
			/// <summary>
			/// Created empty in the constructor, so AddCertHash works on a fresh package.
			/// </summary>
			public System.Collections.ArrayList certHashes;

			public MigrationPackageInfo()
			{
				this.certHashes = new System.Collections.ArrayList();
			}
		}
}
}
