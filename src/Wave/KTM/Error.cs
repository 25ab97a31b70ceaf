/*
 * Turns a COMException into a localized message once, at construction, and returns that text from
 * ToString. The ErrorCode is matched exactly against a fixed set of values, each tied to a key in
 * the Wave.KTM.Resource1 resources. Any other code gets the generic resstrError text. Building the
 * message also sets the calling thread's CurrentUICulture from its CurrentCulture, which decides
 * which localized resources answer the lookup.
 */
using System;
using System.Runtime.InteropServices;
using System.Resources;
using System.Reflection;
using System.Threading;
using System.Globalization;

namespace Wave.KTM
{
	public class Error 
	{
		/// <summary>
		/// Set only by the constructor and returned unchanged by ToString.
		/// </summary>
		string message;
		/// <summary>
		/// A null exception throws NullReferenceException when ErrorCode is read.
		/// </summary>
		public Error (COMException e)
		{
			message=COMExceptionToString(e);
		}
		/// <summary>
		/// Creates a ResourceManager on each call, picks one resource key per code with the switch,
		/// and fetches its text with GetString for the current UI culture. A missing resource set
		/// throws MissingManifestResourceException at the GetString call, not when the manager is
		/// built.
		/// </summary>
		private String COMExceptionToString(COMException e)
		{
			// Assigned in every branch, including default, so it is always set before the return.
			string strRetVal;
			string comment;

			Assembly myAssembly;
			// Get a reference to the current Assembly.
			myAssembly = Assembly.GetExecutingAssembly();
			
			// Set the CurrentUICulture to the current locale
			Thread.CurrentThread.CurrentUICulture = new CultureInfo (CultureInfo.CurrentCulture.Name);
						
			//Create a program localized ResourceManager called Resource
			//  note that the "Namespace.Resource" must match the Namespace and Localized Recourse 
			// filename.
			System.Resources.ResourceManager resx = new System.Resources.ResourceManager("Wave.KTM.Resource1",myAssembly);

			// Stays empty, so each "+ comment" adds no text. It still matters when a key is
			// missing: GetString then returns null, and null + "" gives an empty string instead of
			// null.
			comment="";
			// Cases are not in numeric order, so search by value. A switch does not depend on case
			// order, so cases can be moved or added anywhere.
			switch(e.ErrorCode)
			{
			// The only positive code in the table; every other listed value is negative.
			case 86: 
				strRetVal=resx.GetString( "resstrErrAuthFail") + comment;
				break;
			case -2147220000: 
				strRetVal=resx.GetString("resstrErrNOOwnerAuth") + comment;
				break;
			case -2147219999: 
				strRetVal=resx.GetString("resstrErrASN1") + comment;
				break;
			case -2147219998: 
				strRetVal=resx.GetString("resstrErrASN1OID") + comment;
				break;
			case -2147219997: 
				strRetVal=resx.GetString("resstrErrDecrypt") + comment;
				break;
			case -2147219996: 
				strRetVal=resx.GetString("resstrErrMigTicketFile") + comment;
				break;
			case -2147219995: 
				strRetVal=resx.GetString("resstrErrEnvVarWindir") + comment;
				break;
			case -2147219984: 
				strRetVal=resx.GetString("resstrErrKeyNotFound") + comment;
				break;
			case -2147219983: 
				strRetVal=resx.GetString("resstrErrInvUUID") + comment;
				break;
			case -2147219982: 
				strRetVal=resx.GetString("resstrErrKeyExists") + comment;
				break;
			case -2147219981: 
				strRetVal=resx.GetString("resstrErrInvStorageType") + comment;
				break;
			case -2147219980: 
				strRetVal=resx.GetString("resstrErrInvLength") + comment;
				break;
			case -2147219979: 
				strRetVal=resx.GetString("resstrErrNoParentKey") + comment;
				break;
			case -2147219978: 
				strRetVal=resx.GetString("resstrErrNoTSSContext") + comment;
				break;
			case -2147219977: 
				strRetVal=resx.GetString("resstrErrNoKeyHandle") + comment;
				break;
			case -2147219976: 
				strRetVal=resx.GetString("resstrErrNoMigTicket") + comment;
				break;
			case -2147219975: 
				strRetVal=resx.GetString("resstrErrExpLength") + comment;
				break;
			case -2147219974: 
				strRetVal=resx.GetString("resstrErrEncodingScheme") + comment;
				break;
			case -2147219973: 
				strRetVal=resx.GetString("resstrErrRSAEncrypt") + comment;
				break;
			case -2147219972: 
				strRetVal=resx.GetString("resstrErrRSADecrypt") + comment;
				break;
			case -2147219971: 
				strRetVal=resx.GetString("resstrErrModulusLength") + comment;
				break;                   
			case -2147219970: 
				strRetVal=resx.GetString("resstrInvCall") + comment;
				break;
			case -2147219969: 
				strRetVal=resx.GetString("resstrErrTCGLIBGenError") + comment;
				break;
			case -2147219968: 
				strRetVal=resx.GetString("resstrErrWCLIENTGeneric") + comment;
				break;
			case -2147219967: 
				strRetVal=resx.GetString("resstrErrWCLIENTNoCertContext") + comment;
				break;
			case -2147219966: 
				strRetVal=resx.GetString("resstrErrWCLIENTInvLength") + comment;
				break;
			case -2147219965: 
				strRetVal=resx.GetString("resstrErrWCLIENTInvCServer") + comment;
				break;
			case -2147219964: 
				strRetVal=resx.GetString("resstrErrWCLIENTCNameExists") + comment;
				break;
			case -2147219963: 
				strRetVal=resx.GetString("resstrErrWCLIENTCNameNoExists") + comment;
				break;
			case -2147219962: 
				strRetVal=resx.GetString("resstrErrWCLIENTEnvVarAUP") + comment;
				break;
			// There is no case for -2147219961, so that code gets the default message.
			case -2147219960: 
				strRetVal=resx.GetString("resstrErrWCLIENTErrFileOpen") + comment;
				break;
			case -2147219959: 
				strRetVal=resx.GetString("resstrErrWCLIENTErrFileRead") + comment;
				break;
			case -2147219958: 
				strRetVal=resx.GetString("resstrErrWCLIENTErrFileWrite") + comment;
				break;
			case -2147219957: 
				strRetVal=resx.GetString("resstrErrWCLIENTErrFileClose") + comment;
				break;
			case -2147219956: 
				strRetVal=resx.GetString("resstrErrWCLIENTErrFileEmpty") + comment;
				break;
			case -2147219955: 
				strRetVal=resx.GetString("resstrErrWCLIENTNoHMutex") + comment;
				break;
			case -2147219954: 
				strRetVal=resx.GetString("resstrErrWCLIENTLockMutex") + comment;
				break;
			case -2147219953: 
				strRetVal=resx.GetString("resstrErrWCLIENTUUIDLength") + comment;
				break;
			case -2147219952: 
				strRetVal=resx.GetString("resstrErrWCLIENTUUID") + comment;
				break;
			case -2147219951: 
				strRetVal=resx.GetString("resstrErrWCLIENTUUIDCreate") + comment;
				break;                
			case -2147220224: 
				strRetVal=resx.GetString("resstrTSPIErrGeneric") + comment;
				break;                    
			// There is no case for -2147220223 between these two codes, so it also falls to the
			// default.
			case -2147220222: 
				strRetVal=resx.GetString("resstrBadIndex") + comment;
				break;
			case -2147220221: 
				strRetVal=resx.GetString("resstrBadParameter") + comment;
				break;
			case -2147220195: 
				strRetVal=resx.GetString("resstrErrAuth2Fail") + comment;
				break;
			// This is a different key from resstrErrKTMPswdCancelled further down, so the two
			// codes can carry different texts.
			case -2147220736: 
				strRetVal=resx.GetString("resstrPswdCancelled") + comment;
				break;
			case -2147220735: 
				strRetVal=resx.GetString("resstrErrMigManagerGeneric") + comment;
				break;
			case -2147220734: 
				strRetVal=resx.GetString("resstrErrMigManagerTKC") + comment;
				break;
			case -2147220733: 
				strRetVal=resx.GetString("resstrErrMigManagerMTC") + comment;
				break;
			case -2147220732: 
				strRetVal=resx.GetString("resstrErrMigManagerXMLAdd") + comment;
				break;
			case -2147220731: 
				strRetVal=resx.GetString("resstrErrMigManagerXML") + comment;
				break;
			case -2147220730: 
				strRetVal=resx.GetString("resstrErrMigManagerNotImpl") + comment;
				break;
			case -2147220729: 
				strRetVal=resx.GetString("resstrErrMigManagerMigTicketEnum") + comment;
				break;
			case -2147220728: 
				strRetVal=resx.GetString("resstrErrMigManagerMigNoContainer") + comment;
				break;
			case -2147220727: 
				strRetVal=resx.GetString("resstrErrMigManagerMigASN1") + comment;
				break;
			case -2147220726: 
				// The only case without "+ comment". If this key is missing, the result stays
				// null, and ToString then returns null instead of an empty string.
				strRetVal=resx.GetString("resstrInvalidArchive");
				break;
			// LocalKeyTransferService.DownloadMP also checks for this exact code and throws its
			// own resstrInvPswdResArchive text instead.
			case -2147220992: 
				strRetVal=resx.GetString("resstrErrKTMInvPswd") + comment;
				break;
			case -2147220991: 
				strRetVal=resx.GetString("resstrErrKTMInvArchiveLoc") + comment;
				break;
			case -2147220990: 
				strRetVal=resx.GetString("resstrErrKTMInvKeyFileLoc") + comment;
				break;
			case -2147220989: 
				strRetVal=resx.GetString("resstrErrKTMPswdCancelled") + comment;
				break;
			case -2147220988: 
				strRetVal=resx.GetString("resstrErrKTMFileNotFound") + comment;
				break;
			case -2147220987: 
				strRetVal=resx.GetString("resstrErrKTMGeneric") + comment;
				break;
			case -2147220986: 
				strRetVal=resx.GetString("resstrErrKTMNoMPS") + comment;
				break;
			case -2147220985: 
				strRetVal=resx.GetString("resstrErrKTMInvOrder") + comment;
				break;
			case -2147220984: 
				strRetVal=resx.GetString("resstrErrKTMCreateDOMDoc") + comment;
				break;
			// Sits between -2147220984 and -2147220983 although its value is larger. The match is
			// still exact, so its position has no effect.
			case -2147220970: 
				strRetVal=resx.GetString("resstrErrKTMReadDOMDoc") + comment;
				break;
			case -2147220983: 
				strRetVal=resx.GetString("resstrErrKTMLoadDOMDoc") + comment;
				break;
			case -2147220982: 
				strRetVal=resx.GetString("resstrErrKTMInvPkgID") + comment;
				break;
			case -2147220981: 
				strRetVal=resx.GetString("resstrErrKTMNoMigBlobFound") + comment;
				break;
			case -2147220980: 
				strRetVal=resx.GetString("resstrErrKTMNoEncXORKeyFound") + comment;
				break;
			case -2147220979: 
				strRetVal=resx.GetString("resstrErrKTMCOMErr") + comment;
				break;
			case -2147220978: 
				strRetVal=resx.GetString("resstrErrKTMLoadXMLInInsert") + comment;
				break;
			case -2147220977: 
				strRetVal=resx.GetString("resstrErrKTMASN1") + comment;
				break;
			case -2147220976: 
				strRetVal=resx.GetString("resstrErrKTMMismatchRestKey") + comment;
				break;
			case -2147220975: 
				strRetVal=resx.GetString("resstrErrKTMPswdIDNotFound") + comment;
				break;
			case -2147220974: 
				strRetVal=resx.GetString("resstrErrKTMInvEncKeyBlob") + comment;
				break;
			case -2147220973: 
				strRetVal=resx.GetString("resstrErrKTMCantUnlockEncKey") + comment;
				break;
			// Any code not listed gets the generic text. The code itself is not added to the
			// message, so a caller that needs it must keep the exception.
			default:
				strRetVal=resx.GetString( "resstrError") + comment;
				break;
			}
			return(strRetVal);
		}
		/// <summary>
		/// Returns the stored localized text, not the exception's own message or code.
		/// </summary>
		public override string ToString()
		{
			return message;
		}
	}
}
