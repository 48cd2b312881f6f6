/*
 * Counts, slices, reads and splits strings by Unicode code point rather than by UTF-16 char,
 * treating a high/low surrogate pair as a single character. Null input gives 0, null or an empty
 * value, except in Utf32Codepoints.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Evlavia.Extensions
{
	public static class StringUtf32Extensions
	{
		/// <summary>
		/// Number of characters, counting each surrogate pair as one.
		/// </summary>
		/// <param name="text">Text to count characters</param>
		/// <returns>Number of charactes</returns>
		public static int Utf32Length( this string text )
		{
			if( text == null )
				return 0;
			int nChars = 0;
			// Char.IsSurrogatePair steps by 2 only when a valid pair starts at i, so an unpaired
			// surrogate counts as one character; "a" followed by one pair has Length 3 and gives
			// 2.
			for( var i = 0; i < text.Length; i += Char.IsSurrogatePair( text, i ) ? 2 : 1 )
			{
				nChars++;
			}
			return nChars;
		}

		/// <summary>
		/// Returns the utf32 value of the string up to nChars, as a string where surrogates are shown using div.
		/// </summary>
		/// <param name="text">Text to get utf32 for</param>
		/// <param name="nChars">Number of real chars to read</param>
		/// <returns>Single string where surrogates are shown with ',' separator</returns>
		public static string Utf32Left( this string text, int nChars )
		{
			if( text == null )
				return null;
			var sb = new StringBuilder();
			var nInString = 0;
			var i = 0;
			while( i < text.Length && nInString < nChars )
			{
				var c = text[ i++ ];
				if( Char.IsSurrogate( c ) && i < text.Length )
				{
					// Any surrogate but a last one also takes the next char, and both are written
					// with a comma between them while counting as one of the nChars.
					sb.Append( string.Format( "{0},{1}", c, text[ i++ ] ) );
				}
				else
				{
					sb.Append( c );
				}
				nInString++;
			}
			return sb.ToString();

		}

		/// <summary>
		/// Full utf32 of the first character, returned as an int.
		/// </summary>
		/// <param name="c">Character to convert to utf32</param>
		/// <returns>Utf32 representation.</returns>
		public static int Utf32( this string c )
		{
			if( string.IsNullOrEmpty( c ) )
				return 0;

			try
			{
				// Combines a surrogate pair into its code point, and returns the char's own value
				// for an ordinary char.
				return Char.ConvertToUtf32( c, 0 );
			}
			catch( Exception )
			{
				// This character is not in the range 0 - 0xD7FF or in the range 0xE000 - 0x10FFFF
				return c[ 0 ];
			}
		}

		/// <summary>
		/// Splits a string into its characters, where each surrogate pair is kept together as one item.
		/// Useful for looking at text that has unicode in it for debugging.
		/// </summary>
		/// <param name="s">String to split into codepoints.</param>
		/// <returns>Set of unicode codepoints that make the string</returns>
		public static IEnumerable<string> Utf32Codepoints( this string s )
		{
			// As an iterator, nothing runs and nothing is thrown until the caller enumerates the
			// result.
			for( int i = 0; i < s.Length; i++ )
			{
				if( Char.IsSurrogate( s[ i ] ) )
				{
					// A surrogate in the last position has no partner, so enumeration throws
					// there.
					if( s.Length < i + 2 )
					{
						throw new Exception( "Invalid Encoding" );
					}
					// ++i consumes the partner char so the next loop pass starts after the pair.
					yield return string.Format( "{0}{1}", s[ i ], s[ ++i ] );
				}
				else
				{
					yield return string.Format( "{0}", s[ i ] );
				}
			}
		}

	}
}
