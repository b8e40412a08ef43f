using System.Text;

using System.Text.RegularExpressions;

using System;



using aspNetMime;



namespace aspNetIMAP

{
	/// <summary>

	/// Class for representation of IMAP mailbox

	/// </summary>

	[Serializable]

	[CLSCompliant(true)]

	public class MailFolder

	{

		private IMAP4 m_imap;

		private string m_attributes;

		private string m_delimiter;

		private string m_encodedName;

		private int m_firstUnread;

		private FlagCollection m_flags;

		private MessageClient m_messageClient;

		private int m_messageCount;

		private string m_name;

		private int m_recentCount;

		private string m_path;

		private string m_permanentFlags;

		private string m_permission;

		private int m_uniqueId;

		private FetchClient m_fetchClient;

		private SearchClient m_searchClient;
		
		private MailFolder m_parent;

		private bool m_readOnly;

		private SortClient m_sortClient;

		private MailFolderCollection m_children = new MailFolderCollection();

		public IMAP4 IMAP4

		{

			get

			{

				return m_imap;

			}

			set

			{

				m_imap = value;

			}

		}



		/// <summary>

		///	Folder attributes

		/// </summary>

		public string Attributes

		{

			get 

			{

				return m_attributes;

			}

			set

			{

				m_attributes = value;

			}

		}



		/// <summary>

		///	Collection of child folders

		/// </summary>

		public MailFolderCollection Children

		{

			get 

			{ 

				if(m_children == null)

				{

					m_children = new MailFolderCollection();

				}

				return m_children;

			}

			set

			{

				if(value == null)

				{

					m_children = new MailFolderCollection();

					return;

				}

				m_children = value;

			}

		}



		/// <summary>

		///	Delemiter character used to hierarchy folder structure

		/// </summary>

		public string Delimiter

		{

			get

			{ 

				return m_delimiter;

			}

			set

			{

				m_delimiter = value;

			}

		}

		

		/// <summary>

		/// Encoded name of the folder

		/// </summary>

		public string EncodedName

		{

			get

			{ 

				return m_encodedName;

			}

			set

			{ 

				m_encodedName = value;

			}

		}



		/// <summary>

		/// Index number of the first unread message

		/// </summary>

		/// <remarks>

		///	Index starts from 0. First message is 0, second message 1, ..., etc.

		/// </remarks>

		public int FirstUnread

		{

			get 

			{ 

				return m_firstUnread;

			}

		}



		/// <summary>

		///	Flags supported by current folder

		/// </summary>

		public FlagCollection Flags

		{

			get 

			{ 

				return m_flags;

			}

		}



		/// <summary>

		///	Number of messages in the folder

		/// </summary> 

		public int MessageCount

		{

			get 

			{ 

				return m_messageCount;

			}

		}



		/// <summary>

		///	Instance of the MessageClient class for folder access = this

		/// </summary>

		public MessageClient MessageClient

		{

			get 

			{

				if(m_messageClient == null)

				{

					m_messageClient = new MessageClient(this);

				}

				return m_messageClient;

			}

		}



		/// <summary>

		/// Name of the folder

		/// </summary>

		public string Name

		{

			get

			{ 

				return m_name;

			}

			set

			{ 

				m_name = value;

			}

		}



		/// <summary>

		///	Parent folder of current folder

		/// </summary>

		public MailFolder Parent

		{

			get

			{ 

				return m_parent;

			}

			set

			{ 

				m_parent = value;

			}

		}



		/// <summary>

		///	Path of the current folder from parent and all children.

		/// </summary>

		public string Path

		{

			get

			{ 

				return m_path;

			}

			set

			{ 

				m_path = value;

			}

		}



		/// <summary>

		///	Flags that client is allowed to modify

		/// </summary>

		public string PermanentFlags

		{

			get

			{ 

				return m_permanentFlags;

			}

		}



		/// <summary>

		///	User permission on the folder

		/// </summary>

		public string Permission

		{

			get

			{ 

				return m_permission;

			}

		}



		/// <summary>

		///	<b>Initial:</b> number of recent message in the folder when folder

		/// was last opened. <b>Optimized:</b> cannot be used

		/// </summary>

		public int RecentCount

		{

			get

			{ 

				return m_recentCount;

			}

		}



		/// <summary>

		///	Is folder opened read-only

		/// </summary>

		public bool ReadOnly

		{

			get

			{ 

				return m_readOnly;

			}

		}



		/// <summary>

		///	Next unique id of the folder

		/// </summary>

		public int UniqueId

		{

			get

			{ 

				return m_uniqueId;

			}

		}



		/// <summary>

		///	Instance of FetchClient for message header and body fetches = this

		/// </summary>

		public FetchClient FetchClient

		{

			get

			{ 

				return m_fetchClient;

			}

		}



		/// <summary>

		///	Instance of SearchClient to search from folder = this

		/// </summary>

		public SearchClient SearchClient

		{

			get

			{ 

				return m_searchClient;

			}

		}



		/// <summary>

		///	Instance of SortClient to sort messages from this folder

		/// </summary>

		public SortClient SortClient

		{

			get

			{ 

				return m_sortClient;

			}

		}



		public MailFolder()

