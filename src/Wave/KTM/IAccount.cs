/*
 * Declares a COM-dispatchable account with fixed DispIds 1 to 6: a read-only Type, read-write
 * Location, Name, Ticket and PubKey, and an Init taking a path.
 */
using System;
using System.Runtime.InteropServices;

namespace Wave.KTM {

	[GuidAttribute("4F7C97D4-EAAB-42fa-956F-004D94C4D1F4")]
	public interface IAccount 
	{
		[DispId(1)]
		string Type {
			get;
		}

		[DispId(2)]
		Uri Location {
			get;
			set;
		}

		[DispId(3)]
		string Name {
			get;
			set;
		}

		[DispId(4)]
		string Ticket {
			get;
			set;
		}

		[DispId(5)]
		string PubKey {
			get;
			set;
		}

		[DispId(6)]
		void Init(string path);
	}
}
