using System;
using System.Collections;
using System.Collections.Specialized;
using aspNetMmieInternal;

namespace aspNetIMAP
{
	/// <summary>
	/// A message's ENVELOPE (RFC 3501) as the server sent it. Address lists are keyed by e-mail
	/// address with the display name as value, as in MimeEnvelope.
	/// </summary>
	[Serializable]
	[CLSCompliant(true)]
	public class Envelope
	{
		private int messageNumber;
		private string date;
		private string subject;
		private NameValueCollection from;
		private NameValueCollection sender;
		private NameValueCollection replyTo;
		private NameValueCollection to;
		private NameValueCollection cc;
		private NameValueCollection bcc;
		private string inReplyTo;
		private string messageId;

		private Envelope()
		{
		}

		public int MessageNumber
		{
			get { return messageNumber; }
		}

		/// <summary>
		/// The Date header's text; null when the server sent NIL.
		/// </summary>
		public string Date
		{
			get { return date; }
		}

		/// <summary>
		/// The Subject header's text, still in its RFC 2047 form; null for NIL.
		/// </summary>
		public string Subject
		{
			get { return subject; }
		}

		public NameValueCollection From
		{
			get { return from; }
		}

		public NameValueCollection Sender
		{
			get { return sender; }
		}

		public NameValueCollection ReplyTo
		{
			get { return replyTo; }
		}

		public NameValueCollection To
		{
			get { return to; }
		}

		public NameValueCollection Cc
		{
			get { return cc; }
		}

		public NameValueCollection Bcc
		{
			get { return bcc; }
		}

		public string InReplyTo
		{
			get { return inReplyTo; }
		}

		public string MessageId
		{
			get { return messageId; }
		}

		/// <summary>
		/// One envelope for each FETCH item of the reply that carries one.
		/// </summary>
		public static Envelope[] Parse(string response)
		{
			ArrayList envelopes = new ArrayList();
			foreach(ResponseParser item in ResponseParser.GetUntaggedData(response, false))
			{
				ArrayList fields = item.Attribute("ENVELOPE") as ArrayList;
				if(fields == null || fields.Count < 10)
				{
					continue;
				}
				Envelope envelope = new Envelope();
				envelope.messageNumber = item.Number;
				envelope.date = fields[0] as string;
				envelope.subject = fields[1] as string;
				envelope.from = Addresses(fields[2]);
				envelope.sender = Addresses(fields[3]);
				envelope.replyTo = Addresses(fields[4]);
				envelope.to = Addresses(fields[5]);
				envelope.cc = Addresses(fields[6]);
				envelope.bcc = Addresses(fields[7]);
				envelope.inReplyTo = fields[8] as string;
				envelope.messageId = fields[9] as string;
				envelopes.Add(envelope);
			}
			return (Envelope[])envelopes.ToArray(typeof(Envelope));
		}

		/// <summary>
		/// Each address is (name route mailbox host); the markers of a group, which have no host,
		/// are left out.
		/// </summary>
		private static NameValueCollection Addresses(object field)
		{
			NameValueCollection addresses = new NameValueCollection();
			ArrayList list = field as ArrayList;
			if(list == null)
			{
				return addresses;
			}
			foreach(object value in list)
			{
				ArrayList address = value as ArrayList;
				if(address == null || address.Count < 4 || address[3] == null)
				{
					continue;
				}
				string name = address[0] as string;
				addresses[address[2] + "@" + address[3]] = name == null ? string.Empty : name;
			}
			return addresses;
		}
	}
}
