using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Globalization;
using System.Threading;
using System.Resources;

using Wave.Platform;
using Wave.Utilities;
using Wave.Configuration;

namespace Wave.KTM
{
	/// <summary>
	/// Settings are read through a combined manager where machine policy outranks user values and
	/// are written at user scope only, so a policy value always wins over anything SetValue stores.
	/// </summary>
	public class SettingsManager {
		
		/// <summary>
		/// Class for handling run-time settings
		/// This class will load in the hash of settings from Setting.cs.
		/// In addition, typecode-based properties provide the ability to 
		/// retrieve the settings values.
		/// </summary>

		public enum ServerType : int
		{
			Local,
			Remote,
			Both
		};

		/// <summary>
		/// LookupKey gives each code its stored key name, and a code it does not list maps to a
		/// null key. Renaming a key string orphans values already stored under the old name.
		/// </summary>
		public enum TypeCode : int 
		{
			/// <summary>
			/// thumbprint of certificate used to archive the key
			/// </summary>
			SERVICE_CERTTHUMB,

			/// <summary>
			/// indexable path to the above cert. (uneeded so far)
			/// </summary>
			SERVICE_CERTPATH,

			/// <summary>
			/// dns name of the service for SSL -- the certificate used for ssl must have this dns name.
			/// </summary>
			SERVICE_COMMONNAME,
			
			/// <summary>
			/// uri of the service
			/// </summary>
			SERVICE_URI,
			
			/// <summary>
			/// uri of the file system service 
			/// </summary>
			SERVICE_KEY_URI,
			
			/// <summary>
			/// public key of service for signing service requests (trusted platform associations)
			/// </summary>
			SERVICE_PUBKEY,
			
			/// <summary>
			/// indexable path to ssl client certificate (unneeded so far?)
			/// </summary>
			CLIENT_CERTPATH,
			
			/// <summary>
			/// certificate issuer for ssl client authentication
			/// </summary>
			CLIENT_CERTISSUER,
				
			/// <summary>
			/// tpm identity key certifier for platform associations
			/// </summary>
			CLIENT_AIKISSUER,
			
			/// <summary>
			/// thumbprint of ssl client certificate for ssl client authentication
			/// </summary>
			CLIENT_CERTTHUMB,
			
			/// <summary>
			/// backup archive locaiton
			/// </summary>
			APP_BACKUPROOT,	

			/// <summary>
			/// flag to autobackup keys after migration packages
			/// </summary>
			APP_AUTOBACKUP,				
			
			/// <summary>
			/// flag to restrict misc. portions of KTM from offering non-tpm backup alternatives.
			/// </summary>
			APP_USEIDENITYKEY,			
			
			/// <summary>
			/// string enum that indicates whether/how to use the service
			/// </summary>
			APP_SERVERTYPE,				
			
			/// <summary>
			/// flag that indicates whether to include the restoration key in the migration package
			/// </summary>
			APP_SEPERATE_RESTORATION_KEY,
			
			USER_LICENSE_ACCEPTED,
			APP_SHOW_MIGRATABLE_ONLY,
			APP_SCHEDULEDBACKUP_WEEKLYSETTINGS,
			APP_SCHEDULEDBACKUP_DAYS_AS_BITVECTOR,
			APP_SCHEDULEDBACKUP_TIME,
			APP_SCHEDULEDBACKUP_TYPE,
			APP_BACKUP_ON_LAUNCH,
			APP_LICENSE_KEY,
			APP_MIN_PASSWORDLENGTH,
			APP_EULA_TYPE
		};

		/// <summary>
		/// Items that end users are allowed to manipulate
		/// </summary>
		public static TypeCode[] UserSettings = 
			new TypeCode[] 
			{TypeCode.SERVICE_CERTTHUMB,
			 TypeCode.SERVICE_COMMONNAME,
			 TypeCode.SERVICE_URI,
			 TypeCode.SERVICE_PUBKEY,
			 TypeCode.CLIENT_CERTTHUMB,
			 TypeCode.APP_AUTOBACKUP,
			 TypeCode.APP_USEIDENITYKEY,
			 TypeCode.USER_LICENSE_ACCEPTED};


		/// <summary>
		/// Returns whether an item is in the above array
		/// </summary>
		public static bool IsUserSetting(TypeCode code)
		{
			// Linear scan over the eight user-editable codes; a code absent from UserSettings is
			// treated as not user-editable.
			foreach(TypeCode userCode in UserSettings)
			{
				if (code == userCode)
				{
					return true;
				}
			}

			return false;
		}

