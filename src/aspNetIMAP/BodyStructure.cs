using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using aspNetMmieInternal;

namespace aspNetIMAP
{
	/// <summary>
	/// The MIME structure of a message as BODYSTRUCTURE (RFC 3501) gives it: one node per part,
	/// with the part's section id ("1", "1.2"...) for fetching it.
	/// </summary>
	[Serializable]
	[CLSCompliant(true)]
	public class BodyStructure
	{
		private string contentType = string.Empty;
		private string contentSubType = string.Empty;
		private string contentDisposition;
		private string contentTransferEncoding;
		private string bodySectionId = string.Empty;
		private int size;
		/// <summary>
		/// Content-Type and Content-Disposition parameters, by lower-case name.
		/// </summary>
		internal Hashtable parameters = new Hashtable();
		private BodyStructure[] parts = new BodyStructure[0];

		/// <summary>
		/// bodyStructure is the BODYSTRUCTURE value, alone or inside the FETCH reply that carries
		/// it.
		/// </summary>
		public BodyStructure(string bodyStructure)
		{
			int pos = bodyStructure.IndexOf("BODYSTRUCTURE", StringComparison.OrdinalIgnoreCase);
			pos = pos < 0 ? bodyStructure.IndexOf('(') : pos + 13;
			ArrayList list = pos < 0 ? null : ResponseParser.ReadValue(bodyStructure, ref pos) as ArrayList;
			if(list != null)
			{
				Read(list, string.Empty, true);
			}
		}

		internal BodyStructure()
		{
		}

		/// <summary>
		/// The media type, such as "text" or "multipart".
		/// </summary>
		public string ContentType
		{
			get { return contentType; }
		}

		/// <summary>
		/// The media subtype, such as "plain" or "mixed".
		/// </summary>
		public string ContentSubType
		{
			get { return contentSubType; }
		}

		public string CharSet
		{
			get { return parameters["charset"] as string; }
		}

		/// <summary>
		/// "inline", "attachment" or null when the part has no disposition.
		/// </summary>
		public string ContentDisposition
		{
			get { return contentDisposition; }
		}

		public string ContentTransferEncoding
		{
			get { return contentTransferEncoding; }
		}

		/// <summary>
		/// The file name as sent (filename, else name); DecodedName decodes it.
		/// </summary>
		public string Name
		{
			get
			{
				string name = parameters["filename"] as string;
				return name != null ? name : parameters["name"] as string;
			}
		}

		/// <summary>
		/// The section to fetch this part with: "" for a multipart message as a whole, "1" for the
		/// body of a single-part message.
		/// </summary>
		public string BodySectionId
		{
			get { return bodySectionId; }
		}

		/// <summary>
		/// The size in bytes as the server counts it.
		/// </summary>
		public int Size
		{
			get { return size; }
		}

		/// <summary>
		/// The parts of a multipart, or the body of an attached message.
		/// </summary>
		public BodyStructure[] Parts
		{
			get { return parts; }
		}

		/// <summary>
		/// Every attachment of the message, in order.
		/// </summary>
		public BodyStructureAttachment[] Attachments()
		{
			ArrayList list = new ArrayList();
			CollectAttachments(list);
			return (BodyStructureAttachment[])list.ToArray(typeof(BodyStructureAttachment));
		}

		/// <summary>
		/// The first attachment of that name, ignoring case; null when there is none.
		/// </summary>
		public BodyStructure FindAttachment(string name)
		{
			foreach(BodyStructureAttachment attachment in Attachments())
			{
				if(string.Compare(attachment.DecodedName(), name, true) == 0 || string.Compare(attachment.Name, name, true) == 0)
				{
					return attachment;
				}
			}
			return null;
		}

		public BodyStructure FindAttachment(int index)
		{
			BodyStructureAttachment[] attachments = Attachments();
			if(index < 0 || index >= attachments.Length)
			{
				return null;
			}
			return attachments[index];
		}

