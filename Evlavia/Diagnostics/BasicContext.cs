/*
 * Gives each log entry the application name as a context line; the private constructor means
 * instances come only from Register, which adds one to the BriansDiagnostics context providers.
 */
namespace Evlavia.Diagnostics
{
	using System.Collections.Generic;
	
	/// <summary>
	/// A very basic context provider that provides the application name.
	/// </summary>
	public class BasicContext: IContextProvider
	{
		private string _applicationName;
		private BasicContext( string applicationName )
		{
			_applicationName = applicationName;
		}

		#region IContextProvider Members

		public List<string> Context()
		{
 			// A new list on each call, because GetContext may keep the first provider's list and
 			// append other providers' lines to it.
 			List<string> result = new List<string>();
			result.Add( _applicationName );
			return result;
		}

		#endregion
	
		/// <summary>
		/// Register for basic context.
		/// </summary>
		/// <param name="applicationName">The application name.</param>
		public static void Register( string applicationName )
		{
			BriansDiagnostics.RegisterContext( new BasicContext( applicationName ) );
		}
	}
}
