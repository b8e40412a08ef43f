using System;
using System.Text;
using aspNetMmieInternal;

namespace aspNetIMAP
{
	/// <summary>
	/// This class represents folder information.
	/// </summary>
	[Serializable]
	[CLSCompliant(true)]
	public class FolderInformation
	{
		#region Properties

		/// <summary>
		/// Gets the number of the message in the folder that isn't seen.
		/// </summary>
		public int FirstUnseen
		{
			get{ return m_FirstUnseen; }
			set{ m_FirstUnseen = value; }
		}

		/// <summary>
		/// Gets number of messages in the folder.
		/// </summary>
		public int Messages
		{
			get{ return m_Messages; }
			set{ m_Messages = value; }
		}

		/// <summary>
		/// Gets folder name.
		/// </summary>
		public string Name
		{
			get{ return m_Name; }
			set{ m_Name = value; }
		}

		/// <summary>
		/// Gets folder path.
		/// </summary>
		public string Path
		{
			get{ return m_Path; }
			set{ m_Path = value; }
		}

		/// <summary>
		/// Gets the number of the messages recently added to the folder.
		/// </summary>
		public int Recent
		{
			get{ return m_Recent; }
			set{ m_Recent = value; }
		}

		/// <summary>
		/// Gets unique folder identifier.
		/// </summary>
		public string UidNext
		{
			get{ return m_UidNext; }
			set{ m_UidNext = value; }
		}

		/// <summary>
		/// Gets unique folder_identifier validity value.
		/// </summary>
		public string UidVAlidity
		{
			get{ return m_UidVAlidity; }
			set{ m_UidVAlidity = value; }
		}

		/// <summary>
		/// Gets unseen messages count.
		/// </summary>
		public int Unseen
		{
			get{ return m_Unseen; }
			set{ m_Unseen = value; }
		}

		#endregion

		#region Members

		/// <summary>
		/// Holds the name and value pairs rebuilt while parsing, returned by ToString.
		/// </summary>
		internal string responseText = string.Empty;
		private int m_Unseen = 0;
		private int m_FirstUnseen;
		private int m_Messages;
		private string m_Name;
		private string m_Path;
		private int m_Recent;
		private string m_UidNext;
		private string m_UidVAlidity;

		#endregion

		#region Constructor

        internal FolderInformation()
        {
        }

		#endregion


		#region Methods

		/// <summary>
		/// Gets folder infomration as string.
		/// </summary>
		public override string ToString()
		{
			return responseText;
		}

		/// <summary>
		/// Builds the folder details from a status reply; the path is stored as given and the name
		/// is derived from it.
		/// </summary>
		internal static FolderInformation FromResponse(string infoStr,string path)
		{
			FolderInformation info = new FolderInformation();
			StringBuilder infoRetVal = new StringBuilder();
			if(infoStr != null && infoStr.Length > 0){
				int pos = -1;
				// Only the position after the quoted mailbox name is used, so the attribute list
				// starts after it; with no quoted part the whole reply is scanned.
				ImapHelper.ExtractQuoted(infoStr,out pos);
				if(pos > 0){
					infoStr = infoStr.Substring(pos);
				}

				infoStr = ImapHelper.ExtractLiteralSection(infoStr);
				string[] infoParts = ImapHelper.SplitTokens(infoStr);
				if(infoParts.Length > 0){
					// Tokens are read in overlapping pairs, so each token is also tried as a name
					// with the next one as its value; the last token is never a name.
					for(int i=0;i<infoParts.Length - 1;i++){
						string name = infoParts[i].ToLower();
						string val = infoParts[i+1];
						infoRetVal.AppendFormat(ResourceStrings.Decode("ᓤᒙᓦᒣᒉᓤᒚᓦᑶᑳ"),infoParts[i],infoParts[i+1]);

						if(name == ResourceStrings.Decode("ᓖᓎᓜᓜᓊᓐᓎᓜ")){
							// A value that does not parse as an integer is ignored and the count
							// stays 0.
							try{
								info.Messages = int.Parse(val);
							}
							catch{
							}
						}
						else if(name == ResourceStrings.Decode("ᓛᓎᓌᓎᓗᓝ")){
							try{
								info.Recent = int.Parse(val);
							}
							catch{
							}
						}
						else if(name == ResourceStrings.Decode("ᓞᓒᓍᓗᓎᓡᓝ")){
							// The next UID and validity are kept as text, so no range or format
							// check is applied to them.
							info.UidNext = val;
						}
						else if(name == ResourceStrings.Decode("ᓞᓒᓍᓟᓊᓕᓒᓍᓒᓝᓢ")){
							info.UidVAlidity = val;
						}
						else if(name == ResourceStrings.Decode("ᓞᓗᓜᓎᓎᓗ")){
							try{
                                // A value with a separator holds the unseen count before it and
                                // the first unseen message number after it.
                                int ind = val.IndexOf(ResourceStrings.Decode("ᒗ"));
                                if (ind == -1)
                                {
                                    info.Unseen = int.Parse(val);
                                }
                                else
                                {
                                    string unseenSq = val.Substring(0, ind);
                                    info.Unseen = int.Parse(unseenSq);
                                    string fUnseen = val.Substring(ind + 1);
                                    // If the first part parses but the second does not, Unseen is
                                    // already set and FirstUnseen stays 0.
                                    info.FirstUnseen = int.Parse(fUnseen);
                                }
							}
							catch{
							}
						}
					}
				}
			}

			info.responseText = infoRetVal.ToString();
			info.Path = path;
			// Folder name
			if(path != null && path.Length > 0){
				// The name is everything after the last separator; a path with no separator, or
				// one ending right after its last separator, uses the whole path as the name.
				int separatorPos = path.LastIndexOf(ProtocolConstants.FolderSeparator);
				if(separatorPos > -1 && separatorPos + 1 < path.Length){
					info.Name = path.Substring(separatorPos + 1);
				}
				else{
					// A null or empty path leaves Name null.
					info.Name = path;
				}			
			}

			return info;
		}
		
		#endregion

    }
}
