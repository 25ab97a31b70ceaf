/*
 * Round-trip and validation tests for the migration package XML classes. NewWriter fills a
 * MigrationPackageWriter with every field, so each test changes only what it needs. One test
 * writes a package with a certificate and reads each field back with MigrationPackageReader; one
 * checks that flushing refuses a package missing each of four required parts in turn; one parses a
 * two-package list with MigrationPackageMessageReader.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using MigrationPackageGenerator;
using Xunit;

namespace ArchiverLibrary.Tests
{
	public class PackageTests
	{
		/// <summary>
		/// Nothing is flushed here, so callers can add certificates or break a field before calling
		/// FlushMigrationPackage.
		/// </summary>
		private static MigrationPackageWriter NewWriter(StringWriter text)
		{
			MigrationPackageWriter w = new MigrationPackageWriter(new XmlTextWriter(text));
			w.Version = 2;
			w.Description = "Signing One (Signing Key)";
			w.StorageType = "System";
			w.MigratingKey.FriendlyName = "Signing One";
			w.MigratingKey.UUID = new Guid(TestPlatform.SigningKey);
			w.MigratingKey.ParentUUID = new Guid("00000000-0000-0000-0000-000000000001");
			w.MigratingKey.Description = "key description";
			w.KeyAttributes = new byte[] { 1, 2 };
			w.MigrationBlob = new byte[] { 3, 4, 5 };
			w.EncryptedXorKey = new byte[] { 6 };
			return w;
		}

		[Fact]
		public void ReaderReadsBackWhatTheWriterWrote()
		{
			StringWriter text = new StringWriter();
			MigrationPackageWriter w = NewWriter(text);
			w.AddCertificate(TestPlatform.UserCert.RawData);
			w.FlushMigrationPackage();

			MigrationPackageReader r = new MigrationPackageReader(new XmlTextReader(new StringReader(text.ToString())), false);
			r.Read();

			Assert.Equal(2, r.Version);
			Assert.Equal("Signing One (Signing Key)", r.Description);
			Assert.Equal("System", r.StorageType);
			Assert.Equal("Signing One", r.MigratingKey.FriendlyName);
			Assert.Equal(w.MigratingKey.UUID, r.MigratingKey.UUID);
			Assert.Equal(w.MigratingKey.ParentUUID, r.MigratingKey.ParentUUID);
			Assert.Equal("key description", r.MigratingKey.Description);
			Assert.Equal(w.KeyAttributes, r.KeyAttributes);
			Assert.Equal(Convert.ToBase64String(w.KeyAttributes), r.KeyAttributesB64);
			Assert.Equal(w.MigrationBlob, r.MigrationBlob);
			// The Base64 text of the three blob bytes set in NewWriter, showing the B64 properties
			// encode the same bytes the array properties return.
			Assert.Equal("AwQF", r.MigrationBlobB64);
			Assert.Equal(w.EncryptedXorKey, r.EncryptedXorKey);
			Assert.Equal(TestPlatform.UserCert.RawData, ((X509Certificate)Assert.Single(r.GetCertificates())).GetRawCertData());
		}

		[Fact]
		public void WriterRefusesAPackageWithoutStorageTypeOrKeyData()
		{
			// Each action breaks one part of an otherwise complete package; a storage type of
			// "Undefined" counts as missing.
			Action<MigrationPackageWriter>[] faults =
			{
				w => w.StorageType = "Undefined",
				w => w.KeyAttributes = null,
				w => w.MigrationBlob = null,
				w => w.EncryptedXorKey = null
			};
			foreach (Action<MigrationPackageWriter> fault in faults)
			{
				// A fresh writer for every case, so exactly one part is missing when the flush is
				// tried.
				MigrationPackageWriter w = NewWriter(new StringWriter());
				fault(w);
				Assert.Throws<Exception>(() => w.FlushMigrationPackage());
			}
		}

		[Fact]
		public void MessageReaderReadsEachPackageOfAList()
		{
			// The second package has no uploadTime or certHash, so those elements are optional;
			// the newline between packages checks that whitespace between them is skipped.
			string list = "<packageList xmlns='urn:list'><version>1</version>" +
				"<package><pkgID>11111111-0000-0000-0000-000000000001</pkgID><uploadTime>2026-12-01T10:00:00Z</uploadTime>" +
				"<dataSize>1200</dataSize><certHash>AQID</certHash><key storageType='User'><keyName><friendlyName>One</friendlyName>" +
				"<UUID>" + TestPlatform.SigningKey + "</UUID></keyName></key></package>\n" +
				"<package><pkgID>11111111-0000-0000-0000-000000000002</pkgID><dataSize>800</dataSize>" +
				"<key storageType='System'><keyName><friendlyName>Two</friendlyName><UUID>" + TestPlatform.StorageKey + "</UUID>" +
				"</keyName></key></package></packageList>";
			MigrationPackageMessageReader reader = new MigrationPackageMessageReader(new XmlTextReader(new StringReader(list)));

			reader.Read();

			Assert.Equal(2, reader.Count);
			MigrationPackage one = reader.Cast<MigrationPackage>().First();
			MigrationPackage two = reader.Cast<MigrationPackage>().Last();
			Assert.Equal(new Guid("11111111-0000-0000-0000-000000000001"), one.PackageID);
			// The uploadTime with a trailing Z must come back as a UTC DateTime.
			Assert.Equal(new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc), one.UploadTime);
			Assert.Equal(1200, one.DataSize);
			Assert.Equal(new byte[] { 1, 2, 3 }, Assert.Single(one.GetCertHashes()));
			Assert.Equal("One", one.MigratingKey.FriendlyName);
			Assert.Equal(new Guid(TestPlatform.StorageKey), two.MigratingKey.UUID);
			Assert.Equal("System", two.StorageType);
			// A package with no certHash element gives an empty list, not null.
			Assert.Empty(two.GetCertHashes());
		}
	}
}
