using System;
using System.IO;
using System.Text;
using aspNetMmieInternal;

namespace aspNetIMAP
{
	/// <summary>
	/// SEARCH on the selected folder.
	/// </summary>
	[Serializable]
	[CLSCompliant(true)]
	public class SearchClient
	{
		private MailFolder folder;

		public SearchClient(MailFolder folder)
		{
			this.folder = folder;
		}

		/// <summary>
		/// Searches for the messages that match every flag key set in flags (ALL when none is) and
		/// returns their numbers as a message set for FETCH, such as "2,5,9"; empty when none match.
		/// </summary>
		public string FlagSet(SearchFlags flags)
		{
			StringBuilder keys = new StringBuilder();
			foreach(SearchFlags flag in Enum.GetValues(typeof(SearchFlags)))
			{
				if(flag != SearchFlags.None && ImapHelper.HasSearchFlags(flag, flags))
				{
					keys.Append(' ').Append(flag.ToString().ToUpper());
				}
			}
			if(keys.Length == 0)
			{
				keys.Append(" ALL");
			}
			string tag = ImapHelper.NextRandomDigits();
			ImapResponse r = folder.IMAP4.SendCommand(tag, new Command((int)CommandCode.Search, MessageSetSelector.Empty(), tag, keys.ToString().Substring(1)));
			MessageClient.CheckCompletion(tag, r, "SEARCH");
			StringBuilder set = new StringBuilder();
			StringReader reader = new StringReader(r.ToString());
			string line;
			while((line = reader.ReadLine()) != null)
			{
				if(!line.StartsWith("* SEARCH", StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}
				foreach(string number in line.Substring(8).Split(' '))
				{
					if(number.Length > 0)
					{
						set.Append(set.Length > 0 ? "," : string.Empty).Append(number);
					}
				}
			}
			return set.ToString();
		}
	}
}
