// Stand-in for the remote key archive web service, whose client is the generated SOAP 1.1 proxy
// Wave.KTM.ktm2.ETSKTMService (document/literal, wrapped, namespace http://ktm2.ets.galnotix.com).
// The real service can't be had here, so this one serves the proxy's five operations over
// HttpListener, keeping the uploaded packages in memory for the life of the process.
// Usage: KtmService.exe <url prefix>, e.g. KtmService.exe http://127.0.0.1:8123/ktm/
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using MigrationPackageGenerator;

namespace KtmService
{
	class Program
	{
		const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";
		const string KtmNs = "http://ktm2.ets.galnotix.com";

		class StoredPackage
		{
			public Guid Id;
			public string Xml;
			public DateTime UploadTime;
			public MigrationPackageReader Package;
		}

		// In upload order; Query lists them in this order.
		static readonly List<StoredPackage> packages = new List<StoredPackage>();

		static int Main(string[] args)
		{
			if (args.Length != 1)
			{
				Console.Error.WriteLine("usage: KtmService.exe <url prefix>, e.g. http://127.0.0.1:8123/ktm/");
				return 2;
			}
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add(args[0]);
			listener.Start();
			Console.WriteLine("Listening on " + args[0]);
			Console.Out.Flush();
			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				try
				{
					Serve(context);
				}
				catch (Exception e)
				{
					Console.Error.WriteLine(e);
				}
			}
		}

		// Only POSTed SOAP requests are served; anything else fails to parse and gets a fault.
		static void Serve(HttpListenerContext context)
		{
			byte[] response;
			try
			{
				XmlDocument request = new XmlDocument();
				request.Load(context.Request.InputStream);
				response = Dispatch(request);
				context.Response.StatusCode = 200;
			}
			catch (Exception e)
			{
				response = Fault(e.Message);
				context.Response.StatusCode = 500;
			}
			context.Response.ContentType = "text/xml; charset=utf-8";
			context.Response.ContentLength64 = response.Length;
			context.Response.OutputStream.Write(response, 0, response.Length);
			context.Response.Close();
		}

		static byte[] Dispatch(XmlDocument request)
		{
			XmlElement envelope = request.DocumentElement;
			if (envelope.LocalName != "Envelope" || envelope.NamespaceURI != SoapNs)
				throw new Exception("not a SOAP 1.1 envelope");
			XmlElement body = Child(envelope, "Body");
			XmlElement op = body == null ? null : (XmlElement)body.SelectSingleNode("*");
			if (op == null || op.NamespaceURI != KtmNs)
				throw new Exception("no operation element in namespace " + KtmNs);
			switch (op.LocalName)
			{
				case "Upload":
					return Respond("Upload", Upload(Text(op, "mpXml")), null);
				case "Download":
					StoredPackage p = Find(Text(op, "mpID"));
					return Respond("Download", p == null ? -1 : 0, w => { if (p != null) w.WriteElementString("mpXml", p.Xml); });
				case "Query":
					long recCount = XmlConvert.ToInt64(Text(op, "recCount"));
					return Respond("Query", 0, w => WriteList(w, recCount));
				case "Delete":
					// The proxy sends each id as a <string> element; a null array as no mpUuidList.
					List<string> ids = new List<string>();
					foreach (XmlNode n in op.SelectNodes("*[local-name()='mpUuidList']/*"))
						ids.Add(n.InnerText);
					return Respond("Delete", Delete(ids), null);
				case "ServerInformation":
					return Respond("ServerInformation", "KtmService: in-memory stand-in for the remote key archive web service", null);
				default:
					throw new Exception("unknown operation " + op.LocalName);
			}
		}

		static long Upload(string xml)
		{
			if (xml == null)
				return -1;
			MigrationPackageReader r;
			try
			{
				r = new MigrationPackageReader(new XmlTextReader(new StringReader(xml)), false);
				r.Read();
			}
			catch (Exception)
			{
				return -1;
			}
			StoredPackage p = new StoredPackage();
			p.Id = Guid.NewGuid();
			p.Xml = xml;
			p.UploadTime = DateTime.UtcNow;
			p.Package = r;
			packages.Add(p);
			return 0;
		}