		private System.Collections.Hashtable hash;

		private ResourceManager LocRM;

		private void AddBooleanToHash(System.Collections.Hashtable h, TypeCode t, 
			string s, bool includeOverriddenFlag) 
		{
			Boolean b;
			BooleanSetting curr;
			bool overridden;

			// overridden comes back true only when a non-null value came from a source other than the
			// user's own settings. A missing value falls back to the default, which is not marked
			// as overridden.
			b = (bool) GetValue(t, System.TypeCode.Boolean, out overridden); //Sets b to the value of the key.

			if (includeOverriddenFlag) 
			{
				// Passing the overridden flag lets the display mark the setting as locked by
				// policy.
				curr = new BooleanSetting(t, b, s, overridden);
			} 
			else 
			{
				curr = new BooleanSetting(t, b, s);
			}
			
			// Hashtable.Add throws on a duplicate key, so each code may be added only once.
			h.Add(t, curr);
		}
		

		public SettingsManager() 
		{
			// The UI culture is reset from the current culture before the resource manager is
			// built, so descriptions load in the user's regional language.
			Thread.CurrentThread.CurrentUICulture = new CultureInfo(CultureInfo.CurrentCulture.Name);
			LocRM = new ResourceManager("Wave.KTM.Resource1",
				Assembly.GetAssembly(GetType()));

			// create to hash table with localized strings for Description fields			
			hash = new System.Collections.Hashtable();

			hash.Add(TypeCode.SERVICE_COMMONNAME,
				new Setting
				(TypeCode.SERVICE_COMMONNAME,
				GetValue(TypeCode.SERVICE_COMMONNAME, System.TypeCode.String),
				LocRM.GetString("resstrServerComName")));

			// The service locations are only listed when policy leaves them changeable. Callers of
			// GetConfigurableSettings must cope with these keys being absent.
			if (IsMutable(TypeCode.SERVICE_URI)) 
			{
				hash.Add(TypeCode.SERVICE_URI, new Setting
					(TypeCode.SERVICE_URI,
					GetValue(TypeCode.SERVICE_URI, System.TypeCode.String),
					LocRM.GetString("resstrServiceLocation")));
			}
			if (IsMutable(TypeCode.SERVICE_KEY_URI))
			{
				hash.Add(TypeCode.SERVICE_KEY_URI, new Setting
					(TypeCode.SERVICE_KEY_URI,
					GetValue(TypeCode.SERVICE_KEY_URI, System.TypeCode.String),
					LocRM.GetString("resstrResKeyLocation")));
			}
			// display the checkboxes in the Main and Backup panel using the added hashtable.

			hash.Add(TypeCode.APP_SHOW_MIGRATABLE_ONLY,
				new Setting
				(TypeCode.APP_SHOW_MIGRATABLE_ONLY,
				GetValue(TypeCode.APP_SHOW_MIGRATABLE_ONLY, System.TypeCode.String),
				LocRM.GetString("resstrShowMigKeysOnly")));


			AddBooleanToHash(hash, TypeCode.APP_AUTOBACKUP,
				LocRM.GetString("resstrEnAutoBackupMigKeys"), true);


			AddBooleanToHash(hash, TypeCode.APP_SEPERATE_RESTORATION_KEY,
				LocRM.GetString("resstrSepResKey"), true);


			// The schedule settings are read as strings. Missing values fall back to "N", "12:00
			// AM" and "0" from GetDefaultValue.
			hash.Add(TypeCode.APP_SCHEDULEDBACKUP_TYPE,
				new Setting
				(TypeCode.APP_SCHEDULEDBACKUP_TYPE,
				GetValue(TypeCode.APP_SCHEDULEDBACKUP_TYPE, System.TypeCode.String),
				LocRM.GetString("resstrTypeScheduledBackup")));


			hash.Add(TypeCode.APP_SCHEDULEDBACKUP_TIME,
				new Setting
				(TypeCode.APP_SCHEDULEDBACKUP_TIME,
				GetValue(TypeCode.APP_SCHEDULEDBACKUP_TIME, System.TypeCode.String),
				LocRM.GetString("resstrTimeScheduledBackup")));


			hash.Add(TypeCode.APP_SCHEDULEDBACKUP_WEEKLYSETTINGS,
				new Setting
				(TypeCode.APP_SCHEDULEDBACKUP_WEEKLYSETTINGS,
				GetValue(TypeCode.APP_SCHEDULEDBACKUP_WEEKLYSETTINGS, System.TypeCode.String),
				LocRM.GetString("resstrScheduledBackupWeek")));	

			
			hash.Add(TypeCode.APP_SCHEDULEDBACKUP_DAYS_AS_BITVECTOR,
				new Setting
				(TypeCode.APP_SCHEDULEDBACKUP_DAYS_AS_BITVECTOR, 
				GetValue(TypeCode.APP_SCHEDULEDBACKUP_DAYS_AS_BITVECTOR, System.TypeCode.String),
				LocRM.GetString("resstrScheduledBackupWeekBit")));

		}
		/// <summary>
		/// This returns the live table, so changes a caller makes show up for every later caller.
		/// </summary>
		public System.Collections.Hashtable GetConfigurableSettings() 
		{			
			return hash;
		}

