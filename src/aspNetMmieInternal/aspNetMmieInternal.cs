/*
 * Holds the shared pieces of a protocol parser: constants and regular expressions built from
 * strings decoded by ResourceStrings.Decode, static helpers that split a text block into tokens or
 * numbers, a selector that pairs a message set with an index kind, and a byte buffer made of
 * received segments. StringTokenizer and ParseIntegers take their pieces from
 * ImapHelper.SplitOnPattern and then filter or match each piece against patterns from
 * PatternCache. ByteSegment copies incoming bytes into owned arrays, and SegmentReader keeps one
 * cursor that moves forwards and backwards across them. That cursor is shared by every reader
 * method, so each call starts where the last one stopped.
 */
using System;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;


namespace aspNetMmieInternal
{
	/// <summary>
	/// definition of different constants used by the parsers
	/// </summary>
	internal class ProtocolConstants
	{
		public ProtocolConstants()
		{
		}

		internal static readonly string ConstantA = ResourceStrings.Decode("ᓤᒙᓦᒉᒸᒴ");
		internal static readonly string ConstantB = ResourceStrings.Decode("ᒑᓤᒙᓦᓥᓅᒓᒒᒉᒫᒪᒭ");
		internal static readonly string ConstantC = ResourceStrings.Decode("ᓇᓤᒙᓦᒉᒷᒸ");

		/// <summary>
		/// Three single-character separators: space, colon and comma.
		/// </summary>
		internal static readonly char[] Delimiters = new char[]{' ',':',','};

		internal static readonly string AllMessages = ResourceStrings.Decode("ᒚᒣᒓ");
		internal static readonly string ConstantE = ResourceStrings.Decode("ᑳ");
		/// <summary>
		/// SegmentReader.MatchesLiteral counts this byte to find where the last lines of the buffer
		/// start.
		/// </summary>
		internal static readonly byte LineFeed = 10;

		internal static readonly string ConstantF = ResourceStrings.Decode("ᑶ");
		/// <summary>
		/// PatternCache.SeparatorPattern is built from this value. SplitTokens decodes the same
		/// encoded text as its first delimiter, so the two always match.
		/// </summary>
		internal static readonly string LineEnd = ResourceStrings.Decode("ᑶᑳ");
		internal static readonly string ConstantH = ResourceStrings.Decode("ᒔ");

		internal static readonly byte[] ContinuationPrefix = new byte[]{43, 32};
		internal static readonly byte PlusByte = 43;

		internal static readonly string FolderSeparator = ResourceStrings.Decode("ᒘ");
		internal static readonly string ExistsSuffix = ResourceStrings.Decode("ᓎᓡᓒᓜᓝᓜ");
		internal static readonly string ConstantK = ResourceStrings.Decode("ᒲᒷᒫᒸᓁ");
		internal static readonly string ListWildcard = ResourceStrings.Decode("ᒓ");
		internal static readonly string ConstantM = ResourceStrings.Decode("ᒎ");
		internal static readonly string ConstantN = ResourceStrings.Decode("ᒓᒉᓕᓒᓜᓝ");
		internal static readonly string LsubPrefix = ResourceStrings.Decode("ᒓᒉᓕᓜᓞᓋ");
		internal static readonly string RecentSuffix = ResourceStrings.Decode("ᓛᓎᓌᓎᓗᓝ");
		internal static readonly string UnseenResponseCode = ResourceStrings.Decode("ᓄᓞᓗᓜᓎᓎᓗ");
		internal static readonly string UidNextResponseCode = ResourceStrings.Decode("ᓄᓞᓒᓍᓟᓊᓕᓒᓍᓒᓝᓢ");
		internal static readonly string FlagsPrefix = ResourceStrings.Decode("ᒓᒉᓏᓕᓊᓐᓜ");
		internal static readonly string PermanentFlagsResponseCode = ResourceStrings.Decode("ᓄᓙᓎᓛᓖᓊᓗᓎᓗᓝᓏᓕᓊᓐᓜ");

		/// <summary>
		/// A plain count of bytes, shared as a size for reads.
		/// </summary>
		internal static readonly int BufferSize=8192;

