namespace Evlavia.Diagnostics
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;

	using System.Text;

	/// <summary>
	/// This class is a collector for errors and warnings. 
	/// It also provides debugger interuption helpers.
	/// </summary>
	public class BriansDiagnostics
	{
		private class ExclusiveUse<T>
		{
			private T _instance;
			volatile private bool _inUse;

			public ExclusiveUse(T instance)
			{
				_instance = instance;
				_inUse = false;
			}

			public bool InUse
			{
				get { return _inUse; }
				set { _inUse = value; }
			}

			public T Value
			{
				get { return _instance; }
			}
		}

		private static List<ExclusiveUse<ErrorNotifier>> _errorNotifiers;
		private static List<ExclusiveUse<WarningNotifier>> _warningNotifiers;
		private static List<InformationNotifier> _informationNotifiers;

		private static List<ExclusiveUse<IContextProvider>> _contextProviders;

		private static SimpleDebuggerNotifier _debugger;

		static BriansDiagnostics()
		{
			_errorNotifiers = new List<ExclusiveUse<ErrorNotifier>>();
			_warningNotifiers = new List<ExclusiveUse<WarningNotifier>>();
			_informationNotifiers = new List<InformationNotifier>();
			_contextProviders = new List<ExclusiveUse<IContextProvider>>();
			_debugger = null;
			#if DEBUG
			if ( Debugger.IsAttached )
			{
				_debugger = new SimpleDebuggerNotifier();
				RegisterErrorNotifier( _debugger );
				RegisterWarningNotifier( _debugger );
				RegisterInformationNotifier( _debugger );
			}
			#endif
		}

		/// <summary>
		/// Notification plugins must register.
		/// </summary>
		/// <param name="errorNotifier">Some object that implements error notifier.</param>
		public static void RegisterErrorNotifier( ErrorNotifier errorNotifier )
		{
			lock ( _errorNotifiers )
			{
				_errorNotifiers.Add( new ExclusiveUse<ErrorNotifier>( errorNotifier ) );
			}
		}

		/// <summary>
		/// Unregisters the specified notifier.
		/// </summary>
		/// <param name="errorNotifier">Some registered object.</param>
		public static void UnRegisterErrorNotifier( ErrorNotifier errorNotifier )
		{
			lock ( _errorNotifiers )
			{
				for ( int c = _errorNotifiers.Count - 1; c >= 0; c-- )
				{
					if ( _errorNotifiers[c].Value == errorNotifier )
					{
						_errorNotifiers.RemoveAt( c );
						return;
					}
				}
			}
		}

		/// <summary>
		/// Notification plugins must register.
		/// </summary>
		/// <param name="warningNotifier">Some object that implements warning notifier.</param>
		public static void RegisterWarningNotifier( WarningNotifier warningNotifier )
		{
			lock ( _warningNotifiers )
			{
				_warningNotifiers.Add( new ExclusiveUse<WarningNotifier>( warningNotifier ) );
			}
		}

		/// <summary>
		/// Notification plugins must register.
		/// </summary>
		/// <param name="informationNotifier">Some object that implements information notifier.</param>
		public static void RegisterInformationNotifier( InformationNotifier informationNotifier )
		{
			lock ( _informationNotifiers )
			{
				if ( !_informationNotifiers.Contains( informationNotifier ) )
				{
					_informationNotifiers.Add( informationNotifier );
				}
			}
		}

		/// <summary>
		/// Unregisters the specified notifier.
		/// </summary>
		/// <param name="informationNotifier">Some registered object.</param>
		public static void UnregisterInformationNotifier( InformationNotifier informationNotifier )
		{
			lock ( _informationNotifiers )
			{
				_informationNotifiers.Remove( informationNotifier );
			}
		}

		/// <summary>
		/// Notification plugins must register.
		/// </summary>
		/// <param name="contextProvider">Some object that implements IContextProvider</param>
		public static void RegisterContext( IContextProvider contextProvider )
		{
			lock ( _contextProviders )
			{
				_contextProviders.Add( new ExclusiveUse<IContextProvider>( contextProvider ) );
			}
		}

		/// <summary>
		/// Unregisters the specified notifier.
		/// </summary>
		/// <param name="contextProvider">Some registered object.</param>
		public static void UnregisterContent( IContextProvider contextProvider )
		{
			lock ( _contextProviders )
			{
				for ( int c = _contextProviders.Count - 1; c >= 0; c-- )
				{
					if ( _contextProviders[c].Value == contextProvider )
					{
						_contextProviders.RemoveAt( c );
						return;
					}
				}
			}
		}

		/// <summary>
		/// Get the context for a logging entry.
		/// </summary>
		/// <returns>A list of strings, as much or little context as desired. Null if no context providers.</returns>
		public static List<string> GetContext()
		{
			List<string> result = null;
			lock ( _contextProviders )
			{
				foreach ( ExclusiveUse<IContextProvider> contextProvider in _contextProviders )
				{
					if ( !contextProvider.InUse )
					{
						try
						{
							contextProvider.InUse = true;
							List<string> contextValues = contextProvider.Value.Context();
							if ( result == null )
							{
								result = contextValues;
							}
							else
							{
								if ( contextValues != null )
								{
									foreach ( string contextValue in contextValues )
									{
										result.Add( contextValue );
									}
								}
							}
						}
						catch ( Exception ex )
						{
							LogError( ex );
						}
						finally
						{
							contextProvider.InUse = false;
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// This method breaks in the debugger if attached. 
		/// </summary>
		public static void BreakInDebugger()
		{
			#if DEBUG
			if ( Debugger.IsAttached ) Debugger.Break();
			#endif
		}

		/// <summary>
		/// This method breaks in the debugger if attached. 
		/// </summary>
		public static void BreakInDebugger( string why )
		{
			#if DEBUG
			if ( Debugger.IsAttached )
			{
				if ( _debugger != null ) _debugger.NotifyInformation( why );
				Debugger.Break();
			}
			#endif
		}

		/// <summary>
		/// This method breaks in the debugger if attached and the value is false.
		/// </summary>
		public static void Assert( bool trueCondition )
		{
			#if DEBUG
			if ( !trueCondition )
			{
				if ( _debugger != null )
				{
					Debugger.Break();
				}
			}
			#endif
		}



		/// <summary>
		/// Helper to construct the full contents of an exception and user and context supplied messages.
		/// </summary>
		/// <param name="e">The exception. May be null.</param>
		/// <param name="message">The user supplied message. May be null.</param>
		/// <param name="context">Strings describing some context. May be null.</param>
		/// <returns>The full information about the exception. If all three parameters supplied are null, will return null.</returns>
		public static string FullExceptionText( Exception e, string message = null, List<string> context = null )
		{
			if ( e == null && context == null )
			{
				return message;
			}
			else
			{
				StringBuilder sb = new StringBuilder();

				if ( e != null )
				{
					if ( !string.IsNullOrEmpty( e.Message ) )
					{
						sb.AppendLine( e.Message );
					}
					sb.AppendLine( e.StackTrace );
				}
				if ( !string.IsNullOrEmpty( message ))
				{
					sb.AppendLine( message );
				}
				if ( e != null )
				{
					while ( e.InnerException != null )
					{
						e = e.InnerException;
						sb.AppendLine();
						sb.Append( "Inner exception: " );
						sb.AppendLine( e.Message );
						sb.Append( e.StackTrace );
					}
				}
				if ( context != null )
				{
					sb.AppendLine();
					sb.AppendLine( "Context:" );
					foreach ( string line in context )
					{
						sb.AppendLine( line );
					}
				}
				return sb.ToString();
			}
		}



		/// <summary>
		/// Log an error.
		/// </summary>
		public static void LogError( Exception e )
		{
			LogError( e, null );
		}

		/// <summary>
		/// Log an error.
		/// </summary>
		public static void LogError( string message )
		{
			LogError( null, message );
		}

		/// <summary>
		/// Log an error.
		/// </summary>
		public static void LogError( Exception e, string message )
		{
			List<string> context = GetContext();
			lock ( _errorNotifiers )
			{
				foreach ( ExclusiveUse<ErrorNotifier> errorNotifier in _errorNotifiers )
				{
					if ( !errorNotifier.InUse )
					{
						try
						{
							errorNotifier.InUse = true;
							errorNotifier.Value.NotifyError( e, message, context );
						}
						catch ( Exception ex )
						{
							BreakInDebugger( ex.Message );
							LogError( ex );
						}
						finally
						{
							errorNotifier.InUse = false;
						}
					}
				}
			}
			BreakInDebugger();
		}

		/// <summary>
		/// Log a warning.
		/// </summary>
		public static void LogWarning( string message )
		{
			LogWarning( null, message );
		}

		/// <summary>
		/// Log a warning.
		/// </summary>
		public static void LogWarning( Exception ex )
		{
			LogWarning( ex, null );
		}
		
		/// <summary>
		/// Log a warning.
		/// </summary>
		public static void LogWarning( Exception e, string message )
		{
			List<string> context = GetContext();
			lock ( _warningNotifiers )
			{
				foreach ( ExclusiveUse<WarningNotifier> warningNotifier in _warningNotifiers )
				{
					if ( !warningNotifier.InUse )
					{
						try
						{
							warningNotifier.InUse = true;
							warningNotifier.Value.NotifyWarning( e, message, context );
						}
						catch ( Exception ex )
						{
							BreakInDebugger( ex.Message );
						}
						finally
						{
							warningNotifier.InUse = false;
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Log some information.
		/// </summary>
		public static void LogInformation( string message )
		{
			lock ( _informationNotifiers )
			{
				foreach ( InformationNotifier informationNotifier in _informationNotifiers )
				{
					try
					{
						informationNotifier.NotifyInformation( message );
					}
					catch ( Exception ex )
					{
						LogError( ex );
					}
				}
			}
		}



	}

	/// <summary>
	/// Debugger notifier. Informs visual studio outputter.
	/// </summary>
	class SimpleDebuggerNotifier: ErrorNotifier, WarningNotifier, InformationNotifier
	{
		public void NotifyError( Exception e, string message, List<string> context )
		{
			Debug.WriteLine( DateTime.Now.ToString() );
			Debug.WriteLine( "_________________ERROR___________________" );
			WriteDetails( e, message, context );
			Debug.WriteLine( "_________________________________________" );
		}

		public void NotifyWarning( Exception e, string message, List<string> context )
		{
			Debug.WriteLine( "________________Warning__________________" );
			WriteDetails( e, message, context );
			Debug.WriteLine( "_________________________________________" );
		}

		private void WriteDetails( Exception e, string message, List<string> context )
		{
			string fullMessage = BriansDiagnostics.FullExceptionText( e, message, null );
			Debug.WriteLine( fullMessage );
			if ( context != null )
			{
				foreach ( string contextSegment in context )
				{
					Debug.WriteLine( contextSegment );
				}
			}
		}

		public void NotifyInformation( string message )
		{
			Debug.WriteLine( "_________________Info____________________" );
			Debug.WriteLine( message );
			Debug.WriteLine( "_________________________________________" );
		}
	}
}
