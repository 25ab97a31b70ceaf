/*
 * Declares two service contracts for migration packages. Each method returns an int status and
 * hands results back through out parameters. The DownloadMP overloads differ only in which signer,
 * certification and encryption strings are supplied. Service2 deletes by an array of ids, lists
 * typed items, and carries network credentials.
 */
using System.Xml.Serialization;

namespace Wave.KTM
{
	/// <summary>
	/// Summary description for Service.
	/// </summary>
	public interface Service
	{

		int UploadMP(string mpXML);

		int QueryMPList(int recCount, out string listXML);

		int DownloadMP(string mpID, string signerCertificate , string certifyInfo , string signature 
			, string parentPubKey , string xorEncryptionKey , out string mpXML);
		
		int DownloadMP(string mpID, string parentPubKey, string xorEncryptionKey, out string mpXML);

		int DownloadMP(string mpID, string parentPubKey, out string mpXML);

		int DeleteMP(string mplist);
		
		int QueryMPList(int recCount, out MigrationPackageGenerator.MigrationPackageCollection collection);
		string uri
		{
			get;
			set;
		}
	}
	public interface Service2
	{

		int QueryMPList(int recCount, out Wave.KTM.ktm2.MpListItem[] list);

		int DeleteMP(string[] uuids);

		System.Net.ICredentials Credentials
		{
			get;
			set;
		}
	}
}
