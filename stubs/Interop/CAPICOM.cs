// Stand-in for the CAPICOM COM type library (Windows certificate stores), which these machines
// can't have: a thin layer over System.Security.Cryptography.X509Certificates.X509Store. Its
// collections are 1-based, as CAPICOM's are.
using System;
using System.Collections;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace CAPICOM
{
	public enum CAPICOM_STORE_LOCATION
	{
		CAPICOM_LOCAL_MACHINE_STORE = 1,
		CAPICOM_CURRENT_USER_STORE = 2
	}

	public enum CAPICOM_STORE_OPEN_MODE
	{
		CAPICOM_STORE_OPEN_READ_ONLY = 0
	}

	public enum CAPICOM_CERTIFICATE_FIND_TYPE
	{
		CAPICOM_CERTIFICATE_FIND_SHA1_HASH = 0,
		CAPICOM_CERTIFICATE_FIND_ISSUER_NAME = 2
	}

	public enum CAPICOM_ENCODING_TYPE
	{
		CAPICOM_ENCODE_BASE64 = 0
	}

	public interface Certificate
	{
		string Thumbprint { get; }
		string Export(CAPICOM_ENCODING_TYPE encoding);
		void Import(string encodedCertificate);
	}

	public class CertificateClass : Certificate
	{
		internal X509Certificate2 cert;

		public string Thumbprint
		{
			get { return cert.Thumbprint; }
		}

		public string Export(CAPICOM_ENCODING_TYPE encoding)
		{
			return Convert.ToBase64String(cert.RawData);
		}

		public void Import(string encodedCertificate)
		{
			cert = new X509Certificate2(Convert.FromBase64String(encodedCertificate));
		}
	}

	public class Certificates : IEnumerable
	{
		private X509Certificate2Collection certs;

		internal Certificates(X509Certificate2Collection certs)
		{
			this.certs = certs;
		}

		public int Count
		{
			get { return certs.Count; }
		}

		public object this[int index]
		{
			get
			{
				CertificateClass c = new CertificateClass();
				c.cert = certs[index - 1];
				return c;
			}
		}

		public IEnumerator GetEnumerator()
		{
			for (int i = 1; i <= Count; i++)
			{
				yield return this[i];
			}
		}

		/// <summary>
		/// By SHA-1 thumbprint, or by a part of the issuer's name; validOnly keeps only
		/// certificates with a valid chain to a trusted root. No revocation lists are to be had
		/// here, so revocation is not checked.
		/// </summary>
		public Certificates Find(CAPICOM_CERTIFICATE_FIND_TYPE findType, object criteria, bool validOnly)
		{
			X509FindType type = findType == CAPICOM_CERTIFICATE_FIND_TYPE.CAPICOM_CERTIFICATE_FIND_SHA1_HASH ?
				X509FindType.FindByThumbprint : X509FindType.FindByIssuerName;
			X509Certificate2Collection found = certs.Find(type, criteria, false);
			if (validOnly)
			{
				foreach (X509Certificate2 c in new X509Certificate2Collection(found))
				{
					X509Chain chain = new X509Chain();
					chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
					if (!chain.Build(c))
					{
						found.Remove(c);
					}
				}
			}
			return new Certificates(found);
		}

		/// <summary>
		/// Lets the user pick from a small list; an empty collection when nothing was picked.
		/// </summary>
		public Certificates Select(string title, string displayString, bool multiSelect)
		{
			Form form = new Form();
			form.Text = title;
			ListBox list = new ListBox();
			list.Dock = DockStyle.Fill;
			list.SelectionMode = multiSelect ? SelectionMode.MultiExtended : SelectionMode.One;
			foreach (X509Certificate2 c in certs)
			{
				list.Items.Add(c.Subject);
			}
			Button ok = new Button();
			ok.Text = "OK";
			ok.Dock = DockStyle.Bottom;
			ok.DialogResult = DialogResult.OK;
			Label label = new Label();
			label.Text = displayString;
			label.Dock = DockStyle.Top;
			form.Controls.Add(list);
			form.Controls.Add(label);
			form.Controls.Add(ok);
			form.AcceptButton = ok;
			X509Certificate2Collection selected = new X509Certificate2Collection();
			if (form.ShowDialog() == DialogResult.OK)
			{
				foreach (int i in list.SelectedIndices)
				{
					selected.Add(certs[i]);
				}
			}
			return new Certificates(selected);
		}
	}

	public interface Store
	{
		void Open(CAPICOM_STORE_LOCATION location, string name, CAPICOM_STORE_OPEN_MODE mode);
		Certificates Certificates { get; }
	}

	public class StoreClass : Store
	{
		private Certificates certificates;

		public void Open(CAPICOM_STORE_LOCATION location, string name, CAPICOM_STORE_OPEN_MODE mode)
		{
			X509Store store = new X509Store(name, location == CAPICOM_STORE_LOCATION.CAPICOM_CURRENT_USER_STORE ?
				StoreLocation.CurrentUser : StoreLocation.LocalMachine);
			store.Open(OpenFlags.ReadOnly);
			certificates = new Certificates(new X509Certificate2Collection(store.Certificates));
			store.Close();
		}

		public Certificates Certificates
		{
			get { return certificates; }
		}
	}
}
