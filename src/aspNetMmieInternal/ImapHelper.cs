/*
 * Static helpers for the IMAP client, used without creating an instance. They make random digit
 * tags for commands and check the tail of a raw server response for status-line prefixes, throwing
 * IMAPProtocolException when one is found. They also cut tokens, parenthesized and quoted groups
 * and counted literals out of response text. Other methods encode and decode mailbox names as
 * Base64 segments of UTF-16 big-endian text, build and escape DataTables of message fields,
 * resolve host names, and decrypt an embedded value with Rijndael. The shared state is a Random
 * guarded by a lock, several static regular expressions, and the key and IV bytes that
 * DecryptSecret reloads on each call.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using aspNetIMAP;

namespace aspNetMmieInternal {
    /// <summary>
    /// Every member is static, and the constructor creates an object with no state, so callers use
    /// the class only through its static methods.
    /// </summary>
    internal class ImapHelper {
        internal ImapHelper() {
        }

        /// <summary>
        /// Builds a tag of IMAP4.tagLength decimal digits, one Random.Next call per digit. The lock
        /// is needed because the one static Random is not safe for concurrent use, and unguarded
        /// calls from several threads can corrupt its internal state.
        /// </summary>
        internal static string NextRandomDigits() {
            string tag = string.Empty;

            lock (randomLock) {
                for (int i = 0; i < IMAP4.tagLength; i++) {
                    tag += random.Next(0, 9).ToString();
                }
            }

            return tag;
        }

        /// <summary>
        /// When NoPermPattern finds one of its prefixes, this throws IMAPProtocolException with the
        /// command description and the response text filled into
        /// ProtocolConstants.ErrorMessageFormat. Its two prefixes are also the first two that
        /// HasFinalStatus checks, so a response that trips this check trips ThrowOnCompletion too.
        /// </summary>
        internal static void ThrowOnContinuation(string p_tag, ImapResponse p_data, string p_commandDescription) {
            if (NoPermPattern(p_tag, p_data)) {
                string msg = string.Format(ProtocolConstants.ErrorMessageFormat, p_commandDescription, p_data.ToString());
                throw new IMAPProtocolException(msg);
            }
        }

        /// <summary>
        /// Same message and exception as ThrowOnContinuation, but the test is HasFinalStatus, which
        /// also accepts a third prefix: the tag followed by one more ResourceStrings value.
        /// </summary>
        internal static void ThrowOnCompletion(string p_tag, ImapResponse p_data, string p_commandDescription) {
            if (HasFinalStatus(p_tag, p_data)) {
                string msg = string.Format(ProtocolConstants.ErrorMessageFormat, p_commandDescription, p_data.ToString());
                throw new IMAPProtocolException(msg);
            }
        }

        /// <summary>
        /// Only the tail of the raw bytes is tested. ConvertRawRespToString keeps the text after
        /// about the tenth line break from the end, so a status line further back in a long
        /// response is not seen.
        /// </summary>
        internal static bool HasFinalStatus(string p_tag, ImapResponse p_data) {
            string raw = ConvertRawRespToString(p_data.GetRawData());
            bool status = HasFinalStatus(p_tag, raw);
            return status;
        }

        /// <summary>
        /// Reads the text line by line and returns true at the first non-empty line that starts
        /// with any of three prefixes: the tag plus one ResourceStrings value, a second value with
        /// no tag, or the tag plus a third value. Empty text, or text with no such line, gives
        /// false. StartsWith here uses the current culture's comparison.
        /// </summary>
        private static bool HasFinalStatus(string p_tag, string p_raw) {
            StringReader sr = new StringReader(p_raw);
            string s = sr.ReadLine();
            string strOK = p_tag + ResourceStrings.Get("ᒉᒫᒪᒭ");
            string strBAD = ResourceStrings.Get("ᒓᒉᒫᒪᒭ");

            string strTAG_BAD = p_tag + ResourceStrings.Get("ᒉᒷᒸ");

            while (s != null) {
                if (s.Length > 0) {
                    if (s.StartsWith(strOK) || s.StartsWith(strBAD) || s.StartsWith(strTAG_BAD)) {
                        return true;
                    }
                }

                s = sr.ReadLine();
            }
            return false;
        }

        /// <summary>
        /// Uses the same tail extraction as the HasFinalStatus overload.
        /// </summary>
        private static bool NoPermPattern(string p_tag, ImapResponse p_data) {
            string raw = ConvertRawRespToString(p_data.GetRawData());
            bool status = NoPermPattern(p_tag, raw);
            return status;
        }

        /// <summary>
        /// Like HasFinalStatus, but it checks only two prefixes: the tag plus the first value, and
        /// the untagged second value. A line that starts with the tag plus the third value does not
        /// match here.
        /// </summary>
        private static bool NoPermPattern(string p_tag, string p_raw) {
            StringReader sr = new StringReader(p_raw);
            string s = sr.ReadLine();
            string strBAD = p_tag + ResourceStrings.Get("ᒉᒫᒪᒭ");

            string strTAG_BAD = ResourceStrings.Get("ᒓᒉᒫᒪᒭ");

            while (s != null) {
                if (s.Length > 0) {
                    if (s.StartsWith(strBAD) || s.StartsWith(strTAG_BAD)) {
                        return true;
                    }
                }

                s = sr.ReadLine();
            }
            return false;
        }

        /// <summary>
        /// Accepts 1 and above. Zero and negative values raise ArgumentOutOfRangeException with a
        /// fixed ResourceStrings message.
        /// </summary>
        internal static void ValidatePositive(int p_val) {
            if (p_val < 1) {
                throw new System.ArgumentOutOfRangeException(ResourceStrings.Get("ᒲᒶᒪᒹᒉᒶᓎᓜᓜᓊᓐᓎᓜᒉᓜᓝᓊᓛᓝᒉᓝᓑᓎᓒᓛᒉᓒᓗᓍᓎᓡᒉᓊᓝᒉᒚᒕᒉᓊᓗᓍᒉᓌᓊᓗᓗᓘᓝᒉᓋᓎᒉᓕᓎᓜᓜᒉᓝᓑᓊᓗᒉᒚᒗ"));
            }
        }

        /// <summary>
        /// Runs only when p_start occurs past index 0, so a source that begins with p_start, or
        /// lacks it, yields an empty string. The source is first cut just before
        /// ProtocolConstants.ConstantE followed by p_start, if present. Then every match of a
        /// ResourceStrings prefix plus p_end is deleted and the rest is trimmed. p_end is used as
        /// regular-expression text, so its metacharacters keep their regex meaning.
        /// </summary>
        public static string ExtractValue(string p_start, string p_end, string p_Source) {
            string tmp = string.Empty;
            if (p_Source.IndexOf(p_start) > 0) {
                int ind = p_Source.IndexOf(ProtocolConstants.ConstantE + p_start);
                if (ind > -1) {
                    p_Source = p_Source.Substring(0, ind).Trim();
                }
                Regex r = new Regex(ResourceStrings.Get("ᓅᒓᒉ") + p_end);
                tmp = r.Replace(p_Source, string.Empty).Trim();
                r = null;
            }
            return tmp;
        }

        /// <summary>
        /// Returns the first element that is neither null nor empty, except that the last element
        /// is returned even when empty (but not when null). Traced: ("", null, "") stops at the
        /// final slot and returns ""; ("", "x") returns "x"; (null, null) and an empty array return
        /// null.
        /// </summary>
        internal static string FirstNonEmpty(params string[] parms) {
            int i = 0;
            string ret = null;
            // All the work is in the loop condition. It skips nulls anywhere, and empty strings
            // anywhere but the final slot.
            for (; i < parms.Length && (parms[i] == null || parms[i].Length == 0 && i != parms.Length - 1); i++) {
            }

            if (i < parms.Length) {
                ret = parms[i];
            }
            return ret;
        }

        /// <summary>
        /// Null gives false. Otherwise the text is trimmed and lower-cased with the current
        /// culture, and it must begin at index 0 with one ResourceStrings value; text that contains
        /// the value only later gives false.
        /// </summary>
        internal static bool IsOkResponse(string p_capabilities) {
            if (p_capabilities == null) {
                return false;
            }
            if (p_capabilities.Trim().ToLower().IndexOf(ResourceStrings.Get("ᓗᓒᓕ")) == 0) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Rejects null, empty and whitespace-only text alike. The ArgumentNullException message is
        /// the parameter name followed by a fixed ResourceStrings suffix.
        /// </summary>
        internal static void RequireNonBlank(string p_paramName, string p_argument) {
            if (p_argument == null || p_argument.Trim().Length == 0) {
                throw new System.ArgumentNullException(p_paramName, p_paramName + ResourceStrings.Get("ᒉᓌᓊᓗᓗᓘᓝᒉᓋᓎᒉᓗᓞᓕᓕᒉᓘᓛᒉᓊᒉᓣᓎᓛᓘᒉᓕᓎᓗᓐᓝᓑᒉᓜᓝᓛᓒᓗᓐᒗ"));
            }
        }

        /// <summary>
        /// Tests only for null; any other object passes, including an empty string.
        /// </summary>
        internal static void RequireNotNull(string p_paramName, object p_argument) {
            if (p_argument == null) {
                throw new System.ArgumentNullException(p_paramName, p_paramName + ResourceStrings.Get("ᒉᓌᓊᓗᓗᓘᓝᒉᓋᓎᒉᓗᓞᓕᓕᒗ"));
            }
        }

        internal static bool IsNullOrEmpty(string p_string) {
            if (p_string == null) {
                return true;
            }
            if (p_string.Length == 0) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Null or empty input gives an empty string. Otherwise only the bytes from
        /// FindLineStartOffset (with a skip of 10) onward are decoded, as ASCII, so earlier lines
        /// are dropped and bytes above 127 become question marks.
        /// </summary>
        private static string ConvertRawRespToString(byte[] p_resp) {
            string tmp = string.Empty;
            if (p_resp == null || p_resp.Length == 0) {
                return tmp;
            }

            int lineStart = FindLineStartOffset(p_resp, 10);
            return Encoding.ASCII.GetString(p_resp, lineStart, p_resp.Length - lineStart);
        }

        /// <summary>
        /// Walks the buffer backwards and counts each LF or CR as a line break; a CR directly
        /// before an LF is consumed with it, so CR LF counts once. It returns the first byte of the
        /// line after the p_skip-th break from the end. Example: "aa\r\nbb\r\ncc" with p_skip 2
        /// returns 4, the start of "bb". With fewer breaks than p_skip, the whole buffer is kept
        /// and 0 is returned.
        /// </summary>
        internal static int FindLineStartOffset(byte[] p_buffer, int p_skip) {
            int totalCount = p_buffer.Length;

            int newValue = 0;
            int curLine = 0;
            for (int x = totalCount - 1; x > -1; x--) {
                byte c = p_buffer[x];
                if ((c == 10) || (c == 13)) {
                    curLine++;
                    x--;
                    if ((x > -1) && ((c == 10) && (p_buffer[x] == 13))) {
                        x--;
                    }
                }

                // Stopping here leaves newValue at the byte recorded on the previous pass, so the
                // break just counted falls outside the returned range.
                if (curLine == p_skip) {
                    break;
                }
                else {
                    newValue = x;
                }
            }

            // The last recorded index is -1 when the buffer begins with a line break. It is
            // clamped so that callers can use the result directly as a start offset.
            if (newValue < 0) {
                newValue = 0;
            }
            return newValue;
        }

        /// <summary>
        /// Character version of FindLineStartOffset for a string, with the same counting, the same
        /// CR LF pairing and the same clamping of -1 to 0.
        /// </summary>
        internal static int FindLineStartIndex(string p_buffer, int p_skip) {

            int totalCount = p_buffer.Length;
            int newValue = 0;
            int curLine = 0;
            for (int x = totalCount - 1; x > -1; x--) {
                char c = p_buffer[x];
                if ((c == '\n') || (c == '\r')) {
                    curLine++;
                    x--;
                    if ((x > -1) && ((c == '\n') && (p_buffer[x] == '\r'))) {
                        x--;
                    }
                }

                if (curLine == p_skip) {
                    break;
                } else {
                    newValue = x;
                }
            }

            if (newValue < 0) {
                newValue = 0;
            }
            return newValue;
        }

        /// <summary>
        /// Splits with a shared PatternCache regex. Regex.Split keeps empty strings where
        /// separators are adjacent or sit at either end.
        /// </summary>
        internal static string[] SplitTokens(string p_source) {
            return PatternCache.TokenSeparatorPattern.Split(p_source);
        }

        /// <summary>
        /// Same as SplitTokens, but uses PatternCache.SeparatorPattern.
        /// </summary>
        internal static string[] SplitArguments(string p_source) {
            return PatternCache.SeparatorPattern.Split(p_source);
        }

        /// <summary>
        /// Reads the pattern from ResourceStrings on each call and uses the static Regex.Split,
        /// which keeps a cache of recently used patterns.
        /// </summary>
        internal static string[] SplitOnPattern(string p_source) {
            string pattern = ResourceStrings.Get("ᓅᒓᒉᓅᓍᒔ");
            string[] parts = Regex.Split(p_source, pattern);
            return parts;
        }

        /// <summary>
        /// Returns the text from just after the first opening delimiter up to the last closing one,
        /// trimmed, via ExtractBetweenDelimiters; both delimiters come from ResourceStrings.
        /// </summary>
        internal static string ExtractFirstSection(string p_source) {
            return ExtractBetweenDelimiters(ResourceStrings.Get("ᓄ"), ResourceStrings.Get("ᓆ"), p_source);
        }

        /// <summary>
        /// Same as ExtractFirstSection, with another pair of ResourceStrings delimiters.
        /// </summary>
        internal static string ExtractSecondSection(string p_source) {
            return ExtractBetweenDelimiters(ResourceStrings.Get("ᓤ"), ResourceStrings.Get("ᓦ"), p_source);
        }

        /// <summary>
        /// Runs PatternCache.CommandPattern over the fetch text and makes one FlagCollection per
        /// match, in match order, from two named groups. When the id group does not parse as an
        /// int, the collection gets -1. No match gives an empty array, not null.
        /// </summary>
        public static FlagCollection[] ParseFlagCollections(string p_fetchFlags) {
            MatchCollection mc = PatternCache.CommandPattern.Matches(p_fetchFlags);
            ArrayList msgFlags = new ArrayList();
            int msgUid;
            string flags;
            FlagCollection fColl;
            foreach (Match m in mc) {
                msgUid = -1;
                try {
                    msgUid = int.Parse(m.Groups[ResourceStrings.Get("ᓖᓎᓜᓜᓊᓐᓎᒲᓍ")].Value);
                }
                catch {
                }

                flags = m.Groups[ResourceStrings.Get("ᓏᓕᓊᓐᓜ")].Value;
                fColl = new FlagCollection(flags, msgUid);
                msgFlags.Add(fColl);
            }

            if (msgFlags.Count == 0) {
                return new FlagCollection[0];
            } else {
                return (FlagCollection[]) msgFlags.ToArray(typeof (FlagCollection));
            }
        }

        /// <summary>
        /// Same as ExtractFirstSection, with a third pair of ResourceStrings delimiters.
        /// </summary>
        internal static string ExtractLiteralSection(string p_source) {
            return ExtractBetweenDelimiters(ResourceStrings.Get("ᒑ"), ResourceStrings.Get("ᒒ"), p_source);
        }

        /// <summary>
        /// Null or blank input gives an empty array. Otherwise the array has one slot per
        /// BracketPattern match. A match whose named group fails int.Parse leaves 0 in its slot, so
        /// the length always equals the match count.
        /// </summary>
        public static int[] ParseNumbers(string p_UIDsString) {
            if (p_UIDsString == null || p_UIDsString.Trim().Length == 0) {
                return new int[0];
            }
            MatchCollection mc = PatternCache.BracketPattern.Matches(p_UIDsString);
            int[] uids = new int[0];
            if (mc.Count > 0) {
                uids = new int[mc.Count];
                for (int x = 0; x < uids.Length; x++) {
                    Match m = mc[x];
                    try {
                        uids[x] = int.Parse(m.Groups[ResourceStrings.Get("ᓞᓒᓍ")].Value);
                    }
                    catch {
                    }
                }
            }
            return uids;
        }

        /// <summary>
        /// Takes the trimmed text after the first p_start and before the last p_end; startIndex
        /// points at the final character of p_start. Example: start "(", end ")", source "a(bc)d"
        /// gives startIndex 1, endIndex 4, length 2, result "bc". Since the end is found from the
        /// right, "(a)(b)" yields "a)(b". A missing end, or one at or before the start, gives an
        /// empty string.
        /// </summary>
        internal static string ExtractBetweenDelimiters(string p_start, string p_end, string p_source) {
            string tmp = string.Empty;
            int startIndex = 0;
            if (p_start != null) {
                startIndex = p_source.IndexOf(p_start) + p_start.Length - 1;
            }
            int endIndex = p_source.LastIndexOf(p_end);
            int length = endIndex - startIndex - 1;
            if (startIndex > -1 && endIndex > -1 && length > 0) {
                tmp = p_source.Substring(startIndex + 1, length).Trim();
            }
            return tmp;
        }

        /// <summary>
        /// Scans from just after the first p_startKey. Each further p_startKey opens a level, each
        /// p_endKey closes one, and the scan stops at the p_endKey that balances them; the result
        /// excludes the outer pair. p_length is the index of that closing character, not a length.
        /// It is -1 when p_startKey is absent or is the last character. Example: "(a(b)c)d" returns
        /// "a(b)c" with p_length 6. When unbalanced, the text runs to the end.
        /// </summary>
        internal static string ExtractNestedGroup(char p_startKey, char p_endKey, string p_source, out int p_length) {
            p_length = -1;
            string tmp = string.Empty;
            int startIndex = p_source.IndexOf(p_startKey.ToString());
            if (startIndex > -1) {
                int mark = 1;
                int realMark = 0;

                StringBuilder sb = new StringBuilder();
                for (int i = startIndex + 1; i < p_source.Length; i++) {
                    p_length = i;
                    char c = p_source[i];
                    // The end test comes first. So when both keys are the same character, as in
                    // ExtractQuoted, the first one found closes the group and nesting cannot
                    // occur.
                    if (c == p_endKey) {
                        realMark++;
                        if (realMark == mark) {
                            break;
                        }
                    }
                    else if (c == p_startKey) {
                        mark++;
                    }

                    sb.Append(c);
                }
                tmp = sb.ToString();
            }
            return tmp;
        }

        internal static string ExtractParenthesized(string p_source, out int p_length) {
            return ExtractNestedGroup('(', ')', p_source, out p_length);
        }

        /// <summary>
        /// Returns the text between the first double quote and the next one; a backslash before
        /// that quote does not change where it stops.
        /// </summary>
        internal static string ExtractQuoted(string p_source, out int p_length) {
            return ExtractNestedGroup('"', '"', p_source, out p_length);
        }

        /// <summary>
        /// Matches rxLiteralCount at or after p_start and reads the count from its named group. It
        /// then takes that many characters, starting two characters past the end of the match, and
        /// sets p_nextPosition just past them. Example: a match of length 4 at index 10 with count
        /// 5 gives the body at 16 to 20 and next position 21. With no match, or a bad count or
        /// range, both ref values stay as they were.
        /// </summary>
        internal static void ReadLiteralAt(string p_response, int p_start, ref int p_nextPosition, ref string p_literalBody) {

            Match m = rxLiteralCount.Match(p_response, p_start);
            if (m != null && m.Captures.Count > 0) {
                try {
                    int mindex = m.Index;
                    int literalBytes = int.Parse(m.Groups[ResourceStrings.Get("ᓌᓘᓞᓗᓝ")].Value);
                    int literalBraceLength = m.Length + 2;
                    p_literalBody = p_response.Substring(mindex + literalBraceLength, literalBytes);
                    p_nextPosition = mindex + literalBraceLength + literalBytes;
                }
                catch {
                }
            }
        }

        /// <summary>
        /// An RFC 3501 quoted string: the value between double quotes, with each backslash and
        /// double quote in it escaped by a backslash.
        /// </summary>
        internal static string QuoteString(string p_source) {
            // Backslashes are doubled before quotes are escaped, so the backslashes added for
            // quotes are not doubled again. Example: a"b\c becomes "a\"b\\c".
            return "\"" + p_source.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Null comes back as null. Text without the ResourceStrings marker is wrapped in it on
        /// both sides. Text longer than three characters that has the marker between its first and
        /// last characters loses every marker and is then wrapped. Anything else, such as short
        /// text or text with the marker only at its ends, is returned unchanged.
        /// </summary>
        public static string QuoteIfNeeded(string p_source) {
            string result = p_source;
            if (p_source != null) {
                if (p_source.IndexOf(ResourceStrings.Get("ᒋ")) < 0) {
                    result = ResourceStrings.Get("ᒋ") + p_source + ResourceStrings.Get("ᒋ");
                } else {
                    if (p_source.Length > 3) {
                        string interval = p_source.Substring(1, p_source.Length - 2);
                        if (interval.IndexOf(ResourceStrings.Get("ᒋ")) > -1) {
                            result = ResourceStrings.Get("ᒋ") + p_source.Replace(ResourceStrings.Get("ᒋ"), string.Empty) + ResourceStrings.Get("ᒋ");
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Drops one trailing CR LF, LF or CR, then collects characters backwards to the previous
        /// CR or LF. Example: "a\r\nbc\r\n" gives "bc". Text with no break is returned whole, and
        /// text that is only a line break gives an empty string.
        /// </summary>
        public static string GetLastLine(string p_source) {
            if (p_source == null) {
                return string.Empty;
            }
            if (p_source.Length == 0) {
                return string.Empty;
            }

            int parseIndex = p_source.Length;

            if (p_source[parseIndex - 1] == '\n') {
                //its a CRLF or LF - move backwards
                parseIndex--;
                if (parseIndex > 0) {
                    if (p_source[parseIndex - 1] == '\r') {
                        parseIndex--;
                    }
                }
            } else if (p_source[parseIndex - 1] == '\r') {
                parseIndex--;
            }

            StringBuilder sb = new StringBuilder();
            for (int i = parseIndex - 1; i >= 0; i--) {
                char c = p_source[i];
                if (c == '\r' || c == '\n') {
                    break;
                }

                // Inserting at position 0 keeps the characters in their original order while the
                // loop walks backwards.
                sb.Insert(0, c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns -1 for null input, for text with no match (whose group value is empty), and for
        /// any count that int.Parse rejects, including one too large for an int.
        /// </summary>
        public static int ExtractLiteralLength(string p_responseData) {
            int retSize = -1;
            if (p_responseData == null) {
                return retSize;
            }
            Match m = PatternCache.LiteralLengthPattern.Match(p_responseData);
            if (m != null) {
                string sz = m.Groups[ResourceStrings.Get("ᓕᓒᓝᓎᓛᓊᓕᒵᓎᓗᓐᓝᓑ")].Value;
                try {
                    retSize = int.Parse(sz);
                }
                catch {
                    retSize = -1;
                }
            }
            return retSize;
        }

        /// <summary>
        /// Null or blank text gives an empty array. Every rxItemCleanup match is deleted first. The
        /// text is then split with PatternCache.BodyStructureSeparatorPattern, and each non-empty
        /// piece becomes one BodyStructure, in order.
        /// </summary>
        public static BodyStructure[] ParseBodyStructures(string p_bodyStructure) {
            if (p_bodyStructure == null || p_bodyStructure.Trim().Length == 0) {
                return new BodyStructure[0];
            }

            p_bodyStructure = rxItemCleanup.Replace(p_bodyStructure, string.Empty);

            string[] bsItems = PatternCache.BodyStructureSeparatorPattern.Split(p_bodyStructure);
            ArrayList stList = new ArrayList();
            if (bsItems != null && bsItems.Length > 0) {
                for (int i = 0; i < bsItems.Length; i++) {
                    if (bsItems[i].Length > 0) {
                        BodyStructure st = new BodyStructure(bsItems[i]);
                        stList.Add(st);
                    }
                }
            }
            if (stList.Count > 0) {
                return (BodyStructure[]) stList.ToArray(typeof (BodyStructure));
            }

            return new BodyStructure[0];
        }

        /// <summary>
        /// Returns the untagged response items with their line ends left as they are; see
        /// ParseTokens.
        /// </summary>
        public static string[] GetTokens(ImapResponse p_data, IMAP4 p_mailbox) {
            return ParseTokens(p_data, p_mailbox, false);
        }

        /// <summary>
        /// As GetTokens, with the line ends in each item's data made CR LF.
        /// </summary>
        public static string[] GetTokensWithCrLf(ImapResponse p_data, IMAP4 p_mailbox) {
            return ParseTokens(p_data, p_mailbox, true);
        }

        /// <summary>
        /// A null or empty raw buffer gives an empty array. A response that IsUidSearch reports as
        /// a UID search is not split: its whole parsed Data becomes a single element. Every other
        /// response goes through ResponseParser.GetUntaggedData and then SelectData, with
        /// p_swapCRLF passed on.
        /// </summary>
        public static string[] ParseTokens(ImapResponse p_data, IMAP4 p_mailbox, bool p_swapCRLF) {
            if (p_data.GetRawData() == null || p_data.GetRawData().Length == 0) {
                return new string[0];
            }

            string textStreamU;
            ResponseParser[] tags;
            string[] retString;
            if (p_data.IsUidSearch()) {
                textStreamU = new ResponseParser(p_data.ToString()).Data;
                string[] stri = new string[1];
                stri[0] = textStreamU;
                return stri;
            }

            tags = ResponseParser.GetUntaggedData(p_data.ToString(), p_swapCRLF);
            retString = ResponseParser.SelectData(tags);

            return retString;
        }

        /// <summary>
        /// Byte-by-byte search for p_toFind, starting at p_start. p_from is the exclusive end of
        /// the range, so the last start tried is p_from minus the pattern length. Returns the first
        /// match index or -1. Example: source "abcab", pattern "ab", start 1, end 5: starts 1 and 2
        /// fail, start 3 matches, result 3.
        /// </summary>
        internal static int IndexOfBytes(byte[] p_source, int p_from, byte[] p_toFind, int p_start) {
            int x = p_start;
            int matchCount = 0;

            int end = p_from;

            int fromIndex = -1;
            int limit = end - p_toFind.Length;
            while (x <= limit && fromIndex == -1) {
                fromIndex = x;
                // x advances even on the byte that fails to match. That is why a failed attempt
                // resets x to one past its start instead of going on from x.
                while (matchCount < p_toFind.Length && p_source[x++] == p_toFind[matchCount]) {
                    matchCount++;
                }

                if (matchCount != p_toFind.Length) {
                    matchCount = 0;
                    x = fromIndex + 1;
                    fromIndex = -1;
                }
            }
            return fromIndex;
        }

        /// <summary>
        /// True when the two flag sets share any bit.
        /// </summary>
        internal static bool ContainsFlag(FlagTypes p_txtFlags, FlagTypes p_seenFlags) {
            if ((p_txtFlags & p_seenFlags) != 0) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a map by matching a ResourceStrings pattern against the source (case-insensitive,
        /// pattern whitespace ignored) and taking two named groups per match; a pair with either
        /// part empty is skipped. Each run of digits in the template is then replaced by its mapped
        /// value, and every other character is copied. Example: map 1→100, 2→205 and template
        /// "1:2,3" give "100:205,", because an unmapped run is dropped. An empty template or an
        /// empty map gives an empty string.
        /// </summary>
        public static string SubstituteMappedTokens(string p_source, string p_template) {

            if (p_template.Length == 0) {
                return string.Empty;
            }
            string pattern = ResourceStrings.Get("ᓅᒓᒉᓅᓜᒔᒉᒑᒨᒥᓖᓒᓍᒧᓅᓍᒔᒒᓄᓇᒑᓆᒓᓅᒑᓞᓒᓍᒉᓅᓜᒔᒉᒑᒨᒥᓞᓒᓍᒧᓅᓍᒔᒒᒉᓅᒒ");

            Regex rx = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);

            MatchCollection matches = rx.Matches(p_source);

            NameValueCollection map = new NameValueCollection();
            string x;
            string y;

            foreach (Match m in matches) {
                x = m.Groups[ResourceStrings.Get("ᓖᓒᓍ")].Value;
                y = m.Groups[ResourceStrings.Get("ᓞᓒᓍ")].Value;
                if (x.Length > 0 && y.Length > 0) {
                    // NameValueCollection keeps duplicate keys; a key added twice later reads back
                    // as both values joined by a comma.
                    map.Add(x,y);
                }
            }

            if (map.Count == 0) {
                return string.Empty;
            }

            string digits = string.Empty;
            StringBuilder result = new StringBuilder();

            foreach (char c in p_template) {
                if (Char.IsDigit(c)) {
                    digits += c.ToString();
                } else {
                    if (digits.Length > 0) {
                        if (map[digits] != null) {
                            result.Append(map[digits]);
                        }
                    }
                    result.Append(c.ToString());
                    digits = string.Empty;
                }
            }
            // A digit run at the very end of the template has no following character to trigger
            // the lookup, so it is resolved here.
            if (digits.Length > 0) {
                if (map[digits] != null) {
                    result.Append(map[digits]);
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// <para>Returns the aspNetIMAP version number</para>
        /// </summary>
        /// <returns>the aspNetIMAP version number</returns>
        internal static string GetAssemblyVersion() {
            Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return v.ToString();
        }

        /// <summary>
        /// Null gives an empty string, and a null encoding falls back to UTF-16 big-endian.
        /// Printable ASCII from 32 to 126, except '&amp;', is copied as is, and '&amp;' is written
        /// as a fixed ResourceStrings sequence. Every other character joins a run, which
        /// EncodeBase64Segment writes out when a copied character, an '&amp;' or the end of the
        /// text is reached. Example: "Ab" comes back unchanged; "Aé" gives "A" followed by one
        /// segment for "é".
        /// </summary>
        internal static string EncodeMailboxName(string p_utf, Encoding p_encoding) {
            if (p_utf == null) {
                return string.Empty;
            }
            if (p_encoding == null) {
                p_encoding = GetUtf16BigEndian();
            }
            StringBuilder sbEncoded = new StringBuilder();

            string sb = string.Empty;
            for (int i = 0; i < p_utf.Length; i++) {
                char c = p_utf[i];

                int intC = (int) c;
                string strC = p_utf.Substring(i, 1);

                // Codes 32 to 37 and 39 to 126: the printable range with 38, the '&', left out.
                bool isEncodedChar = (intC > 31 && intC < 38) || (intC > 38 && intC < 127);

                if (isEncodedChar) {
                    if (sb.Length > 0) {
                        sbEncoded.Append(EncodeBase64Segment(sb, p_encoding));
                        sb = string.Empty;
                    }
                    sbEncoded.Append(strC);
                }
                else if (c == '&') {
                    if (sb.Length > 0) {
                        sbEncoded.Append(EncodeBase64Segment(sb, p_encoding));
                        sb = string.Empty;
                    }
                    sbEncoded.Append(ResourceStrings.Get("ᒏᒖ"));
                } else {
                    sb += strC;
                }
            }
            if (sb.Length > 0) {
                sbEncoded.Append(EncodeBase64Segment(sb, p_encoding));
                sb = string.Empty;
            }
            string retEncoded = sbEncoded.ToString();
            return retEncoded;
        }

        /// <summary>
        /// Encodes the run with p_encoding and converts the bytes to Base64. One character of the
        /// Base64 text is swapped for another and a third is deleted, each given by
        /// ResourceStrings. The result is framed by an opening and a closing ResourceStrings
        /// marker. DecodeMailboxName reverses the swap and pads with '=' to a multiple of four.
        /// </summary>
        internal static string EncodeBase64Segment(string EncodeText, Encoding p_encoding) {

            StringBuilder sbEncode = new StringBuilder();

            byte[] bytes;

            bytes = p_encoding.GetBytes(EncodeText);
            string sBase = Convert.ToBase64String(bytes);
            sbEncode.Append(ResourceStrings.Get("ᒏ"));
            sbEncode.Append(sBase.Replace(ResourceStrings.Get("ᒘ"), ResourceStrings.Get("ᒕ")).Replace(ResourceStrings.Get("ᒦ"), string.Empty));
            sbEncode.Append(ResourceStrings.Get("ᒖ"));
            return sbEncode.ToString();

        }

        /// <summary>
        /// Reverses EncodeMailboxName. Text outside segments is copied. At the opening marker, the
        /// characters up to the closing marker (or to the end of the text if none follows) form one
        /// segment; an empty segment is written back as the opening marker alone. A non-empty
        /// segment gets its swapped character restored, is padded, Base64-decoded and turned back
        /// into text with p_encoding, and loses its leading NUL characters.
        /// </summary>
        internal static string DecodeMailboxName(string p_utf, Encoding p_encoding) {

            if (p_utf == null) {
                return string.Empty;
            }
            if (p_encoding == null) {
                p_encoding = GetUtf16BigEndian();
            }

            string result = string.Empty;

            string decodeText = string.Empty;

            StringBuilder builder = new StringBuilder();

            for (int i = 0; i < p_utf.Length; i++) {
                string s = p_utf.Substring(i, 1);
                if (s == ResourceStrings.Get("ᒏ")) {
                    i++;
                    for (; i < p_utf.Length; i++) {
                        s = p_utf.Substring(i, 1);
                        if (s == ResourceStrings.Get("ᒖ")) {
                            break;
                        }
                        result = result + s;
                    }
                    if (result.Length == 0) {
                        builder.Append(ResourceStrings.Get("ᒏ"));
                    }
                    else {

                        result = result.Replace(ResourceStrings.Get("ᒕ"), ResourceStrings.Get("ᒘ"));

                        int needed = 0;

                        // Pads to a multiple of four so that Convert.FromBase64String accepts the
                        // text. Example: 3 characters need one '=', 6 need two, 8 need none.
                        if (result.Length < 4) {
                            needed = 4 - result.Length;
                        }
                        else {
                            int remain = result.Length % 4;
                            if (remain > 0) {
                                needed = 4 - remain;
                            }
                        }

                        if (needed > 0) {
                            string sEqual = new string('=', needed);
                            result = result + sEqual;
                        }
                        byte[] raw = new byte[0];
                        try {
                            raw = Convert.FromBase64String(result);
                        } catch {
                            // When the whole string is rejected, decoding falls back to one
                            // four-character block at a time, so the good blocks still yield
                            // bytes.
                            raw = DecodeBase64Blocks(result);
                        }
                        string decoded = p_encoding.GetString(raw);
                        // A new char[1] holds the NUL character, so TrimStart strips leading NULs
                        // from the decoded text.
                        char[] trimChar = new char[1];
                        decodeText = decoded.TrimStart(trimChar);
                        builder.Append(decodeText);
                        result = string.Empty;
                    }
                } else {
                    builder.Append(s);
                }
            }
            decodeText = builder.ToString();
            return decodeText;
        }

        /// <summary>
        /// Decodes each four-character block on its own and skips any block that Convert rejects.
        /// The length must be a multiple of four, which the padding in DecodeMailboxName ensures;
        /// otherwise Substring would throw on a partial last block.
        /// </summary>
        private static byte[] DecodeBase64Blocks(string p_utf) {
            MemoryStream ms = new MemoryStream();
            for (int i = 0; i < p_utf.Length; i+=4) {
                string tmp = p_utf.Substring(i, 4);
                try {
                    byte[] raw = Convert.FromBase64String(tmp);
                    ms.Write(raw, 0, raw.Length);
                }
                catch {
                }
            }
            return ms.ToArray();
        }

        /// <summary>
        /// UTF-16 with big-endian byte order and the byte order mark turned off; both mailbox-name
        /// methods use it when no encoding is given.
        /// </summary>
        internal static Encoding GetUtf16BigEndian() {
            return new UnicodeEncoding(true, false);
        }

        /// <summary>
        /// Reads one token without literal expansion; see ParseNextTokenWithLiteral.
        /// </summary>
        public static void ParseNextToken(ref string p_returnString, ref string p_tmpTest, ref int p_currentIndex) {
            ParseNextTokenWithLiteral(ref p_returnString, ref p_tmpTest, ref p_currentIndex, false);
        }

        /// <summary>
        /// Reads the next token of p_tmpTest from p_currentIndex and leaves p_currentIndex just
        /// after it, skipping leading whitespace. An unquoted token ends at whitespace, which is
        /// consumed, or just before a parenthesis or double quote, which is left for the next call.
        /// A parenthesis met first is returned alone. A double-quoted string keeps its quotes and
        /// spaces and ends at a quote not preceded by a backslash. CR and LF are dropped.
        /// </summary>
        internal static void ParseNextTokenWithLiteral(ref string p_returnString, ref string p_tmpTest, ref int p_currentIndex, bool p_checkLiteral) {
            StringBuilder sb = new StringBuilder();
            bool started = false;
            bool endFound = false;
            char preC = ' ';

            // Example: on FLAGS (\Seen) "a b", successive calls starting from 0 return FLAGS, (,
            // \Seen, ) and "a b" with its quotes.
            while (p_currentIndex < p_tmpTest.Length) {
                char c = p_tmpTest[p_currentIndex];
                p_currentIndex++;
                bool whiteSpace = Char.IsWhiteSpace(c);
                if (started || !whiteSpace) {
                    if (!endFound) {
                        if (whiteSpace) {
                            break;
                        }
                    }
                    bool parenPair = false;
                    if (c == '(' || c == ')') {
                        if (preC != '\\') {
                            parenPair = true;
                        }
                    }
                    if (parenPair && !endFound && !started) {
                        sb.Append(c);
                        break;
                    }
                    else {
                        if (parenPair) {
                            if (started && !endFound) {
                                p_currentIndex--;
                                break;
                            }
                        }
                    }

                    if (c == '"') {
                        if (started && !endFound) {
                            p_currentIndex--;
                            break;
                        }
                    }
                    started = true;
                    if (!(c == '\r' || c == '\n')) {
                        sb.Append(c);

                        if (c == '"') {
                            if (!endFound || preC != '\\') {
                                // endFound is true while inside quotes. The first quote opens the
                                // string; a closing quote flips endFound back to false, which ends
                                // the token.
                                endFound = !endFound;
                                if (!endFound) {
                                    break;
                                }
                            }
                        }
                        // preC is not updated for CR or LF, because those characters are skipped.
                        preC = c;
                    }
                }
            }
            p_returnString = sb.ToString();

            // After the token is read, every occurrence of one ResourceStrings sequence in it is
            // replaced by another.
            p_returnString = p_returnString.Replace(ResourceStrings.Get("ᓅᒋ"), ResourceStrings.Get("ᒋ"));

            // With p_checkLiteral, a token matching rxLiteralCount is replaced by the text after
            // it: the count from the match, taken in characters, starting one character past the
            // current index. The index then moves past that text. A bad count or range leaves both
            // token and index as they were.
            if (p_checkLiteral) {
                Match m = rxLiteralCount.Match(p_returnString);
                if (m != null && m.Captures.Count > 0) {
                    try {
                        int literalBytes = int.Parse(m.Groups[ResourceStrings.Get("ᓌᓘᓞᓗᓝ")].Value);
                        p_returnString = p_tmpTest.Substring(p_currentIndex + 1, literalBytes);
                        p_currentIndex = p_currentIndex + 1 + literalBytes;
                    }
                    catch {
                    }
                }
            }
        }

        /// <summary>
        /// Null stays null. Otherwise the text is trimmed, one leading character is removed if it
        /// starts with the ResourceStrings marker, and one trailing character if it ends with it;
        /// inner markers stay.
        /// </summary>
        internal static string TrimQuotes(string p_str) {
            if (p_str == null) {
                return null;
            }
            if (p_str.Length == 0) {
                return string.Empty;
            }

            p_str = p_str.Trim();

            if (p_str.StartsWith(ResourceStrings.Get("ᒋ"))) {
                p_str = p_str.Substring(1);
            }
            if (p_str.EndsWith(ResourceStrings.Get("ᒋ"))) {
                p_str = p_str.Substring(0, p_str.Length - 1);
            }
            return p_str;

        }

        /// <summary>
        /// Text that ipAddressExpression accepts is parsed directly with IPAddress.Parse. Anything
        /// else is looked up with Dns.Resolve and the first address in its list is returned. Each
        /// step is logged to p_IMAP4 when that is not null, and a failed lookup is logged and its
        /// exception rethrown as is.
        /// </summary>
        internal static IPAddress ResolveHost(string p_hostNameOrAddress, IMAP4 p_IMAP4) {
            IPAddress host = null;
            if (!IsIpAddress(p_hostNameOrAddress)) {
                if (p_IMAP4 != null) {
                    p_IMAP4.LogText(ResourceStrings.Get("ᒼᓎᓛᓟᓎᓛᒉᓄ") + p_hostNameOrAddress + ResourceStrings.Get("ᓆᒉᓒᓜᒉᓗᓘᓝᒉᓊᓗᒉᒲᒹᒉᓊᓍᓍᓛᓎᓜᓜᒗᒉᒹᓎᓛᓏᓘᓛᓖᓒᓗᓐᒉᒭᒷᒼᒉᓛᓎᓜᓘᓕᓞᓝᓒᓘᓗᒗᑶᑳ"), true);
                }

                try {
                    host = Dns.Resolve(p_hostNameOrAddress).AddressList[0];

                    if (p_IMAP4 != null) {
                        p_IMAP4.LogText(ResourceStrings.Get("ᒼᓎᓛᓟᓎᓛᒉᓄ") + p_hostNameOrAddress + ResourceStrings.Get("ᓆᒉᓛᓎᓜᓘᓕᓟᓎᓍᒉᓝᓘᒉᒲᒹᒉᓊᓍᓍᓛᓎᓜᓜᒉ") + host.ToString() + ResourceStrings.Get("ᑶᑳ"), true);
                    }
                }
                catch (Exception) {
                    if (p_IMAP4 != null) {
                        p_IMAP4.LogText(ResourceStrings.Get("ᒼᓎᓛᓟᓎᓛᒉᓄ") + p_hostNameOrAddress + ResourceStrings.Get("ᓆᒉᓏᓊᓒᓕᓎᓍᒉᒭᒷᒼᒉᓛᓎᓜᓘᓕᓞᓝᓒᓘᓗᒗᑶᑳ"), true);
                    }
                    throw;
                }
            } else {
                host = IPAddress.Parse(p_hostNameOrAddress);
            }
            return host;
        }

        /// <summary>
        /// A pattern test only, using the compiled ipAddressExpression.
        /// </summary>
        internal static bool IsIpAddress(string p_hostNameOrAddress) {
            return ipAddressExpression.IsMatch(p_hostNameOrAddress);
        }

        /// <summary>
        /// Resolves the column type from its type-name string with Type.GetType and adds a column
        /// with that name and type to the table.
        /// </summary>
        internal static void AddColumn(DataTable p_table, string p_columnName, string p_columnType) {
            DataColumn column;
            Type t = Type.GetType(p_columnType);
            column = new DataColumn(p_columnName, t);
            p_table.Columns.Add(column);
        }

        /// <summary>
        /// Twelve columns in a fixed order: the first has the int type, one has the bool type and
        /// the other ten the string type. All type names and column names come from
        /// ResourceStrings.
        /// </summary>
        internal static DataTable CreateMessageTable(string p_tableName) {
            DataTable dataTable = new DataTable(p_tableName);
            string intType = ResourceStrings.Get("ᒼᓢᓜᓝᓎᓖᒗᒲᓗᓝᒜᒛ");
            string stringType = ResourceStrings.Get("ᒼᓢᓜᓝᓎᓖᒗᒼᓝᓛᓒᓗᓐ");
            string boolType = ResourceStrings.Get("ᒼᓢᓜᓝᓎᓖᒗᒫᓘᓘᓕᓎᓊᓗ");

            AddColumn(dataTable, ResourceStrings.Get("ᒻᓘᓠᒲᓍ"), intType);
            AddColumn(dataTable, ResourceStrings.Get("ᒱᓎᓊᓍᓎᓛᓜ"), stringType);
            AddColumn(dataTable, ResourceStrings.Get("ᒯᓛᓘᓖᒷᓊᓖᓎ"), stringType);
            AddColumn(dataTable, ResourceStrings.Get("ᒯᓛᓘᓖᒪᓍᓍᓛᓎᓜᓜ"), stringType);
            AddColumn(dataTable, ResourceStrings.Get("ᒽᓘ"), stringType);
            AddColumn(dataTable, ResourceStrings.Get("ᒬᒬ"), stringType);
            AddColumn(dataTable, ResourceStrings.Get("ᒼᓞᓋᓓᓎᓌᓝ"), stringType);
            AddColumn(dataTable, ResourceStrings.Get("ᒭᓊᓝᓎ"), stringType);
            AddColumn(dataTable, ResourceStrings.Get("ᒻᓊᓠᒭᓊᓝᓎ"), stringType);
            AddColumn(dataTable, ResourceStrings.Get("ᒬᓘᓗᓝᓎᓗᓝᒽᓢᓙᓎ"), stringType);
            AddColumn(dataTable, ResourceStrings.Get("ᒫᓕᓊᓌᓔᒵᓒᓜᓝᓎᓍ"), boolType);
            AddColumn(dataTable, ResourceStrings.Get("ᒯᓕᓊᓐᒼᓝᓛᓒᓗᓐ"), stringType);

            return dataTable;
        }

        /// <summary>
        /// Fifteen columns: the twelve of CreateMessageTable in the same relative order, plus three
        /// more string columns, one after the second column and two just before the bool column.
        /// </summary>
        internal static DataTable CreateExtendedMessageTable(string p_tableName) {
            DataTable dataTable = new DataTable(p_tableName);
            string intType = ResourceStrings.Get("ᒼᓢᓜᓝᓎᓖᒗᒲᓗᓝᒜᒛ");
            string stringType = ResourceStrings.Get("ᒼᓢᓜᓝᓎᓖᒗᒼᓝᓛᓒᓗᓐ");
            string boolType = ResourceStrings.Get("ᒼᓢᓜᓝᓎᓖᒗᒫᓘᓘᓕᓎᓊᓗ");

            AddColumn(dataTable, ResourceStrings.Get("ᒻᓘᓠᒲᓍ"), intType);
            AddColumn(dataTable, ResourceStrings.Get("ᒱᓎᓊᓍᓎᓛᓜ"), stringType);
            AddColumn(dataTable, ResourceStrings.Get("ᒶᓎᓜᓜᓊᓐᓎ"), stringType);
            AddColumn(dataTable, ResourceStrings.Get("ᒯᓛᓘᓖᒷᓊᓖᓎ"), stringType);
            AddColumn(dataTable, ResourceStrings.Get("ᒯᓛᓘᓖᒪᓍᓍᓛᓎᓜᓜ"), stringType);
            AddColumn(dataTable, ResourceStrings.Get("ᒽᓘ"), stringType);
            AddColumn(dataTable, ResourceStrings.Get("ᒬᒬ"), stringType);
            AddColumn(dataTable, ResourceStrings.Get("ᒼᓞᓋᓓᓎᓌᓝ"), stringType);
            AddColumn(dataTable, ResourceStrings.Get("ᒭᓊᓝᓎ"), stringType);
            AddColumn(dataTable, ResourceStrings.Get("ᒻᓊᓠᒭᓊᓝᓎ"), stringType);
            AddColumn(dataTable, ResourceStrings.Get("ᒬᓘᓗᓝᓎᓗᓝᒽᓢᓙᓎ"), stringType);
            AddColumn(dataTable, ResourceStrings.Get("ᒶᓊᓒᓗᒫᓘᓍᓢ"), stringType);
            AddColumn(dataTable, ResourceStrings.Get("ᒬᓘᓖᓙᓕᓎᓝᓎᒫᓘᓍᓢ"), stringType);
            AddColumn(dataTable, ResourceStrings.Get("ᒫᓕᓊᓌᓔᒵᓒᓜᓝᓎᓍ"), boolType);
            AddColumn(dataTable, ResourceStrings.Get("ᒯᓕᓊᓐᒼᓝᓛᓒᓗᓐ"), stringType);

            return dataTable;
        }

        /// <summary>
        /// Rewrites, in place, every cell that is not DBNull with the ConvertToTextSafe form of its
        /// ToString text. The row and column counts are read once, before the loops.
        /// </summary>
        internal static void EscapeTableCells(DataTable p_table) {
            int rows = p_table.Rows.Count;
            int columns = p_table.Columns.Count;

            for (int r = 0; r < rows; r++) {
                DataRow row = p_table.Rows[r];
                for (int c = 0; c < columns; c++) {
                    if (row[c] != DBNull.Value) {
                        row[c] = ConvertToTextSafe(row[c].ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Null, empty and whitespace-only text all become an empty string. A character below 32 or
        /// above 127 is written as a ResourceStrings prefix, its decimal code and a ResourceStrings
        /// suffix; a tab, for instance, becomes prefix, 9, suffix. The double quote, '&amp;',
        /// '&lt;' and '&gt;' each become their own fixed ResourceStrings text, and all other
        /// characters are copied.
        /// </summary>
        private static string ConvertToTextSafe(string p_xml) {
            if (p_xml == null || p_xml.Trim().Length == 0) {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder(p_xml.Length);
            for (int i = 0; i < p_xml.Length; i++) {

                char c = p_xml[i];

                if (c < (char) 32 || c > (char) 127) {
                    sb.Append(ResourceStrings.Get("ᒏᒌ"));
                    sb.Append((int) c);
                    sb.Append(ResourceStrings.Get("ᒤ"));
                } else if (c == '\"') {
                    sb.Append(ResourceStrings.Get("ᒏᓚᓞᓘᓝᒤ"));
                } else if (c == '&') {
                    sb.Append(ResourceStrings.Get("ᒏᓊᓖᓙᒤ"));
                } else if (c == '<') {
                    sb.Append(ResourceStrings.Get("ᒏᓕᓝᒤ"));
                } else if (c == '>') {
                    sb.Append(ResourceStrings.Get("ᒏᓐᓝᒤ"));
                } else {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// True only when every bit of p_value is set in p_sf; a p_value of zero is always true.
        /// </summary>
        internal static bool HasSearchFlags(SearchFlags p_value, SearchFlags p_sf) {
            if ((p_sf & p_value) == p_value) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// _key and _iv are filled from keyText and ivText by InitEncryption, which DecryptSecret
        /// calls on every use.
        /// </summary>
        private static byte[] _key;
        private static byte[] _iv;

        private static void InitEncryption() {
            _key = Convert.FromBase64String(keyText);
            _iv = Convert.FromBase64String(ivText);
        }

        /// <summary>
        /// Decodes ProtocolConstants.ConstantX from Base64 and decrypts it with a Rijndael instance
        /// that uses _key, _iv and its default mode and padding. The plain bytes are read as text
        /// through a StreamReader, and closing the reader also closes the crypto stream and the
        /// memory stream under it.
        /// </summary>
        internal static string DecryptSecret() {
            InitEncryption();
            byte[] encryptedSign = Convert.FromBase64String(ProtocolConstants.ConstantX);
            Rijndael rj = Rijndael.Create();

            rj.Key = _key;
            rj.IV = _iv;

            MemoryStream ms = new MemoryStream();
            ms.Write(encryptedSign,0,encryptedSign.Length);
            ms.Position = 0;
            CryptoStream cs = new CryptoStream(ms, rj.CreateDecryptor(), CryptoStreamMode.Read);
            StreamReader sr = new StreamReader(cs);

            string decrypted = sr.ReadToEnd();
            sr.Close();
            return decrypted;
        }

        /// <summary>
        /// The one generator shared by every caller of NextRandomDigits; randomLock serializes its
        /// use.
        /// </summary>
        private static Random random = new Random();

        private static object randomLock = new object();

        /// <summary>
        /// Compiled pattern behind IsIpAddress.
        /// </summary>
        private static Regex ipAddressExpression = new Regex(ResourceStrings.Get("ᓇᒑᒛᒞᓄᒙᒖᒞᓆᓥᒛᓄᒙᒖᒝᓆᓄᒙᒖᒢᓆᓥᓄᒙᒖᒚᓆᓤᒚᓦᓄᒙᒖᒢᓆᓤᒛᓦᓥᓄᒚᒖᒢᓆᓤᒚᓦᓄᒙᒖᒢᓆᓤᒚᓦᓥᓄᒚᒖᒢᓆᒒᓅᒗᒑᒛᒞᓄᒙᒖᒞᓆᓥᒛᓄᒙᒖᒝᓆᓄᒙᒖᒢᓆᓥᓄᒙᒖᒚᓆᓤᒚᓦᓄᒙᒖᒢᓆᓤᒛᓦᓥᓄᒚᒖᒢᓆᓤᒚᓦᓄᒙᒖᒢᓆᓤᒚᓦᓥᓄᒚᒖᒢᓆᓥᒙᒒᓅᒗᒑᒛᒞᓄᒙᒖᒞᓆᓥᒛᓄᒙᒖᒝᓆᓄᒙᒖᒢᓆᓥᓄᒙᒖᒚᓆᓤᒚᓦᓄᒙᒖᒢᓆᓤᒛᓦᓥᓄᒚᒖᒢᓆᓤᒚᓦᓄᒙᒖᒢᓆᓤᒚᓦᓥᓄᒚᒖᒢᓆᓥᒙᒒᓅᒗᒑᒛᒞᓄᒙᒖᒞᓆᓥᒛᓄᒙᒖᒝᓆᓄᒙᒖᒢᓆᓥᓄᒙᒖᒚᓆᓤᒚᓦᓄᒙᒖᒢᓆᓤᒛᓦᓥᓄᒚᒖᒢᓆᓤᒚᓦᓄᒙᒖᒢᓆᓤᒚᓦᓥᓄᒙᒖᒢᓆᒒᒍ"), RegexOptions.Compiled);
        /// <summary>
        /// Finds a literal count, whose named group holds the number; used by ReadLiteralAt and
        /// ParseNextTokenWithLiteral.
        /// </summary>
        private static Regex rxLiteralCount = new Regex(ResourceStrings.Get("ᓇᓅᓤᒑᒨᒥᓌᓘᓞᓗᓝᒧᓅᓍᒔᒒᓅᓦᒍ"), RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);
        /// <summary>
        /// Its matches are removed from body structure text before ParseBodyStructures splits it.
        /// </summary>
        private static Regex rxItemCleanup = new Regex(ResourceStrings.Get("ᓅᓛᓅᓗᓅᓍᒔᓅᓜᒔᓘᓔᓅᓜᒔᒑᓞᓒᓍᓅᓜᒔᒒᒨᓏᓎᓝᓌᓑᓅᓜᒔᓌᓘᓖᓙᓕᓎᓝᓎᓍᓅᓜᒓᓅᓛᓅᓗ"), RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);
        /// <summary>
        /// Base64 text for the Rijndael key; the IV text follows. InitEncryption decodes both.
        /// </summary>
        private static string keyText = ResourceStrings.Get("ᓛᒹᓔᒱᒔᒰᓢᒴᒝᓀᓊᒔᓍᒡᓂᓛᒲᓐᓕᓠᒻᓝᓟᒯᒚᒡᒬᓣᒙᒝᒻᓑᒷᒡᒠᓀᓟᓓᓛᓐᓎᒯᓐᒦ");
        private static string ivText = ResourceStrings.Get("ᓎᓁᒰᒳᒶᓣᒞᓋᒢᓢᓞᒠᓖᓑᒾᒻᓡᒠᓊᒠᒻᒪᒦᒦ");
    }
}
