/*
 * Flag converts between the text of a message flag and a FlagTypes value in both directions. The
 * text constructor classifies a flag by its lowered, stripped text and keeps the caller's text as
 * Value. The type constructor derives Value from the type. ToString prefers any stored Value and
 * falls back on the type, while ConvertToString joins several types through FlagTypeToText.
 */
using System;
using aspNetMmieInternal;

namespace aspNetIMAP
{
	/// <summary>
	/// This class represents a message flags.
	/// </summary>
	[Serializable]
	[CLSCompliant(true)]
	public class Flag
	{
		#region Properties
		
		/// <summary>
		/// Gets/Sets flag type.
		/// </summary>
		public FlagTypes FlagType
		{
			get{ return m_FlagType; }
			set{ m_FlagType = value; }
		}

		/// <summary>
		/// Gets flag value.
		/// </summary>
		public string Value
		{
			get{ return m_Value; }
			set{ m_Value = value; }
		}

        #endregion

        #region Members

        private FlagTypes m_FlagType;
        private string m_Value = string.Empty;
		
		#endregion

		#region Constructor

		/// <summary>
		/// Creates a flag from its text.
		/// </summary>
		/// <param name="flag">Flag value.</param>
		public Flag(string flag)
		{
			// Null, empty or whitespace-only text leaves the flag type at its field default and
			// Value empty.
			if(flag != null && flag.Trim().Length > 0){
				// Matching uses a lowered copy with every occurrence of the decoded text removed
				// and the ends trimmed, so case and that marker do not affect the chosen type.
				// Value still holds the text exactly as passed.
				string f = flag.ToLower().Replace(ResourceStrings.Decode("ᓅ"),string.Empty).Trim();

				m_Value = flag;
				if(f == ResourceStrings.Decode("ᓊᓗᓜᓠᓎᓛᓎᓍ")){
					m_FlagType = FlagTypes.Answered;
				}
				else if(f == ResourceStrings.Decode("ᓍᓎᓕᓎᓝᓎᓍ")){
					m_FlagType = FlagTypes.Deleted;
				}
				else if(f == ResourceStrings.Decode("ᓍᓛᓊᓏᓝ")){
					m_FlagType = FlagTypes.Draft;
				}
				else if(f == ResourceStrings.Decode("ᓏᓕᓊᓐᓐᓎᓍ")){
					m_FlagType = FlagTypes.Flagged;
				}
				else if(f == ResourceStrings.Decode("ᓛᓎᓌᓎᓗᓝ")){
					m_FlagType = FlagTypes.Recent;
				}
				else if(f == ResourceStrings.Decode("ᓜᓎᓎᓗ")){
					m_FlagType = FlagTypes.Seen;
				}
				else{
					m_Value = flag;
					m_FlagType = FlagTypes.Unknown;
				}
			}
		}

		/// <summary>
		/// Creates a flag from its type.
		/// </summary>
		/// <param name="flag">Flag type.</param>
		public Flag(FlagTypes flag)
		{
			m_Value = string.Empty;

			m_FlagType = flag;
			switch(flag)
			{
				case FlagTypes.Answered:
					m_Value = ResourceStrings.Decode("ᓅᓊᓗᓜᓠᓎᓛᓎᓍ");
					break;

				case FlagTypes.Deleted:
					m_Value = ResourceStrings.Decode("ᓅᓍᓎᓕᓎᓝᓎᓍ");
					break;

				case FlagTypes.Draft:
					m_Value = ResourceStrings.Decode("ᓅᓍᓛᓊᓏᓝ");
					break;

				case FlagTypes.Flagged:
					m_Value = ResourceStrings.Decode("ᓅᓏᓕᓊᓐᓐᓎᓍ");
					break;

				case FlagTypes.Recent:
					m_Value = ResourceStrings.Decode("ᓅᓛᓎᓌᓎᓗᓝ");
					break;

				case FlagTypes.Seen:
					m_Value = ResourceStrings.Decode("ᓅᓜᓎᓎᓗ");
					break;

				// Types without a mapped text fall back on their enum name; for example, Unknown
				// yields "Unknown".
				default:
					m_Value = flag.ToString().Trim();
					break;
			} 
		}

		#endregion


		#region Methods

		/// <summary>
		/// User defined converter.
		/// </summary>
		public override string ToString()
		{
			// A non-empty Value always wins, so the switch below is reached only when Value is
			// empty or null, for example after the setter clears it.
			if(m_Value != null && m_Value.Length > 0){
				return m_Value;
			}

			string retVal = string.Empty;
			switch(m_FlagType)
			{
				case FlagTypes.Answered:
					retVal = ResourceStrings.Decode("ᓅᓊᓗᓜᓠᓎᓛᓎᓍ");
					break;

				case FlagTypes.Deleted:
					retVal = ResourceStrings.Decode("ᓅᓍᓎᓕᓎᓝᓎᓍ");
					break;

				case FlagTypes.Draft:
					retVal = ResourceStrings.Decode("ᓅᓍᓛᓊᓏᓝ");
					break;

				case FlagTypes.Flagged:
					retVal = ResourceStrings.Decode("ᓅᓏᓕᓊᓐᓐᓎᓍ");
					break;

				case FlagTypes.Recent:
					retVal = ResourceStrings.Decode("ᓅᓛᓎᓌᓎᓗᓝ");
					break;

				case FlagTypes.Seen:
					retVal = ResourceStrings.Decode("ᓅᓜᓎᓎᓗ");
					break;

				case FlagTypes.Unknown:
					retVal = m_Value;
					break;

				default:
					retVal = string.Empty;
					break;
			}

			return retVal;
		}

		public static string ConvertToString(params FlagTypes[] flags)
		{
			string retVal = string.Empty;
			// Each type's text is followed by the decoded separator. An empty array yields an
			// empty string, and Trim removes only white space at the two ends.
			foreach(FlagTypes flag in flags){
				retVal += FlagTypeToText(flag) + ResourceStrings.Decode("ᒉ");
			}

			return retVal.Trim();
		}

		/// <summary>
		/// Unlike the type constructor, unmapped types here give an empty string rather than their
		/// enum name, so in ConvertToString they add only a separator.
		/// </summary>
		internal static string FlagTypeToText(FlagTypes f)
		{
			string val = string.Empty;
			switch(f)
			{
				case FlagTypes.Answered:
					val = ResourceStrings.Decode("ᓅᓊᓗᓜᓠᓎᓛᓎᓍ");
					break;

				case FlagTypes.Deleted:
					val = ResourceStrings.Decode("ᓅᓍᓎᓕᓎᓝᓎᓍ");
					break;

				case FlagTypes.Draft:
					val = ResourceStrings.Decode("ᓅᓍᓛᓊᓏᓝ");
					break;

				case FlagTypes.Flagged:
					val = ResourceStrings.Decode("ᓅᓏᓕᓊᓐᓐᓎᓍ");
					break;

				case FlagTypes.Recent:
					val = ResourceStrings.Decode("ᓅᓛᓎᓌᓎᓗᓝ");
					break;

				case FlagTypes.Seen:
					val = ResourceStrings.Decode("ᓅᓜᓎᓎᓗ");
					break;

				default:
					val = string.Empty;
					break;
			}

			return val;
		}

		#endregion

	}
}
