using System;
using System.Text;

namespace aspNetMmieInternal
{
	/// <summary>
	/// The raw bytes of a server reply to one command.
	/// </summary>
	[Serializable]
	internal class ImapResponse
	{
		private byte[] data;
		private Command command;
		private Encoding encoding;
		private string tag;

		public ImapResponse(byte[] data, Command command, Encoding encoding, string tag)
		{
			this.data = data == null ? new byte[0] : data;
			this.command = command;
			this.encoding = encoding == null ? new UTF8Encoding(false, false) : encoding;
			this.tag = tag;
		}

		/// <summary>
		/// The tag of the command this reply answers.
		/// </summary>
		public string GetTag()
		{
			return tag;
		}

		public byte[] GetRawData()
		{
			return data;
		}

		public bool IsUidSearch()
		{
			return command != null && command.IsUidSearch();
		}

		public override string ToString()
		{
			return encoding.GetString(data);
		}
	}
}
