/*
 * Builds a separate platform store file for each test under one application data folder shared by
 * the whole run, and points process-wide environment variables at both. The static constructor
 * runs once: it wipes the shared folder, recreates the vendor subfolder and sets XDG_CONFIG_HOME.
 * Each instance makes its own folder, deletes the shared status file, sets KTM_TPM_STORE to its
 * store and writes six key elements. Helpers reload the store, change or remove keys and save it
 * back. Because these variables and the status file are shared, the assembly attribute turns off
 * parallel test runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ArchiverLibrary.Tests
{
	/// <summary>
	/// A platform store file of its own for each test, with two keys to archive and three that are
	/// never archived, under an application data folder shared by the test run.
	/// </summary>
	public class TestPlatform : IDisposable
	{
		/// <summary>
		/// Tests refer to these three keys by uuid; the other three keys in the store use literal
		/// uuids in the constructor.
		/// </summary>
		public const string SigningKey = "1a2b3c4d-0000-0000-0000-00000000000a";
		public const string StorageKey = "1a2b3c4d-0000-0000-0000-00000000000b";
		public const string IdentityKey = "1a2b3c4d-0000-0000-0000-00000000000c";
		/// <summary>
		/// Shared by every instance, unlike Dir, and placed beside the test binaries.
		/// </summary>
		public static readonly string AppData = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appdata");
		// Made with openssl: a CA "ArbiTrust Enterprise CA", a user certificate it issued, and a
		// self-signed "Other Server" certificate.
		public static readonly X509Certificate2 CaCert = Cert("MIICIjCCAYugAwIBAgIUI1ECs8Xz0lu10Uq/ET5JVuyHlNQwDQYJKoZIhvcNAQELBQAwIjEgMB4GA1UEAwwXQXJiaVRydXN0IEVudGVycHJpc2UgQ0EwIBcNMjYxMjE0MTIxNDQyWhgPMjEyNjExMjAxMjE0NDJaMCIxIDAeBgNVBAMMF0FyYmlUcnVzdCBFbnRlcnByaXNlIENBMIGfMA0GCSqGSIb3DQEBAQUAA4GNADCBiQKBgQDJ484aVMpzF7anaHGfeVtciLHxt/1NRoMshJluhoiI51FljpNCOxpXXCWig3n7Gy55uE4p/cgZVx2EfjRKY5e6Rt+b7OJcWeZ3x2QF/nmdvhcCml/PzqnMxGXRovF/RtoFW1Kk1KkrQzo5/5bo/phxdqOAtmqTmGF+PMcCvDISSQIDAQABo1MwUTAdBgNVHQ4EFgQUkYkL1ofijkDB4FL45vinZqtp8KQwHwYDVR0jBBgwFoAUkYkL1ofijkDB4FL45vinZqtp8KQwDwYDVR0TAQH/BAUwAwEB/zANBgkqhkiG9w0BAQsFAAOBgQCBJmlc6seiNRwVGY9KHiQfwcah5S7m2nBjQZO21UqKaRdEcAqBUJo3tcPINKdVWhF7GWyWdjNpb5aPWHgq5XPYYW+6vJfA3d+HDD68f4MF5kCDUBBiBWRRhPHR8HivdtvcJ+YNc0mwHQ/0kzWQ/04gyhARVJR9wzNmZny2pTDR6w==");
		public static readonly X509Certificate2 UserCert = Cert("MIIBujCCASMCFHLsTOmmblJ4dRlZFgmaX+tySjFGMA0GCSqGSIb3DQEBCwUAMCIxIDAeBgNVBAMMF0FyYmlUcnVzdCBFbnRlcnByaXNlIENBMCAXDTI2MTIxNDEyMTQ0MloYDzIxMjYxMTIwMTIxNDQyWjAUMRIwEAYDVQQDDAlUZXN0IFVzZXIwgZ8wDQYJKoZIhvcNAQEBBQADgY0AMIGJAoGBAMzTDKxjW25aT5MU7x0I9bJi7rdYnyyiBn+37VZp6lx5oDMbgg3SN7u3vXYfwkWtaCbbXiuaiXm+aEidI7vJVhF6iMBG8ZsD3VstbdFtz8sW9bsfBQIJCPc9hwpBwriZ5oZp7D0KeBGQhFI6p8nByxrxVThtLo/RMMwJRkIEy06RAgMBAAEwDQYJKoZIhvcNAQELBQADgYEAkf1ModWQsZbmf/Z4eknpjYEzaY+zwxW+VHJcnDuIskQQOscnZZuAiv5yhHeopTJs9bJgAILqmkaLJLqNXpT39/lFgKyt1Augvni/c/iTdX3xMopnjvhvNxTYVRn36OSjXpFjP06dmijVUm2H4FLDntym6C6fxDa5EyX6MtJ20XY=");
		public static readonly X509Certificate2 OtherCert = Cert("MIICDDCCAXWgAwIBAgIUDYs9eqYvQvGGmH0TR9RoPLPBxKkwDQYJKoZIhvcNAQELBQAwFzEVMBMGA1UEAwwMT3RoZXIgU2VydmVyMCAXDTI2MTIxNDEyMTQ0MloYDzIxMjYxMTIwMTIxNDQyWjAXMRUwEwYDVQQDDAxPdGhlciBTZXJ2ZXIwgZ8wDQYJKoZIhvcNAQEBBQADgY0AMIGJAoGBAMUPVQLXw+NxfiTEvIuLGEUz7MWeft/53aQn9QD8TIz8GTPLfziqHMlT6KvZQEmj1foI5E5yWpSQhPrBwwVWMEd6MwY3248ZhyqwTwvfSFSPUIdqwUmP3r+IEyUlAkoiX/Rta5qLWTO6NnfHViUdK7PO5++Aj4Z8jmfk9+Zv0jDvAgMBAAGjUzBRMB0GA1UdDgQWBBSeUwxdMndwmtp3tSAuuYoGWpkd1jAfBgNVHSMEGDAWgBSeUwxdMndwmtp3tSAuuYoGWpkd1jAPBgNVHRMBAf8EBTADAQH/MA0GCSqGSIb3DQEBCwUAA4GBADwXLYD7LBb76dUR9GRQCQj7Y/hdiAjmWaCfXSN850g1antn7CPWw5E331n626snK7hTiFT23RjNjcFwhuJiqrhm0plbp0V+Vv+GQczf5Z2vWvu57ZoEBtcKftQ95b6biUR+fc3F+053FehWS6tbV8ojqKa3GFLwQgSANHT1M8R9");

		/// <summary>
		/// A fresh GUID folder per instance keeps the store files of different tests apart; Dispose
		/// deletes it.
		/// </summary>
		public readonly string Dir = Path.Combine(AppData, Guid.NewGuid().ToString());

		/// <summary>
		/// Recursive delete clears what an earlier run left behind. The vendor subfolder must exist
		/// because StatusPath points into it.
		/// </summary>
		static TestPlatform()
		{
			if (Directory.Exists(AppData))
				Directory.Delete(AppData, true);
			Directory.CreateDirectory(Path.Combine(AppData, "Example Vendor"));
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
		}

		public TestPlatform()
		{
			Directory.CreateDirectory(Dir);
			// One status file serves all tests, so it is cleared here and Status reflects only
			// this test; deleting a missing file does not throw.
			File.Delete(StatusPath);
			// This variable is process-wide, so two instances alive at once would point at the
			// same store.
			Environment.SetEnvironmentVariable("KTM_TPM_STORE", StorePath);
			// Both the "Fixed" and "Identity" keys are non-migratable. "Under User Root" has the
			// uuid of "User Root" as its parent, and every other key has the same literal parent
			// uuid. The Identity key carries the user certificate as base64 DER.
			new XElement("tpm",
				Key(SigningKey, "00000000-0000-0000-0000-000000000001", "Signing One", "TK_KEY_USAGE_SIGNING", true),
				Key(StorageKey, "00000000-0000-0000-0000-000000000001", "Storage Two", "TK_KEY_USAGE_ENCRYPT", true),
				Key("1a2b3c4d-0000-0000-0000-00000000000d", "00000000-0000-0000-0000-000000000001", "Fixed", "TK_KEY_USAGE_SIGNING", false),
				Key("00000000-0000-0000-0000-000000000007", "00000000-0000-0000-0000-000000000001", "User Root", "TK_KEY_USAGE_ENCRYPT", true),
				Key("1a2b3c4d-0000-0000-0000-00000000000e", "00000000-0000-0000-0000-000000000007", "Under User Root", "TK_KEY_USAGE_SIGNING", true),
				Key(IdentityKey, "00000000-0000-0000-0000-000000000001", "Identity", "TK_KEY_USAGE_IDENTITY", false,
					new XAttribute("certificate", Convert.ToBase64String(UserCert.RawData)))).Save(StorePath);
		}

		public string StorePath
		{
			get { return Path.Combine(Dir, "tpm.xml"); }
		}

		private static string StatusPath
		{
			get { return Path.Combine(AppData, "Example Vendor", "com.examplevendor.status.txt"); }
		}

		public string Status
		{
			// Throws FileNotFoundException until the status file has been written after the
			// constructor deleted it.
			get { return File.ReadAllText(StatusPath); }
		}

		public XElement Store
		{
			// Each read reloads the file, so edits to the returned element are not saved; use
			// Change for that.
			get { return XElement.Load(StorePath); }
		}

		public XElement FindKey(string uuid)
		{
			// Case-insensitive match; returns null when no key matches.
			return Store.Elements("key").FirstOrDefault(k => string.Compare((string)k.Attribute("uuid"), uuid, true) == 0);
		}

		/// <summary>
		/// Changes the store file: the platform loses keys, or a key gains a certificate.
		/// </summary>
		public void Change(Action<XElement> change)
		{
			// Load, mutate and save must happen in this order; the whole file is rewritten.
			XElement store = Store;
			change(store);
			store.Save(StorePath);
		}

		public void ChangeKey(string uuid, Action<XElement> change)
		{
			// Unlike FindKey, the match is case-sensitive, and First throws
			// InvalidOperationException when no key matches.
			Change(s => change(s.Elements("key").First(k => (string)k.Attribute("uuid") == uuid)));
		}

		public void Lose(params string[] uuids)
		{
			// Removes every key whose uuid is listed; unknown uuids are ignored, and with no
			// arguments the file is only rewritten.
			Change(s => s.Elements("key").Where(k => uuids.Contains((string)k.Attribute("uuid"))).Remove());
		}

		public void Dispose()
		{
			// Only this instance's folder goes; AppData and the status file stay for the next
			// test.
			Directory.Delete(Dir, true);
		}

		private static XElement Key(string uuid, string parent, string name, string usage, bool migratable, params object[] more)
		{
			// publicKey and blob each hold 16 random bytes from a Guid, which is 24 base64
			// characters. Extra attributes passed in more are appended at the end.
			return new XElement("key", new XAttribute("uuid", uuid), new XAttribute("parent", parent),
				new XAttribute("name", name), new XAttribute("usage", usage), new XAttribute("migratable", migratable),
				new XAttribute("storage", "TM_STORAGE_TYPE_USER"), new XAttribute("publicKey", Convert.ToBase64String(Guid.NewGuid().ToByteArray())),
				new XAttribute("blob", Convert.ToBase64String(Guid.NewGuid().ToByteArray())), more);
		}

		private static X509Certificate2 Cert(string base64)
		{
			// A malformed string would throw during static initialization and make the whole type
			// unusable.
			return new X509Certificate2(Convert.FromBase64String(base64));
		}
	}
}
