/*
 * Wraps CKeyTransfererClass behind the Service interface, using an archive file named by uri and a
 * key file named by keyuri. Upload, delete and the string query turn any exception into -1 and
 * return 0 on success. The download methods let exceptions through and return 0 when they succeed.
 * The collection query parses the list XML with MigrationPackageMessageReader, and setting uri
 * first checks that the archive file exists.
 */
using System;
using KeyTransferManager;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml;
using System.Globalization;
using System.Resources;
using System.IO;

namespace Wave.KTM
{
	public class LocalKeyTransferService : CKeyTransfererClass , Service
	{
		private System.Resources.ResourceManager LocRM;
		public LocalKeyTransferService():base()
		{
			// Build a Resource Manager for Error Strings
			Thread.CurrentThread.CurrentUICulture = new CultureInfo (CultureInfo.CurrentCulture.Name);
			// The UI culture just set, which applies to the whole calling thread, decides which
			// localized strings LocRM returns.
			LocRM=new System.Resources.ResourceManager("Wave.KTM.Resource1",GetType().Assembly);
		}

		public int DownloadMP(string mpID, string signerCertificate, string certifyInfo, string signature, string parentPubKey, string xorEncryptionKey, out string mpXML)
		{
			mpXML=null;
			try
			{
				base.DowloadMP(mpID,signerCertificate,certifyInfo,signature,parentPubKey,xorEncryptionKey,out mpXML);
			}
			catch(COMException e)
			{
				// Only this exact code is replaced, as a plain Exception carrying the localized
				// resstrInvPswdResArchive text. Any other COM error is rethrown.
				if(e.ErrorCode==-2147220992)
				{throw new Exception(LocRM.GetString("resstrInvPswdResArchive"));}
				else
					throw e;
			}
			catch(Exception e)
			{
				throw e;
			}
			return(0);
		}

		/// <summary>
		/// recCount is ignored; a fixed 100 is requested. If the query fails, an empty collection
		/// comes back with the status.
		/// </summary>
		public int QueryMPList(int recCount, out MigrationPackageGenerator.MigrationPackageCollection collection)
		{
			int success;
			string listXML;

			success=this.QueryMPList(100,out listXML);
			if(success!=0){collection=new MigrationPackageGenerator.MigrationPackageCollection();return success;}
		
			StringReader str = new StringReader(listXML);
			// Parses the returned string with no external resolution.
			XmlTextReader xreader=new XmlTextReader(str);
			xreader.XmlResolver=null;
			MigrationPackageGenerator.MigrationPackageMessageReader reader = new MigrationPackageGenerator.MigrationPackageMessageReader(xreader);
			// Read shows a parse error in a message box and rethrows, so bad list XML makes this
			// method throw instead of returning a status.
			reader.Read();
		
			// The reader is itself the collection, holding one MigrationPackageReader per package
			// element.
			collection=reader;
			return success;
		}
		public int QueryMPList(int recCount, out string listXML)
		{
			listXML=null;
			try
			{
				base.QueryMP(recCount, out listXML);
			}
			catch(Exception)
			{return (-1);}
			return(0);
		}
		public int DeleteMP(string xml)
		{
			try
			{
				base.DeleteMP(xml);
			}
			catch(Exception)
			{return(-1);}
			return(0);
		}
		public int UploadMP (string xml)
		{
			try
			{
				base.UploadMP (xml);
			}
			catch(Exception)
			{return(-1);}
			return(0);
		}
		/// <summary>
		/// Explicit interface overload: the signer certificate, certify info and signature are
		/// passed as null, and exceptions propagate.
		/// </summary>
		int Service.DownloadMP(string mpID, string parentPubKey, string xorEncryptionKey, out string mpXML)
		{
			mpXML=null;
			try
			{
				base.DowloadMP(mpID,null,null,null,parentPubKey,xorEncryptionKey,out mpXML);
			}
			catch
			{throw;}
			return(0);
		}

		int Service.DownloadMP(string mpID, string parentPubKey, out string mpXML)
		{
			mpXML=null;
			try
			{
				base.DowloadMP(mpID, null, null, null, parentPubKey, null, out mpXML);
			}
			catch
			{throw ;}
			return(0);
		}
		public string uri
		{
			get //Method to return distribution point location
			{
				return URI;
			}
			set //Method to set distribution point location
			{
				// Build a Resource Manager for Error Strings
				Thread.CurrentThread.CurrentUICulture = new CultureInfo (CultureInfo.CurrentCulture.Name);
				ResourceManager LocRM = new ResourceManager ("Wave.KTM.Resource1", GetType().Assembly);

				// A value that Uri can't parse throws UriFormatException, and a missing file
				// throws FileNotFoundException carrying the checked path. In both cases URI keeps
				// its old value.
				Uri u=new Uri(value);
				string fullpath=u.LocalPath;
				fullpath=fullpath.Replace("file:///","");
				fullpath=fullpath.Replace("/","\\");
				if(File.Exists(fullpath))
				{
					URI=value;
				}
				else
					throw new FileNotFoundException(LocRM.GetString("resstrArchiveDoesNotExist"),fullpath);
			}
		}
		public string keyuri
		{
			get //Method to return distribution point location
			{
				return KEYURI;
			}
			set //Method to set distribution point location
			{
				// Stored without an existence check; ServiceFactory checks the key file before
				// setting it.
				KEYURI=value;
			}
		}
	}
}
