using System;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;

namespace aspNetMmieInternal
{
	/// <summary>
	/// Reads the untagged FETCH items of a server reply (RFC 3501): each item's attribute list and
	/// its data, the value of its BODY[...] or RFC822 attribute (a {n} literal, a quoted string or
	/// NIL).
	/// </summary>
	internal class ResponseParser
	{
		private static readonly Regex literalStart = new Regex(@"\G\{(\d+)\+?\}\r?\n");
		private string data = string.Empty;
		private int number = -1;
		private ArrayList attributes;

		/// <summary>
		/// item is one untagged item, such as "* 2 FETCH (UID 7 BODY[] {5}\r\nHello)".
		/// </summary>
		public ResponseParser(string item)
		{
			string[] head = item.Split(' ');
			if(head.Length > 1)
			{
				int.TryParse(head[1], out number);
			}
			int pos = item.IndexOf('(');
			if(pos > -1)
			{
				attributes = ReadValue(item, ref pos) as ArrayList;
			}
			for(int i = 0; attributes != null && i + 1 < attributes.Count; i += 2)
			{
				string name = ("" + attributes[i]).ToUpper();
				if(name.StartsWith("BODY[") || name.StartsWith("RFC822") && name != "RFC822.SIZE")
				{
					data = attributes[i + 1] as string;
					if(data == null)
					{
						data = string.Empty;
					}
					break;
				}
			}
		}

		/// <summary>
		/// The item's data; empty for NIL or when the item carries none.
		/// </summary>
		public string Data
		{
			get { return data; }
		}

		/// <summary>
		/// The message number the item is about, -1 when there is none.
		/// </summary>
		internal int Number
		{
			get { return number; }
		}

		/// <summary>
		/// The value of the named attribute: a string, an ArrayList for a list, null for NIL or
		/// when the item has no such attribute.
		/// </summary>
		internal object Attribute(string name)
		{
			for(int i = 0; attributes != null && i + 1 < attributes.Count; i += 2)
			{
				if(string.Compare("" + attributes[i], name, true) == 0)
				{
					return attributes[i + 1];
				}
			}
			return null;
		}

		/// <summary>
		/// Splits a reply into its untagged FETCH items; literals are skipped by their length, so
		/// their lines never start an item. With swapCRLF, lone line feeds in the data become CR LF.
		/// </summary>
		public static ResponseParser[] GetUntaggedData(string response, bool swapCRLF)
		{
			ArrayList items = new ArrayList();
			int pos = 0;
			while(pos < response.Length)
			{
				int end = ItemEnd(response, pos);
				string item = response.Substring(pos, end - pos);
				string[] head = item.Split(new char[]{' '}, 4);
				if(item.StartsWith("* ") && head.Length > 2 && head[2].ToUpper().StartsWith("FETCH"))
				{
					ResponseParser parser = new ResponseParser(item);
					if(swapCRLF)
					{
						parser.data = parser.data.Replace("\r\n", "\n").Replace("\n", "\r\n");
					}
					items.Add(parser);
				}
				pos = end;
			}
			return (ResponseParser[])items.ToArray(typeof(ResponseParser));
		}

		public static string[] SelectData(ResponseParser[] items)
		{
			string[] data = new string[items.Length];
			for(int i = 0; i < items.Length; i++)
			{
				data[i] = items[i].Data;
			}
			return data;
		}

		/// <summary>
		/// Given the tail of a FETCH reply that starts inside the fetched data, returns the part
		/// that still belongs to the data: the tagged status line and the ")" that closes the FETCH
		/// item are cut off.
		/// </summary>
		public static string StripStatusTrailer(string trailer)
		{
			string text = trailer.TrimEnd('\r', '\n');
			int lastLine = text.LastIndexOf('\n');
			text = lastLine > -1 ? text.Substring(0, lastLine + 1) : string.Empty;
			int close = text.LastIndexOf(')');
			return close > -1 ? text.Substring(0, close) : text;
		}

		/// <summary>
		/// Reads one value at pos and moves pos past it: an ArrayList for a parenthesized list, a
		/// string for an atom, a quoted string or a literal, null for NIL.
		/// </summary>
		internal static object ReadValue(string text, ref int pos)
		{
			while(pos < text.Length && char.IsWhiteSpace(text[pos]))
			{
				pos++;
			}
			if(pos >= text.Length)
			{
				return null;
			}
			char c = text[pos];
			if(c == '(')
			{
				ArrayList list = new ArrayList();
				pos++;
				while(true)
				{
					while(pos < text.Length && char.IsWhiteSpace(text[pos]))
					{
						pos++;
					}
					if(pos >= text.Length)
					{
						return list;
					}
					if(text[pos] == ')')
					{
						pos++;
						return list;
					}
					list.Add(ReadValue(text, ref pos));
				}
			}
			if(c == '"')
			{
				StringBuilder sb = new StringBuilder();
				for(pos++; pos < text.Length; pos++)
				{
					if(text[pos] == '\\' && pos + 1 < text.Length)
					{
						sb.Append(text[++pos]);
					}
					else if(text[pos] == '"')
					{
						pos++;
						break;
					}
					else
					{
						sb.Append(text[pos]);
					}
				}
				return sb.ToString();
			}
			Match m = literalStart.Match(text, pos);
			if(m.Success)
			{
				int start = pos + m.Length;
				pos = SkipBytes(text, start, int.Parse(m.Groups[1].Value));
				return text.Substring(start, pos - start);
			}
			int atomStart = pos;
			int depth = 0;
			for(; pos < text.Length; pos++)
			{
				c = text[pos];
				if(c == '[')
				{
					depth++;
				}
				else if(c == ']')
				{
					depth--;
				}
				else if(depth <= 0 && (c == '(' || c == ')' || char.IsWhiteSpace(c)))
				{
					break;
				}
			}
			if(pos == atomStart)
			{
				pos++;
			}
			string atom = text.Substring(atomStart, pos - atomStart);
			if(string.Compare(atom, "NIL", true) == 0)
			{
				return null;
			}
			return atom;
		}

		/// <summary>
		/// The index after count bytes of UTF-8 text from start, since a literal's length counts
		/// the bytes the server sent.
		/// </summary>
		private static int SkipBytes(string text, int start, int count)
		{
			int pos = start;
			for(int bytes = 0; pos < text.Length && bytes < count; pos++)
			{
				char c = text[pos];
				bytes += c < 0x80 ? 1 : c < 0x800 || char.IsSurrogate(c) ? 2 : 3;
			}
			return pos;
		}

		/// <summary>
		/// The index after the line that ends the item starting at pos: a line end outside
		/// literals, quoted strings and open parentheses.
		/// </summary>
		private static int ItemEnd(string text, int pos)
		{
			int depth = 0;
			while(pos < text.Length)
			{
				char c = text[pos];
				Match m = c == '{' ? literalStart.Match(text, pos) : null;
				if(m != null && m.Success)
				{
					pos = SkipBytes(text, pos + m.Length, int.Parse(m.Groups[1].Value));
					continue;
				}
				if(c == '"')
				{
					for(pos++; pos < text.Length && text[pos] != '"' && text[pos] != '\n'; pos++)
					{
						if(text[pos] == '\\')
						{
							pos++;
						}
					}
				}
				else if(c == '(')
				{
					depth++;
				}
				else if(c == ')')
				{
					depth--;
				}
				else if(c == '\n' && depth <= 0)
				{
					return pos + 1;
				}
				pos++;
			}
			return pos;
		}
	}
}