		internal static readonly string ConstantU = ResourceStrings.Decode("ᒽᓑᓒᓜᒉᒜᒙᒉᓍᓊᓢᒉᓎᓟᓊᓕᓞᓊᓝᓒᓘᓗᒉᓟᓎᓛᓜᓒᓘᓗᒉᓘᓏᒉᓊᓜᓙᒷᓎᓝᒲᒶᒪᒹᒉᒑᒉᓑᓝᓝᓙᒣᒘᒘᓠᓠᓠᒗᓊᓜᓙᒷᓎᓝᒲᒶᒪᒹᒗᓌᓘᓖᒉᒒᒉᓑᓊᓜᒉᓎᓡᓙᓒᓛᓎᓍᒉᓘᓗᒉ");
		internal static readonly string ConstantV = ResourceStrings.Decode("ᒯᓘᓛᒉᓖᓘᓛᓎᒉᓒᓗᓏᓘᓛᓖᓊᓝᓒᓘᓗᒕᒉᓎᓗᓊᓋᓕᓎᒉᓕᓘᓐᓐᓒᓗᓐᒉᓋᓢᒉᓜᓎᓝᓝᓒᓗᓐᒉᒲᒶᒪᒹᒗᒵᓘᓐᒹᓊᓝᓑᒉᓊᓗᓍᒘᓘᓛᒉᓞᓜᓒᓗᓐᒉᒲᒶᒪᒹᒗᒵᓘᓐᒲᓗᒶᓎᓖᓘᓛᓢᒗᒉᒲᓏᒉᓝᓑᓒᓜᒉᓙᓛᓘᓋᓕᓎᓖᒉᓙᓎᓛᓜᓒᓜᓝᓜᒕᒉᓙᓕᓎᓊᓜᓎᒉᓜᓎᓗᓍᒉᓝᓑᓒᓜᒉᓕᓘᓐᒕᒉᓊᓗᓍᒉᓢᓘᓞᓛᒉᓌᓘᓍᓎᒕᒉᓝᓘᒉᓜᓞᓙᓙᓘᓛᓝᒩᓊᓍᓟᓊᓗᓌᓎᓍᒲᓗᓝᓎᓕᓕᓎᓌᓝᒗᓌᓘᓖ");
		internal static readonly string ErrorMessageFormat = ResourceStrings.Decode("ᓤᒙᓦᒽᓑᓎᒉᒲᒶᒪᒹᒉᓜᓎᓛᓟᓎᓛᒉᓛᓎᓝᓞᓛᓗᓎᓍᒉᓝᓑᓎᒉᓊᓍᓍᓒᓝᓒᓘᓗᓊᓕᒉᓒᓗᓏᓘᓛᓖᓊᓝᓒᓘᓗᒉᓄᒉᓤᒚᓦᒉᓆᒗ");

		/// <summary>
		/// Twelve decoded entries in a fixed order, so a lookup by position depends on that order.
		/// </summary>
		internal static readonly string[] MonthNames = new string[]{ResourceStrings.Decode("ᒳᓊᓗ"), ResourceStrings.Decode("ᒯᓎᓋ"), ResourceStrings.Decode("ᒶᓊᓛ"), ResourceStrings.Decode("ᒪᓙᓛ"), ResourceStrings.Decode("ᒶᓊᓢ"), ResourceStrings.Decode("ᒳᓞᓗ"), ResourceStrings.Decode("ᒳᓞᓕ"), ResourceStrings.Decode("ᒪᓞᓐ"), ResourceStrings.Decode("ᒼᓎᓙ"), ResourceStrings.Decode("ᒸᓌᓝ"), ResourceStrings.Decode("ᒷᓘᓟ"), ResourceStrings.Decode("ᒭᓎᓌ")};

