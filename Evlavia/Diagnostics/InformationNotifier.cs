/*
 * Information plug-in contract; LogInformation passes only the message, with no context.
 */
namespace Evlavia.Diagnostics
{
	/// <summary>
	/// Plugins must implement.
	/// </summary>
	public interface InformationNotifier
	{
		void NotifyInformation( string message );
	}
}
