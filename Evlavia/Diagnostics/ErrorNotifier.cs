/*
 * Error plug-in contract; LogError calls each registered one, and the context may be null.
 */
namespace Evlavia.Diagnostics
{
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// Plugins must implement.
	/// </summary>
	public interface ErrorNotifier
	{
		void NotifyError( Exception e, string message, List<string> context );
	}
}
