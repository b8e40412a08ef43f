using System;
using System.Collections;
using aspNetMmieInternal;

namespace aspNetIMAP
{
	/// <summary>
	/// Commands on the messages of the selected folder: flags, unique ids, dates, sizes, deletion.
	/// With IndexType.UniqueId the message set holds UIDs and UID commands are sent.
	/// </summary>
	[Serializable]
	[CLSCompliant(true)]
	public class MessageClient
	{
		private MailFolder folder;

		public MessageClient(MailFolder folder)
		{
			this.folder = folder;
		}

		/// <summary>
		/// EXPUNGE: removes the messages flagged \Deleted from the selected folder.
		/// </summary>
		public static bool Expunge(IMAP4 imap)
		{
			string tag = ImapHelper.NextRandomDigits();
			ImapResponse r = imap.SendCommand(tag, new Command((int)CommandCode.Expunge, MessageSetSelector.Empty(), tag));
			CheckCompletion(tag, r, "EXPUNGE");
			return true;
		}

		/// <summary>
		/// Flags the messages \Deleted; PurgeDeletedMessages removes them.
		/// </summary>
		public bool Delete(string messageSet)
		{
			string tag = ImapHelper.NextRandomDigits();
			ImapResponse r = folder.IMAP4.SendCommand(tag, new Command((int)CommandCode.Store, MessageSetSelector.Empty(), tag, messageSet, "+FLAGS.SILENT (\\Deleted)"));
			CheckCompletion(tag, r, "STORE");
			return true;
		}

		public bool PurgeDeletedMessages()
		{
			return Expunge(folder.IMAP4);
		}

		public FlagCollection[] Flags(string messageSet, IndexType indexType)
		{
			ArrayList items = Fetch(messageSet, "(UID FLAGS)", indexType);
			FlagCollection[] flags = new FlagCollection[items.Count];
			for(int i = 0; i < flags.Length; i++)
			{
				flags[i] = ((FastItem)items[i]).Flags;
			}
			return flags;
		}

		public int[] ToUniqueIds(string messageSet, IndexType indexType)
		{
			ArrayList items = Fetch(messageSet, "UID", indexType);
			int[] uids = new int[items.Count];
			for(int i = 0; i < uids.Length; i++)
			{
				uids[i] = ((FastItem)items[i]).UniqueId;
			}
			return uids;
		}

		public DateTime[] InternalDate(string messageSet, IndexType indexType)
		{
			ArrayList items = Fetch(messageSet, "INTERNALDATE", indexType);
			DateTime[] dates = new DateTime[items.Count];
			for(int i = 0; i < dates.Length; i++)
			{
				dates[i] = ((FastItem)items[i]).InternalDate;
			}
			return dates;
		}

		public int[] Size(string messageSet, IndexType indexType)
		{
			ArrayList items = Fetch(messageSet, "RFC822.SIZE", indexType);
			int[] sizes = new int[items.Count];
			for(int i = 0; i < sizes.Length; i++)
			{
				sizes[i] = ((FastItem)items[i]).Size;
			}
			return sizes;
		}

		private ArrayList Fetch(string messageSet, string dataItem, IndexType indexType)
		{
			ImapHelper.RequireNonBlank("messageSet", messageSet);
			string tag = ImapHelper.NextRandomDigits();
			ImapResponse r = Command.Fetch(folder.IMAP4, tag, messageSet, dataItem, indexType == IndexType.UniqueId);
			CheckCompletion(tag, r, "FETCH");
			return FastItem.Parse(r.ToString());
		}

		/// <summary>
		/// Throws IMAPProtocolException unless the reply's tagged status line is OK.
		/// </summary>
		internal static void CheckCompletion(string tag, ImapResponse response, string command)
		{
			string text = response.ToString();
			if(!ImapHelper.GetLastLine(text).StartsWith(tag + " OK", StringComparison.OrdinalIgnoreCase))
			{
				throw new IMAPProtocolException(command + " failed: " + text);
			}
		}
	}
}
