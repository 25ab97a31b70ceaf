/*
 * Parses a package-list XML message into entries of this collection. Read walks the root's
 * children. Description and version text go into private fields, and each package element becomes
 * a MigrationPackageReader added to the list. Other nodes are skipped one read at a time. Errors
 * are shown in a message box and rethrown.
 */
using System;
using System.Xml;
using System.Windows.Forms;

namespace MigrationPackageGenerator
{
	public class MigrationPackageMessageReader : MigrationPackageCollection
	{
		private XmlReader xreader;
		private string Description;
		private string Version;
		public MigrationPackageMessageReader(XmlReader reader) : base()
		{
			this.xreader=reader;
		}
		/// <summary>
		/// Errors are shown in a message box and rethrown.
		/// </summary>
		public void Read()
		{
			try
			{
				xreader.MoveToContent();
				// Moves past the root start tag so the loop starts on its first child.
				xreader.Read();
				while (xreader.EOF != true)
				{
					switch(xreader.Name)
					{
						case "description":
							Description = xreader.ReadElementString("description");
							break;
						case "version":
							Version = xreader.ReadElementString("version");
							break;
						case "package":
							{
									// ReadInnerXml also moves past the package element, so this
									// case needs no extra Read.
									string sub = xreader.ReadInnerXml();
									System.Xml.NameTable nt = new NameTable();
									XmlNamespaceManager mgr = new XmlNamespaceManager(nt);
									XmlParserContext ctx = new XmlParserContext(null, mgr, xreader.XmlLang, xreader.XmlSpace);
									XmlTextReader entryReader = new XmlTextReader (sub,XmlNodeType.Element,ctx);
									// The fragment reader gets a fresh namespace manager and
									// resolves no external resources.
									entryReader.XmlResolver = null;
									MigrationPackageReader r = new MigrationPackageReader(entryReader);
									r.Read();
									base.List.Add(r);
							}
							break;
						default:
							xreader.Read();
							break;
					}
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
				throw;
			}
		}
	}
}