		{

			try

			{

				// The default delimiter is set here, so folders built without a listing reply
				// still have one; ParseListResponse and RefreshDelimiter replace it.
				m_delimiter = aspNetMmieInternal.ResourceStrings.Decode("ᒘ");

			}

			catch(Exception e)

			{

				throw new IMAPException(aspNetMmieInternal.ResourceStrings.Decode("ᒽᓑᓎᒉᓏᓘᓕᓕᓘᓠᓒᓗᓐᒉᓎᓡᓌᓎᓙᓝᓒᓘᓗᒉᓘᓌᓌᓞᓛᓛᓎᓍᒉᓒᓗᓒᓝᓒᓊᓕᓒᓣᓒᓗᓐᒉᒶᓊᓒᓕᒯᓘᓕᓍᓎᓛᒗᒉ") + e.Message);

			}

			m_fetchClient = new FetchClient(this);

			m_searchClient = new SearchClient(this);

			m_sortClient = new SortClient(this);

			// -1 marks that the message count has not been read yet, as distinct from an empty
			// folder with a count of 0.
			m_messageCount = -1;

		}



		/// <summary>

		///	Constructor of MailFolder class

		/// </summary>

		/// <param name="connection"> Connection to the IMAP server </param>

		/// <param name="path"> Path to the folder </param>

		public MailFolder(IMAP4 connection, string path): this()

		{

			m_imap = connection;

			m_path = path;

			// The leaf name is taken using the constructor's default delimiter, because the
			// server's delimiter is not known yet.
			m_name = GetLeafName(path, Delimiter);

		}



		/// <summary>

		///	Create new folder under "this" folder

		/// </summary>

		/// <param name="folderName">Name of the new folder</param>

		/// <returns>Returns the created folder</returns>

		public MailFolder CreateFolder(string folderName)

		{

			return CreateFolder(folderName, false);

		}



		/// <summary>

		///	Create new folder under "this" folder

		/// </summary>

		/// <param name="folderName">Name of the new folder</param>

		/// <param name="selectFolder">Should select() command be allowed</param>

		/// <returns>Returns the created folder</returns>

		public MailFolder CreateFolder(string folderName, bool selectFolder)

		{

			return CreateFolder(folderName, selectFolder, m_delimiter);

		}



		/// <summary>

		///	Create new folder under "this" folder

		/// </summary>

		/// <param name="folderName">Name of the new folder</param>

		/// <param name="selectFolder">Should select() command be allowed</param>

		/// <param name="delimiter">Hierarcy delimiter used in folders</param>

		/// <returns>Returns the created folder</returns>

		public MailFolder CreateFolder(string folderName, bool selectFolder, string delimiter)

		{

			string name = BuildPath(folderName, delimiter);



			return m_imap.CreateFolder(name, selectFolder);

		}



		/// <summary>

		///	Specifies a checkpoint of the currently selected folder

		/// </summary>

		/// <returns>Returns true if request succeeds, else returns false</returns>

		public bool Checkpoint()

		{

			aspNetMmieInternal.ImapHelper.RequireNonBlank(aspNetMmieInternal.ResourceStrings.Decode("ᒹᓊᓝᓑ"), m_path);

			aspNetMmieInternal.ImapHelper.RequireNotNull(aspNetMmieInternal.ResourceStrings.Decode("ᒲᒶᒪᒹᒝ"), m_imap);

			// Each command gets a fresh random tag so that its completion line can be told apart
			// from untagged data.
			string tag = aspNetMmieInternal.ImapHelper.NextRandomDigits();



			aspNetMmieInternal.Command command =

				new aspNetMmieInternal.Command((int) aspNetMmieInternal.CommandCode.Check, aspNetMmieInternal.MessageSetSelector.Empty(), new string[] { tag });



			aspNetMmieInternal.ImapResponse response = m_imap.SendCommand(tag, command);



			aspNetMmieInternal.ImapHelper.ThrowOnCompletion(tag, response, aspNetMmieInternal.ResourceStrings.Decode("ᒪᓗᒉᓎᓛᓛᓘᓛᒉᓘᓌᓌᓞᓛᓎᓍᒉᓠᓑᓒᓕᓎᒉᓌᓑᓎᓌᓔᓙᓘᓒᓗᓝᓒᓗᓐᒉ") + m_path + aspNetMmieInternal.ResourceStrings.Decode("ᒗ"));



			return true;

		}



		/// <summary>

		///	Close a connection to target folder

		/// </summary>

		public void Close()

		{

			if(m_imap == null)

			{

				throw new IMAPException(aspNetMmieInternal.ResourceStrings.Decode("ᒪᒉᓟᓊᓕᓒᓍᒉᒲᒶᒪᒹᒝᒉᓌᓕᓊᓜᓜᒉᓒᓗᓜᓝᓊᓗᓌᓎᒉᓒᓜᒉᓗᓎᓎᓍᓎᓍᒗ"));

			}

			string tag = aspNetMmieInternal.ImapHelper.NextRandomDigits();



			aspNetMmieInternal.Command command =

				new aspNetMmieInternal.Command((int) aspNetMmieInternal.CommandCode.Close, aspNetMmieInternal.MessageSetSelector.Empty(), new string[] { tag });



			m_imap.SendCommand(tag, command);

		}



		/// <summary>

