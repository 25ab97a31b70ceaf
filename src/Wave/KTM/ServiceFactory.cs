/*
 * Builds a Service for an account based on its exact runtime type. A LocalAccount gets a
 * LocalKeyTransferService pointed at the account's location and optional key file. A
 * DomainCredentialsRemoteAccount gets a DomainCredentialRemoteKeyTransferService with
 * pre-authentication and either the account's own credentials or DefaultCredentials. Any other
 * type, including subclasses of these two, yields null.
 */
using System;
using System.Net;
using System.Threading;
using System.Globalization;
using System.Resources;
using System.IO;

namespace Wave.KTM
{
	public class ServiceFactory
	{
		public ServiceFactory()
		{
		}

		public Service CreateService(Account account)
		{
			Service Serv=null;

			if(account.GetType()==Type.GetType("Wave.KTM.LocalAccount"))
			{
				LocalAccount locAcc = account as LocalAccount;
				string keyloc;
				if(locAcc.KeyLocation!=null) 
				{
					// Build a Resource Manager for Error Strings
					Thread.CurrentThread.CurrentUICulture = new CultureInfo (CultureInfo.CurrentCulture.Name);
					ResourceManager LocRM = new ResourceManager("Wave.KTM.Resource1",GetType().Assembly);

					keyloc=locAcc.KeyLocation.ToString();

					string kpath=locAcc.KeyLocation.LocalPath;
					kpath=kpath.Replace("file:","");
					kpath=kpath.Replace("/","\\");

					// The key file must exist; otherwise FileNotFoundException is thrown before
					// any service object is created.
					if(!File.Exists(kpath))
						throw new FileNotFoundException(LocRM.GetString("resstrArchiveDoesNotExist"),kpath);
				}
				else keyloc=null;
				LocalKeyTransferService locServ = new LocalKeyTransferService();
				Serv=locServ;
				if(keyloc!=null) locServ.keyuri=keyloc;
				// The uri setter checks that the archive file exists and throws if it does not.
				Serv.uri=locAcc.Location.ToString();
			}
			//case of domain credential remote account type
			else if(account.GetType() == Type.GetType("Wave.KTM.DomainCredentialsRemoteAccount"))
			{
				DomainCredentialRemoteKeyTransferService drkts = new DomainCredentialRemoteKeyTransferService();  

				DomainCredentialsRemoteAccount dcAcc  = account as DomainCredentialsRemoteAccount;
				drkts.PreAuthenticate = true;		

				Serv = drkts;
				Serv.uri = account.Location.ToString();

				// If either value is null, DefaultCredentials is used. Otherwise a
				// NetworkCredential is built from username, password and domain.
				if (dcAcc.Credentials == null || dcAcc.username == null)
				{
					drkts.Credentials = System.Net.CredentialCache.DefaultCredentials; 				
				}
				else
				{
					drkts.Credentials = new System.Net.NetworkCredential (dcAcc.username, dcAcc.password,dcAcc.domain);
				}
			}
			return Serv;
		}

	}
}
