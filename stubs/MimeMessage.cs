// Stand-in: a small working replacement of the outside MIME library's MimeMessage (namespace
// aspNetMime), which cannot be had here. Written from this project's callers; not the maker's code.
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text;

namespace aspNetMime
{
	/// <summary>
	/// A message or message part: its headers and its body.
	/// </summary>
	[Serializable]
	public class MimeMessage
	{
		private static string licenseText;
		private HeaderCollection headers = new HeaderCollection();
		private string body = string.Empty;
		private Encoding encoding = Encoding.UTF8;

		public MimeMessage()
		{
		}

		public MimeMessage(string message) : this(message, null)
		{
		}

		/// <summary>
		/// Parses the text of a message; encoding is the one its bytes were read with.
		/// </summary>
		public MimeMessage(string message, Encoding encoding)
		{
			if(encoding != null)
			{
				this.encoding = encoding;
			}
			if(message == null)
			{
				return;
			}
			int split = message.IndexOf("\r\n\r\n");
			int length = 4;
			int lf = message.IndexOf("\n\n");
			if(split == -1 || (lf > -1 && lf < split))
			{
				split = lf;
				length = 2;
			}
			if(split == -1)
			{
				headers = HeaderCollection.ParseString(message);
				return;
			}
			headers = HeaderCollection.ParseString(message.Substring(0, split));
			body = message.Substring(split + length);
		}

		public static MimeMessage ParseString(string message)
		{
			return new MimeMessage(message);
		}

		public static MimeMessage ParseString(string message, Encoding encoding)
		{
			return new MimeMessage(message, encoding);
		}

		public static MimeMessage ParseBinary(byte[] data, Encoding encoding)
		{
			if(encoding == null)
			{
				encoding = Encoding.UTF8;
			}
			return new MimeMessage(encoding.GetString(data), encoding);
		}

		/// <summary>
		/// The first mailbox of the From header, or null.
		/// </summary>
		public Address From
		{
			get
			{
				Header h = headers["From"];
				if(h == null || h.Addresses.Count == 0)
				{
					return null;
				}
				return (Address)h.Addresses[0];
			}
		}

		public Header To
		{
			get { return headers["To"]; }
		}

		public Header CC
		{
			get { return headers["Cc"]; }
		}

		public Header Subject
		{
			get { return headers["Subject"]; }
		}

		public Header Date
		{
			get { return headers["Date"]; }
		}

		public Header ContentType
		{
			get { return headers["Content-Type"]; }
		}

		/// <summary>
		/// The text of the first text part, decoded; empty when there is none.
		/// </summary>
		public string MainBody
		{
			get
			{
				string type = MediaType();
				if(type.StartsWith("multipart/"))
				{
					foreach(MimeMessage part in Parts())
					{
						string text = part.MainBody;
						if(text.Length > 0)
						{
							return text;
						}
					}
					return string.Empty;
				}
				if(type.Length > 0 && !type.StartsWith("text/"))
				{
					return string.Empty;
				}
				return Utility.GetEncoding(Parameter("charset", "us-ascii")).GetString(Data());
			}
		}

		/// <summary>
		/// The content of this part with its transfer encoding undone.
		/// </summary>
		public byte[] Data()
		{
			string transfer = Header.EmptyHeader(headers["Content-Transfer-Encoding"]).Value.Trim().ToLower();
			if(transfer == "base64")
			{
				return Convert.FromBase64String(body.Replace("\r", string.Empty).Replace("\n", string.Empty).Replace(" ", string.Empty));
			}
			if(transfer == "quoted-printable")
			{
				return Utility.DecodeQPBytes(body, true);
			}
			return encoding.GetBytes(body);
		}

		/// <summary>
		/// The version of this replacement assembly.
		/// </summary>
		public string VersionNumber()
		{
			return Assembly.GetExecutingAssembly().GetName().Version.ToString();
		}

		/// <summary>
		/// Keeps the licence text; nothing is checked.
		/// </summary>
		public static void LoadLicenseString(string license)
		{
			licenseText = license;
		}

		/// <summary>
		/// Keeps the text of the licence file; nothing is checked.
		/// </summary>
		public static void LoadLicenseFile(string path)
		{
			licenseText = File.ReadAllText(path);
		}

		private string MediaType()
		{
			string value = Header.EmptyHeader(ContentType).Value;
			int semicolon = value.IndexOf(';');
			return (semicolon > -1 ? value.Substring(0, semicolon) : value).Trim().ToLower();
		}

		private string Parameter(string name, string fallback)
		{
			foreach(string item in Header.EmptyHeader(ContentType).Value.Split(';'))
			{
				int eq = item.IndexOf('=');
				if(eq > 0 && string.Compare(item.Substring(0, eq).Trim(), name, true) == 0)
				{
					return item.Substring(eq + 1).Trim().Trim('"');
				}
			}
			return fallback;
		}

		private ArrayList Parts()
		{
			ArrayList parts = new ArrayList();
			string boundary = Parameter("boundary", null);
			if(boundary == null)
			{
				return parts;
			}
			string[] pieces = body.Split(new string[] { "--" + boundary }, StringSplitOptions.None);
			// The text before the first boundary is the preamble; the piece after the closing
			// boundary starts with "--".
			for(int i = 1; i < pieces.Length; i++)
			{
				if(pieces[i].StartsWith("--"))
				{
					break;
				}
				string piece = pieces[i].StartsWith("\r\n") ? pieces[i].Substring(2) : pieces[i].TrimStart('\n');
				if(piece.EndsWith("\r\n"))
				{
					piece = piece.Substring(0, piece.Length - 2);
				}
				parts.Add(new MimeMessage(piece, encoding));
			}
			return parts;
		}
	}

	/// <summary>
	/// A list of messages or message parts.
	/// </summary>
	[Serializable]
	public class MimePartCollection : CollectionBase
	{
		public MimePartCollection()
		{
		}

		public void Add(MimeMessage message)
		{
			List.Add(message);
		}
	}

	public enum MimePriority
	{
		Normal,
		Highest,
		Lowest
	}
}
