/*
 * Wraps ETSKTMService calls behind the Service and Service2 interfaces, turning their results into
 * int status codes and MigrationPackageCollection objects. The collection QueryMPList calls the
 * array form and copies each item into a new MigrationPackage: key UUID, description, data size,
 * package ID, upload time and non-empty certificate hashes. Any item that fails to convert is
 * dropped. The DownloadMP overloads decode their Base64 arguments to bytes before calling
 * Download.
 */
using System;
using System.Web.Services.Protocols;
using System.Net;
using System.Resources;

namespace Wave.KTM
{
	public class DomainCredentialRemoteKeyTransferService : Wave.KTM.ktm2.ETSKTMService, Service2, Service
	{
		public int QueryMPList(int recCount, out MigrationPackageGenerator.MigrationPackageCollection collection)
		{
			collection=null;

			Wave.KTM.ktm2.MpListItem[] list;									
			MigrationPackageGenerator.MigrationPackageCollection mpc = new MigrationPackageGenerator.MigrationPackageCollection();

			int retval=this.QueryMPList(recCount,out list);
			// On failure the caller gets an empty collection, not null, along with the status.
			if(retval!=0){collection=mpc;return retval;}

			if(list!=null)
			{
				foreach(Wave.KTM.ktm2.MpListItem item in list)
				{
					try
					{
						MigrationPackageGenerator.MigrationPackage mp=new MigrationPackageGenerator.MigrationPackage();
						// new Guid throws on a badly formed string, and the outer catch then skips
						// this item.
						mp.MigratingKey.UUID=new Guid(item.keyUUID);
						mp.MigratingKey.Description=item.description;
						mp.DataSize=item.dataSize;
						mp.PackageID=new Guid(item.pkgID);
						mp.UploadTime=item.uploadTime;
						// A null certHashList throws here and is swallowed, so the package is
						// still added, just without hashes.
						try
						{       
							//  If list has zero-length list, can't iterate list.  No certificates in the list.
							if(item.certHashList.Length>0)
							{
								foreach(Wave.KTM.ktm2.CertificateHash certhash in item.certHashList)
								{
									try
									{
										byte[] bhash=certhash.hashValue;
										// A null hashValue throws and is ignored, and empty hashes
										// are skipped, so only non-empty ones are kept.
										if(bhash.Length>0) 
											mp.AddCertHash(bhash);
									}
									catch{}
								}
							}						
						}
						catch{}
						mpc.Add(mp);
					}
					catch(Exception){}
				}
			}
			collection=mpc;
			return retval;
		}

		public int QueryMPList(int recCount,out Wave.KTM.ktm2.MpListItem[] list)
		{
			list=null;
			return (int)this.Query(recCount, out list);
		}

		public int DeleteMP(string[] uuids)
		{
			return (int)this.Delete(uuids);
		}
		/// <summary>
		/// Forwards to the base class property, so the interface sees the same credentials.
		/// </summary>
		public System.Net.ICredentials Credentials
		{
			get{return base.Credentials;}
			set{base.Credentials=value;}
		}

		public int UploadMP (string mpXML)
		{
			return (int)this.Upload(mpXML);
		}
		int Service.QueryMPList(int recCount, out string listXML)
		{
			listXML=null;

			Wave.KTM.ktm2.MpListItem[] list;
			this.Query(recCount, out list);
			return -1;
		}
		public int DownloadMP (string mpID, string signerCertificate, string certifyInfo, string signature, string parentPubKey, string xorEncryptionKey, out string mpXML)
		{
			mpXML=null;
			// Every argument but the XOR key, which may be null, must be valid Base64; null or bad
			// input throws before any request is sent.
			return (int)Download (mpID, System.Convert.FromBase64String(signerCertificate), System.Convert.FromBase64String(certifyInfo), System.Convert.FromBase64String(signature), System.Convert.FromBase64String(parentPubKey),xorEncryptionKey==null?null:System.Convert.FromBase64String(xorEncryptionKey), out mpXML);
		}
		/// <summary>
		/// Both keys must be valid Base64. Unlike the public overload, a null XOR key throws here.
		/// The signer certificate, certify info and signature are passed as null.
		/// </summary>
		int Service.DownloadMP (string mpID, string parentPubKey, string xorEncryptionKey, out string mpXML)
		{
			mpXML=null;
			return (int)Download (mpID, null, null, null, System.Convert.FromBase64String(parentPubKey),System.Convert.FromBase64String(xorEncryptionKey), out mpXML);
		}
		int Service.DownloadMP (string mpID, string parentPubKey, out string mpXML)
		{
			mpXML=null;
			return (int)Download (mpID, null, null, null, System.Convert.FromBase64String(parentPubKey), null, out mpXML);
		}

		/// <summary>
		/// Sends the single id to Delete as a one-element array.
		/// </summary>
		int Service.DeleteMP (string mplist)
		{
			return (int)Delete(new string[] {mplist});
		}
		/// <summary>
		/// Maps the interface's uri onto the base Url.
		/// </summary>
		public string uri
		{
			get{return base.Url;}
			set{base.Url=value;}
		}
	}
}