		/// <summary>
		/// Unlike the fields above, this one is not readonly, so any code in the assembly can
		/// assign it.
		/// </summary>
		internal static string ConstantX = ResourceStrings.Decode("ᒳᓟᓡᒻᓃᒿᒔᒳᓑᓗᒛᓐᓂᒰᓚᒮᓀᒙᒻᓊᒶᒹᒔᓘᓠᒱᒽᓃᒿᓋᓑᓘᓗᓐᓌᒪᒘᓂᓏᓢᒳᒯᓗᓒᒽᒶᓀᓀᓣᒙᒹᒺᒿᒡᒵᒜᓍᒼᓀᒺᓘᓟᒭᓏᓃᒯᒘᓏᒠᓡᒵᒽᓞᒞᓑᓐᒡᒺᓛᒯᒴᒡᒠᒳᓡᓚᒟᒳᓡᓂᓓᓣᓏᒹᓌᒞᓃᓀᓀᒔᒯᒾᒪᒿᒞᒘᓔᓒᓡᒟᓂᒮᒜᓜᓗᓜᓃᓑᒶᓠᓛᒢᓊᓁᒽᒳᓣᒽᒷᒳᓁᓁᓁᓋᒞᒷᒘᓟᓓᓜᒯᒱᒾᓀᒪᓚᓒᒼᓖᒳᒞᓊᓁᓢᒺᓜᒬᓛᓌᓙᒜᓟᓍᓎᒚᓟᒬᓗᓋᓣᒾᓣᒘᓕᓖᓝᓛᓢᓛᒮᒿᓓᒹᓠᒴᒵᓛᒪᒮᓔᒺᒺᒠᓊᒪᒰᓘᒹᓘᓓᓔᓠᓝᓍᒾᓃᒬᓟᒚᒱᒽᓒᒿᒺᒚᓢᒪᒯᓣᒮᓕᓣᓊᓌᓡᓚᓃᓜᓙᒚᒸᓜᒳᒟᓢᓁᓋᒸᓏᓊᓛᓔᒾᓔᒻᒶᒸᓓᓊᒱᒡᓟᓞᓓᒱᒠᒔᒾᓋᓐᒸᒢᓞᓏᒫᒘᒬᓖᒹᓓᒺᓐᒔᒮᓏᒪᓜᓗᒼᓙᓚᒱᓎᓠᓎᒷᓁᒰᒰᒽᓗᒠᓒᒟᒴᒔᓛᒞᒚᒰᒲᓖᓐᓠᒢᓐᓝᒰᒘᒪᒽᒟᓞᓛᒶᓃᓋᓌᒶᓞᒙᓘᓕᓃᒴᒛᓃᓛᓘᒶᒭᓖᒔᓍᒔᓑᒷᓕᒷᓊᒰᒺᒦᒦ");
	}
		
	/// <summary>
	/// static utility routines that are used by multiple routines.
	/// </summary>
	internal class StringTokenizer
	{

		/// <summary>
		/// Starts as null. SplitByPattern builds it on its first call, and every later call uses
		/// the same instance.
		/// </summary>
		internal static Regex SplitRegex;

		internal StringTokenizer()
		{		
		}

		/// <summary>
		/// Returns the pieces in their original order. Pieces that are empty before trimming are
		/// dropped, so an empty input gives an empty list.
		/// </summary>
		public static ArrayList SplitTokens(string stringBlock) 
		{
			string[] stringBlockArray = ImapHelper.SplitOnPattern(stringBlock);

			ArrayList tokens = new ArrayList();
			

			for (int i= 0;i<stringBlockArray.Length;i++) 
			{
				string subStringBlock = stringBlockArray[i];
				if (subStringBlock.Length>0) 
				{
					// Trims each kept piece between two decoded delimiter strings. The result is
					// added even when that trimming leaves it empty.
					subStringBlock = ImapHelper.ExtractBetweenDelimiters(ResourceStrings.Decode("ᑶᑳ"), ResourceStrings.Decode("ᒒ"), subStringBlock);
					tokens.Add(subStringBlock);
				}
			}

			return tokens;
		}