		///	This method returns current count of messages in the folder from the IMAP server.

		/// Method uses a status() to get the value of message count.

		/// </summary>

		/// <returns>Current count of messages in folder</returns>

		public int CurrentMessageCount()

		{

			// This issues a fresh STATUS on every call rather than reading the cached MessageCount
			// from the last open.
			FolderInformation info = Information();

			return info.Messages;

		}



		/// <summary>

		///	Delete current folder

		/// </summary>

		/// <returns>Returns true, if method succeeds.</returns>

		public bool DeleteMe()

		{

			m_imap.DeleteFolder(Path);

			return true;

		}



		/// <summary>

		///	Delete a specific folder

		/// </summary>

		/// <param name="folderName">Name of the folder to be deleted</param>

		/// <returns>Returns true, if method succeeds.</returns>

		public bool DeleteFolder(string folderName)

		{

			return DeleteFolder(folderName, m_delimiter);

		}



		/// <summary>

		///	Delete a specific folder

		/// </summary>

		/// <param name="folderName">Name of the folder to be deleted</param>

		/// <param name="delimiter">Hierarcy delimiter used in folders</param>

		/// <returns>Returns true, if method succeeds.</returns>

		public bool DeleteFolder(string folderName, string delimiter)

		{

			string name = BuildPath(folderName, delimiter);



			m_imap.DeleteFolder(name);

			return true;

		}



		/// <summary>

		///	Deletes all messages in the folder and expunges deleted messages.

		/// </summary>

		public void DeleteAllMessages()

		{

			DeleteAllMessages(false);

		}



		/// <summary>

		///	Deletes all messages in the folder and expunges deleted messages.

		/// </summary>

		/// <param name="purge">Should folder be purged.</param>

		public void DeleteAllMessages(bool purge)

		{

			// Messages are only flagged, and they are removed only when purge is true.
			this.MessageClient.Delete(aspNetMmieInternal.ProtocolConstants.AllMessages);



			if(purge == true)

			{

				this.MessageClient.PurgeDeletedMessages();

			}

		}



		/// <summary>

		/// Open this MailFolder object folder information is updated.

		/// </summary>

		/// <returns>Returns true if method succeeds</returns>

		public bool Open()

		{

			return Open(false);

		}



		/// <summary>

		/// Open this MailFolder object folder information is updated.

		/// </summary>

		/// <param name="readOnly">Should the folder be opened read only or not</param>

		/// <returns>Returns true if method succeeds</returns>

		public bool Open(bool readOnly)

		{

			return Open(readOnly, true);

		}



		/// <summary>

		/// Open this MailFolder object folder information is updated.

		/// </summary>

		/// <param name="readOnly">Should the folder be opened read only or not</param>

		/// <param name="encodeFolderName">Should the fodler be encoded or not</param>

		/// <returns>Returns true if method succeeds</returns>

		public bool Open(bool readOnly, bool encodeFolderName)

		{

			aspNetMmieInternal.ImapHelper.RequireNonBlank(aspNetMmieInternal.ResourceStrings.Decode("ᒹᓊᓝᓑ"), m_path);

			aspNetMmieInternal.ImapHelper.RequireNotNull(aspNetMmieInternal.ResourceStrings.Decode("ᒲᒶᒪᒹᒝ"), m_imap);



			string tag = aspNetMmieInternal.ImapHelper.NextRandomDigits();



			aspNetMmieInternal.ImapResponse response = null;

			string responseText = string.Empty;

			aspNetMmieInternal.Command command;

			string folderPath = Path;



			// Encoding is applied to the stored path using the connection's FolderNameEncoding;
			// pass false when m_path already holds the server's encoded form.
			if(encodeFolderName)

			{

				folderPath = aspNetMmieInternal.ImapHelper.EncodeMailboxName(m_path, m_imap.FolderNameEncoding);

			}



			// The mode is remembered before the command is sent, so Refresh reopens the folder in
			// the same mode even if this open fails.
			m_readOnly = readOnly;

			if(readOnly == true)

			{

				command =	new aspNetMmieInternal.Command(

					(int) aspNetMmieInternal.CommandCode.Examine, aspNetMmieInternal.MessageSetSelector.Empty(), new string[] { tag, 

					aspNetMmieInternal.ImapHelper.QuoteIfNeeded(folderPath) });

				response = m_imap.SendCommand(tag, command);

				responseText = response.ToString();



				// HasFinalStatus returning true is treated as a failed SELECT or EXAMINE, and the
				// full server reply is put into the exception text.
				if(aspNetMmieInternal.ImapHelper.HasFinalStatus(tag, response))

				{

					throw new IMAPProtocolException(string.Format(

						aspNetMmieInternal.ProtocolConstants.ErrorMessageFormat, aspNetMmieInternal.ResourceStrings.Decode("ᒪᓗᒉᓎᓡᓌᓎᓙᓝᓒᓘᓗᒉᓘᓌᓌᓞᓛᓛᓎᓍᒉᓝᓛᓢᓒᓗᓐᒉᓝᓘᒉᓜᓎᓕᓎᓌᓝᒉᓝᓑᓎᒉᓖᓊᓒᓕᒉᓏᓘᓕᓍᓎᓛᒗ"), responseText));

				}

			}

			else

			{

				command =	new aspNetMmieInternal.Command(

					(int) aspNetMmieInternal.CommandCode.Select, aspNetMmieInternal.MessageSetSelector.Empty(), new string[] { tag, 

					aspNetMmieInternal.ImapHelper.QuoteIfNeeded(folderPath) });

				response = m_imap.SendCommand(tag, command);

				responseText = response.ToString();



				if(aspNetMmieInternal.ImapHelper.HasFinalStatus(tag, response))

				{

					throw new IMAPProtocolException(string.Format(

						aspNetMmieInternal.ProtocolConstants.ErrorMessageFormat, aspNetMmieInternal.ResourceStrings.Decode("ᒪᓗᒉᓎᓡᓌᓎᓙᓝᓒᓘᓗᒉᓘᓌᓌᓞᓛᓛᓎᓍᒉᓝᓛᓢᓒᓗᓐᒉᓝᓘᒉᓜᓎᓕᓎᓌᓝᒉᓝᓑᓎᒉᓖᓊᓒᓕᒉᓏᓘᓕᓍᓎᓛᒗ"), responseText));

				}

			}



			// Counts, flags and permission are filled in only after a successful open; before
			// that, MessageCount stays at -1.
			ApplyStatusResponse(this, tag, responseText);



			return true;

		}