		/// <summary>
		/// The first part, this one included, of a type such as "text/plain".
		/// </summary>
		public BodyStructure FindByContentType(string contentType)
		{
			if(string.Compare(this.contentType + "/" + contentSubType, contentType.Trim(), true) == 0)
			{
				return this;
			}
			foreach(BodyStructure part in parts)
			{
				BodyStructure found = part.FindByContentType(contentType);
				if(found != null)
				{
					return found;
				}
			}
			return null;
		}

		/// <summary>
		/// One line per part: section id, type and file name, indented by depth.
		/// </summary>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			Describe(sb, string.Empty);
			return sb.ToString();
		}

		private void Describe(StringBuilder sb, string indent)
		{
			sb.Append(indent).Append(bodySectionId).Append(' ').Append(contentType).Append('/').Append(contentSubType);
			if(Name != null)
			{
				sb.Append(' ').Append(Name);
			}
			sb.Append("\r\n");
			foreach(BodyStructure part in parts)
			{
				part.Describe(sb, indent + "  ");
			}
		}

		private void CollectAttachments(ArrayList list)
		{
			if(this is BodyStructureAttachment)
			{
				list.Add(this);
			}
			foreach(BodyStructure part in parts)
			{
				part.CollectAttachments(list);
			}
		}

		/// <summary>
		/// A part that is not a multipart and is marked as an attachment or carries a file name.
		/// </summary>
		private bool IsAttachment()
		{
			if(contentType == "multipart")
			{
				return false;
			}
			if(string.Compare(contentDisposition, "attachment", true) == 0)
			{
				return true;
			}
			foreach(string key in parameters.Keys)
			{
				if(key.StartsWith("filename") || key.StartsWith("name"))
				{
					return true;
				}
			}
			return false;
		}

		private static BodyStructure Create(ArrayList list, string id)
		{
			BodyStructure part = new BodyStructure();
			part.Read(list, id, false);
			if(part.IsAttachment())
			{
				part = new BodyStructureAttachment();
				part.Read(list, id, false);
			}
			return part;
		}

		private void Read(ArrayList list, string id, bool root)
		{
			bodySectionId = id;
			if(list.Count > 0 && list[0] is ArrayList)
			{
				ArrayList children = new ArrayList();
				int i = 0;
				for(; i < list.Count && list[i] is ArrayList; i++)
				{
					children.Add(Create((ArrayList)list[i], id.Length == 0 ? (i + 1).ToString() : id + "." + (i + 1)));
				}
				contentType = "multipart";
				contentSubType = Text(list, i).ToLower();
				ReadParameters(list, i + 1);
				ReadDisposition(list, i + 2);
				parts = (BodyStructure[])children.ToArray(typeof(BodyStructure));
				return;
			}
			if(root)
			{
				bodySectionId = "1";
			}
			contentType = Text(list, 0).ToLower();
			contentSubType = Text(list, 1).ToLower();
			ReadParameters(list, 2);
			contentTransferEncoding = Text(list, 5);
			int.TryParse(Text(list, 6), out size);
			// Text parts add a line count; an attached message adds its envelope, its body and a
			// line count before the extension data.
			int extension = 7;
			if(contentType == "text")
			{
				extension = 8;
			}
			else if(contentType == "message" && contentSubType == "rfc822" && list.Count > 8 && list[8] is ArrayList)
			{
				ArrayList body = (ArrayList)list[8];
				parts = new BodyStructure[]{ Create(body, body.Count > 0 && body[0] is ArrayList ? bodySectionId : bodySectionId + ".1") };
				extension = 10;
			}
			ReadDisposition(list, extension + 1);
		}

		private void ReadParameters(ArrayList list, int index)
		{
			ArrayList pairs = index < list.Count ? list[index] as ArrayList : null;
			for(int i = 0; pairs != null && i + 1 < pairs.Count; i += 2)
			{
				parameters[("" + pairs[i]).ToLower()] = pairs[i + 1] as string;
			}
		}

