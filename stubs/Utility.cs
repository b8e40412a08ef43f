// Stand-in: a small working replacement of the outside MIME library's Utility class (namespace
// aspNetMime), which cannot be had here. Written from this project's callers; not the maker's code.
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace aspNetMime
{
	/// <summary>
	/// Date and content-transfer decoding helpers.
	/// </summary>
	public class Utility
	{
		private static readonly Regex EncodedWord = new Regex(@"=\?([^?]+)\?([bBqQ])\?([^?]*)\?=(\s+(?==\?))?");
		private static readonly Regex DateRegex = new Regex(@"(\d{1,2})\s+([A-Za-z]{3})[a-z]*\s+(\d{2,4})\s+(\d{1,2}):(\d{2})(?::(\d{2}))?\s*([+-]\d{4}|[A-Za-z]+)?");
		private static readonly string[] Months = {"jan","feb","mar","apr","may","jun","jul","aug","sep","oct","nov","dec"};

		/// <summary>
		/// Reads an RFC 822 date such as "Tue, 1 Jul 2003 10:52:37 +0200" and applies its zone;
		/// the result is in local time.
		/// </summary>
		public static DateTime FromEmailDate(Header date)
		{
			Match m = DateRegex.Match(Header.EmptyHeader(date).Value);
			if(!m.Success)
			{
				throw new FormatException("Not an RFC 822 date: " + date);
			}
			int year = int.Parse(m.Groups[3].Value);
			if(year < 100)
			{
				year += year < 50 ? 2000 : 1900;
			}
			int month = Array.IndexOf(Months, m.Groups[2].Value.ToLower()) + 1;
			int second = m.Groups[6].Success ? int.Parse(m.Groups[6].Value) : 0;
			TimeSpan offset = TimeSpan.Zero;
			string zone = m.Groups[7].Value;
			if(zone.Length == 5 && (zone[0] == '+' || zone[0] == '-'))
			{
				offset = new TimeSpan(int.Parse(zone.Substring(1, 2)), int.Parse(zone.Substring(3, 2)), 0);
				if(zone[0] == '-')
				{
					offset = offset.Negate();
				}
			}
			else if(zone.Length == 3 && "ECMP".IndexOf(char.ToUpper(zone[0])) > -1 && "SD".IndexOf(char.ToUpper(zone[1])) > -1)
			{
				// North American zones: EST -5 ... PDT -7.
				int hours = -5 - "ECMP".IndexOf(char.ToUpper(zone[0])) + (char.ToUpper(zone[1]) == 'D' ? 1 : 0);
				offset = new TimeSpan(hours, 0, 0);
			}
			DateTimeOffset value = new DateTimeOffset(year, month, int.Parse(m.Groups[1].Value), int.Parse(m.Groups[4].Value), int.Parse(m.Groups[5].Value), second, offset);
			return value.LocalDateTime;
		}

		public static string FromBase64String(string text, string charset)
		{
			return GetEncoding(charset).GetString(Convert.FromBase64String(Regex.Replace(text, @"\s", string.Empty)));
		}

		/// <summary>
		/// Decodes quoted-printable text. body is true for a message body (soft line breaks are
		/// joined); false for the Q encoding of a header word, where '_' stands for a space.
		/// </summary>
		public static string DecodeQP(string text, string charset, bool body)
		{
			return GetEncoding(charset).GetString(DecodeQPBytes(text, body));
		}

		internal static byte[] DecodeQPBytes(string text, bool body)
		{
			MemoryStream ms = new MemoryStream();
			for(int i = 0; i < text.Length; i++)
			{
				char c = text[i];
				if(c == '=' && body && i + 1 < text.Length && (text[i + 1] == '\r' || text[i + 1] == '\n'))
				{
					i += (text[i + 1] == '\r' && i + 2 < text.Length && text[i + 2] == '\n') ? 2 : 1;
				}
				else if(c == '=' && i + 2 < text.Length && Uri.IsHexDigit(text[i + 1]) && Uri.IsHexDigit(text[i + 2]))
				{
					ms.WriteByte((byte)Convert.ToInt32(text.Substring(i + 1, 2), 16));
					i += 2;
				}
				else if(c == '_' && !body)
				{
					ms.WriteByte(32);
				}
				else
				{
					byte[] b = Encoding.UTF8.GetBytes(c.ToString());
					ms.Write(b, 0, b.Length);
				}
			}
			return ms.ToArray();
		}

		/// <summary>
		/// Decodes the RFC 2047 encoded words in a header value; blanks between two encoded words
		/// are dropped.
		/// </summary>
		internal static string DecodeWords(string value)
		{
			if(value == null)
			{
				return null;
			}
			return EncodedWord.Replace(value, delegate(Match m)
			{
				try
				{
					string charset = m.Groups[1].Value.Split('*')[0];
					if(m.Groups[2].Value.ToUpper() == "B")
					{
						return FromBase64String(m.Groups[3].Value, charset);
					}
					return DecodeQP(m.Groups[3].Value, charset, false);
				}
				catch(Exception)
				{
					return m.Value;
				}
			});
		}

		internal static Encoding GetEncoding(string charset)
		{
			try
			{
				return Encoding.GetEncoding(charset.Trim().Trim('"'));
			}
			catch(Exception)
			{
				return Encoding.UTF8;
			}
		}
	}
}
