/*
 * Tests of the Archiver over a local archive file. NewAccount creates the archive with
 * CKeyTransfererClass, with or without a separate restoration key file, and wraps it in a
 * LocalAccount carrying the modulus the transferer reports. Each test then archives keys, makes
 * the TestPlatform lose or change them, and restores, checking the keys and the status text. Other
 * tests cover single-key archiving, a missing restoration key, Synchronize, re-archiving after a
 * key gains a certificate, a failed query, a corrupt package among good ones, and the static timer
 * path followed by Reconfig.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using KeyTransferManager;
using MigrationPackageGenerator;
using Wave.KTM;
using Xunit;

namespace ArchiverLibrary.Tests
{
	/// <summary>
	/// The Archiver over a local key archive, made as SimpleArchiver makes it.
	/// </summary>
	public class LocalArchiverTests : IDisposable
	{
		private TestPlatform platform = new TestPlatform();

		public void Dispose()
		{
			platform.Dispose();
		}

		/// <summary>
		/// Without a separate key file the key path is null for both Create and the account, so the
		/// archive file holds the restoration key.
		/// </summary>
		private LocalAccount NewAccount(string name, bool separateKeyFile)
		{
			string archive = Path.Combine(platform.Dir, name + ".xml");
			string key = separateKeyFile ? Path.Combine(platform.Dir, name + ".key") : null;
			CKeyTransfererClass ktm = new CKeyTransfererClass();
			ktm.Create(archive, key, "");
			return new LocalAccount(new Uri(archive), key == null ? null : new Uri(key), ktm.PUBKEYMODULUS);
		}

		private static string[] Archived(Archiver archiver)
		{
			// Sorted so the assertions do not depend on the order the archive lists packages in.
			return archiver.Archives.Cast<MigrationPackage>().Select(m => m.MigratingKey.UUID.ToString()).OrderBy(u => u).ToArray();
		}

		[Fact]
		public void ArchivesMigratableKeysAndRestoresThemOntoAPlatformThatLostThem()
		{
			Archiver archiver = new Archiver(NewAccount("archive", false));
			// IsNeeded is true while migratable keys are unarchived, false once all are, and a
			// further Archive with nothing new throws.
			Assert.True(archiver.IsNeeded());

			archiver.Archive();

			Assert.Equal(new[] { TestPlatform.SigningKey, TestPlatform.StorageKey }, Archived(archiver));
			Assert.Contains("Successfully archived 2 keys", platform.Status);
			Assert.False(archiver.IsNeeded());
			Assert.Throws<Exception>(() => archiver.Archive());

			// The key's XML is taken before it is lost so the restore can be checked to give back
			// the identical element.
			string before = platform.FindKey(TestPlatform.SigningKey).ToString();
			platform.Lose(TestPlatform.SigningKey, TestPlatform.StorageKey);
			archiver.Restore();

			Assert.Equal(before, platform.FindKey(TestPlatform.SigningKey).ToString());
			Assert.Equal("Storage Two", (string)platform.FindKey(TestPlatform.StorageKey).Attribute("name"));
			Assert.Contains("Restored 2 keys", platform.Status);
		}

		[Fact]
		public void ArchivesAndRestoresOneKeyWithASeparateRestorationKeyFile()
		{
			Archiver archiver = new Archiver(NewAccount("archive", true));

			Assert.True(archiver.Archive(TestPlatform.SigningKey, "Signing One (Signing Key)"));
			Assert.Throws<Exception>(() => archiver.Archive(TestPlatform.SigningKey, "again"));
			// The test expects false, not an exception, for these two UUIDs, whose descriptions
			// mark one as not migratable and one as under the user root.
			Assert.False(archiver.Archive("1a2b3c4d-0000-0000-0000-00000000000d", "not migratable"));
			Assert.False(archiver.Archive("1a2b3c4d-0000-0000-0000-00000000000e", "under the user root"));
			Assert.Equal(new[] { TestPlatform.SigningKey }, Archived(archiver));

			platform.Lose(TestPlatform.SigningKey);
			// The UUID is passed upper-cased, so the lookup must ignore case.
			archiver.RestoreKey(TestPlatform.SigningKey.ToUpper(), false);
			Assert.NotNull(platform.FindKey(TestPlatform.SigningKey));

			archiver.Delete((MigrationPackage)archiver.Archives[0]);
			Assert.Empty(archiver.Archives);
		}

		[Fact]
		public void RestoreWithoutTheRestorationKeyFileRestoresNothing()
		{
			LocalAccount withKey = NewAccount("archive", true);
			new Archiver(withKey).Archive();
			platform.Lose(TestPlatform.SigningKey);

			// The account is rebuilt without its key location, so the archive made with a separate
			// key file can't be opened for restore: Restore throws and the key stays lost.
			Archiver archiver = new Archiver(new LocalAccount(withKey.Location, withKey.PubKey));
			Assert.Throws<Exception>(() => archiver.Restore());
			Assert.Null(platform.FindKey(TestPlatform.SigningKey));
		}

		[Fact]
		public void AnAccountWhoseKeyLocationIsTheArchiveItselfRestores()
		{
			// This is how accounts.xml gives back an account made without a separate key file.
			LocalAccount made = NewAccount("archive", false);
			// Passing the archive's own location as the key location must behave like an account
			// with no separate key file.
			Archiver archiver = new Archiver(new LocalAccount(made.Location, made.Location, made.PubKey));
			archiver.Archive();
			platform.Lose(TestPlatform.SigningKey);

			archiver.Restore();

			Assert.NotNull(platform.FindKey(TestPlatform.SigningKey));
		}

		[Fact]
		public void NonInteractiveRestoreOverwritesAnExistingKey()
		{
			Archiver archiver = new Archiver(NewAccount("archive", false));
			archiver.Archive();
			// The key is changed rather than lost; restore must overwrite it back to its archived
			// name without asking.
			platform.ChangeKey(TestPlatform.SigningKey, k => k.SetAttributeValue("name", "Changed"));

			archiver.Restore();

			Assert.Equal("Signing One", (string)platform.FindKey(TestPlatform.SigningKey).Attribute("name"));
			Assert.Contains("Restored 2 keys", platform.Status);
		}

		[Fact]
		public void SynchronizeArchivesNewKeysAndRestoresArchivedOnes()
		{
			Archiver archiver = new Archiver(NewAccount("archive", false));
			archiver.Archive(TestPlatform.SigningKey, "Signing One (Signing Key)");
			platform.Lose(TestPlatform.SigningKey);

			// One call both archives the still unarchived StorageKey and restores the lost
			// SigningKey.
			archiver.Synchronize();

			Assert.Equal(new[] { TestPlatform.SigningKey, TestPlatform.StorageKey }, Archived(archiver));
			Assert.NotNull(platform.FindKey(TestPlatform.SigningKey));

			// Nothing is left to archive: the archived keys are still restored.
			platform.Lose(TestPlatform.StorageKey);
			archiver.Synchronize();
			Assert.NotNull(platform.FindKey(TestPlatform.StorageKey));
		}

		[Fact]
		public void AnArchivedKeyIsArchivedAgainWhenItGainedACertificate()
		{
			Archiver archiver = new Archiver(NewAccount("archive", false));
			archiver.Archive();

			// Giving the key a certificate makes it worth archiving again; the list still holds
			// two UUIDs and the signing package now carries that certificate's hash.
			platform.ChangeKey(TestPlatform.SigningKey, k => k.SetAttributeValue("certificate", Convert.ToBase64String(TestPlatform.OtherCert.RawData)));
			archiver.Archive();

			Assert.Equal(new[] { TestPlatform.SigningKey, TestPlatform.StorageKey }, Archived(archiver));
			MigrationPackage signing = archiver.Archives.Cast<MigrationPackage>().First(m => m.MigratingKey.UUID == new Guid(TestPlatform.SigningKey));
			Assert.Equal(TestPlatform.OtherCert.GetCertHash(), Assert.Single(signing.GetCertHashes()));
		}

		[Fact]
		public void AFailedQueryGivesItsStatusAndAnEmptyList()
		{
			LocalAccount account = NewAccount("archive", false);
			Service service = new ServiceFactory().CreateService(account);
			// The file is spoiled after the service is made, so the query fails with -1 and gives
			// an empty list rather than null.
			File.WriteAllText(account.Location.LocalPath, "not an archive");

			MigrationPackageCollection list;
			Assert.Equal(-1, service.QueryMPList(100, out list));
			Assert.Empty(list);
		}

		[Fact]
		public void RestoreSummarisesRestoredAndFailedKeys()
		{
			LocalAccount account = NewAccount("archive", false);
			Archiver archiver = new Archiver(account);
			// With an empty archive there is nothing to restore and Restore throws.
			Assert.Throws<Exception>(() => archiver.Restore());

			archiver.Archive(TestPlatform.SigningKey, "Signing One (Signing Key)");
			CKeyTransfererClass ktm = new CKeyTransfererClass();
			ktm.URI = account.Location.ToString();
			// The bad package goes straight into the same archive through the transferer, so the
			// restore meets one good and one bad key.
			ktm.UploadMP(BadPackage());
			platform.Lose(TestPlatform.SigningKey);

			archiver.Restore();

			// Both counts appear in the status, separated by a CRLF.
			Assert.Contains("Restored 1 keys\r\nFailed to restore 1 keys", platform.Status);
		}

		private static string BadPackage()
		{
			// Shaped well enough to be stored and listed, but the test expects its key to fail on
			// restore, giving the one failure counted above.
			return "<MigrationPackage><packageDescription>bad</packageDescription><key storageType=\"Other\"><keyName>" +
				"<friendlyName>Bad</friendlyName><UUID>1a2b3c4d-0000-0000-0000-0000000000ff</UUID>" +
				"<parentUUID>00000000-0000-0000-0000-000000000001</parentUUID><description>bad</description></keyName>" +
				"<keyAttributes>MXxUcnVlfEFB</keyAttributes><migrationBlob>AA==</migrationBlob><encryptedXorKey>AA==</encryptedXorKey></key></MigrationPackage>";
		}

		[Fact]
		public void TimerArchivesThroughTheLastArchiverAndReconfigMovesToAnotherArchive()
		{
			Archiver archiver = new Archiver(NewAccount("archive", false));
			// Called statically with a null state, as a timer would call it; the test expects it
			// to archive through the Archiver just created.
			Archiver.doArchive(null);
			Assert.Equal(2, archiver.Archives.Count);
			Assert.False(archiver.IsLocked());

			AccountCollection accounts = new AccountCollection();
			accounts.Add(NewAccount("other", false));
			accounts.Default = accounts[0];
			// After Reconfig the archiver points at the new default account's archive, whose list
			// starts empty.
			archiver.Reconfig(accounts);

			Assert.Empty(archiver.Archives);
			Assert.Equal(accounts.Default.Location.ToString(), archiver.uri);

			// Removes every store element whose publicKey is not the new account's, leaving only
			// the new account's registration before archiving again.
			platform.Change(s => s.Elements("ticket").Where(t => (string)t.Attribute("publicKey") != accounts.Default.PubKey).Remove());
			archiver.Archive();
			Assert.Equal(new[] { TestPlatform.SigningKey, TestPlatform.StorageKey }, Archived(archiver));
		}
	}
}