		// All or nothing: if any id is unknown, nothing is removed and the result is -1.
		static long Delete(List<string> ids)
		{
			List<StoredPackage> found = new List<StoredPackage>();
			foreach (string id in ids)
			{
				StoredPackage p = Find(id);
				if (p == null)
					return -1;
				found.Add(p);
			}
			foreach (StoredPackage p in found)
				packages.Remove(p);
			return 0;
		}

		static StoredPackage Find(string id)
		{
			Guid guid;
			if (id == null || !Guid.TryParse(id.Trim(), out guid))
				return null;
			return packages.Find(p => p.Id == guid);
		}

		static void WriteList(XmlWriter w, long recCount)
		{
			// An empty list is sent as an empty element, which the proxy reads as an empty array.
			w.WriteStartElement("mpList");
			for (int i = 0; i < packages.Count && i < recCount; i++)
			{
				StoredPackage p = packages[i];
				w.WriteStartElement("MpListItem");
				w.WriteElementString("pkgID", p.Id.ToString());
				w.WriteElementString("description", p.Package.Description ?? "");
				w.WriteElementString("uploadTime", XmlConvert.ToString(p.UploadTime, XmlDateTimeSerializationMode.RoundtripKind));
				w.WriteElementString("dataSize", XmlConvert.ToString((long)p.Xml.Length));
				w.WriteElementString("keyUUID", p.Package.MigratingKey.UUID.ToString());
				// No authentication, so no user name is known.
				w.WriteElementString("userName", "");
				w.WriteElementString("parentUUID", p.Package.MigratingKey.ParentUUID.ToString());
				w.WriteStartElement("certHashList");
				foreach (X509Certificate c in p.Package.GetCertificates())
				{
					byte[] hash = c.GetCertHash();
					w.WriteStartElement("CertificateHash");
					w.WriteStartElement("hashValue");
					w.WriteBase64(hash, 0, hash.Length);
					w.WriteEndElement();
					w.WriteEndElement();
				}
				w.WriteEndElement();
				w.WriteEndElement();
			}
			w.WriteEndElement();
		}

		static byte[] Respond(string op, long result, Action<XmlWriter> writeOut)
		{
			return Respond(op, XmlConvert.ToString(result), writeOut);
		}

		static byte[] Respond(string op, string result, Action<XmlWriter> writeOut)
		{
			return Envelope(w =>
			{
				w.WriteStartElement(op + "Response", KtmNs);
				w.WriteElementString(op + "Result", KtmNs, result);
				if (writeOut != null)
					writeOut(w);
				w.WriteEndElement();
			});
		}

		static byte[] Fault(string message)
		{
			return Envelope(w =>
			{
				w.WriteStartElement("soap", "Fault", SoapNs);
				w.WriteElementString("faultcode", "soap:Client");
				w.WriteElementString("faultstring", message);
				w.WriteEndElement();
			});
		}

		static byte[] Envelope(Action<XmlWriter> writeBody)
		{
			MemoryStream ms = new MemoryStream();
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Encoding = new UTF8Encoding(false);
			using (XmlWriter w = XmlWriter.Create(ms, settings))
			{
				w.WriteStartDocument();
				w.WriteStartElement("soap", "Envelope", SoapNs);
				w.WriteStartElement("soap", "Body", SoapNs);
				writeBody(w);
				w.WriteEndElement();
				w.WriteEndElement();
				w.WriteEndDocument();
			}
			return ms.ToArray();
		}

		static XmlElement Child(XmlElement parent, string localName)
		{
			return (XmlElement)parent.SelectSingleNode("*[local-name()='" + localName + "']");
		}

		// An absent element, or one marked xsi:nil, is null.
		static string Text(XmlElement parent, string localName)
		{
			XmlElement e = Child(parent, localName);
			if (e == null || e.GetAttribute("nil", "http://www.w3.org/2001/XMLSchema-instance") == "true")
				return null;
			return e.InnerText;
		}
	}
}
