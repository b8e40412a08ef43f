// Stand-in: a small working replacement of the outside MIME library's header classes (namespace
// aspNetMime), which cannot be had here. Written from this project's callers; not the maker's code.
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace aspNetMime
{
	/// <summary>
	/// One mailbox of an address header.
	/// </summary>
	[Serializable]
	public class Address
	{
		private string name;
		private string emailAddress;

		internal Address(string name, string emailAddress)
		{
			this.name = name;
			this.emailAddress = emailAddress;
		}

		/// <summary>
		/// The display name, decoded; null when there is none.
		/// </summary>
		public string Name
		{
			get { return name; }
		}

		public string EmailAddress
		{
			get { return emailAddress; }
		}

		public override string ToString()
		{
			return name == null ? emailAddress : "\"" + name + "\" <" + emailAddress + ">";
		}
	}

	/// <summary>
	/// One header field, its value unfolded and decoded (RFC 2047).
	/// </summary>
	[Serializable]
	public class Header
	{
		private static readonly Regex AngleAddress = new Regex(@"^(.*)<([^<>]*)>\s*$");
		private string name;
		private string rawValue;

		internal Header(string name, string rawValue)
		{
			this.name = name;
			this.rawValue = rawValue;
		}

		internal string Name
		{
			get { return name; }
		}

		public string Value
		{
			get { return Utility.DecodeWords(rawValue); }
		}

		/// <summary>
		/// The mailboxes the value lists, as Address objects; group names are left out.
		/// </summary>
		public ArrayList Addresses
		{
			get
			{
				ArrayList list = new ArrayList();
				foreach(string part in SplitList(rawValue))
				{
					string item = part.Trim();
					int colon = item.IndexOf(':');
					int quote = item.IndexOf('"');
					if(colon > -1 && (quote == -1 || quote > colon))
					{
						item = item.Substring(colon + 1).Trim();
					}
					item = item.TrimEnd(';').Trim();
					if(item.Length == 0)
					{
						continue;
					}
					Match m = AngleAddress.Match(item);
					string display = null;
					string email = item;
					if(m.Success)
					{
						display = m.Groups[1].Value.Trim().Trim('"').Replace("\\\"", "\"");
						email = m.Groups[2].Value.Trim();
					}
					else if(item.EndsWith(")") && item.IndexOf('(') > 0)
					{
						display = item.Substring(item.IndexOf('(') + 1).TrimEnd(')').Trim();
						email = item.Substring(0, item.IndexOf('(')).Trim();
					}
					if(display != null && display.Length == 0)
					{
						display = null;
					}
					list.Add(new Address(Utility.DecodeWords(display), email));
				}
				return list;
			}
		}

		public static Header EmptyHeader(Header header)
		{
			if(header == null)
			{
				return new Header(string.Empty, string.Empty);
			}
			return header;
		}

		public override string ToString()
		{
			return Value;
		}

		/// <summary>
		/// Splits at commas that stand outside quotes, angle brackets and comments.
		/// </summary>
		private static ArrayList SplitList(string value)
		{
			ArrayList parts = new ArrayList();
			StringBuilder sb = new StringBuilder();
			bool quoted = false;
			int depth = 0;
			for(int i = 0; i < value.Length; i++)
			{
				char c = value[i];
				if(c == '\\' && quoted && i + 1 < value.Length)
				{
					sb.Append(c).Append(value[++i]);
					continue;
				}
				if(c == '"')
				{
					quoted = !quoted;
				}
				else if(!quoted && (c == '<' || c == '('))
				{
					depth++;
				}
				else if(!quoted && (c == '>' || c == ')'))
				{
					depth--;
				}
				else if(!quoted && depth == 0 && c == ',')
				{
					parts.Add(sb.ToString());
					sb.Length = 0;
					continue;
				}
				sb.Append(c);
			}
			parts.Add(sb.ToString());
			return parts;
		}
	}

	/// <summary>
	/// The header fields of a message, looked up by name ignoring case.
	/// </summary>
	[Serializable]
	public class HeaderCollection : CollectionBase
	{
		public HeaderCollection()
		{
		}

		/// <summary>
		/// The first field of that name, or null.
		/// </summary>
		public Header this[string name]
		{
			get
			{
				foreach(Header h in List)
				{
					if(string.Compare(h.Name, name, true) == 0)
					{
						return h;
					}
				}
				return null;
			}
		}

		/// <summary>
		/// Reads header lines up to the first blank line, joining folded lines.
		/// </summary>
		public static HeaderCollection ParseString(string headers)
		{
			HeaderCollection collection = new HeaderCollection();
			StringReader reader = new StringReader(headers == null ? string.Empty : headers);
			string line;
			string current = null;
			while((line = reader.ReadLine()) != null && line.Length > 0)
			{
				if((line[0] == ' ' || line[0] == '\t') && current != null)
				{
					current += " " + line.Trim();
					continue;
				}
				collection.AddLine(current);
				current = line;
			}
			collection.AddLine(current);
			return collection;
		}

		private void AddLine(string line)
		{
			int colon = line == null ? -1 : line.IndexOf(':');
			if(colon > 0)
			{
				List.Add(new Header(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim()));
			}
		}
	}
}
