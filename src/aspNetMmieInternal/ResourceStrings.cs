namespace aspNetMmieInternal
{
	/// <summary>
	/// Gives back the strings the code hands it. The code's own strings stay in the form they are
	/// written in: nothing here decodes them.
	/// </summary>
	internal sealed class ResourceStrings
	{
		/// <summary>
		/// Names of the resources the code looks up.
		/// </summary>
		internal enum Key
		{
			BodyStructure,
			Bracket,
			Date,
			Flags,
			FromAddress,
			FromName,
			HeaderString,
			InternalDate,
			IsAnswered,
			IsDrafted,
			IsFlagged,
			IsRead,
			IsRecent,
			Line,
			Message,
			Newline,
			NewlineNewline,
			NumberOfAttachments,
			NumberOfCc,
			NumberOfTo,
			Priority,
			PriorityHighValue,
			PriorityLowValue,
			Quotaroot,
			Size,
			Storage,
			StringRepresentation,
			Subject,
			UniqueId,
			bodystructure
		}

		private ResourceStrings()
		{
		}

		internal static string Decode(string text)
		{
			return text;
		}

		internal static string Get(string text)
		{
			return text;
		}

		internal static string ᐁ(string text)
		{
			return text;
		}

		/// <summary>
		/// The resources are not part of this code, so the key's name comes back.
		/// </summary>
		internal static string Get(Key key)
		{
			return key.ToString();
		}
	}
}
