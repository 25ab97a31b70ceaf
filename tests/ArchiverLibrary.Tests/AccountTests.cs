/*
 * Tests of how accounts are saved, reloaded and registered, each run on a fresh TestPlatform that
 * Dispose releases. The first test saves an AccountCollection holding local and remote accounts,
 * both fully set and left empty, and reads it back through AccountCollectionCreator to check every
 * field, the default and the display texts. The second checks which elements building accounts
 * leaves in the platform store.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Wave.KTM;
using Xunit;

namespace ArchiverLibrary.Tests
{
	public class AccountTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so every test gets its own TestPlatform.
		/// </summary>
		private TestPlatform platform = new TestPlatform();

		public void Dispose()
		{
			platform.Dispose();
		}

		[Fact]
		public void AccountsAreSavedAndLoadedWithTheRemotePasswordEncrypted()
		{
			AccountCollection accounts = new AccountCollection();
			accounts.Add(new LocalAccount(new Uri(Path.Combine(platform.Dir, "a.xml")), new Uri(Path.Combine(platform.Dir, "a.key")), "PUBKEY"));
			accounts.Add(new DomainCredentialsRemoteAccount(new Uri("http://127.0.0.1:9/ktm/"), TestPlatform.OtherCert, "user", "domain", "secret"));
			// The parameterless accounts cover the empty case: the reloaded third has no Location
			// and the reloaded fourth falls back to CredentialCache.DefaultCredentials.
			accounts.Add(new LocalAccount());
			accounts.Add(new DomainCredentialsRemoteAccount(new Uri("http://127.0.0.1:9/ktm/"), TestPlatform.OtherCert));
			accounts.Default = accounts[1];

			accounts.Serialize();
			// Loaded through AccountCollectionCreator rather than reusing the collection above, so
			// every assertion below reads what was written to accounts.xml.
			AccountCollection loaded = AccountCollectionCreator.Create();

			// The password must not show up in the saved text, yet reads back as "secret" below,
			// so it is stored in a changed form and turned back on load.
			Assert.DoesNotContain("secret", File.ReadAllText(Path.Combine(TestPlatform.AppData, "accounts.xml")));
			Assert.Equal(4, loaded.Count);
			Assert.Null(loaded[2].Location);
			Assert.Same(CredentialCache.DefaultCredentials, ((DomainCredentialsRemoteAccount)loaded[3]).Credentials);
			LocalAccount local = (LocalAccount)loaded[0];
			Assert.Equal(accounts[0].Location, local.Location);
			Assert.Equal(Path.Combine(platform.Dir, "a.key"), local.KeyLocation.LocalPath);
			Assert.Equal("PUBKEY", local.PubKey);
			DomainCredentialsRemoteAccount remote = (DomainCredentialsRemoteAccount)loaded.Default;
			Assert.Same(loaded[1], remote);
			Assert.Equal("secret", remote.password);
			Assert.Equal("domain", remote.domain);
			Assert.Equal("Key archive server", remote.Type);
			Assert.Equal("user", remote.Description["Domain user"]);
			Assert.Equal("Local archive", local.Type);
			Assert.Equal(local.KeyLocation.ToString(), local.Description["Restoration key file"]);
		}

		[Fact]
		public void SettingAPublicKeyRegistersOneMigrationKeyForIt()
		{
			Uri archive = new Uri(Path.Combine(platform.Dir, "a.xml"));
			// The same archive and public key given twice, plus one remote account, leave only two
			// elements, so a repeated pair is registered once.
			new LocalAccount(archive, "PUBKEY");
			new LocalAccount(archive, "PUBKEY");
			DomainCredentialsRemoteAccount remote = new DomainCredentialsRemoteAccount(new Uri("http://127.0.0.1:9/ktm/"), TestPlatform.OtherCert);

			var tickets = platform.Store.Elements("ticket").ToArray();
			Assert.Equal(2, tickets.Length);
			Assert.Equal("PUBKEY", (string)tickets[0].Attribute("publicKey"));
			Assert.Equal(archive.ToString(), (string)tickets[0].Attribute("url"));
			// A remote account's PubKey is the Base64 of its certificate's public key.
			Assert.Equal(Convert.ToBase64String(TestPlatform.OtherCert.GetPublicKey()), remote.PubKey);
			Assert.Equal("http://127.0.0.1:9/ktm/", (string)tickets[1].Attribute("url"));
		}
	}
}
