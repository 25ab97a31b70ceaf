/*
 * Installer that registers this assembly for COM when an install commits, recording its code base,
 * and unregisters it on uninstall. If RegisterAssembly returns false, InstallException is thrown
 * after the base commit has already run.
 */
using System.Configuration.Install;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Collections;

namespace Wave.KTM
{
	[RunInstaller(true)] 
	public class ArchiverInstaller :System.Configuration.Install.Installer
	{
		public override void Commit(IDictionary stateSaver)
		{
			base.Commit(stateSaver);			
			RegistrationServices regASMService = new RegistrationServices();
			if (!regASMService.RegisterAssembly(GetType().Assembly,AssemblyRegistrationFlags.SetCodeBase))
			{
				throw new InstallException("Failed to Register for COM");				
			}
		}
		public override void Uninstall(IDictionary savedState)
		{
			base.Uninstall (savedState);
			new RegistrationServices().UnregisterAssembly(GetType().Assembly);
		}
	}
}