		private void ReadDisposition(ArrayList list, int index)
		{
			ArrayList disposition = index < list.Count ? list[index] as ArrayList : null;
			if(disposition != null && disposition.Count > 0)
			{
				contentDisposition = disposition[0] as string;
				ReadParameters(disposition, 1);
			}
		}

		private static string Text(ArrayList list, int index)
		{
			string text = index < list.Count ? list[index] as string : null;
			return text == null ? string.Empty : text;
		}
	}

	/// <summary>
	/// A part of a message that is an attachment.
	/// </summary>
	[Serializable]
	[CLSCompliant(true)]
	public class BodyStructureAttachment : BodyStructure
	{
		private static readonly Regex encodedWord = new Regex(@"=\?([^?]+)\?([bBqQ])\?([^?]*)\?=(\s+(?==\?))?");

		internal BodyStructureAttachment()
		{
		}

		/// <summary>
		/// The file name with its RFC 2231 parameter encoding or RFC 2047 encoded words undone.
		/// </summary>
		public string DecodedName()
		{
			string name = JoinExtended("filename");
			if(name == null)
			{
				name = JoinExtended("name");
			}
			if(name != null)
			{
				return name;
			}
			name = Name;
			if(name == null)
			{
				return null;
			}
			return encodedWord.Replace(name, delegate(Match m)
			{
				try
				{
					Encoding encoding = Encoding.GetEncoding(m.Groups[1].Value.Split('*')[0]);
					if(m.Groups[2].Value.ToUpper() == "B")
					{
						return encoding.GetString(Convert.FromBase64String(m.Groups[3].Value));
					}
					return encoding.GetString(PercentDecode(m.Groups[3].Value.Replace('_', ' '), '='));
				}
				catch(Exception)
				{
					return m.Value;
				}
			});
		}

		/// <summary>
		/// Joins the RFC 2231 forms of a parameter: "name*" or the sections "name*0*", "name*1"...;
		/// null when the parameter has none of them.
		/// </summary>
		private string JoinExtended(string key)
		{
			MemoryStream bytes = new MemoryStream();
			string charset = null;
			bool found = false;
			for(int i = -1; ; i++)
			{
				string section = i < 0 ? key : key + "*" + i;
				string value = parameters[section + "*"] as string;
				bool extended = value != null;
				if(!extended)
				{
					value = i < 0 ? null : parameters[section] as string;
				}
				if(value == null)
				{
					if(i < 0)
					{
						continue;
					}
					break;
				}
				found = true;
				if(extended && charset == null)
				{
					string[] head = value.Split(new char[]{'\''}, 3);
					if(head.Length == 3)
					{
						charset = head[0];
						value = head[2];
					}
				}
				byte[] data = extended ? PercentDecode(value, '%') : Encoding.ASCII.GetBytes(value);
				bytes.Write(data, 0, data.Length);
				if(i < 0)
				{
					break;
				}
			}
			if(!found)
			{
				return null;
			}
			Encoding encoding = Encoding.UTF8;
			try
			{
				if(charset != null && charset.Length > 0)
				{
					encoding = Encoding.GetEncoding(charset);
				}
			}
			catch(Exception)
			{
			}
			return encoding.GetString(bytes.ToArray());
		}

		private static byte[] PercentDecode(string text, char escape)
		{
			MemoryStream bytes = new MemoryStream();
			for(int i = 0; i < text.Length; i++)
			{
				if(text[i] == escape && i + 2 < text.Length && Uri.IsHexDigit(text[i + 1]) && Uri.IsHexDigit(text[i + 2]))
				{
					bytes.WriteByte((byte)Convert.ToInt32(text.Substring(i + 1, 2), 16));
					i += 2;
				}
				else
				{
					byte[] data = Encoding.UTF8.GetBytes(text[i].ToString());
					bytes.Write(data, 0, data.Length);
				}
			}
			return bytes.ToArray();
		}
	}
}