		/// <summary>
		/// Returns the server type
		/// </summary>
		public static ServerType GetServerType() 
		{
			ISettingsManager sManager = new ComboSettingsManager(
				"BelnoDex Corp","Key Transfer Manager",
				"KeyTransferManager", PolicyManager.Scope.MachineOverUser);
            
			// APP_SERVERTYPE is read directly, without falling back to GetDefaultValue.
			object result = sManager.GetValue(
				LookupKey(TypeCode.APP_SERVERTYPE), System.TypeCode.String);
			
			string mode = result as string;
			try 
			{
				// A null mode makes ToUpper throw, which the catch below turns into Local. Any
				// unrecognised text is also treated as Local.
				switch (mode.ToUpper())
				{
					case "LOCAL" :
						return ServerType.Local;
					case "REMOTE":
						return ServerType.Remote;
					case "BOTH" :
						return ServerType.Both;
					default:
						return ServerType.Local;
				}
			} 
			catch
			{}
			
			return ServerType.Local;
		}

		private static string LookupKey(TypeCode type) 
		{
			// Any code without a case here returns null.
			string key = null;
			switch(type) {
				
				case TypeCode.APP_LICENSE_KEY :
					key = "App.LicenseKey";
					break;

				case TypeCode.SERVICE_CERTTHUMB :
					key = "Server.CertThumb";
					break;
				
				case TypeCode.SERVICE_CERTPATH :
					key = "Server.CertPath";
					break;
				
				case TypeCode.SERVICE_COMMONNAME :
					key = "Server.CommonName";
					break;
				
				case TypeCode.SERVICE_URI :
					key = "Server.URL";
					break;
				
				case TypeCode.SERVICE_KEY_URI :
					key = "Server.RestorationKeyPath";
					break;
				
				case TypeCode.SERVICE_PUBKEY :
					key = "Server.PublicKey";
					break;
				
				case TypeCode.CLIENT_CERTPATH :
					key = "Client.CertPath";
					break;
				
				case TypeCode.CLIENT_CERTISSUER :
					key = "Client.CertIssuer";
					break;
				
				case TypeCode.CLIENT_CERTTHUMB :
					key = "Client.CertThumb";
					break;
				
				case TypeCode.CLIENT_AIKISSUER :
					key = "Client.AikIssuer";
					break;
				
				case TypeCode.APP_BACKUPROOT :
					key = "App.BackupRoot";
					break;

				case TypeCode.APP_AUTOBACKUP :
					key = "App.AutoBackup";
					break;
								

				case TypeCode.APP_BACKUP_ON_LAUNCH :
					key = "App.BackupOnLaunch";
					break;

				case TypeCode.APP_SCHEDULEDBACKUP_TYPE :
					key = "App.ScheduledBackup_Type";
					break;
				
				case TypeCode.APP_SCHEDULEDBACKUP_TIME :
					key = "App.ScheduledBackup_Time";
					break;
				
				case TypeCode.APP_SCHEDULEDBACKUP_WEEKLYSETTINGS :
					key = "App.ScheduledBackup_WeeklySettings";
					break;
				
				case TypeCode.APP_SCHEDULEDBACKUP_DAYS_AS_BITVECTOR :
					key = "App.ScheduledBackup_Days_As_BitVector";
					break;

				case TypeCode.APP_USEIDENITYKEY :
					key = "App.UseIdentityKey";
					break;
				
				case TypeCode.APP_SERVERTYPE :
					key = "App.ServerType";
					break;
				
				case TypeCode.APP_SEPERATE_RESTORATION_KEY :
					key = "App.SeperateRestorationKeyFromArchive";
					break;

				case TypeCode.APP_SHOW_MIGRATABLE_ONLY :
					key = "ShowOnlyMigratableCheckBox.Checked";
					break;

				case TypeCode.USER_LICENSE_ACCEPTED :
					key = "User.LicenseAccepted";
					break;

				case TypeCode.APP_MIN_PASSWORDLENGTH :
					key = "App.MinPasswordLength";
					break;

				case TypeCode.APP_EULA_TYPE:
					key = "App.EULAType";
					break;
			}	
			return key;
		}

