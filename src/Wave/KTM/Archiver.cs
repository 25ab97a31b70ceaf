using System;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using System.Collections;
using Wave.KTM.ktm2;
using System.Xml.Schema;
using System.Xml.XPath;
using System.Resources;

namespace Wave.KTM
{
    /// <summary>
    /// The acrchive was cancelled.
    /// </summary>
    public class ArchiveCancelledException : Exception
    {
        public ArchiveCancelledException()
        {
        }
    }

    /// <summary>
    /// Signifies that the Archiver has not been configured before use.
    /// </summary>
    public class ArchiverNotConfiguredException : Exception
    {
        public ArchiverNotConfiguredException()
        {
        }
    }

    /// <summary>
    /// Signifies that the platform has not been initialized before use.
    /// </summary>
    public class ArchiverLibraryPlatformNotInitializedException : Exception
    {
        public ArchiverLibraryPlatformNotInitializedException()
        {
        }
    }

    /// <summary>
    /// Signifies the specified key already exists in the trusted store.
    /// </summary>
    public class ArchiverLibraryTrustedKeyExistedException : Exception
    {
        public ArchiverLibraryTrustedKeyExistedException()
        {
        }
    }

    /// <summary>
    /// Signifies some other unknown issue.
    /// </summary>
    public class ArchiverLibraryUnknownException : Exception
    {
        public ArchiverLibraryUnknownException()
        {
        }
    }

	public class ArchiveCompleteEventArg
	{
		private string uuid;
		private ArchiveStatus status;
		private string message;

		private ArchiveCompleteEventArg()
		{
		}

		public string UUID
		{
			get{ return uuid; }
			set{ uuid = value; }
		}

		public ArchiveStatus Status
		{
			get{ return status; }
			set{ status = value; }
		}

		public string Message
		{
			get{ return message; }
			set{ message = value; }
		}
	}

	public class ArchiveCompleteEventArgs : System.Collections.CollectionBase 
	{
		private ArchiveCompleteEventArgs()
		{
		}
	}
}
