using System;

namespace aspNetIMAP
{
	/// <summary>
	/// How message numbers are read: as sequence numbers or as unique ids (UID commands).
	/// </summary>
	public enum IndexType
	{
		Ordinal,
		UniqueId
	}

	public enum AuthenticationType
	{
		/// <summary>
		/// The LOGIN command.
		/// </summary>
		ClearText,
		/// <summary>
		/// AUTHENTICATE LOGIN, for servers announcing AUTH=LOGIN.
		/// </summary>
		LoginAuthentication
	}

	public enum IMAPProxyType
	{
		None,
		Socks4,
		Socks5
	}

	/// <summary>
	/// The values are the SOCKS5 method codes.
	/// </summary>
	public enum IMAPProxyAuthentication
	{
		None = 0,
		UsernamePassword = 2
	}

	[Flags]
	public enum FlagTypes
	{
		Unknown = 0,
		Answered = 1,
		Deleted = 2,
		Draft = 4,
		Flagged = 8,
		Recent = 16,
		Seen = 32
	}

	/// <summary>
	/// The flag-based SEARCH keys of RFC 3501, one bit each.
	/// </summary>
	[Flags]
	public enum SearchFlags
	{
		None = 0,
		Answered = 1,
		Deleted = 2,
		Draft = 4,
		Flagged = 8,
		New = 16,
		Old = 32,
		Recent = 64,
		Seen = 128,
		Unanswered = 256,
		Undeleted = 512,
		Undraft = 1024,
		Unflagged = 2048,
		Unseen = 4096
	}

	public delegate void WriteLogEntryEventHandler(object sender, WriteLogEntryEventArgs e);

	public delegate void ServerResponseEventHandler(object sender, ServerResponseEventArgs e);
}