		/// <summary>

		///	Deletes all messages marked for deletion (flag '\Deleted' is ON)

		/// </summary>

		/// <returns>Returns true if method succeeds</returns>

		public bool PurgeDeletedMessages()

		{

			// Expunge acts on whichever folder is currently selected on the connection, which may
			// not be this one.
			return aspNetIMAP.MessageClient.Expunge(m_imap);

		}



		/// <summary>

		///	Renames the folder to new folder name

		/// </summary>

		/// <param name="newFolderName"> New name for the folder</param>

		/// <returns>Returns true if method succeeds</returns>

		/// <remarks>

		///	New name is given without hierarcy delimiters. If you

		/// have a folder  whose name is "test" and it has two child folders:

		/// "subtest1" and "subtest2" then after folder renaming the folder

		/// structure will be:

		/// 

		///	newname

		///		|__subtest1

		///		|__subtest2

		/// </remarks>

		public bool Rename(string newFolderName)

		{

			return Rename(newFolderName, true);

		}



		/// <summary>

		///	Renames the folder to new folder name

		/// </summary>

		/// <param name="newFolderName"> New name for the folder</param>

		/// <param name="encodeFolderName">Should the folder be encoded or not</param>

		/// <returns>Returns true if method succeeds</returns>

		/// <remarks>

		///	New name is given without hierarcy delimiters. If you

		/// have a folder  whose name is "test" and it has two child folders:

		/// "subtest1" and "subtest2" then after folder renaming the folder

		/// structure will be:

		/// 

		///	newname

		///		|__subtest1

		///		|__subtest2

		/// </remarks>

		public bool Rename(string newFolderName, bool encodeFolderName)

		{

			aspNetMmieInternal.ImapHelper.RequireNonBlank(aspNetMmieInternal.ResourceStrings.Decode("ᓗᓎᓠᒯᓘᓕᓍᓎᓛᒷᓊᓖᓎ"), newFolderName);

			aspNetMmieInternal.ImapHelper.RequireNonBlank(aspNetMmieInternal.ResourceStrings.Decode("ᒹᓊᓝᓑ"), m_path);

			aspNetMmieInternal.ImapHelper.RequireNonBlank(aspNetMmieInternal.ResourceStrings.Decode("ᒭᓎᓕᓒᓖᓒᓝᓎᓛ"), m_delimiter);

			aspNetMmieInternal.ImapHelper.RequireNotNull(aspNetMmieInternal.ResourceStrings.Decode("ᒲᒶᒪᒹᒝ"), m_imap);

			// Only the last path segment is replaced, so the parent path stays the same. For
			// example, with delimiter "/", renaming "a/b/test" to "x" gives "a/b/x"; a path with
			// no delimiter is simply replaced by the new name.
			int iHierarcyChange = m_path.LastIndexOf(m_delimiter);

			string name = newFolderName;



			if(iHierarcyChange > -1)

			{

				name = m_path.Substring(0, iHierarcyChange) + m_delimiter + newFolderName;

			}



			// The same encode flag is used for both the old and the new name. Local state changes
			// only after the server call returns, so if RenameFolder throws, Path and Name keep
			// their old values.
			m_imap.RenameFolder(m_path, encodeFolderName, name, encodeFolderName);

			m_path = name;

			m_name = newFolderName;



			return true;

		}



		/// <summary>

		/// Rename a folder

		/// </summary>

		/// <param name="oldFolderName">Old name of the folder</param>

		/// <param name="newFolderName">New name of the folder</param>

		/// <returns>Returns true if method succeeds</returns>

		public bool Rename(string oldFolderName, string newFolderName)

		{

			return Rename(oldFolderName, true, newFolderName, true);

		}



		/// <summary>

		/// Rename a folder

		/// </summary>

		/// <param name="oldFolderName">Old name of the folder</param>

		/// <param name="encodeOldFolderName">Should the old fodler be encoded or not</param>

		/// <param name="newFolderName">New name of the folder</param>

