/*
 * Archives and restores keys through a COM-visible interface. Each call asks the user for a
 * folder, points the shared ktm object at keyarchive.xml inside it, builds a LocalAccount from
 * that path and ktm.PUBKEYMODULUS, and passes it to an Archiver that does the work while a
 * progress form is shown. Failures are rethrown as COMExceptions carrying one of the negative
 * codes declared at the end of the class. Restore also requires the platform to be enabled and
 * owned before it asks for a folder.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Globalization;
using System.Threading;
using System.Resources;
using System.Windows.Forms;

using KeyTransferManager;
using TrustedPlatformManager;

using Wave.KTM;
using Wave.Platform;
using Wave.Utilities;

namespace Wave.KTM {
	/// <summary>
	/// Provides an interop interface to archive and restore trusted platform keys.
	/// </summary>

	[GuidAttribute("AE1B3A74-BF3C-40b1-8CC7-70A1F518DA4E")]
	public interface ISimpleArchiver 
	{
		void Restore();
		void Archive();
		IAccount Account {
			set;
		}
	}

	/// <summary>
	/// ClassInterfaceType.None means COM clients reach this class only through ISimpleArchiver.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None),
	GuidAttribute("D794307C-53F6-4ba8-A738-3DE027E4DE46")]
	public class SimpleArchiver : ISimpleArchiver 
	{
		/// <summary>
		/// Full path of keyarchive.xml chosen in the latest Archive or Restore call;
		/// CreateTemporaryAccount reads it, so it must be set first.
		/// </summary>
		private string path;
		private KeyTransferManager.CKeyTransferer ktm;
		private ResourceManager LocRM;
		/// <summary>
		/// Set true only around Archive's Archiver call and reset on each exit from that block, so
		/// Restore passes false to the progress form.
		/// </summary>
		private bool is_archiving = false;

		/// <summary>
		/// Initializes a new instance of the <see cref="SimpleArchiver"/> class.
		/// </summary>
		public SimpleArchiver() 
		{
			ktm = new CKeyTransfererClass();
			// Sets the calling thread's UI culture from its current culture so LocRM lookups pick
			// resources for that culture; the change stays on the thread for later code too.
			Thread.CurrentThread.CurrentUICulture = new CultureInfo(System.Globalization.CultureInfo.CurrentCulture.Name);
			LocRM = new ResourceManager("Wave.KTM.Resource1",
				Assembly.GetAssembly(GetType()));
		}

		/// <summary>
		/// Creates the temporary account.
		/// </summary>
		/// <returns></returns>
	    private Account CreateTemporaryAccount() 
		{
			// A relative or malformed path makes the Uri constructor throw, which both callers
			// report as REQUEST_IS_CANCELLED.
			LocalAccount acct = new LocalAccount(new Uri(this.path), null,
				ktm.PUBKEYMODULUS);

			return acct;
		}	
		/// <summary>
		/// Restores this instance.
		/// </summary>
		/// <exception cref="COMException">Platform must be enabled/owned.</exception>
		/// <exception cref="COMException">User must have selected directory containing archive.</exception>
		/// <exception cref="COMException">No archive was found.</exception>
		/// <exception cref="COMException">Process was cancelled.</exception>
		/// <exception cref="COMException">Error restoring TPM keys.</exception>
		/// <exception cref="COMException">Error restoring TPM keys.</exception>
		public void Restore() 
		{
			IPlatformManager pm = new CPlatformManagerClass();
			
			// Either condition being false stops the restore before any dialog opens.
			if (!pm.Enabled || !pm.Owned) 
			{
				throw(new Exception(LocRM.GetString("resstrInvalidPlatformState")));
			}
			FolderBrowserDialog folderdlg = new FolderBrowserDialog();
			folderdlg.Description = LocRM.GetString("resstrPlsSelectArchiveDir");
			
			if(folderdlg.ShowDialog() == DialogResult.Cancel)
			{
				throw(new COMException("Process was cancelled",REQUEST_IS_CANCELLED)); 
			}

			path= folderdlg.SelectedPath;
			
			// For example a chosen folder C:\Keys gives C:\Keys\keyarchive.xml.
			path += "\\keyarchive.xml";

			if (!System.IO.File.Exists(path)) 
			{
				throw(new COMException("No archive found",WAVE_KTM_NO_ARCHIVE_FOUND)); 		
			}

			ktm.URI = path;

			// KTM will only use this archive ...
			Archiver archiver=null;
			try 
			{
				// Any failure building the account or Archiver is reported as cancellation (-2),
				// not as a restore error.
				Account account = CreateTemporaryAccount();
				archiver = new Archiver(account);
			} 
			catch (Exception)
			{
				throw(new COMException("Process was cancelled",REQUEST_IS_CANCELLED)); 
			}
			
			try 
			{
				archiver.InteractiveDelete = false;
				ProgressBarForm.ShowProgressBar(is_archiving);
				archiver.Restore();
				ProgressBarForm.CloseForm();
			}
				
			catch(COMException ce) 
			{		
				// The progress form is closed on each exit path before rethrowing, so it is not
				// left open.
				ProgressBarForm.CloseForm();
                throw(new COMException("Error restoring TPM keys",ERROR_RESTORING_KEYS_GENERIC)); 
			} 
				
			catch(Exception e) 
			{
				ProgressBarForm.CloseForm();
				// COMExceptions were already mapped to -6 by the clause above; here a non-empty
				// message is passed through with code -4, and an empty one gets the fixed text and
				// -6.
				if(e.Message.CompareTo("") != 0)
				{
                    throw(new COMException(e.Message,ERROR_RESTORING_KEYS)); 
				}
				else
				{
					throw(new COMException("Error restoring TPM keys",ERROR_RESTORING_KEYS_GENERIC)); 				
				}
			}
			
		}

		/// <summary>
		/// Archives this instance.
		/// </summary>
		public void Archive()
		{
			FolderBrowserDialog folderdlg = new FolderBrowserDialog();
			folderdlg.Description = LocRM.GetString("resstrPlsSelectStoreArchiveDir");
			
			if(folderdlg.ShowDialog() == DialogResult.Cancel)
			{
				throw(new COMException("Process was cancelled",REQUEST_IS_CANCELLED)); 
			}

			path= folderdlg.SelectedPath;
			
			path += "\\keyarchive.xml";

			try
			{
				if (!File.Exists(path))
				{
					// A missing archive is created at path, while an existing one is opened by
					// setting URI; a failure in either branch maps to -2.
					ktm.Create(path, null, "");
				}
				else
				{
					ktm.URI = path;
				}
			}

			catch(Exception e)
			{
				throw(new COMException("Process was cancelled",REQUEST_IS_CANCELLED)); 				
			}
				
			// KTM will only use this archive ...
			Archiver archiver=null;
			try 
			{
				Account account = CreateTemporaryAccount();
				archiver = new Archiver(account);
			} 
			catch (Exception) 
			{
				throw(new COMException("Process was cancelled",REQUEST_IS_CANCELLED)); 
			}
			// Set before the progress form opens so the form is shown in archiving mode.
			is_archiving = true;
			try
			{
				ProgressBarForm.ShowProgressBar(is_archiving);
				archiver.Archive();
				ProgressBarForm.CloseForm();
				is_archiving = false;
			}

			catch(COMException ce)
			{
				is_archiving = false;
				
				ProgressBarForm.CloseForm();
				throw(new COMException("Error archiving TPM keys",ERROR_ARCHIVING_KEYS_GENERIC)); 
				
			}

			catch(Exception e)
			{
				is_archiving = false;
				ProgressBarForm.CloseForm();
				// Same message handling as Restore, but with codes -3 and -5.
				if(e.Message.CompareTo("") != 0)
				{
					throw(new COMException(e.Message,ERROR_ARCHIVING_KEYS)); 
				}
				else
				{
					throw(new COMException("Error archiving TPM keys",ERROR_ARCHIVING_KEYS_GENERIC)); 
				}
			}
		}

		/// <summary>
		/// Sets the account.
		/// </summary>
		/// <value>The account.</value>
		public IAccount Account 
		{
			set 
			{
			}
			
		}

		/// <summary>
		/// HRESULT values used above: -1 no archive, -2 cancelled, -3 and -4 archive or restore
		/// error with the inner message, -5 and -6 generic archive or restore error.
		/// </summary>
		private static int WAVE_KTM_NO_ARCHIVE_FOUND = -1;
        private static int REQUEST_IS_CANCELLED = -2;
        private static int ERROR_ARCHIVING_KEYS = -3;
        private static int ERROR_RESTORING_KEYS = -4;
		private static int ERROR_ARCHIVING_KEYS_GENERIC = -5;
		private static int ERROR_RESTORING_KEYS_GENERIC = -6;
	}
}
