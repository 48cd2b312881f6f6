namespace Evlavia.Diagnostics
{
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// Plugins must implement.
	/// </summary>
	public interface WarningNotifier
	{
		/// <summary>
		/// Called when a warning should be logged.
		/// </summary>
		/// <param name="e">The exception. May be null.</param>
		/// <param name="message">Additional detail. May be null.</param>
		/// <param name="context">Strings containing additional context. May be null.</param>
		void NotifyWarning( Exception e, string message, List<string> context );
	}
}