		/// <summary>
		/// Same loop as SplitTokens, but the block is split by a cached regular expression instead
		/// of ImapHelper.SplitOnPattern.
		/// </summary>
		internal static ArrayList SplitByPattern(string stringBlock)
		{

			string pattern = ResourceStrings.Decode("ᓇᓅᒓᒉᓅᓍᒔᒉᒯᒮᒽᒬᒱᒉᓅᒑᒻᒯᒬᒡᒛᒛᓅᒗᒽᒮᓁᒽᒉᓅᓤᓅᓍᒔᓅᓦ");

			// The pattern text never changes between calls, so building the regex once is enough.
			// Compiled adds a one-time cost on the first call.
			if (SplitRegex==null) 
			{
				SplitRegex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);
			}

			string[] stringBlockArray = SplitRegex.Split(stringBlock);

			ArrayList lines = new ArrayList();
			

			for (int i= 0;i<stringBlockArray.Length;i++) 
			{
				string headerLine = stringBlockArray[i];
				if (headerLine.Length>0) 
				{
					// Passing null as the opening delimiter here, unlike the line-end delimiter in
					// SplitTokens, leaves only the closing delimiter to trim.
					headerLine = ImapHelper.ExtractBetweenDelimiters(null, ResourceStrings.Decode("ᒒ"), headerLine);                 
					lines.Add(headerLine);
				}
			}

			return lines;
		}

		/// <summary>
		/// Returns one number per non-empty token whose SizePattern match has a non-empty group. A
		/// token that does not parse as Int32, including one that overflows, yields -1 in its slot.
		/// When nothing is found, the result is the single-element array {-1} rather than an empty
		/// array.
		/// </summary>
		public static int[] ParseIntegers(string stringBlock) 
		{
			string[] stringBlockArray = ImapHelper.SplitOnPattern(stringBlock);

			ArrayList numberTexts = new ArrayList();

			Regex r = PatternCache.SizePattern;
					
			for (int i= 0;i<stringBlockArray.Length;i++) 
			{
				string subStringBlock = stringBlockArray[i];
				if (subStringBlock.Length>0) 
				{
					ImapHelper.ExtractLiteralSection(subStringBlock);
					Match m = r.Match(subStringBlock);
					if (m!=null)
						if (m.Groups!=null)
							if (m.Groups.Count>0)
							{
								// Reads one named group. If the pattern did not match, the group
								// value is empty and the token is skipped.
								string idInString = m.Groups[ResourceStrings.Decode("ᓜᓒᓣᓎ")].Value;
								if (idInString.Length>0)
								{
									numberTexts.Add(idInString);
								}
							}
				}
			}
  
			// For example, collected texts "12" and "99999999999" give {12, -1}, because the
			// second one overflows Int32.
			int[] numbers = new int[1];
			numbers[0]=-1;
			if (numberTexts.Count>0)
			{
				numbers = new int[numberTexts.Count];
				for (int iIndex=0;iIndex<numberTexts.Count;iIndex++)
				{
					try
					{
						numbers[iIndex]=Int32.Parse(numberTexts[iIndex].ToString());
					}
					catch
					{
						numbers[iIndex]=-1;
					}
				}
			}

			return numbers;
		}
	}

	/// <summary>
	/// helper class that can be used from interface to refine search criterias
	/// </summary>
	[Serializable]
	internal class MessageSetSelector
	{
		/// <summary>
		/// Backing fields set only by the constructor, so an instance does not change after it is
		/// built.
		/// </summary>
		private aspNetIMAP.IndexType itItem;
		private string sItem;
		
		public aspNetIMAP.IndexType IndexKind
		{
			get{return itItem;}
		}

		public string MessageSet
		{
			get{return sItem;}
		}

		public MessageSetSelector(string messageSet, aspNetIMAP.IndexType indexType) 
		{
			sItem=messageSet;
			itItem = indexType;
		}

		/// <summary>
		/// Trims first, so " 42 " counts as numeric. A string of only spaces trims to empty and
		/// also returns true. A set such as "1:5" or "1,3" returns false. char.IsNumber accepts
		/// every Unicode number character, not only 0-9.
		/// </summary>
		public bool IsNumeric()
		{
			if ((sItem==null)||(sItem.Length==0)) 
				return false;

			string s1 = sItem.Trim();
			foreach(char c in s1)
			{
				if (!char.IsNumber(c))
				{
					return false;
				}
			}
			return true;
		}
		/// <summary>
		/// Returns the same shared instance on every call: an empty message set with Ordinal
		/// indexing. Its IsNumeric is false.
		/// </summary>
		public static MessageSetSelector Empty()
		{
			return empty;
		}
		private static MessageSetSelector empty = new MessageSetSelector(string.Empty, aspNetIMAP.IndexType.Ordinal);

	}


