using System;
using System.Runtime.InteropServices;
using Wave.KTM;

namespace ArchiveExample
{
	/// <summary>
	/// Does what a script does with the COM class SimpleArchiver:
	/// "ArchiveExample archive" or "ArchiveExample restore".
	/// </summary>
	class Program
	{
		[STAThread]
		static int Main(string[] args)
		{
			ISimpleArchiver archiver = new SimpleArchiver();
			try
			{
				if (args.Length == 1 && args[0] == "archive")
				{
					archiver.Archive();
				}
				else if (args.Length == 1 && args[0] == "restore")
				{
					archiver.Restore();
				}
				else
				{
					Console.WriteLine("usage: ArchiveExample archive|restore");
					return 2;
				}
			}
			catch (COMException e)
			{
				Console.WriteLine(e.Message + " (code " + e.ErrorCode + ")");
				return 1;
			}
			return 0;
		}
	}
}
