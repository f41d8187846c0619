/*
 * Bundles a socket with a byte buffer and a settable cancel flag; the buffer can be handed off
 * once.
 */
using System;
using System.Net.Sockets;

namespace velroria.Net
{
	internal class SocketState
	{
		protected Socket			_socket;		
		protected byte[]			_buffer;
		protected bool				_cancel;

		public SocketState(Socket socket, int bufferSize)
		{
			_cancel = false;
			_socket = socket;
			// A non-positive bufferSize falls back to 1500 bytes, so 0 or -5 both give a 1500-byte
			// array.
			_buffer = new byte[((bufferSize > 0) ? bufferSize : 1500)];
		}

		public Socket Socket
		{
			get { return this._socket; }
		}

		public byte[] Buffer
		{
			get{ return this._buffer; }
		}
		
		public int BufferSize
		{
			get
			{
				if (this._buffer == null)
					return 0;

				return this._buffer.Length;
			}
		}

		/// <summary>
		/// After this, Buffer returns null and BufferSize reports 0.
		/// </summary>
		public byte[] DettachBuffer()
		{
			byte[] buffer = this._buffer;
			
			this._buffer = null;
			
			return buffer;
		}

		public bool Cancel
		{
			get { return this._cancel; }
			set
			{ 
				this._cancel = value; 
			}
		}
	}
}
