/*
 * Declares a callback taking archive-completion arguments and a two-valued result status.
 */
namespace Wave.KTM {
	public delegate void ArchiveCompleteEvent(ArchiveCompleteEventArgs args);

	public enum ArchiveStatus : int 
	{
		SUCCESS,
		FAILED
	}
}