		/// <param name="encodeNewFolderName">Should the new fodler be encoded or not</param>

		/// <returns>Returns true if method succeeds</returns>

		public bool Rename(string oldFolderName, bool encodeOldFolderName, string newFolderName, bool encodeNewFolderName)

		{

			aspNetMmieInternal.ImapHelper.RequireNonBlank(aspNetMmieInternal.ResourceStrings.Decode("ᓗᓎᓠᒯᓘᓕᓍᓎᓛᒷᓊᓖᓎ"), newFolderName);

			aspNetMmieInternal.ImapHelper.RequireNonBlank(aspNetMmieInternal.ResourceStrings.Decode("ᒹᓊᓝᓑ"), m_path);

			aspNetMmieInternal.ImapHelper.RequireNonBlank(aspNetMmieInternal.ResourceStrings.Decode("ᒭᓎᓕᓒᓖᓒᓝᓎᓛ"), m_delimiter);

			aspNetMmieInternal.ImapHelper.RequireNotNull(aspNetMmieInternal.ResourceStrings.Decode("ᒲᒶᒪᒹᒝ"), m_imap);



			// Construct new name

			string newName = m_path;

			if(!m_path.EndsWith(m_delimiter))

			{

				newName += m_delimiter;

			}

			// An empty new name falls back to m_path itself.
			if(newFolderName != null && newFolderName.Length > 0)

			{

				// Only one leading delimiter is stripped, so "/x" under "a" gives "a/x" and not
				// "a//x".
				if(newFolderName.StartsWith(m_delimiter))

				{

					newName += newFolderName.Substring(1);

				}

				else

				{

					newName += newFolderName;

				}

			}

			else

			{

				// Both old and new names are taken relative to this folder's path, so this
				// overload renames a child of this folder, not this folder itself; the folder's
				// own Path and Name are left unchanged.
				newName = m_path;

			}



			// Construct old name

			string oldName = m_path;

			if(!m_path.EndsWith(m_delimiter))

			{

				oldName += m_delimiter;

			}

			if(oldFolderName != null && oldFolderName.Length > 0)

			{

				if(oldFolderName.StartsWith(m_delimiter))

				{

					oldName += oldFolderName.Substring(1);

				}

				else

				{

					oldName += oldFolderName;

				}

			}

			else

			{

				oldName = m_path;

			}



			m_imap.RenameFolder(oldName, encodeOldFolderName, newName, encodeNewFolderName);



			return true;

		}



		/// <summary>

		///	Refersh this (folder) objects information.

		/// </summary>

		public void Refresh()

		{ 

			// This reopens through Open(bool), so the path is always encoded again on refresh.
			Open(m_readOnly);

		}



		/// <summary>

		///	Refresh folder delimiter

		/// </summary>

		/// <returns>returns delimiter</returns>

		public string RefreshDelimiter()

		{

			aspNetMmieInternal.ImapHelper.RequireNotNull(aspNetMmieInternal.ResourceStrings.Decode("ᒲᒶᒪᒹᒝ"), this.IMAP4);

			// The delimiter comes from the server for the whole connection and overwrites this
			// folder's delimiter, so later path building uses it.
			string delimiter = this.IMAP4.FolderDelimiter();

			m_delimiter = delimiter;

			return delimiter;

		}



		/// <summary>

		///	Subfolders of the current folder

		/// </summary>

		/// <returns>Returns subfolders of current folder.</returns>

		public MailFolderCollection SubFolders()

		{

			aspNetMmieInternal.ImapHelper.RequireNotNull(aspNetMmieInternal.ResourceStrings.Decode("ᒲᒶᒪᒹᒝ"), m_imap);

			aspNetMmieInternal.ImapHelper.RequireNonBlank(aspNetMmieInternal.ResourceStrings.Decode("ᒹᓊᓝᓑ"), m_path);

			MailFolderCollection folders = m_imap.FolderList(m_path, aspNetMmieInternal.ProtocolConstants.ListWildcard);

			return folders;

		}



		/// <summary>

		///	Subscribe folder

		/// </summary>

		/// <returns>Returns true, if method succeeds</returns>

		public bool Subscribe()

		{

			aspNetMmieInternal.ImapHelper.RequireNonBlank(aspNetMmieInternal.ResourceStrings.Decode("ᒹᓊᓝᓑ"), m_path);

			aspNetMmieInternal.ImapHelper.RequireNotNull(aspNetMmieInternal.ResourceStrings.Decode("ᒲᒶᒪᒹᒝ"), m_imap);



			// The raw path is passed without encoding, unlike Open and Information.
			return m_imap.Subscribe(m_path);

		}



		/// <summary>

		/// Folder information

		/// </summary>

		/// <returns>Returns FoldrInformation object</returns>

		public FolderInformation Information()

