using System;
using System.Collections;
using System.IO;
using System.Text;

namespace aspNetIMAP
{
	/// <summary>
	/// A list of mail folders, as LIST and LSUB give them.
	/// </summary>
	[Serializable]
	[CLSCompliant(true)]
	public class MailFolderCollection : CollectionBase
	{
		private IMAP4 imap;

		public MailFolderCollection()
		{
		}

		public MailFolderCollection(IMAP4 imap)
		{
			this.imap = imap;
		}

		public MailFolder this[int index]
		{
			get { return (MailFolder)List[index]; }
		}

		public int Add(MailFolder folder)
		{
			return List.Add(folder);
		}

		/// <summary>
		/// One folder for each untagged LIST line of the reply, connected to imap.
		/// </summary>
		public static MailFolderCollection Parse(string response, IMAP4 imap, Encoding encoding)
		{
			MailFolderCollection folders = new MailFolderCollection(imap);
			StringReader reader = new StringReader(response);
			string line;
			while((line = reader.ReadLine()) != null)
			{
				if(line.StartsWith("* LIST ", StringComparison.OrdinalIgnoreCase))
				{
					MailFolder folder = MailFolder.ParseListResponse(line, encoding);
					folder.IMAP4 = imap;
					folders.Add(folder);
				}
			}
			return folders;
		}
	}
}
