/*
 * Holds one message's sender, recipient, date, subject, body, folder and mailbox in internal
 * fields, and public getters return four of them unchanged.
 */
using System;

namespace aspNetMmieInternal
{
	internal class ImapMessage
	{
		internal string Sender = null;
		internal string Recipient = null;
		/// <summary>
		/// Unset, this stays DateTime.MinValue, unlike the string fields, which start null.
		/// </summary>
		internal DateTime SentDate;
		internal string Subject = null;
		internal string Body = null;
		internal string Folder = null;
		internal string Mailbox = null;
		
		public string GetSubject()
		{
			return Subject;
		}
		
		public string GetBody()
		{
			return Body;
		}
		
		public string GetFolder()
		{
			return this.Folder;
		}

		public string GetMailbox()
		{
			return this.Mailbox;
		}
	}
}