		{

			aspNetMmieInternal.ImapHelper.RequireNonBlank(aspNetMmieInternal.ResourceStrings.Decode("ᒹᓊᓝᓑ"), m_path);



			string tag = aspNetMmieInternal.ImapHelper.NextRandomDigits();



			aspNetMmieInternal.Command command =

				new aspNetMmieInternal.Command((int) aspNetMmieInternal.CommandCode.Status, aspNetMmieInternal.MessageSetSelector.Empty(), new string[] { tag, 

				aspNetMmieInternal.ImapHelper.QuoteIfNeeded(EncodeFolderName(m_path, m_imap.FolderNameEncoding)) });

			// Unlike Open, there is no null check on m_imap, so a folder with no connection fails
			// here with a NullReferenceException.
			aspNetMmieInternal.ImapResponse response = m_imap.SendCommand(tag, command);

			aspNetMmieInternal.ImapHelper.ThrowOnCompletion(tag, response, aspNetMmieInternal.ResourceStrings.Decode("ᒪᓗᒉᓎᓛᓛᓘᓛᒉᓘᓌᓌᓞᓛᓛᓎᓍᒉᓠᓑᓒᓕᓎᒉᓛᓎᓝᓛᓒᓎᓟᓒᓗᓐᒉᓏᓘᓕᓍᓎᓛᒉᓒᓗᓏᓘᓛᓖᓊᓝᓒᓘᓗᒗ"));

			string infoValues = aspNetMmieInternal.ImapHelper.ExtractValue(tag, command.GetName(), response.ToString());

			FolderInformation info = FolderInformation.FromResponse(infoValues, m_path);

			return info;

		}



		/// <summary>

		///	Unsubscribe folder

		/// </summary>

		/// <returns>Returns true if method succeeds</returns>

		public bool Unsubscribe()

		{

			aspNetMmieInternal.ImapHelper.RequireNonBlank(aspNetMmieInternal.ResourceStrings.Decode("ᒹᓊᓝᓑ"), m_path);

			aspNetMmieInternal.ImapHelper.RequireNotNull(aspNetMmieInternal.ResourceStrings.Decode("ᒲᒶᒪᒹᒝ"), m_imap);

			return m_imap.Unsubscribe(m_path);

		}



		/// <summary>

		///	Encode a folder name

		/// </summary>

		/// <param name="folderName">Folder to encode</param>

		/// <param name="encoding">Encoding to use</param>

		/// <returns>Encoded folder</returns>

		/// <remarks>

		///	The length of the folder name given in argument "folderName"

		/// can't be longer than the available memory.

		/// </remarks>

		public static string EncodeFolderName(string folderName, System.Text.Encoding encoding)

		{

			aspNetMmieInternal.ImapHelper.RequireNonBlank(aspNetMmieInternal.ResourceStrings.Decode("ᓏᓘᓕᓍᓎᓛᒷᓊᓖᓎ"), folderName);

			return aspNetMmieInternal.ImapHelper.EncodeMailboxName(folderName, encoding);

		}



		/// <summary>

		///	Decode encoded folder name.

		/// </summary>

		/// <param name="folderName">Folder to decode</param>

		/// <param name="encoding">Encoding to use</param>

		/// <returns>Decoded folder name</returns>

		/// <remarks>

		///	Notice that parameter is really the name of the encoded folder,

		/// not the path.

		/// </remarks>

		public static string DecodeFolderName(string folderName, System.Text.Encoding encoding)

		{

			aspNetMmieInternal.ImapHelper.RequireNonBlank(aspNetMmieInternal.ResourceStrings.Decode("ᓏᓘᓕᓍᓎᓛᒷᓊᓖᓎ"), folderName);

			return aspNetMmieInternal.ImapHelper.DecodeMailboxName(folderName, encoding);

		}



		/// <summary>

		///	Builds the path for folder.

		/// </summary>

		/// <param name="folderName">Name of folder</param>

		/// <param name="delimiter">Hierachy delimiter to use</param>

		private string BuildPath(string folderName, string delimiter)

		{

			aspNetMmieInternal.ImapHelper.RequireNonBlank(aspNetMmieInternal.ResourceStrings.Decode("ᓜᓞᓋᒯᓘᓕᓍᓎᓛ"), folderName);

			aspNetMmieInternal.ImapHelper.RequireNotNull(aspNetMmieInternal.ResourceStrings.Decode("ᒲᒶᒪᒹᒝ"), m_imap);

			aspNetMmieInternal.ImapHelper.RequireNonBlank(aspNetMmieInternal.ResourceStrings.Decode("ᒹᓊᓝᓑ"), m_path);



			// An explicit delimiter wins; after that, the folder's own delimiter and then the
			// default from the constructor are used.
			if(delimiter == null)

			{

				delimiter = m_delimiter;

			}

			if(delimiter == null)

			{

				delimiter = aspNetMmieInternal.ResourceStrings.Decode("ᒘ");

			}



			string fullName = m_path;

			// Avoids a doubled delimiter when the stored path already ends with one, as a listed
			// parent may.
			if(!fullName.EndsWith(delimiter))

			{

				fullName = m_path + delimiter;

			}



			// A lone delimiter given as the folder name is kept, because the Length check requires
			// more than one character; for example, "a" plus "/x" gives "a/x".
			if(folderName.StartsWith(delimiter) && folderName.Length > 1)

			{

				folderName = folderName.Substring(1);

			}

			fullName += folderName;



			return fullName;

		}



		/// <summary>

		///	Root folder name/path is splitted to array of strings

		/// </summary>

		/// <returns>Returns strings that build path to this folder</returns>

		internal string[] SplitPath()

