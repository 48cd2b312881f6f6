/*
 * Forward-only cursor over one string that hands back successive pieces of text as the caller
 * reads fields, skips separators and tests for upcoming words. Every read or skip starts at
 * _position and moves it forward. The ReadTo methods stop in front of the terminator and leave it
 * for the caller, while the Consume variants also step past it. EOS turns true once _position
 * passes _end, and from then on reads return null or '\0' and skips do nothing.
 */
using System;

namespace Evlavia.Extensions
{
	/// <summary>
	/// This is similar to how indexing is done with a csv file with respect to the columns
	/// Except this is designed using a line fomrmat.
	/// </summary>
	public class StringParser
	{
		string _text;

		int _position;

		/// <summary>
		/// Set to -1 for null text so that EOS is true straight away and no read touches _text.
		/// </summary>
		int _end;	// index of last char

		public StringParser( string text )
		{
			_text = text;
			_position = 0;
			if( text == null )
			{
				// Goes right at start
				_end = -1;
			}
			else
			{
				_end = text.Length - 1;
			}
		}

		public StringParser( string text, int fromPosition ) : this( text )
		{
			// fromPosition must lie between 0 and the text length; a value past the end simply
			// makes EOS true.
			_position = fromPosition;
		}

		#region Properties
		/// <summary>
		/// True if past the last character
		/// </summary>
		public bool EOS { get { return _position > _end; } }

		public int Position { get { return _position; } }
		#endregion Properties

		#region Reading
		/// <summary>
		/// Reads to a specific end character then returns the text.
		/// Stops when it reaches this char.  Ignores where the next char position is.
		/// </summary>
		/// <param name="endC">First char that makes the reading stop.</param>
		/// <returns></returns>
		public string ReadTo( char endC )
		{
			if( EOS )
				return null;

			var startAt = _position;
			// With "ab,cd" at position 0 and ',', this returns "ab" and leaves the position on the
			// ','. If the character never appears, the rest of the text is returned and EOS
			// becomes true.
			while( _text[ _position ] != endC )
			{
				_position++;
				if( _position > _end )
				{
					break;
				}
			}

			return _text.Substring( startAt, _position - startAt );
		}

		public char ReadChar()
		{
			if( EOS )
				return '\0';
			return _text[ _position++ ];
		}

		/// <summary>
		/// Returns the next character without moving past it.
		/// </summary>
		/// <returns>The next character, or '\0' if past the end.</returns>
		public char PeekChar()
		{
			if( EOS )
				return '\0';
			return _text[ _position ];
		}

		/// <summary>
		/// Reads to a stop char or any of the chars in a string.
		/// </summary>
		/// <param name="anyOfEndChars">Chars to stop at</param>
		/// <returns></returns>
		public string ReadTo( string anyOfEndChars )
		{
			if( EOS )
				return null;

			var startAt = _position;
			// Stops at the first character found anywhere in anyOfEndChars, with the same
			// end-of-text behaviour as ReadTo(char).
			while( anyOfEndChars.IndexOf( _text[ _position ] ) < 0 )
			{
				_position++;
				if( _position > _end )
				{
					break;
				}
			}

			return _text.Substring( startAt, _position - startAt );
		}

		/// <summary>
		/// Peek ahead N chars
		/// </summary>
		/// <param name="nextNChars"></param>
		/// <returns></returns>
		public string Peek( int nextNChars )
		{
			if( EOS )
				return null;

			// The count is clamped to what remains, so "abc" at position 1 with Peek(5) gives
			// "bc"; the position never moves.
			if( _position + nextNChars > _text.Length )
			{
				// Not N left
				nextNChars = _text.Length - _position;
			}
			return _text.Substring( _position, nextNChars );
		}

