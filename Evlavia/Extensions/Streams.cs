/*
 * Stream helpers: CopyFrom copies a source into a stream; SubStream reads at most a given number
 * of bytes of another stream from an offset; ActionStream forwards to the stream it wraps and runs
 * each action in OnClose once, after that stream closes.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Evlavia.Extensions
{
	public static class StreamExtensions
	{
		public static void CopyFrom( this Stream stream, Stream source )
		{
			source.CopyTo( stream );
		}
	}

	public class SubStream : Stream
	{
		Stream _stream;
		long _length;
		long _position;
		bool _leaveOpen;

		/// <summary>
		/// A negative length reads to the end of the stream.
		/// </summary>
		public SubStream( Stream stream, long offset, long length, bool leaveOpen = false )
		{
			_stream = stream;
			_length = length;
			_leaveOpen = leaveOpen;
			if( offset > 0 )
				stream.Seek( offset, SeekOrigin.Current );
		}

		public override int Read( byte[] buffer, int offset, int count )
		{
			if( _length >= 0 )
				count = (int)Math.Min( count, _length - _position );
			if( count <= 0 )
				return 0;
			int read = _stream.Read( buffer, offset, count );
			_position += read;
			return read;
		}

		public override bool CanRead => true;
		public override bool CanSeek => false;
		public override bool CanWrite => false;
		/// <summary>
		/// Negative when the length is unknown.
		/// </summary>
		public override long Length => _length;
		public override long Position { get => _position; set => throw new NotSupportedException(); }
		public override void Flush() { }
		public override long Seek( long offset, SeekOrigin origin ) => throw new NotSupportedException();
		public override void SetLength( long value ) => throw new NotSupportedException();
		public override void Write( byte[] buffer, int offset, int count ) => throw new NotSupportedException();

		protected override void Dispose( bool disposing )
		{
			if( disposing && !_leaveOpen && _stream != null )
				_stream.Dispose();
			_stream = null;
			base.Dispose( disposing );
		}
	}

	public class ActionStream : Stream
	{
		Stream _stream;

		public ActionStream( Stream stream )
		{
			_stream = stream;
		}

		public List<Action> OnClose { get; } = new List<Action>();

		public override bool CanRead => _stream.CanRead;
		public override bool CanSeek => _stream.CanSeek;
		public override bool CanWrite => _stream.CanWrite;
		public override long Length => _stream.Length;
		public override long Position { get => _stream.Position; set => _stream.Position = value; }
		public override void Flush() => _stream.Flush();
		public override int Read( byte[] buffer, int offset, int count ) => _stream.Read( buffer, offset, count );
		public override long Seek( long offset, SeekOrigin origin ) => _stream.Seek( offset, origin );
		public override void SetLength( long value ) => _stream.SetLength( value );
		public override void Write( byte[] buffer, int offset, int count ) => _stream.Write( buffer, offset, count );

		protected override void Dispose( bool disposing )
		{
			if( disposing && _stream != null )
			{
				_stream.Dispose();
				_stream = null;
				foreach( var action in OnClose )
					action();
				OnClose.Clear();
			}
			base.Dispose( disposing );
		}
	}
}