		{

			string[] folders = new string[0];



			// A null or blank path yields an empty array rather than throwing.
			if(m_path == null || m_path.Trim().Length == 0)

			{

				return folders;

			}

			string delimiter = Delimiter;

			if(delimiter == null)

			{

				delimiter = aspNetMmieInternal.ResourceStrings.Decode("ᒘ");

			}

			// A path without the delimiter gives a single-element array instead of going through
			// Regex.
			if(m_path.IndexOf(delimiter) == -1)

			{

				folders = new string[1];

				folders[0] = m_path;

			}

			else

			{

				// The delimiter is escaped because delimiters such as "." or "\" are special
				// characters in regular expressions.
				Regex r = new Regex(Regex.Escape(delimiter));

				folders = r.Split(m_path);

			}



			return folders;

		}



		/// <summary>

		///	Processes the server response of an opened folder

		/// </summary>

		/// <param name="folder">Folder to update</param>

		internal static void ApplyStatusResponse(MailFolder folder, string tag, string responseText)

		{

			// Does nothing for a null folder, so callers need not check first.
			if(folder == null)

			{

				return;

			}



			// Each untagged line of the SELECT or EXAMINE reply updates one field; lines that
			// match no pattern are ignored, and fields not mentioned in the reply keep their
			// previous values.
			foreach(string value in aspNetMmieInternal.ImapHelper.SplitArguments(responseText))

			{

				// * <n> EXISTS, where <n> is the declaration of how many 

				// messages exists in this folder

				string lower_value = value.ToLower(); 



				// The match is done on the lowercased line so that server keyword case does not
				// matter, but numbers are parsed from the original text.
				if(lower_value.EndsWith(aspNetMmieInternal.ProtocolConstants.ExistsSuffix))

				{

					string[] tokens = aspNetMmieInternal.ImapHelper.SplitTokens(value);

					try

					{

						if(tokens.Length > 1)

						{

							// The count is the second token of a line such as "* 23 EXISTS"; an
							// unparsable number is swallowed, and the count keeps its previous
							// value, which starts at -1 until a count is read.
							folder.m_messageCount = int.Parse(tokens[1]);

						}

					}

					catch

					{

						// Not much to do here

					}

				}

					// * <n> RECENT, where <n> is the declaration of how many 

					// messages are marked as recent in this folder 

					// (you don't really have to care about this)

				else if(lower_value.EndsWith(aspNetMmieInternal.ProtocolConstants.RecentSuffix))

				{

					string[] tokens = aspNetMmieInternal.ImapHelper.SplitTokens(value);

					try

					{

						if(tokens.Length > 1)

						{

							folder.m_recentCount = int.Parse(tokens[1]);

						}

					}

					catch

					{

						// Not much to do here

					}

				}

					// * OK [UNSEEN <n>], where <n> is the index of the first 

					// unseen message 

				else if(lower_value.IndexOf(aspNetMmieInternal.ProtocolConstants.UnseenResponseCode) > -1)

				{

					// The number is read from inside the bracketed response code, for example
					// "[UNSEEN 5]" gives the tokens "UNSEEN" and "5".
					string responseCode = aspNetMmieInternal.ImapHelper.ExtractFirstSection(value);

					string[] codeTokens = aspNetMmieInternal.ImapHelper.SplitTokens(responseCode);



					try

					{

						if(codeTokens.Length > 1)

						{

							// -1 because array in C# start from 0. On the server

							// atarts from 1.

							folder.m_firstUnread = int.Parse(codeTokens[1]) - 1;

						}

					}

					catch

					{

						// Not much to do here

					}

				}

					// * OK [UIDNEXT <n>], where <n> is the destinations next 

					// UID value 

				else if(lower_value.IndexOf(aspNetMmieInternal.ProtocolConstants.UidNextResponseCode) > -1)

				{

					string responseCode = aspNetMmieInternal.ImapHelper.ExtractFirstSection(value);

					string[] codeTokens = aspNetMmieInternal.ImapHelper.SplitTokens(responseCode);



					try

					{

						if(codeTokens.Length > 1)

						{

							folder.m_uniqueId = int.Parse(codeTokens[1].Trim());

						}

					}

					catch

					{

						// Not much to do here

					}

				}

					// * FLAGS ()

				else if(lower_value.StartsWith(aspNetMmieInternal.ProtocolConstants.FlagsPrefix))

				{

					string flags = aspNetMmieInternal.ImapHelper.ExtractLiteralSection(value);



					// An empty flag list leaves any earlier flags in place rather than clearing
					// them.
					if(flags != string.Empty)

					{

						FlagCollection flagCollection = new FlagCollection(flags);

						folder.m_flags = flagCollection;

					}



				}

					// * OK [PERMANENTFLAGS (<appropriate list> )]

				else if(lower_value.IndexOf(aspNetMmieInternal.ProtocolConstants.PermanentFlagsResponseCode) > -1)

				{

					string flags = aspNetMmieInternal.ImapHelper.ExtractLiteralSection(value);



					if(flags != string.Empty)

					{

						folder.m_permanentFlags = flags;

					}

				}

					// tagged response line

				else if(value.StartsWith(tag))

				{

					string permission = aspNetMmieInternal.ImapHelper.ExtractFirstSection(value);



					if(permission != string.Empty)

					{

						folder.m_permission = permission;

					}

				}

			}



			// Name is recomputed at the end so that it always matches Path after an open or
			// refresh.
			folder.Name = GetLeafName(folder.Path, folder.Delimiter);

		}



