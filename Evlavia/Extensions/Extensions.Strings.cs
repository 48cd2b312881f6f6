/*
 * Static extension methods that cut text around markers, join pieces with optional separators,
 * filter and repeat characters, truncate, compare and hash strings. Most of them return the input
 * unchanged, or null, when it is null or empty rather than throwing. The index-based helpers (Cut,
 * ReplaceAt, ReplaceBetween) call Substring directly, so their ranges must already be valid. The
 * (string, char) overload of Contains is the membership test that FilterThroughChars,
 * FilterOutChars and the StringBuilder trim methods all rely on, and it returns false for a null
 * or empty set.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Evlavia.Extensions
{
	public static partial class Extensions
	{
		public static string ToTitleCase( this string source )
		{
			// Lowering first matters because TextInfo.ToTitleCase leaves words that are entirely
			// uppercase as they are, so "HELLO world" only becomes "Hello World" after the ToLower
			// step; both steps use the current culture.
			return CultureInfo.CurrentCulture.TextInfo.ToTitleCase( source.ToLower() );
		}

		public static bool IsNullOrEmpty( this string text )
		{
			return text == null || text.Length == 0;
		}

		public static bool IsNotNullOrEmpty( this string text )
		{
			return text != null && text.Length > 0;
		}

		/// <summary>
		/// A null or empty side yields the other side unchanged, so two nulls give null and
		/// Append(null, "x") gives "x".
		/// </summary>
		public static string Append( this string original, string toAppend )
		{
			if( string.IsNullOrEmpty( original ) )
				return toAppend;
			if( string.IsNullOrEmpty( toAppend ) )
				return original;

			return original + toAppend;
		}

		/// <summary>
		/// The separator is inserted only when neither side already has it at the join: "a" and "b"
		/// with "/" give "a/b", "a/" and "b" give "a/b", while "a/" and "/b" give "a//b" because
		/// only the insertion is skipped.
		/// </summary>
		public static string Append( this string original, string separator, string toAppend )
		{
			if( string.IsNullOrEmpty( original ) )
				return toAppend;
			if( string.IsNullOrEmpty( toAppend ) )
				return original;

			if( original.EndsWith( separator ) || toAppend.StartsWith( separator ) )
				return original + toAppend;

			return original + separator + toAppend;
		}

		/// <summary>
		/// The containment test is an ordinal substring search anywhere in original, so "a,b" with
		/// "b" stays "a,b", while "a" with "c" and separator "," becomes "a,c".
		/// </summary>
		public static string AppendIfNotContained( this string original, string toAppend, string separator = null )
		{
			if( string.IsNullOrEmpty( original ) )
				return toAppend;
			if( string.IsNullOrEmpty( toAppend ) )
				return original;

			if( original.Contains( toAppend ) )
				return original;
			if( separator == null )
				return original + toAppend;

			return original + separator + toAppend;
		}

		/// <summary>
		/// Returns everything before the first occurrence of marker, or the whole text when it is
		/// absent; "key=value" with "=" gives "key". The string IndexOf used here compares with the
		/// current culture.
		/// </summary>
		public static string AllTextUpTo( this string original, string marker )
		{
			if( string.IsNullOrEmpty( original ) )
				return original;

			var markIx = original.IndexOf( marker );
			if( markIx >= 0 )
			{
				return original.Substring( 0, markIx );
			}
			return original;
		}

		public static string AllTextUpTo( this string original, char c )
		{
			if( string.IsNullOrEmpty( original ) )
				return original;

			var markIx = original.IndexOf( c );
			if( markIx >= 0 )
			{
				return original.Substring( 0, markIx );
			}
			return original;
		}

		/// <summary>
		/// Unlike AllTextUpTo, a missing marker gives null rather than the original; "key=value"
		/// with "=" gives "value", and a marker at the very end gives an empty string.
		/// </summary>
		public static string AllTextAfter( this string original, string marker )
		{
			if( string.IsNullOrEmpty( original ) )
				return null;

			var markIx = original.IndexOf( marker );
			if( markIx >= 0 )
			{
				return original.Substring( markIx + marker.Length );
			}
			return null;
		}

		/// <summary>
		/// Same as the string version, with the cut made one character past the first occurrence of
		/// c.
		/// </summary>
		public static string AllTextAfter( this string original, char c )
		{
			if( string.IsNullOrEmpty( original ) )
				return null;

			var cIx = original.IndexOf( c );
			if( cIx >= 0 )
			{
				return original.Substring( cIx + 1 );
			}
			return null;
		}

		/// <summary>
		/// Lets the caller choose the comparison, for example StringComparison.OrdinalIgnoreCase,
		/// which the other overloads do not offer.
		/// </summary>
		public static string AllTextAfter( this string original, string marker, StringComparison comparisonType )
		{
			if( string.IsNullOrEmpty( original ) )
				return null;

			var markIx = original.IndexOf( marker, comparisonType );
			if( markIx >= 0 )
			{
				return original.Substring( markIx + marker.Length );
			}
			return null;
		}

		/// <summary>
		/// A null object gives null instead of throwing, and a string is returned as the same
		/// instance without calling ToString.
		/// </summary>
		public static string AsString( this object obj )
		{
			if( obj == null )
				return null;
			if( obj is string )
				return (string)obj;
			return obj.ToString();
		}

		/// <summary>
		/// Capitalisaes first letter, if the first letter is lowercase.
		/// </summary>
		/// <param name="original">Text that may need the first letter to be capitalised.</param>
		/// <returns>The original text, but with first character mde upercase.</returns>
		public static string CapitaliseFirstLetter( this string original )
		{
			if( string.IsNullOrEmpty( original ) )
			{
				return original;
			}

			// Characters that are already uppercase are returned untouched; anything else,
			// including digits, goes through Char.ToUpper, which leaves non-letters unchanged.
			if( Char.IsUpper( original[ 0 ] ) )
			{
				return original;
			}

			return Char.ToUpper( original[ 0 ] ) + original.Substring( 1 );
		}

		/// <summary>
		/// Chops off the last section of text, following the last instance of a particular marker that might be in the text.
		/// For example, given an original text of of "Today is sunday" and marker " ", it would return "Today is".
		/// Will return null if the marker is not found within the String.
		/// </summary>
		/// <param name="original">Original text may include the last portion of text to be removed.</param>
		/// <param name="marker">A string that represents a seperator to the last word to be chopped off.  So, " " is space, and would chop off the last word in the text.</param>
		/// <returns>With the last word chopped off.  If there is no word separator, then will null.  If the original was null, then may return null, if there is no text remaining.</returns>
		public static string AllButLastWord( this string original, string marker )
		{
			if( string.IsNullOrEmpty( original ) )
			{
				return original;
			}

			// "Today is sunday" with " " finds index 8 and returns "Today is". Because the test is
			// markIx > 0, a marker found only at index 0 gives null, the same as a missing marker.
			var markIx = original.LastIndexOf( marker );
			if( markIx > 0 )
			{
				return original.Substring( 0, markIx );
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Returns the last section of text, following the last instance of the marker.
		/// </summary>
		/// <param name="original">Original text may include the last portion of text to be removed.</param>
		/// <param name="marker">A string that represents a seperator to the last word to be chopped off.  So, " " is space, and would chop off the last word in the text.</param>
		/// <returns>
		/// The last word.  If there is no word separator, then will return null.  If the original was null, then lastword() will be null.
		/// </returns>
		public static string LastWord( this string original, string marker )
		{
			if( string.IsNullOrEmpty( original ) )
			{
				return original;
			}

			// With "Today is sunday" and " ", markIx is 8 and the result starts at 8 + 1, giving
			// "sunday"; a marker found only at index 0 gives null, as in AllButLastWord.
			var markIx = original.LastIndexOf( marker );
			if( markIx > 0 )
			{
				return original.Substring( markIx + marker.Length );
			}
			else
			{
				return null;
			}
		}

		public static bool Contains( this string source, string toCheck, StringComparison comp )
		{
			// A null or empty source gives false even when toCheck is empty.
			if( string.IsNullOrEmpty( source ) )
			{
				return false;
			}

			return source.IndexOf( toCheck, comp ) >= 0;
		}

		/// <summary>
		/// From marks from a position until the end.  Default is from beginning of string.
		/// </summary>
		/// <param name="source">Text to search</param>
		/// <param name="value">Char to checl for</param>
		/// <param name="atOrAfter">Position to start checking from</param>
		/// <returns></returns>
		public static bool Contains( this string source, char value, int atOrAfter )
		{
			// Performance improvement: Same as source.indexof, but starting at a position.
			for( int i = atOrAfter; i < source.Length; i++ )
			{
				if( source[ i ] == value )
					return true;
			}
			return false;
		}

		public static bool Contains( this string source, char c )
		{
			if( string.IsNullOrEmpty( source ) )
				return false;

			return source.IndexOf( c ) >= 0;
		}

		/// <summary>
		/// Repeats source text up to N times.
		/// </summary>
		/// <param name="source">Text to repeat</param>
		/// <param name="nTimes">How many times to repeat it.</param>
		/// <returns>Repeated text, or null if nTimes is 0.</returns>
		public static string Repeat( this string source, int nTimes )
		{
			// A count of 0 gives null and 1 gives the same instance; a negative count skips the
			// loop and gives an empty string, and "ab" with 3 gives "ababab".
			if( nTimes == 0 )
				return null;
			if( nTimes == 1 )
				return source;
			var sb = new StringBuilder();
			for( int i = 0; i < nTimes; i++ )
			{
				sb.Append( source );
			}
			return sb.ToString();
		}

		public static string Remove( this string source, string dropText )
		{
			if( source == null )
				return source;
			// Removes every occurrence of dropText, not just the first.
			return source.Replace( dropText, string.Empty );
		}

		public static bool SplitInTwo( this string source, string marker, out string before, out string after )
		{
			// Splits at the first marker only, so "a=b=c" with "=" gives "a" and "b=c". When the
			// marker is absent, before holds the whole text, after is null and the result is
			// false.
			var ix = source.IndexOf( marker );
			if( ix < 0 )
			{
				before = source;
				after = null;
				return false;
			}

			if( ix == 0 )
			{
				// Before section is empty
				before = null;
				// A marker at index 0 gives before as null rather than an empty string, and a
				// marker at the end gives after as an empty string.
				after = source.Substring( marker.Length );
			}
			else
			{
				before = source.Substring( 0, ix );
				after = source.Substring( ix + marker.Length );
			}
			return true;
		}

		public static bool StartsWith( this string text, char c )
		{
			if( text == null )
				return false;
			if( text.Length == 0 )
				return false;
			return text[ 0 ] == c;
		}

		/// <summary>
		/// Removes nChars characters starting at from; "abcdef" with from 2 and nChars 2 gives "ab"
		/// + "ef" = "abef". from + nChars must not exceed the length.
		/// </summary>
		public static string Cut( this string source, int from, int nChars )
		{
			if( from == 0 )
			{
				return source.Substring( nChars );
			}

			if( source.Length == from + nChars )
			{
				// Cutting from somewhere to the end of the string
				return source.Substring( 0, from );
			}

			return source.Substring( 0, from ) + source.Substring( from + nChars );
		}

		/// <summary>
		/// Returns some or all of the left of the string.
		/// If source is null, the result is null.
		/// If source is shorted than left amount, the full string is returned.
		/// </summary>
		/// <param name="source">String to chop down</param>
		/// <param name="leftNchars">If longer than this number, then this many chars will be returned.  Otherwise return all.</param>
		/// <returns></returns>
		public static string Left( this string source, int leftNchars )
		{
			if( source == null )
				return source;
			// Text no longer than leftNchars is returned as the same instance.
			if( source.Length <= leftNchars )
				return source;
			return source.Substring( 0, leftNchars );
		}

		/// <summary>
		/// Get Right nChars of a string.  If too short, then entire string.
		/// </summary>
		/// <param name="source">String to use.</param>
		/// <param name="rightNChars">Right chars wanted</param>
		/// <returns></returns>
		public static string Right( this string source, int rightNChars )
		{
			if( source == null )
				return null;
			// "abcdef" with 2 gives Substring(4) = "ef"; text shorter than rightNChars is returned
			// whole.
			if( source.Length < rightNChars )
				return source;
			return source.Substring( source.Length - rightNChars );
		}

		/// <summary>
		/// Implementation of Levenshtein distance algorythm. 
		/// Informaton on algorythm at http://en.wikipedia.org/wiki/Levenshtein_distance 
		/// The Levenshtein distance between two strings is defined as the minimum number of edits needed to transform one string into the other, with the 
		/// allowable edit operations being insertion, deletion, or substitution of a single character. 
		/// </summary>
		/// <param name="s">The original form of the string</param>
		/// <param name="t">The form to convert to</param>
		/// <returns>Distance to convert s to t, in terms of single character edit operation (insertion, deletion, substitution</returns>
		public static int LevenshteinDistance( this string s, string t )
		{
			int n = s.Length; //length of original
			int m = t.Length; //length of converted
			if( n == 0 )
			{
				return m;
			}
			if( m == 0 )
			{
				return n;
			}

			// matrix[i, j] holds the distance between the first i characters of s and the first j
			// characters of t, so matrix[n, m] is the answer.
			var matrix = new int[ n + 1, m + 1 ];

			// initialize the top and right of the table to 0, 1, 2, ...
			int j;
			// The loop bodies are empty; the assignments in the increment clauses fill column 0
			// with i and row 0 with j, which are the costs of deleting or inserting every
			// character up to that point.
			for( int i = 0; i <= n; matrix[ i, 0 ] = i++ )
				;
			for( j = 0; j <= m; matrix[ 0, j ] = j++ )
				;

			for( int i = 1; i <= n; i++ )
			{
				for( j = 1; j <= m; j++ )
				{
					var cost = ( t[ j - 1 ] == s[ i - 1 ] ) ? 0 : 1;
					// Each cell takes the cheapest of a deletion from above, an insertion from the
					// left, or a diagonal step that costs 1 only if the characters differ.
					// "kitten" to "sitting" ends at 3.
					matrix[ i, j ] = Math.Min( Math.Min( matrix[ i - 1, j ] + 1, matrix[ i, j - 1 ] + 1 ), matrix[ i - 1, j - 1 ] + cost );
				}
			}
			return matrix[ n, m ];
		}

		/// <summary>
		/// Removes characters from setence if they are not one of the allowed characters.
		/// </summary>
		/// <param name="original"></param>
		/// <param name="allowedChars"></param>
		/// <returns></returns>
		public static string FilterThroughChars( this string original, string allowedChars )
		{
			// Skip empty texts
			if( string.IsNullOrEmpty( original ) )
			{
				return original;
			}

			// The builder is created only when the first rejected character appears, so text that
			// passes completely is returned as the same instance without any copying.
			StringBuilder newString = null;
			//Check each char in sentence
			for( int cIx = 0; cIx < original.Length; cIx++ )
			{
				char c = original[ cIx ];
				if( !Contains( allowedChars, c ) )
				{
					if( newString == null )
					{
						newString = new StringBuilder();
						if( cIx > 0 )
						{
							// Seeds the builder with the accepted prefix that was skipped so far;
							// "a1b2" with allowed "ab" seeds "a" at index 1, later appends "b",
							// and gives "ab".
							newString.Append( original, 0, cIx );
						}
					}
					continue;
				}

				if( newString != null )
				{
					newString.Append( c );
				}
			}
			if( newString == null )
			{
				return original;
			}
			return newString.ToString();
		}

		/// <summary>
		/// Removes characters from setence if they are one of the characters to remove.
		/// </summary>
		/// <param name="original"></param>
		/// <param name="removeChars"></param>
		/// <returns></returns>
		public static string FilterOutChars( this string original, string removeChars )
		{
			// Skip empty texts
			if( string.IsNullOrEmpty( original ) )
			{
				return original;
			}

			// Same lazy-builder scheme as FilterThroughChars with the test inverted, so text
			// holding none of removeChars comes back as the same instance.
			StringBuilder newString = null;
			//Check each char in sentence
			for( int cIx = 0; cIx < original.Length; cIx++ )
			{
				char c = original[ cIx ];
				if( Contains( removeChars, c ) )
				{
					if( newString == null )
					{
						newString = new StringBuilder();
						if( cIx > 0 )
						{
							newString.Append( original, 0, cIx );
						}
					}
					continue;
				}

				if( newString != null )
				{
					newString.Append( c );
				}
			}
			if( newString == null )
			{
				return original;
			}
			return newString.ToString();
		}

		/// <summary>
		/// Returns this character repeated a number of times
		/// </summary>
		/// <param name="charToRepeat">Char to repeat</param>
		/// <param name="repeat">Number to repeat</param>
		/// <returns></returns>
		public static string Repeat( this Char charToRepeat, int repeat )
		{
			// A negative count makes the string constructor throw ArgumentOutOfRangeException, and
			// 0 gives an empty string.
			return new string( charToRepeat, repeat );
		}

		/// <summary>
		/// Does a normal replace, but allows nulls to be called: that is,
		/// a.Replace(..) wull fail if a is null. This allows for a==null.
		/// </summary>
		/// <param name="text">Original text, which can be null.</param>
		/// <param name="oldValue">Value to replace</param>
		/// <param name="newValue">New value to repalce with.</param>
		/// <returns>If text is null, then null; else the result of string.Replace</returns>
		public static string Replacez( this string text, string oldValue, string newValue )
		{
			return text == null ? null : text.Replace( oldValue, newValue );
		}

		/// <summary>
		/// Replaces a characters of text with another piece of text.
		/// </summary>
		/// <param name="text">Original text, which can be null.</param>
		/// <param name="atIndex">Where text is to be replaced.</param>
		/// <param name="nChars">The number of characters in text.  If this replacement covers the end of string, then nChars can be longer than text, and will be ignored.</param>
		/// <param name="replacement">Test to replace nCharscharacters of text.</param>
		/// <returns>the replaces text.</returns>
		public static string ReplaceAt( this string text, int atIndex, int nChars, string replacement )
		{
			// "hello" with atIndex 1, nChars 3 and "EY" gives "h" + "EY" + "o" = "hEYo". When the
			// span runs past the end, the tail is dropped, so atIndex 3 with nChars 10 and "p"
			// gives "help", and atIndex 0 with nChars past the end gives the replacement alone.
			if( atIndex == 0 && nChars <= text.Length )
			{
				return replacement + text.Substring( atIndex + nChars );
			}
			else if( atIndex + nChars > text.Length )
			{
				return text.Substring( 0, atIndex ) + replacement;
			}
			else
			{
				return text.Substring( 0, atIndex ) + replacement + text.Substring( atIndex + nChars );
			}
		}

		/// <summary>
		/// Replaces text, starting at one index, up tot and including another index, with some new replacement text.
		/// </summary>
		/// <param name="text">Original text</param>
		/// <param name="fromIndex">index to begin replacing, inclusive.</param>
		/// <param name="toIndex">index to end replacing at, inclusive.</param>
		/// <param name="replacement">New text to use in replacement</param>
		/// <returns>The completed replacemtn</returns>
		public static string ReplaceBetween( this string text, int fromIndex, int toIndex, string replacement )
		{
			// Both indexes are inclusive; "abcdef" with 1, 3 and "X" gives "a" + "X" + "ef" =
			// "aXef".
			return text.Substring( 0, fromIndex ) + replacement + text.Substring( toIndex + 1 );
		}

		/// <summary>
		/// If text is too long, it truncates it to a max length with an optional ellipsis at the end.
		/// </summary>
		/// <param name="text">The original text, or null.</param>
		/// <param name="maxLength">Maximum length of text</param>
		/// <param name="ellipsis">An optional suffix that is appended to the end.  If null, then no suffix is added.</param>
		/// <returns>The original text, or shortened version if it was too long. For short text, the original text is returned.</returns>
		public static string TruncateAfter( this string text, int maxLength, string ellipsis = null )
		{
			if( string.IsNullOrEmpty( text ) )
			{
				return text;
			}
			if( text.Length <= maxLength )
			{
				return text;
			}
			if( ellipsis == null )
			{
				return text.Substring( 0, maxLength );
			}
			// The ellipsis counts toward maxLength, so "abcdefgh" with 5 and "..." keeps 2
			// characters and gives "ab...". maxLength must be at least the ellipsis length.
			return text.Substring( 0, maxLength - ellipsis.Length ) + ellipsis;
		}

		/// <summary>
		/// This is meant to be a fast, one time hash given a string.
		/// </summary>
		/// <param name="s"></param>
		/// <returns></returns>
		public static uint JenkinsOneTimeHash( this string s )
		{
			uint hash = 0;
			// Hashes every byte of the UTF-16 little-endian encoding one by one, so each char
			// feeds two bytes into the mix; an empty string hashes to 0.
			var bytes = Encoding.Unicode.GetBytes( s );
			foreach( var c in bytes )
			{
				// uint arithmetic wraps here by default, so the shifts and additions keep only the
				// low 32 bits.
				hash += c;
				hash += ( hash << 10 );
				hash ^= ( hash >> 6 );
			}

			// A final mixing pass spreads the bits of the last bytes across the whole value before
			// it is returned.
			hash += ( hash << 3 );
			hash ^= ( hash >> 11 );
			hash += ( hash << 15 );
			return hash;
		}

		/// <summary>
		/// Replaces a regex pattern with a string. Like .Replace but uses regex.
		/// </summary>
		/// <param name="text">Text to replace within</param>
		/// <param name="pattern">Regular expression to use to find then repace some text.</param>
		/// <param name="replacement">Replacement text</param>
		/// <returns>Text with replaced characters.</returns>
		public static string RegexReplace( this string text, string pattern, string replacement )
		{
			// A new Regex is built on every call, and the replacement follows .NET substitution
			// rules, so "$1" inserts the first captured group.
			var reg = new Regex( pattern );
			return reg.Replace( text, replacement );
		}

		/// <summary>
		/// Check for a character at the end of a string, without checking for null.
		/// </summary>
		/// <param name="text">A string, that can be null</param>
		/// <param name="c">character to check for</param>
		/// <returns>true if string is not null, and end with the character.</returns>
		public static bool EndsWith( this string text, char c )
		{
			if( string.IsNullOrEmpty( text ) )
				return false;

			return text[ text.Length - 1 ] == c;
		}

		/// <summary>
		/// If source is null, return an alterantive.
		/// </summary>
		/// <param name="source">Primary value to use, which can be null</param>
		/// <param name="alternative">Alternative value to supply in case primary is null.</param>
		/// <returns></returns>
		public static string OrIfNull( this string source, string alternative )
		{
			// Only null triggers the alternative; an empty string is returned as it is.
			if( source == null )
				return alternative;
			return source;
		}
	}
}