		/// <summary>
		/// Gets the value of a setting and tells you whether it was
		/// overridden by policy (otherwise uses the default).
		/// </summary>
		public static object GetValue(TypeCode type, System.TypeCode code, out bool isOverridden) 
		{
			Wave.Configuration.Type settingType;
			ComboSettingsManager sManager = new ComboSettingsManager(
				"BelnoDex Corp","Key Transfer Manager",
				"KeyTransferManager", PolicyManager.Scope.MachineOverUser);
			string key = LookupKey(type);
			object result = null;
			
			isOverridden = false;
			try 
			{
				// Any exception from the store is handled like a missing value, so callers can't
				// tell a read failure from an unset key.
				result = sManager.GetValue(key, code, out settingType);
				if (result == null) 
				{
					result = GetDefaultValue(type);
				} 
				else if (settingType != Wave.Configuration.Type.User) 
				{
					isOverridden = true;
				}
			} 
			catch 
			{
				// Codes with no default return null here. Casting a null result to bool, as
				// AddBooleanToHash does, would throw.
				result = GetDefaultValue(type);
			}
			return result;
		}
		/// <summary>
		/// Gets the value of a policy overridable setting from the current selected
		/// Policy Manager.
		/// </summary>                                  
		public static object GetValue(TypeCode type, System.TypeCode code) 
		{
			Boolean isOver;
			return GetValue(type, code, out isOver);
		}

		/// <summary>
		/// Default values are used when nothing is in the current settings manager.
		/// </summary>
		public static object GetDefaultValue(TypeCode code) 
		{
			object result = null;
			switch(code) 
			{
				case TypeCode.APP_SERVERTYPE :
					result = "Local";
					break;
				
				case TypeCode.USER_LICENSE_ACCEPTED :
					result = "no";
					break;

				case TypeCode.APP_SCHEDULEDBACKUP_TYPE :          
					result = "N";
					break;
				
				case TypeCode.APP_SCHEDULEDBACKUP_DAYS_AS_BITVECTOR :
					result = "0";
					break;

				case TypeCode.APP_SCHEDULEDBACKUP_TIME :
					result = "12:00 AM";
					break;

				case TypeCode.APP_SEPERATE_RESTORATION_KEY :
					// These two defaults are booleans while the others are strings, so they match
					// the Boolean reads in the constructor.
					result = true;
					break;
			
				case TypeCode.APP_AUTOBACKUP :
					result = true;
					break;
			
			}
			return result;
		}

		/// <summary>
		/// Returns whether a given setting can be changed.
		/// </summary>
		public static bool IsMutable(TypeCode type) 
		{
			ISettingsManager sManager = new ComboSettingsManager(
				"BelnoDex Corp","Key Transfer Manager",
				"KeyTransferManager", PolicyManager.Scope.MachineOverUser);
			string key = LookupKey(type);
			// Mutability is always checked as a String type, whatever the setting's real type is.
			return sManager.IsMutable(key, System.TypeCode.String);
		}

		/// <summary>
		/// Sets a given setting to a specified value
		/// </summary>		   
		public static void SetValue(TypeCode type, string n) 
		{
			// Writes go to user scope only, so a value stored here has no effect while policy
			// overrides the same key.
			ISettingsManager sManager = new ComboSettingsManager(
				"BelnoDex Corp","Key Transfer Manager",
				"KeyTransferManager", PolicyManager.Scope.UserOnly);
			string key = LookupKey(type);
			sManager.SetValue(key, System.TypeCode.String, n);
		}


