/*
 * Tests of SettingsManager values drawn from user and machine policy registry keys, of choosing a
 * client certificate through AppSettingsManager, and of the texts Error gives for COM errors. The
 * constructor calls Dispose, so each test starts with no user or policy values and an empty
 * KtmTests machine store, and Dispose clears them again afterwards. Policy values are written
 * under Software\Policies in the local machine hive and are expected to outrank the user's own.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using Wave.Configuration;
using Wave.KTM;
using Xunit;

namespace ArchiverLibrary.Tests
{
	/// <summary>
	/// Settings in the registry (machine policy and the user's values), the client SSL certificate
	/// from a machine certificate store, and the COM error texts.
	/// </summary>
	public class SettingsTests : IDisposable
	{
		/// <summary>
		/// Registry path of the product's settings, placed under Software\Policies in the local
		/// machine hive for policy values.
		/// </summary>
		private const string Product = "BelnoDex Corp\\Key Transfer Manager\\KeyTransferManager";
		private const string CertStore = "KtmTests";

		public SettingsTests()
		{
			// Clearing up front means a test starts clean even if values or certificates were left
			// in place before it.
			Dispose();
		}

		public void Dispose()
		{
			Registry.CurrentUser.DeleteSubKeyTree("Software\\BelnoDex Corp", false);
			Registry.LocalMachine.DeleteSubKeyTree("Software\\Policies\\BelnoDex Corp", false);
			X509Store store = new X509Store(CertStore, StoreLocation.LocalMachine);
			store.Open(OpenFlags.ReadWrite);
			// The certificates are copied into a new collection before removal rather than
			// removing from the live store view.
			store.RemoveRange(new X509Certificate2Collection(store.Certificates));
			store.Close();
		}

		/// <summary>
		/// CreateSubKey opens the key or creates it, so a policy can be set whether or not the key
		/// exists yet.
		/// </summary>
		private static void SetPolicy(string key, object value)
		{
			using (RegistryKey k = Registry.LocalMachine.CreateSubKey("Software\\Policies\\" + Product))
			{
				k.SetValue(key, value);
			}
		}

		[Fact]
		public void PolicyOutranksTheUsersValueAndCannotBeChanged()
		{
			SettingsManager.SetValue(SettingsManager.TypeCode.APP_AUTOBACKUP, "true");
			SettingsManager.SetValue(SettingsManager.TypeCode.SERVICE_URI, "https://user.example/");
			// A policy of 0 overrides the user's "true": GetValue gives false, reports it as
			// overridden and marks the setting immutable, while the unpoliced SERVICE_URI keeps
			// the user's value.
			SetPolicy("App.AutoBackup", 0);
			bool overridden;

			Assert.False((bool)SettingsManager.GetValue(SettingsManager.TypeCode.APP_AUTOBACKUP, TypeCode.Boolean, out overridden));
			Assert.True(overridden);
			Assert.False(SettingsManager.IsMutable(SettingsManager.TypeCode.APP_AUTOBACKUP));
			Assert.Equal("https://user.example/", SettingsManager.GetValue(SettingsManager.TypeCode.SERVICE_URI, TypeCode.String, out overridden));
			Assert.False(overridden);
			Assert.True(SettingsManager.IsMutable(SettingsManager.TypeCode.SERVICE_URI));

			// Once Server.URL is set by policy, SERVICE_URI drops out of the configurable
			// settings.
			SetPolicy("Server.URL", "https://policy.example/");
			Hashtable settings = new SettingsManager().GetConfigurableSettings();
			BooleanSetting autoBackup = (BooleanSetting)settings[SettingsManager.TypeCode.APP_AUTOBACKUP];
			Assert.False((bool)autoBackup.Value);
			Assert.True(autoBackup.IsOverridden);
			Assert.False(settings.ContainsKey(SettingsManager.TypeCode.SERVICE_URI));
			Assert.Equal("Enable automatic backup of migratable keys", autoBackup.Description);
		}

		[Fact]
		public void MissingValuesFallBackToTheirDefaults()
		{
			bool overridden;
			// With nothing stored each setting gives its default; APP_USEIDENITYKEY has none and
			// gives null.
			Assert.Equal("12:00 AM", SettingsManager.GetValue(SettingsManager.TypeCode.APP_SCHEDULEDBACKUP_TIME, TypeCode.String));
			Assert.True((bool)SettingsManager.GetValue(SettingsManager.TypeCode.APP_SEPERATE_RESTORATION_KEY, TypeCode.Boolean, out overridden));
			Assert.False(overridden);
			Assert.Null(SettingsManager.GetValue(SettingsManager.TypeCode.APP_USEIDENITYKEY, TypeCode.Boolean));
			Assert.Equal(SettingsManager.ServerType.Local, SettingsManager.GetServerType());

			// The stored text "remote" maps to ServerType.Remote.
			SettingsManager.SetValue(SettingsManager.TypeCode.APP_SERVERTYPE, "remote");
			Assert.Equal(SettingsManager.ServerType.Remote, SettingsManager.GetServerType());
			Assert.True(SettingsManager.IsUserSetting(SettingsManager.TypeCode.APP_USEIDENITYKEY));
			Assert.False(SettingsManager.IsUserSetting(SettingsManager.TypeCode.APP_SERVERTYPE));
		}

		[Fact]
		public void ClientCertificateIsChosenByIssuerAndRemembered()
		{
			X509Store store = new X509Store(CertStore, StoreLocation.LocalMachine);
			store.Open(OpenFlags.ReadWrite);
			store.Add(TestPlatform.UserCert);
			store.Add(TestPlatform.OtherCert);
			AppSettingsManager settings = AppSettingsManager.GetManager();
			settings.AddValue("Client.CertStore", CertStore);
			// An issuer matching neither certificate in the store makes GetSSLCertificate throw.
			settings.AddValue("Client.CertIssuer", "Nobody");
			settings.Save();
			Assert.Throws<Exception>(() => SettingsManager.GetSSLCertificate());

			// With the user certificate's issuer named, that certificate is chosen and its
			// thumbprint saved as Client.CertThumb.
			settings.AddValue("Client.CertIssuer", "ArbiTrust");
			settings.Save();
			Assert.Equal(TestPlatform.UserCert.Thumbprint, new X509Certificate2(SettingsManager.GetSSLCertificate()).Thumbprint);
			Assert.Equal(TestPlatform.UserCert.Thumbprint, settings.GetValue("Client.CertThumb"));

			// A second certificate from that issuer would mean a choice; the remembered one is taken.
			store.Add(TestPlatform.CaCert);
			Assert.Equal(TestPlatform.UserCert.Thumbprint, new X509Certificate2(SettingsManager.GetSSLCertificate()).Thumbprint);
			// With the remembered certificate gone the call throws instead of falling back to
			// another certificate in the store.
			store.Remove(TestPlatform.UserCert);
			Assert.Throws<Exception>(() => SettingsManager.GetSSLCertificate());
			store.Close();
		}

		[Fact]
		public void ErrorGivesTheTextOfAListedCodeAndTheGenericTextOtherwise()
		{
			// A code listed by Error gives its own text; an unlisted code such as -5 gives the
			// generic text.
			Assert.Equal("Invalid migration package ID.", new Error(new COMException("x", -2147220982)).ToString());
			Assert.Equal("An unknown error occurred.", new Error(new COMException("x", -5)).ToString());
		}
	}
}
