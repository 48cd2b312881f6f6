/*
 * Extension methods that test the first or last characters of a StringBuilder and trim chosen
 * characters in place, without building a string first. The trim methods change the builder itself
 * and test membership with Extensions.Contains, so a null or empty set of characters trims
 * nothing.
 */
using System;
using System.Text;

namespace Evlavia.Extensions
{
	public static class StringBuilderExtensions
	{
		public static bool EndsWith( this StringBuilder builder, string value )
		{
			if( builder.Length < value.Length )
				return false;

			// Walks both sequences backwards from their last characters, stopping at the first
			// mismatch.
			for( int i = value.Length - 1, j = builder.Length - 1; i >= 0; i--, j-- )
			{
				if( value[ i ] != builder[ j ] )
					return false;
			}

			return true;
		}

		public static StringBuilder Append( this StringBuilder builder, string text1, params string[] more )
		{
			builder.Append( text1 );
			foreach( var item in more )
			{
				builder.Append( item );
			}
			return builder;
		}

		public static bool EndsWith( this StringBuilder builder, char c )
		{
			if( builder.Length == 0 )
			{
				return false;
			}
			return builder[ builder.Length - 1 ] == c;
		}

		public static bool StartsWith( this StringBuilder builder, char c )
		{
			if( builder.Length == 0 )
				return false;
			return builder[ 0 ] == c;
		}

		public static bool IsNullOrEmpty( this StringBuilder builder )
		{
			if( builder == null )
				return true;
			return builder.Length == 0;
		}

		public static void TrimStart( this StringBuilder builder, string trimChars )
		{
			if( builder.Length == 0 )
				return;

			if( !Extensions.Contains( trimChars, builder[ 0 ] ) )
				return;

			// Counts the whole run of leading characters to trim first, then removes them with a
			// single Remove call.
			var at = 1;
			while( at < builder.Length && Extensions.Contains( trimChars, builder[ at ] ) )
			{
				at++;
			}
			builder.Remove( 0, at );
		}

		public static void TrimEnd( this StringBuilder builder, string trimChars )
		{
			if( builder.Length == 0 )
				return;

			var at = builder.Length - 1;
			while( at >= 0 )
			{
				if( !Extensions.Contains( trimChars, builder[ at ] ) )
					return;
				// Shortening Length drops the last character without copying the rest of the
				// builder.
				builder.Length -= 1;
				at--;
			}
		}

		public static void Trim( this StringBuilder builder, string trimChars )
		{
			// Trimming the end first means the Remove in TrimStart only has to shift the text that
			// is kept.
			builder.TrimEnd( trimChars );
			builder.TrimStart( trimChars );
		}

		public static void Trim( this StringBuilder builder )
		{
			// The default set is space, newline, tab and carriage return.
			builder.Trim( " \n\t\r" );
		}
	}
}