		/// <summary>

		///	From record data processes the information of 

		/// folder

		/// </summary>

		/// <param name="data">String containing information</param>

		/// <param name="encoding">Encoding to use</param>

		/// <returns>Returns new MailFolder object</returns>

		internal static MailFolder ParseListResponse(string data, System.Text.Encoding encoding)

		{

			// Built with the parameterless constructor, so the Delimiter default is replaced below
			// by the delimiter parsed from the reply.
			MailFolder mailFolder = new MailFolder();



			try

			{

				// Read attributes: (\Marked \HasNoChildren) / " "

				mailFolder.Attributes = aspNetMmieInternal.ImapHelper.ExtractLiteralSection(data);



				// Read delimiter: (\Marked \HasNoChildren) "/" Todo

				int startIndex = data.IndexOf(aspNetMmieInternal.ResourceStrings.Decode("ᒒ"));

				// The rest of the line after the attribute list's closing parenthesis holds the
				// delimiter and then the name; if no closing parenthesis is found, startIndex is
				// -1 and the whole line is used.
				string restOfData = data.Substring(startIndex + 1).Trim();

				string delimiter = string.Empty;

				if(!restOfData.ToLower().Trim().StartsWith(aspNetMmieInternal.ResourceStrings.Decode("ᓗᓒᓕ")))

				{

					// Index 1 skips the opening quote around the delimiter; a reply with NIL in
					// that position leaves the delimiter empty, and GetLeafName is then called
					// with an empty delimiter.
					delimiter = restOfData[1].ToString();

				}

				mailFolder.Delimiter = delimiter;



				// The encoded name is everything after the first four characters of the text
				// following the closing parenthesis; this fixed offset assumes a one-character
				// quoted delimiter followed by a space, so a NIL delimiter or a longer quoting
				// yields a shifted name.
				string encodedFolderName = restOfData.Substring(4);

				mailFolder.EncodedName = encodedFolderName;



				encodedFolderName = aspNetMmieInternal.ImapHelper.DecodeMailboxName(encodedFolderName, encoding);

				// After decoding, a name that both starts and ends with the same character has
				// those two characters removed, so Path and Name hold the bare folder name while
				// EncodedName keeps the raw text.
				if(encodedFolderName != null && encodedFolderName.StartsWith(aspNetMmieInternal.ResourceStrings.Decode("ᒋ")) && encodedFolderName.EndsWith(aspNetMmieInternal.ResourceStrings.Decode("ᒋ")))

				{

					encodedFolderName = encodedFolderName.Substring(1, encodedFolderName.Length - 2);

				}

				mailFolder.Path = encodedFolderName;

				mailFolder.Name = GetLeafName(encodedFolderName, delimiter);

			}

			catch(Exception e)

			{

				// Any parsing failure, such as an index past the end of a short line, is wrapped
				// with the raw line so the caller can see which listing entry failed.
				throw new IMAPException(aspNetMmieInternal.ResourceStrings.Decode("ᒽᓑᓎᒉᓏᓘᓕᓕᓘᓠᓒᓗᓐᒉᓎᓡᓌᓎᓙᓝᓒᓘᓗᒉᓘᓌᓌᓞᓛᓛᓎᓍᒉᓝᓛᓢᓒᓗᓐᒉᓝᓘᒉᓙᓊᓛᓜᓎᒉᓝᓑᓎᒉᓏᓘᓕᓍᓎᓛᒉᓕᓒᓗᓎᒉ") + data + aspNetMmieInternal.ResourceStrings.Decode("ᒗᒉ") + e.Message);

			}



			return mailFolder;

		}



		/// <summary>

		/// Gets the last folder name of a path

		/// </summary>

		/// <param name="pathName">Path to the folder</param>

		/// <param name="delimiter">Delimiter to use when separating folders</param>

		/// <returns>Returns the last folder name of the path</returns>

		internal static string GetLeafName(string pathName, string delimiter)

		{

			// A null path returns null before the delimiter is used; a null delimiter with a
			// non-null path throws in LastIndexOf.
			if(pathName == null)

			{

				return null;

			}



			string name = pathName;



			int lastIndex = pathName.LastIndexOf(delimiter);

			// A trailing delimiter, as in "a/b/", fails the length check, so the whole path is
			// kept; the next step trims it and takes its last part.
			if(lastIndex > -1 && lastIndex + 1 < pathName.Length)

			{

				name = pathName.Substring(lastIndex + 1);

			}



			// Remove possible last delimiter

			if(delimiter.Length > 0 && name.EndsWith(delimiter))

			{

				lastIndex = pathName.LastIndexOf(delimiter);

				name = name.Substring(0, lastIndex);

				name = name.Substring(name.LastIndexOf(delimiter) + 1);

			}

			// All occurrences of this character are removed from the leaf, not only those at the
			// ends.
			if(name.IndexOf(aspNetMmieInternal.ResourceStrings.Decode("ᒋ")) > -1)

			{

				name = name.Replace(aspNetMmieInternal.ResourceStrings.Decode("ᒋ"), string.Empty);

			}

			return name;

		}

	}

}
