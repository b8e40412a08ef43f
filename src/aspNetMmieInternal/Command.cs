using System;
using System.Text;
using aspNetIMAP;

namespace aspNetMmieInternal
{
	/// <summary>
	/// The commands IMAP4 and its clients send; a Command keeps its code as a number.
	/// </summary>
	internal enum CommandCode
	{
		CUSTOM = 0,
		CAPABILITY = 1,
		LOGOUT = 2,
		Login = 3,
		AuthLogin = 4,
		NoOp = 5,
		Create = 6,
		Delete = 7,
		Rename = 8,
		Select = 9,
		Subscribe = 10,
		Unsubscribe = 11,
		List = 12,
		Status = 13,
		Close = 14,
		Lsub = 15,
		GetQuota = 16,
		GetQuotaRoot = 17,
		Fetch = 18,
		Store = 19,
		Expunge = 20,
		Check = 21,
		Search = 22,
		Examine = 25
	}

	/// <summary>
	/// One command line: "tag KEYWORD arguments\r\n". args[0] is the tag; the other arguments are
	/// sent as given, so callers quote mailbox names themselves. A message set with the UniqueId
	/// index type makes it a UID command.
	/// </summary>
	[Serializable]
	internal class Command
	{
		private static readonly string[] keywords = new string[]{
			string.Empty, "CAPABILITY", "LOGOUT", "LOGIN", "AUTHENTICATE LOGIN", "NOOP", "CREATE", "DELETE",
			"RENAME", "SELECT", "SUBSCRIBE", "UNSUBSCRIBE", "LIST", "STATUS", "CLOSE", "LSUB", "GETQUOTA",
			"GETQUOTAROOT", "FETCH", "STORE", "EXPUNGE", "CHECK", "SEARCH", string.Empty, string.Empty, "EXAMINE"};

		private int code;
		private MessageSetSelector selector;
		private string requestText = string.Empty;
		/// <summary>
		/// Null while the log shows the request text itself.
		/// </summary>
		private string logText;
		private bool continuation;

		public Command(int code)
		{
			this.code = code;
			this.selector = MessageSetSelector.Empty();
			this.continuation = code == (int)CommandCode.AuthLogin;
		}

		public Command(int code, MessageSetSelector selector, params string[] args) : this(code)
		{
			if(selector != null)
			{
				this.selector = selector;
			}
			StringBuilder sb = new StringBuilder(args[0]).Append(' ');
			if(this.selector.IndexKind == IndexType.UniqueId)
			{
				sb.Append("UID ");
			}
			sb.Append(GetName());
			for(int i = 1; i < args.Length; i++)
			{
				sb.Append(' ').Append(args[i]);
			}
			// STATUS needs the list of items that FolderInformation reads, and GETQUOTA a quota
			// root; the callers send neither.
			if(code == (int)CommandCode.Status && args.Length == 2)
			{
				sb.Append(" (MESSAGES RECENT UIDNEXT UIDVALIDITY UNSEEN)");
			}
			else if(code == (int)CommandCode.GetQuota && args.Length == 1)
			{
				sb.Append(" \"\"");
			}
			requestText = sb.Append("\r\n").ToString();
		}

		/// <summary>
		/// The command keyword, as IMAP4 strips it from untagged replies.
		/// </summary>
		public string GetName()
		{
			if(code < 0 || code >= keywords.Length)
			{
				return string.Empty;
			}
			return keywords[code];
		}

		public string GetRequestText()
		{
			return requestText;
		}

		/// <summary>
		/// Replaces the text sent; a log text set before is kept.
		/// </summary>
		public void SetRequestText(string text)
		{
			requestText = text;
		}

		public string GetLogText()
		{
			if(logText == null)
			{
				return requestText;
			}
			return logText;
		}

		public void SetLogText(string text)
		{
			logText = text;
		}

		/// <summary>
		/// Makes the command one line of an AUTHENTICATE exchange: both the request and the log
		/// text become the argument, so a mask set on the log text before does not carry over to
		/// the next step.
		/// </summary>
		public void SetArgument(string argument)
		{
			requestText = argument + "\r\n";
			logText = requestText;
			continuation = true;
		}

		/// <summary>
		/// True for the AUTHENTICATE LOGIN exchange, whose server prompts start with "+ ".
		/// </summary>
		public bool ExpectsContinuation()
		{
			return continuation;
		}

		internal bool IsUidSearch()
		{
			return code == (int)CommandCode.Search && selector.IndexKind == IndexType.UniqueId;
		}

		/// <summary>
		/// Sends FETCH, or UID FETCH when uid is true, for the message set and data item.
		/// </summary>
		public static ImapResponse Fetch(IMAP4 imap, string tag, string messageSet, string dataItem, bool uid)
		{
			MessageSetSelector selector = new MessageSetSelector(messageSet, uid ? IndexType.UniqueId : IndexType.Ordinal);
			return imap.SendCommand(tag, new Command((int)CommandCode.Fetch, selector, tag, messageSet, dataItem));
		}
	}
}
