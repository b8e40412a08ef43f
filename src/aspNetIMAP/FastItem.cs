using System;
using System.Collections;
using System.Globalization;
using aspNetMmieInternal;

namespace aspNetIMAP
{
	/// <summary>
	/// The FETCH FAST items of one message: flags, internal date and size; and its UID when the
	/// server sent it.
	/// </summary>
	[Serializable]
	[CLSCompliant(true)]
	public class FastItem
	{
		private int messageNumber;
		private int uniqueId = -1;
		private FlagCollection flags = new FlagCollection();
		private DateTime internalDate = DateTime.MinValue;
		private int size = -1;

		private FastItem()
		{
		}

		public int MessageNumber
		{
			get { return messageNumber; }
		}

		/// <summary>
		/// -1 when the reply has no UID.
		/// </summary>
		public int UniqueId
		{
			get { return uniqueId; }
		}

		public FlagCollection Flags
		{
			get { return flags; }
		}

		/// <summary>
		/// The date and time as the server wrote them; like IMAPUtility.FromInternalIMAPDate, the
		/// zone is not applied. DateTime.MinValue when the reply has none.
		/// </summary>
		public DateTime InternalDate
		{
			get { return internalDate; }
		}

		/// <summary>
		/// RFC822.SIZE; -1 when the reply has none.
		/// </summary>
		public int Size
		{
			get { return size; }
		}

		/// <summary>
		/// One FastItem for each FETCH item of the reply.
		/// </summary>
		public static ArrayList Parse(string response)
		{
			ArrayList items = new ArrayList();
			foreach(ResponseParser parser in ResponseParser.GetUntaggedData(response, false))
			{
				FastItem item = new FastItem();
				item.messageNumber = parser.Number;
				string value = parser.Attribute("UID") as string;
				if(value != null)
				{
					item.uniqueId = int.Parse(value);
				}
				ArrayList flagList = parser.Attribute("FLAGS") as ArrayList;
				if(flagList != null)
				{
					item.flags = new FlagCollection(string.Join(" ", (string[])flagList.ToArray(typeof(string))), item.uniqueId);
				}
				value = parser.Attribute("INTERNALDATE") as string;
				if(value != null)
				{
					value = value.Trim();
					int zone = value.LastIndexOf(' ');
					item.internalDate = DateTime.ParseExact(zone > 0 ? value.Substring(0, zone) : value, "d-MMM-yyyy HH:mm:ss", CultureInfo.InvariantCulture);
				}
				value = parser.Attribute("RFC822.SIZE") as string;
				if(value != null)
				{
					item.size = int.Parse(value);
				}
				items.Add(item);
			}
			return items;
		}
	}
}