		/// <summary>
		/// Reads to a stop char or any of the chars in a string that is not within quotes.
		/// </summary>
		/// <param name="anyOfEndChars">Chars to stop at unless within quotes, or escaped.</param>
		/// <param name="openQuotes">Start quotes, each a different char</param>
		/// <param name="closeQuotes">End cuotes.</param>
		/// <returns></returns>
		public string ReadTo( string anyOfEndChars, string openQuotes, string closeQuotes )
		{
			if( EOS )
				return null;

			char ch = _text[ _position ];
			// See if a quote
			var quoteIx = openQuotes.IndexOf( ch );
			if( quoteIx < 0 )
			{
				// Not starting within a quoted string
				return ReadTo( anyOfEndChars );
			}

			SkipOne();    // The quote
			// Open and close quotes are paired by index, so both strings must line up. With
			// "(a,b),c", openQuotes "(" and closeQuotes ")", this skips "(" and returns "a,b",
			// then consumes ")" and leaves the position on the ','.
			return ReadToConsume( closeQuotes[ quoteIx ] );
		}

		/// <summary>
		/// Checks if at a position and if it starts with this char.
		/// </summary>
		/// <param name="next">Char to check for starts with</param>
		/// <returns>True if at a position and if the next char is this char.</returns>
		public bool StartsWith( string next )
		{
			if( EOS )
				return false;
			// This bounds check keeps the comparison loop inside the text.
			if( _position + next.Length > _end + 1 )
				return false;

			for( int i = next.Length - 1; i >= 0; i-- )
			{
				if( _text[ _position + i ] != next[ i ] )
					return false;
			}
			return true;
		}

		public bool StartsWithConsume( string next )
		{
			if( StartsWith( next ) )
			{
				_position += next.Length;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Reads to a specific end character then returns the text, and moves to tne next position.
		/// </summary>
		/// <param name="endC">First char that makes the reading stop, and skip over.</param>
		/// <returns>All text until the end character, then skips past the end character.</returns>
		public string ReadToConsume( char endC )
		{
			var result = ReadTo( endC );
			// Skips the terminator only if one was found; at end of text SkipOne does nothing.
			SkipOne();
			return result;
		}

		/// <summary>
		/// Reads until ending word, then skip over it, and return the string.
		/// The endword can optionally not be included.
		/// </summary>
		/// <param name="endWord"></param>
		/// <returns></returns>
		public string ReadToWordConsume( string endWord, bool includeEndWord = false )
		{
			var start = _position;
			// Advances one character at a time and tests for endWord at each position. "a--b" with
			// "--" returns "a" and leaves the position on "b", and with includeEndWord it returns
			// "a--".
			while( !EOS && !StartsWith( endWord ) )
			{
				_position++;
			}

			// We are at the end or at the end word
			if( includeEndWord )
			{
				if( !EOS )  // Don't expect to false out unless bad line
					_position += endWord.Length;
				return _text.Substring( start, _position - start );
			}

			var text = _text.Substring( start, _position - start );
			if( !EOS )
				_position += endWord.Length;
			return text;
		}

		/// <summary>
		/// Skip any spaces and tabs
		/// </summary>
		public void SkipWhiteSpace()
		{
			while( !EOS )
			{
				char c = _text[ _position ];

				// Only spaces and tabs are skipped; newlines and other whitespace stop the loop.
				if( c == ' ' || c == '\t' )
				{
					_position++;
				}
				else
				{
					// Nothing
					return;
				}

			}
		}

		/// <summary>
		/// Skips a speciifc character if it is the next character.
		/// </summary>
		/// <param name="skipC"></param>
		public void Skip( char skipC )
		{
			if( !EOS )
			{
				// Skip if at end, etc
				if( _text[ _position ] == skipC )
				{
					_position++;
				}
			}
		}

		/// <summary>
		/// Skips one character.  Ignores character.
		/// </summary>
		public void SkipOne()
		{
			if( !EOS )
				_position++;
		}

		/// <summary>
		/// Skipsthese characters if they are the next characters.
		/// Skips while characters are found.
		/// </summary>
		/// <param name="skipChars"></param>
		public void Skip( params char[] skipChars )
		{
			while( !EOS )
			{
				char c = _text[ _position ];
				// Keeps skipping while the next character is any of skipChars, so a whole run like
				// ",,, " is passed over in one call.
				if( Array.IndexOf( skipChars, c ) < 0 )
				{
					return;
				}
				_position++;
			}
		}

		#endregion Reading
	}
}
