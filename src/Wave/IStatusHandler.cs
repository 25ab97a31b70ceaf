/*
 * Receives status and error text, each passed as one string.
 */
namespace Wave {
	public interface IStatusHandler 
	{
		void SetStatus(string s);
		void SetError(string s);
	}
}
