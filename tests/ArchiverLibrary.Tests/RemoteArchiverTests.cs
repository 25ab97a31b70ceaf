/*
 * Tests of the Archiver with a DomainCredentialsRemoteAccount against KtmService.exe, started
 * under mono on a free loopback port for each test and killed in Dispose. The service keeps
 * packages in memory, so each test starts with an empty server. The tests archive and restore
 * through separate archivers, re-archive a key that gained a certificate, delete known and unknown
 * packages, and restore using the user's identity key.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using MigrationPackageGenerator;
using Microsoft.Win32;
using Wave.KTM;
using Xunit;

namespace ArchiverLibrary.Tests
{
	/// <summary>
	/// The Archiver over a remote account, against the key archive service stand-in started on a
	/// free loopback port.
	/// </summary>
	public class RemoteArchiverTests : IDisposable
	{
		private TestPlatform platform = new TestPlatform();
		private Process server;
		private Uri url;

		public RemoteArchiverTests()
		{
			// Port 0 lets the system pick a free port; the probe is stopped so the service can
			// listen on it.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			url = new Uri("http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/ktm/");
			probe.Stop();
			ProcessStartInfo start = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KtmService.exe") + " " + url);
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			server = Process.Start(start);
			// The service prints this line only after its listener has started, so waiting for it
			// keeps requests from arriving too early.
			Assert.StartsWith("Listening on", server.StandardOutput.ReadLine());
		}

		public void Dispose()
		{
			server.Kill();
			server.WaitForExit();
			platform.Dispose();
		}

		private Archiver NewArchiver()
		{
			// Every call makes a new account on the same server, so a new archiver sees only what
			// the server lists.
			return new Archiver(new DomainCredentialsRemoteAccount(url, TestPlatform.OtherCert, "user", "domain", "secret"));
		}

		[Fact]
		public void ArchivesTwoKeysAndRestoresThemOntoAPlatformThatLostThem()
		{
			Archiver archiver = NewArchiver();
			archiver.Archive();
			Assert.Equal(2, archiver.Archives.Count);
			Assert.False(archiver.IsNeeded());

			string before = platform.FindKey(TestPlatform.SigningKey).ToString();
			platform.Lose(TestPlatform.SigningKey, TestPlatform.StorageKey);
			// A fresh archiver restores, so the packages must come from the server rather than the
			// first archiver's list.
			NewArchiver().Restore();

			Assert.Equal(before, platform.FindKey(TestPlatform.SigningKey).ToString());
			Assert.NotNull(platform.FindKey(TestPlatform.StorageKey));
			Assert.Contains("Restored 2 keys", platform.Status);
		}

		[Fact]
		public void AnArchivedKeyIsArchivedAgainOnlyWhenItGainedACertificate()
		{
			Archiver archiver = NewArchiver();
			archiver.Archive();
			// Nothing new to archive, so a second Archive throws.
			Assert.Throws<Exception>(() => archiver.Archive());

			platform.ChangeKey(TestPlatform.SigningKey, k => k.SetAttributeValue("certificate", Convert.ToBase64String(TestPlatform.OtherCert.RawData)));
			archiver.Archive();

			Assert.Equal(2, archiver.Archives.Count);
			MigrationPackage signing = archiver.Archives.Cast<MigrationPackage>().First(m => m.MigratingKey.UUID == new Guid(TestPlatform.SigningKey));
			Assert.Equal(TestPlatform.OtherCert.GetCertHash(), Assert.Single(signing.GetCertHashes()));
			Assert.Throws<Exception>(() => archiver.Archive());
		}

		[Fact]
		public void DeletingAnUnknownPackageFails()
		{
			Archiver archiver = NewArchiver();
			archiver.Archive();
			// A random PackageID the server never issued; its Delete answers -1, which must
			// surface as an exception.
			MigrationPackage unknown = new MigrationPackage();
			unknown.PackageID = Guid.NewGuid();

			Assert.Throws<Exception>(() => archiver.Delete(unknown));
			// One package is deleted by object and the other by ID, after which a new archiver
			// finds the server empty.
			archiver.Delete((MigrationPackage)archiver.Archives[0]);
			archiver.Delete(((MigrationPackage)Assert.Single(archiver.Archives)).PackageID);
			Assert.Empty(NewArchiver().Archives);
		}

		[Fact]
		public void RestoreWithTheIdentityKeyDownloadsWithTheUsersCertificate()
		{
			// The CA certificate goes into the user's Root store and the user's certificate into
			// My, so the identity-key restore can use them.
			foreach (StoreName name in new[] { StoreName.Root, StoreName.My })
			{
				X509Store store = new X509Store(name, StoreLocation.CurrentUser);
				store.Open(OpenFlags.ReadWrite);
				store.Add(name == StoreName.Root ? TestPlatform.CaCert : TestPlatform.UserCert);
				store.Close();
			}
			Archiver archiver = NewArchiver();
			archiver.Archive();
			platform.Lose(TestPlatform.SigningKey, TestPlatform.StorageKey);
			SettingsManager.SetValue(SettingsManager.TypeCode.APP_USEIDENITYKEY, "true");
			try
			{
				archiver.Restore();
			}
			finally
			{
				// Runs in finally so the identity-key setting is removed even if Restore throws
				// and can't affect other tests.
				Registry.CurrentUser.DeleteSubKeyTree("Software\\BelnoDex Corp", false);
			}

			Assert.NotNull(platform.FindKey(TestPlatform.SigningKey));
			Assert.Contains("Restored 2 keys", platform.Status);
		}
	}
}
