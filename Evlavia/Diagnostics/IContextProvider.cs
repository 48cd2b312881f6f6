/*
 * Context source contract; GetContext merges every provider's lines and skips null results.
 */
namespace Evlavia.Diagnostics
{
	using System.Collections.Generic;

	/// <summary>
	/// Plugins must implement as part of context providers.
	/// </summary>
	public interface IContextProvider
	{
		List<string> Context();
	}
}