#region "Regular expressions"
	internal class PatternCache
	{
		internal PatternCache()
		{
		}

		/// <summary>
		/// Gives -1 when the group is missing or empty. A non-empty value that is not an integer or
		/// overflows makes int.Parse throw, unlike ParseIntegers, which catches this.
		/// </summary>
		public static int ExtractGroupInt(string source, Regex re, string matchName) 
		{
			int rValue = -1;

			Match m = re.Match(source);
			if (m!=null)
			{
				Group g=m.Groups[matchName];
				if ((g!= null)&&(g.Value != null)&&(g.Value.Length > 0))
				{
					rValue=int.Parse(g.Value);
				} 
			}
			return rValue;
		}

		/// <summary>
		/// All these patterns are built once, when the class is first used. Those marked Compiled
		/// cost more to build but run faster. TokenSeparatorPattern, SeparatorPattern and
		/// CommandPattern are not compiled.
		/// </summary>
		internal static readonly Regex TokenSeparatorPattern = new Regex(ResourceStrings.Decode("ᓅᓜᒔ"));

		/// <summary>
		/// Uses the line-end constant itself as the pattern, so splitting on it breaks text into
		/// protocol lines.
		/// </summary>
		internal static readonly Regex SeparatorPattern = new Regex(ProtocolConstants.LineEnd);

		internal static readonly Regex HeaderPattern = new Regex(
			ResourceStrings.Decode("ᓊᓙᓙᓎᓗᓍᓞᓒᓍᓅᓜᒔᒑᒨᒥᓞᓒᓍᓟᓊᓕᓒᓍᓒᓝᓢᒧᓅᓍᒔᒒᓅᓜᒔᒑᒨᒥᓞᓒᓍᓖᓎᓜᓜᓊᓐᓎᒧᓅᓍᒔᒒ"),
			RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);

		internal static readonly Regex CommandPattern = new Regex(
			ResourceStrings.Decode("ᒑᒨᒥᓖᓎᓜᓜᓊᓐᓎᒲᓍᒧᓅᓍᒓᒒᒉᓅᓜᒓᒉᓏᓎᓝᓌᓑᒉᓅᓜᒓᒉᓅᒑᓄᓇᓏᓆᒓᓏᓕᓊᓐᓜᓅᓜᒓᓅᒑᒉᒑᒨᒥᓏᓕᓊᓐᓜᒧᓄᓇᒒᓆᒓᒒᒉᓅᒒᒗᒓᓅᒒ"),
			RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);

		internal static readonly Regex BodyStructureSeparatorPattern = new Regex(
			ResourceStrings.Decode("ᓇᓅᒓᓅᓜᒔᓅᓍᒔᓅᓜᒔᒯᒮᒽᒬᒱ"),
			RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);

		internal static Regex QuotedPattern = new Regex(
			ResourceStrings.Decode("ᓅᒑᓅᓜᒓᒫᒸᒭᓂᒼᒽᒻᒾᒬᒽᒾᒻᒮᓅᓜᒔ"),
			RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);

		internal static Regex AtomPattern = new Regex(
			ResourceStrings.Decode("ᓅᒑᓅᓜᒓᒾᒲᒭᓅᓜᒔᓅᓍᒔᓅᓜᒔᒫᒸᒭᓂᒼᒽᒻᒾᒬᒽᒾᒻᒮᓅᓜᒔ"),
			RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);

		internal static Regex BracketPattern = new Regex(
			ResourceStrings.Decode("ᓅᒑᒑᒨᒣᒾᒲᒭᒒᒨᓅᓜᒓᒑᒨᒥᓞᓒᓍᒧᓅᓍᒓᒒᓄᓇᒒᓆᒓᓅᒒ"),
			RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);

		public static Regex ResponseCodePattern = new Regex(
			ResourceStrings.Decode("ᓅᒑᓄᓇᒒᓆᒓᒨᒑᒨᒥᓌᓘᓞᓗᓝᒧᓅᓍᒔᒒᓅᓜᒔᒑᒨᒥᓜᓙᓊᓌᓎᒧᓅᓍᒔᒒᓅᒒ"),
			RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);

		public static Regex LiteralLengthPattern = new Regex(
			ResourceStrings.Decode("ᓤᒑᒨᒥᓕᓒᓝᓎᓛᓊᓕᒵᓎᓗᓐᓝᓑᒧᓅᓍᒔᒒᓦᓅᓜᒓᒍ"),
			RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);

		internal static Regex QuotaPattern = new Regex(
			ResourceStrings.Decode("ᓅᒑᓄᓇᒒᓆᒓᒨᓅᒒ"),
			RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);

		internal static Regex QuotaResourcePattern = new Regex(
			ResourceStrings.Decode("ᒑᒉᒑᒨᒥᓝᓢᓙᓎᒧᒼᓝᓘᓛᓊᓐᓎᓥᒶᓎᓜᓜᓊᓐᓎᒒᓅᓜᒔᒉᒉᒉᒑᒨᒥᓞᓜᓎᓍᒧᓅᓍᒔᒒᓅᓜᒓᒉᒑᒨᒥᓝᓘᓝᓊᓕᒧᓅᓍᒔᒒᒨᒉᒉᓅᓜᒓᒉᒒ"),
			RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);

		internal static Regex SizePattern = new Regex(
			ResourceStrings.Decode("ᒻᒯᒬᒡᒛᒛᓅᒗᒼᓒᓣᓎᓅᓜᒔᒑᒨᒥᓜᓒᓣᓎᒧᓅᓍᒔᒒ"),
			RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);

		public static Regex EnvelopePattern = new Regex(
			ResourceStrings.Decode("ᓇᓅᒓᓅᓜᒔᒉᒑᒨᒥᓏᓎᓝᓌᓑᓒᓍᒧᓄᓇᓏᓅᓗᓅᓜᓆᒔᒒᒉᒉᓄᓇᓤᓅᓗᓆᒔᒉᒉᒉᒉᒑᒨᒣᒉᒉᓅᒑᓅᒒᒉᒉᓥᒉᒉᒋᒋᓅᒒᒉᓥᒉᒉᓅᓤᒑᒨᒥᓌᓘᓞᓗᓝᒧᓅᓍᒔᒒᓅᓦᒉᒒᒉᒉᒉᒉᓅᓜᒔᒉᒍ"),
			RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);

		public static Regex BodyPattern = new Regex(
			ResourceStrings.Decode("ᒑᓅᓛᓅᓗᓅᓜᒨᒒᒨᒑᒾᒲᒭᓅᓜᓅᓍᒔᒒᒨᓅᒒᓅᓜᒓᓅᓣ"),
			RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);

		public static Regex ListPattern = new Regex(
			ResourceStrings.Decode("ᓇᓅᒓᓄᓇᓏᓅᓗᓆᒔᓅᓜᒔᓏᓎᓝᓌᓑᓅᓜᒔᓅᒑᓄᓇᓅᓗᓆᒓᓅᒒᓅᓜᒓᓅᓣ"),
			RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);

		public static Regex ContinuationPattern = new Regex(
			ResourceStrings.Decode("ᓇᓅᓍᒔᓅᓜᒔᓘᓔᓅᓜᒔᒗᒓᒨᒑᓌᓘᓖᓙᓕᓎᓝᓎᓍᓥᓏᓒᓗᓒᓜᓑᓎᓍᒒᒨ"),
			RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);

		public static Regex UidPattern = new Regex(
			ResourceStrings.Decode("ᓞᓒᓍᓅᓜᒔᒑᒨᒥᓞᓒᓍᒧᓅᓍᒔᒒ"),
			RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);

		public static Regex InternalDatePattern = new Regex(
			ResourceStrings.Decode("ᒲᒷᒽᒮᒻᒷᒪᒵᒭᒪᒽᒮᒉᓅᓜᒓᒋᒑᒨᒥᓒᓗᓝᓎᓛᓗᓊᓕᓍᓊᓝᓎᒧᓄᓇᒋᓆᒔᒒᒋ"),
			RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);

		public static Regex FlagsPattern = new Regex(
			ResourceStrings.Decode("ᓏᓕᓊᓐᓜᓅᓜᒓᓅᒑᒑᒨᒥᓏᓕᓊᓐᓜᒧᓄᓇᒒᓆᒓᒒᓅᒒ"),
			RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);
	}