		private static System.Security.Cryptography.X509Certificates.X509Certificate GetSSLCertificate(string thumb,string store) 
		{
			CAPICOM.StoreClass st = new CAPICOM.StoreClass();
			st.Open(CAPICOM.CAPICOM_STORE_LOCATION.CAPICOM_LOCAL_MACHINE_STORE, 
				store, 
				CAPICOM.CAPICOM_STORE_OPEN_MODE.CAPICOM_STORE_OPEN_READ_ONLY);

			CAPICOM.Certificates certs;
			certs = st.Certificates;
			// The lookup matches the SHA-1 thumbprint in the local machine store, opened
			// read-only.
			certs = certs.Find(CAPICOM.CAPICOM_CERTIFICATE_FIND_TYPE.CAPICOM_CERTIFICATE_FIND_SHA1_HASH ,
				thumb, false);
			if (certs.Count == 0) 
			{
				System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();   
				Thread.CurrentThread.CurrentUICulture = new CultureInfo(System.Globalization.CultureInfo.CurrentCulture.Name);
				ResourceManager LocRM = new ResourceManager("Wave.KTM.Resource1",
					assembly); 
				throw(new Exception(LocRM.GetString("resstrCantFindClientSSLCert")));
			}

			CAPICOM.Certificate certificate;
			// CAPICOM collections are 1-based, so index 1 is the first match.
			certificate = certs[1] as CAPICOM.Certificate;
			return new X509Certificate(Convert.FromBase64String(certificate.Export 
				(CAPICOM.CAPICOM_ENCODING_TYPE.CAPICOM_ENCODE_BASE64)));
		}

		public static X509Certificate GetSSLCertificate() 
		{
			System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
			Thread.CurrentThread.CurrentUICulture = new CultureInfo(System.Globalization.CultureInfo.CurrentCulture.Name);
			ResourceManager LocRM = new ResourceManager("Wave.KTM.Resource1",
				assembly);

			AppSettingsManager am = AppSettingsManager.GetManager();
			string thumb = am.GetValue("Client.CertThumb");
			string issuer = am.GetValue("Client.CertIssuer");
			string certStore = am.GetValue("Client.CertStore");

			// An empty or missing store name means the "My" (Personal) store.
			if (certStore == null || certStore.Length==0)
			{
				certStore = "My";
			}
			// A saved thumbprint takes priority. If that certificate is no longer in the store, an
			// exception is thrown and the search below is not tried.
			if (thumb!=String.Empty && thumb!=null)
			{
				return (GetSSLCertificate(thumb, certStore));
			}

			CAPICOM.StoreClass st = new CAPICOM.StoreClass();
			st.Open(CAPICOM.CAPICOM_STORE_LOCATION.CAPICOM_LOCAL_MACHINE_STORE, 
				certStore, 
				CAPICOM.CAPICOM_STORE_OPEN_MODE.CAPICOM_STORE_OPEN_READ_ONLY);

			CAPICOM.Certificates certs;
			

			certs = st.Certificates;

			// Without an issuer filter every certificate in the store is a candidate, which often
			// leads to the selection dialog.
			if (issuer != String.Empty && issuer != null) 
			{
				certs = certs.Find(
					CAPICOM.CAPICOM_CERTIFICATE_FIND_TYPE.CAPICOM_CERTIFICATE_FIND_ISSUER_NAME, 
					issuer, false);
			} 
		
			if (certs.Count > 1) 
			{
				// Only the first certificate the user picks is used. Its thumbprint is saved so
				// later calls skip the dialog.
				CAPICOM.Certificates selected = 
					certs.Select(LocRM.GetString("resstrSSLCertSelection"), 
					LocRM.GetString("resstrSelectCertToConnectToKTM"), false);
				foreach(CAPICOM.Certificate cert in selected) 
				{
					string thumbprint = cert.Thumbprint;
					am.AddValue("Client.CertThumb", thumbprint);
					am.Save();
					return new X509Certificate(
						Convert.FromBase64String(cert.Export(
						CAPICOM.CAPICOM_ENCODING_TYPE.CAPICOM_ENCODE_BASE64)));
				}
				// Reached when the dialog returns no selection.
				throw(new Exception(LocRM.GetString("resstrNoCertSelected")));
			}
			else if (certs.Count == 1) 
			{
				CAPICOM.Certificate cert = certs[1] as CAPICOM.Certificate;
				string thumbprint = cert.Thumbprint;
				// A single match is saved as the remembered client certificate without asking the
				// user.
				am.AddValue("Client.CertThumb", thumbprint);
				am.Save();
				return new X509Certificate(
					Convert.FromBase64String(cert.Export(
					CAPICOM.CAPICOM_ENCODING_TYPE.CAPICOM_ENCODE_BASE64)));
			}
			else 
			{
				throw(new Exception(LocRM.GetString("resstrCantFindClientSSLCert")));
			}
		}
	}
}
