using System;

namespace aspNetIMAP
{
	/// <summary>
	/// Raised for each block of bytes read from the server while a command waits for its reply.
	/// </summary>
	[Serializable()]
	[CLSCompliant(true)]
	public class ServerResponseEventArgs : EventArgs
	{
		private string command;
		private byte[] data;

		/// <summary>
		/// The reader reuses its buffer, so the bytes are copied.
		/// </summary>
		public ServerResponseEventArgs(string request, byte[] buffer, int count)
		{
			this.command = request;
			this.data = new byte[count];
			Buffer.BlockCopy(buffer, 0, this.data, 0, count);
		}

		/// <summary>
		/// The request text the server is answering.
		/// </summary>
		public string Command {
			get {
				return this.command;
			}
		}

		/// <summary>
		/// The bytes received.
		/// </summary>
		public byte[] Data {
			get {
				return this.data;
			}
		}

		public int DataCount {
			get {
				return this.data.Length;
			}
		}
	}
}