#endregion

	/// <summary>
	/// a block of received bytes
	/// </summary>
	internal class ByteSegment
	{
		public int Count
		{
			get{return count;}
		}

		public byte[] Data
		{
			get{return data;}
		}

		private int count = 0;
		private byte[] data = new byte[0];

		/// <summary>
		/// A null array leaves count 0 and an empty array. Otherwise a count from 0 up to one less
		/// than the length is kept, and any other value uses the full length. For example, a
		/// 10-byte array with count 4 copies the first 4 bytes, and with count 20 it copies all 10.
		/// </summary>
		public ByteSegment(byte[] data, int count)
		{
			if (data!=null)
			{
				if ((count<data.Length)&&(count>-1))
				{
					this.count = count;
				}
				else
				{
					this.count = data.Length;
				}
				// Checks the argument, not the clamped value. With count 0 no copy is made and the
				// data stays the empty array.
				if (count>0)
				{
					this.data = new byte[this.count];
					System.Buffer.BlockCopy(data,0,this.data,0,this.data.Length);
				}
			}
		}

		/// <summary>
		/// Returns a new array, so callers can change it without touching the stored bytes.
		/// </summary>
		public byte[] Copy()
		{
			byte[] result = new byte[Count];
			System.Buffer.BlockCopy(Data,0,result,0,result.Length);
			return result;
		}

		public override string ToString()
		{
			// ASCII decoding replaces each byte above 127 with '?'.
			return Encoding.ASCII.GetString(Copy());
		}
	}

	/// <summary>
	/// reads forwards and backwards through a list of byte segments
	/// </summary>
	internal class SegmentReader
	{
		/// <summary>
		/// Skips segments with null data or no bytes, so every stored segment holds at least one
		/// byte. After adding, the cursor points at the new segment's last byte.
		/// </summary>
		public void AddSegment(ByteSegment segment)
		{
			if (segment.Data==null)
				return;
			if (segment.Count<1)
				return;
			segments.Add(segment);
			segmentIndex = segments.Count-1;
			byteIndex = segment.Count-1;
		}

		/// <summary>
		/// Reports whether the literal appears at the start of one of the last lines. It reads
		/// backwards from the end until the second line feed, or to the start of the buffer if
		/// there is none, then reads that tail forwards. For example, with "A\r\nB\r\n" the tail is
		/// "\nB\r\n", and the literal "B" matches because it follows a line feed. The cursor stays
		/// after the tail.
		/// </summary>
		public bool MatchesLiteral(byte[] literal)
		{
			if (literal==null)
				return false;

			bool matches = false;
			// SeekEnd leaves the cursor so that the first ReadPrevious returns the very last byte.
			SeekEnd();
			int value = ReadPrevious();
			int lineCount = 0;
			int length = 0;
			for (;value!=-1;value=ReadPrevious())
			{
				byte b = (byte)value;
				length++;
				if (b==ProtocolConstants.LineFeed)
				{
					lineCount++;
					if (lineCount>1)
					{
						// ReadPrevious left the cursor before this line feed: the tail starts on it.
						byteIndex++;
						break;
					}
				}
			}
			// Zero only when there are no segments, and then the result is false.
			if (length>0)
			{
				byte[] tail = new byte[length];
				for (int i=0;i<length;i++)
				{
					int next = ReadByte();
					if (next==-1)
						break;
					tail[i] = (byte)next;
				}
				int pos = ImapHelper.IndexOfBytes(tail, length, literal, 0);
				if (pos>-1)
				{
					if (pos==0)
						matches = true;
					else if (tail[pos-1]==ProtocolConstants.LineFeed)
						matches = true;
				}
			}
			return matches;
		}

		/// <summary>
		/// Returns the byte under the cursor and moves forward. It gives -1 once it has passed the
		/// last segment. Negative indices are first pulled to 0, which lets a forward read start
		/// cleanly after a backward scan.
		/// </summary>
		public int ReadByte()
		{
			if (segmentIndex>segments.Count-1)
				return -1;
			if (segmentIndex<0)
				segmentIndex = 0;
			if (byteIndex<0)
				byteIndex = 0;

			ByteSegment segment = (ByteSegment)segments[segmentIndex];
			if ((byteIndex<segment.Count)&&(byteIndex>-1))
			{
				return segment.Data[byteIndex++];
			}
			// The current segment is used up, so move to the first byte of the next one. Each
			// empty step adds one level of recursion.
			segmentIndex++;
			byteIndex = 0;
			return ReadByte();
		}

		/// <summary>
		/// Returns the byte under the cursor and moves back one. It gives -1 once it has passed the
		/// first byte of the first segment.
		/// </summary>
		public int ReadPrevious()
		{
			if (segmentIndex<0)
				return -1;
			if ((segmentIndex==0)&&(byteIndex<0))
				return -1;

			ByteSegment segment;
			// Stepped past the start of this segment, so move to the last byte of the previous
			// one.
			if (byteIndex<0)
			{
				segmentIndex--;
				segment = (ByteSegment)segments[segmentIndex];
				byteIndex = segment.Count-1;
			}
			else
			{
				segment = (ByteSegment)segments[segmentIndex];
				// A cursor left one past the end, as SeekEnd leaves it, is pulled back onto the
				// last byte.
				if (byteIndex==segment.Count)
					byteIndex--;
			}
			return segment.Data[byteIndex--];
		}

		/// <summary>
		/// Returns -1 and sets segmentIndex to -1 when there are no segments. Otherwise it returns
		/// the last byte and leaves byteIndex one past it.
		/// </summary>
		public int SeekEnd()
		{
			segmentIndex = segments.Count-1;
			if (segmentIndex<0)
				return -1;
			ByteSegment segment = (ByteSegment)segments[segmentIndex];
			byteIndex = segment.Count-1;
			return segment.Data[byteIndex++];
		}

		/// <summary>
		/// Moves the cursor to the first byte of the first segment, so that ReadByte can read the
		/// whole buffer from the start.
		/// </summary>
		public void Rewind()
		{
			byteIndex = 0;
			segmentIndex = 0;
		}

		/// <summary>
		/// The sum of the segments' kept counts, which is the buffer size CopyTo needs.
		/// </summary>
		public int TotalLength()
		{
			int total = 0;
			for (int i=0;i<segments.Count;i++)
			{
				ByteSegment segment = (ByteSegment)segments[i];
				total += segment.Count;
			}
			return total;
		}

		/// <summary>
		/// Joins the segments in order starting at offset 0. The buffer must hold at least
		/// TotalLength bytes, or Buffer.BlockCopy throws.
		/// </summary>
		public void CopyTo(ref byte[] buffer)
		{
			int offset = 0;
			for (int i=0;i<segments.Count;i++)
			{
				ByteSegment segment = (ByteSegment)segments[i];
				System.Buffer.BlockCopy(segment.Data,0,buffer,offset,segment.Count);
				offset += segment.Count;
			}
		}

		/// <summary>
		/// One cursor shared by ReadByte, ReadPrevious, SeekEnd, Rewind and MatchesLiteral: an
		/// index into segments and a byte index within that segment.
		/// </summary>
		private int segmentIndex = 0;
		private int byteIndex = 0;
		private ArrayList segments = new ArrayList();

		public SegmentReader()
		{
		}
	}
}
