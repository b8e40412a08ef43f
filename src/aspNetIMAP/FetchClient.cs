/*
 * Retrieves messages and message parts from an IMAP folder by building FETCH data items and
 * turning the server replies into strings, bytes, parsed MIME objects, envelopes and DataTables.
 * Every network call goes through RunFetch and ExecuteFetch, which send a FETCH with a
 * random-digit tag over the IMAP4 client reached through the shared folder field, and which throw
 * when the tagged completion is bad. Higher-level calls build on one another: attachment and
 * body-text lookups first fetch a BODYSTRUCTURE to find a section id, then fetch only that
 * section. The folder must be set, through the constructor or the Folder property, before any
 * fetch, because the helpers dereference it.
 */
using System;
using System.Data;
using System.Collections;
using System.Text;
using System.IO;
using aspNetMime;
using aspNetMmieInternal;

namespace aspNetIMAP {
	/// <summary>
	/// The only instance state is the folder reference, so one instance can serve any number of
	/// fetch calls against the same folder.
	/// </summary>
	[Serializable]
	[CLSCompliant(true)]
	public class FetchClient {
		/// <summary>
		/// Section specifiers that are formatted into the BODY[...] fetch items; BodySectionHeader
		/// is also the prefix that HeadersFiltered extends with a field list.
		/// </summary>
		public static readonly string BodySectionHeader = "HEADER";
		public static readonly string BodySectionHeaderFields = "HEADER.FIELDS";
		public static readonly string BodySectionHeaderFieldsNot = "HEADER.FIELDS.NOT";
		public static readonly string BodySectionMimeHeaders = "MIME";
		public static readonly string BodySectionText = "TEXT";
		/// <summary>
		/// An empty specifier asks for the whole message; PartialMessageAsText passes it so that
		/// the byte range applies to the full message.
		/// </summary>
		public static readonly string BodySectionCompleteMessage = String.Empty;
		/// <summary>
		/// Supplies the IMAP4, message and search clients that every fetch uses; it is null after
		/// the parameterless constructor, and fetches then fail with a NullReferenceException until
		/// Folder is assigned.
		/// </summary>
		private MailFolder fc;
		public MailFolder Folder {
			get {
				return fc;
			}
			// Unlike the constructor, the setter accepts null.
			set {
				fc = value;
			}
		}
		/// <summary>
		/// Leaves the folder unset; Folder must be assigned before any fetch or logging call.
		/// </summary>
		public FetchClient() {}
		public FetchClient(MailFolder folder) : this() {
			// Rejects a null folder here so that the failure happens at construction rather than
			// on the first fetch.
			if(folder == null) {
				throw new ArgumentNullException("folder", "The specified folder cannot be null.");
			}
			fc = folder;
		}
		/// <summary>
		/// Needs at least two round trips: a BODYSTRUCTURE fetch to locate the named part, then
		/// either that part's MIME headers and body or the whole message. Returns null when the
		/// message yields no structure or no part matches the name.
		/// </summary>
		public MimeMessage DownloadAttachment(int messageNumber, string attachmentName, IndexType indexType, bool markAsRead) {
			ImapHelper.ValidatePositive(messageNumber);
			ImapHelper.IsNullOrEmpty(attachmentName);
			BodyStructure bs = BodyStructure(messageNumber, indexType);
			if(bs == null) {
				return null;
			}
			BodyStructure attachment = bs.FindAttachment(attachmentName);
			if(attachment == null) {
				return null;
			}
			MimeMessage msg = null;
			// An empty section id gives no BODY[...] specifier to request, so the entire message
			// is fetched and parsed; the caller then receives the full message rather than just
			// the attachment part.
			if(attachment.BodySectionId == null || attachment.BodySectionId.Length == 0) {
				Log("Warning! specified attachment's Body Section Id is null or empty.. Cannot download that specific Body Section, trying to download/retrieve the entire message instead..");
				msg = Message(messageNumber, indexType, markAsRead);
			} else {
				msg = BodySectionPart(messageNumber, attachment.BodySectionId, indexType, markAsRead);
			}
			return msg;
		}
		/// <summary>
		/// Follows the same flow as the name-based overload but picks the part by position through
		/// FindAttachment; a negative index is rejected before any network call, and an index that
		/// FindAttachment cannot match returns null.
		/// </summary>
		public MimeMessage DownloadAttachment(int messageNumber, int attachmentIndex, IndexType indexType, bool markAsRead) {
			ImapHelper.ValidatePositive(messageNumber);
			if(attachmentIndex < 0) {
				throw new ArgumentOutOfRangeException("attachmentIndex", "The specified attachmentIndex cannot be less than 0.");
			}
			BodyStructure bs = BodyStructure(messageNumber, indexType);
			if(bs == null) {
				return null;
			}
			BodyStructure attachment = bs.FindAttachment(attachmentIndex);
			if(attachment == null) {
				return null;
			}
			MimeMessage msg = null;
			if(attachment.BodySectionId == null || attachment.BodySectionId.Length == 0) {
				Log("Warning! specified attachment's Body Section Id is null or empty.. Cannot download that specific Body Section, trying to download/retrieve the entire message instead..");
				msg = Message(messageNumber, indexType, markAsRead);
			} else {
				msg = BodySectionPart(messageNumber, attachment.BodySectionId, indexType, markAsRead);
			}
			return msg;
		}
		/// <summary>
		/// Returns an empty array rather than null when no structure comes back, so callers can
		/// loop over the result without a null check.
		/// </summary>
		public BodyStructureAttachment[] Attachments(int messageNumber, IndexType indexType) {
			BodyStructure bs = BodyStructure(messageNumber, indexType);
			if(bs == null) {
				return new BodyStructureAttachment[0];
			}
			BodyStructureAttachment[] attachments = bs.Attachments();
			return attachments;
		}
		/// <summary>
		/// Returns the raw bytes of the parsed attachment message through MimeMessage.Data; an
		/// empty array stands in for every null result, including a missing attachment.
		/// </summary>
		public byte[] AttachmentData(int messageNumber, string attachmentName, IndexType indexType, bool markAsRead) {
			MimeMessage msg = DownloadAttachment(messageNumber, attachmentName, indexType, markAsRead);
			byte[] data = new byte[0];
			if(msg != null) {
				data = msg.Data();
			}
			return data;
		}
		public byte[] AttachmentData(int messageNumber, int attachmentIndex, IndexType indexType, bool markAsRead) {
			MimeMessage msg = DownloadAttachment(messageNumber, attachmentIndex, indexType, markAsRead);
			byte[] data = new byte[0];
			if(msg != null) {
				data = msg.Data();
			}
			return data;
		}
		/// <summary>
		/// Fetches the given section's MIME headers and body as one parsed message and returns its
		/// Data bytes. Unlike AttachmentData, it does not look up the body structure first, so the
		/// caller must pass a real section id such as 2 or 1.2.
		/// </summary>
		public byte[] PartData(int messageNumber, string bodyStructureSectionId, IndexType indexType, bool markAsRead) {
			ImapHelper.ValidatePositive(messageNumber);
			ImapHelper.RequireNonBlank("bodyStructureSectionId", bodyStructureSectionId);
			MimeMessage msg = BodySectionPart(messageNumber, bodyStructureSectionId, indexType, markAsRead);
			byte[] msgData = msg.Data();
			return msgData;
		}
		public BodyStructure BodyStructure(int messageNumber) {
			ImapHelper.ValidatePositive(messageNumber);
			return BodyStructure(messageNumber, IndexType.Ordinal);
		}
		/// <summary>
		/// Passes the message number as a one-message set and returns the first parsed structure,
		/// or null when the parse yields none.
		/// </summary>
		public BodyStructure BodyStructure(int messageNumber, IndexType indexType) {
			ImapHelper.ValidatePositive(messageNumber);
			BodyStructure[] bs = BodyStructures(messageNumber.ToString(), indexType);
			if(bs.Length > 0) {
				return bs[0];
			}
			return null;
		}
		public BodyStructure[] BodyStructures() {
			return (BodyStructures(ProtocolConstants.AllMessages, IndexType.Ordinal));
		}
		public BodyStructure[] BodyStructures(string messageSet) {
			return (BodyStructures(messageSet, IndexType.Ordinal));
		}
		/// <summary>
		/// Sends one FETCH BODYSTRUCTURE for the whole set and hands the complete response text to
		/// ImapHelper.ParseBodyStructures.
		/// </summary>
		public BodyStructure[] BodyStructures(string messageSet, IndexType indexType) {
			ImapHelper.RequireNonBlank("messageSet", messageSet);
			ImapResponse cr = RunFetch(messageSet, IMAP4FetchItem.BodyStructure, indexType);
			BodyStructure[] bodyStructures = ImapHelper.ParseBodyStructures(cr.ToString());
			return bodyStructures;
		}
		/// <summary>
		/// The shorter overloads fetch the whole message when no section is given (null section)
		/// and mark it read.
		/// </summary>
		public string BodySection(int messageNumber) {
			ImapHelper.ValidatePositive(messageNumber);
			return BodySection(messageNumber, null, IndexType.Ordinal, true);
		}
		public string BodySection(int messageNumber, string section) {
			ImapHelper.ValidatePositive(messageNumber);
			return BodySection(messageNumber, section, IndexType.Ordinal, true);
		}
		/// <summary>
		/// Decodes the raw section bytes with the IMAP4 client's RequestEncoding, falling back to
		/// the platform default encoding when the client or its encoding is null; an empty fetch
		/// result becomes an empty string.
		/// </summary>
		public string BodySection(int messageNumber, string section, IndexType indexType, bool markAsRead) {
			ImapHelper.ValidatePositive(messageNumber);
			byte[] binData = BodySectionAsBinary(messageNumber, section, indexType, markAsRead);
			if(binData == null || binData.Length == 0) {
				return String.Empty;
			}
			System.Text.Encoding encoding = System.Text.Encoding.Default;
			IMAP4 imap4 = GetContextIMAP4Client();
			if(imap4 != null && imap4.RequestEncoding != null) {
				encoding = imap4.RequestEncoding;
			}
			string data = encoding.GetString(binData);
			return data;
		}
		/// <summary>
		/// Extracts the literal payload from a single-message FETCH reply in three steps: it skips
		/// the first response line, trims the status trailer from the end, and caps the length at
		/// the literal count announced on that first line. markAsRead selects the BodySection item
		/// instead of BodySectionPeek.
		/// </summary>
		public byte[] BodySectionAsBinary(int messageNumber, string section, IndexType indexType, bool markAsRead) {
			ImapHelper.ValidatePositive(messageNumber);
			// Stays empty when the reply has no raw data or the computed length is not positive,
			// so callers never receive null.
			byte[] rtnBin = new byte[0];
			string fetchItem = string.Format(IMAP4FetchItem.BodySectionPeek, section);
			if(markAsRead) {
				fetchItem = string.Format(IMAP4FetchItem.BodySection, section);
			}
			ImapResponse cr = RunFetch(messageNumber.ToString(), fetchItem, indexType);
			if(cr.GetRawData() != null && cr.GetRawData().Length > 0) {
				int offset = 0;
				int i;
				// Finds the end of the first line, the FETCH line that carries the literal count;
				// offset ends just past its CR, LF or CRLF. If the reply contains no line break,
				// offset is left on the final byte.
				for(i = 0; i < cr.GetRawData().Length; i++) {
					offset = i;
					byte b = cr.GetRawData()[i];
					if(b == 13 || b == 10) {
						i ++;
						// A CR followed by LF is consumed as one break, and a lone CR or LF counts
						// on its own. For bytes ending in {5} CR LF Hello, offset lands on the H.
						if(i < cr.GetRawData().Length && b == 13 && cr.GetRawData()[i] == 10) {
							i ++;
						}
						offset = i;
						break;
					}
				}

				// find the length of the data returned
				int trailerStart = ImapHelper.FindLineStartOffset(cr.GetRawData(), 10);
				// Clamping trailerStart to at least offset means endIndexOfBody is never below
				// offset, so actualBodyLength is never negative.
				if(trailerStart < offset) {
					trailerStart = offset;
				}
				// The tail is decoded as ASCII, and StripStatusTrailer removes the closing status
				// text; whatever remains is counted back into the body. Example: with offset 23
				// and trailerStart 28, if 2 characters remain after stripping, the end is 30 and
				// the body length is 7.
				string trailer = System.Text.Encoding.ASCII.GetString(cr.GetRawData(), trailerStart, cr.GetRawData().Length - trailerStart);
				trailer = ResponseParser.StripStatusTrailer(trailer);
				int endIndexOfBody = trailerStart + trailer.Length;
				int actualBodyLength = endIndexOfBody - offset;
				// parse out the actual header/body data..
				if(actualBodyLength > 0) {
					// need to verify that the "actual body length is correct"
					try {
						string strInfoBeforeBodyData = System.Text.Encoding.ASCII.GetString(cr.GetRawData(), 0, offset);
						// The literal count on the first line gives a second bound: when it is
						// positive and smaller, it wins, so a {5} on that line turns the 7 above
						// into 5. A parse failure here is only logged, and the trailer-based
						// length is kept.
						int possibleLength = ImapHelper.ExtractLiteralLength(strInfoBeforeBodyData);
						if(possibleLength > 0 && possibleLength < actualBodyLength) {
							actualBodyLength = possibleLength;
						}
					} catch(Exception ex) {
						Log(ex.ToString());
					}
					rtnBin = new byte[actualBodyLength];
					// Copying starts just after the first line break, so the FETCH line itself
					// never appears in the returned bytes.
					System.Buffer.BlockCopy(cr.GetRawData(), offset, rtnBin, 0, rtnBin.Length);
				}
			}
			return rtnBin;
		}
		/// <summary>
		/// Builds a standalone message from one part. A fetch of section + ".MIME" (for section 2
		/// that is 2.MIME) returns the part's own headers, a second fetch returns its body, and the
		/// two are joined before parsing. Both fetches use the same markAsRead choice.
		/// </summary>
		public MimeMessage BodySectionPart(int messageNumber, string section, IndexType indexType, bool markAsRead) {
			string sHeaders = BodySection(messageNumber, section + ".MIME", indexType, markAsRead).Trim();
			if(sHeaders != null) {
				Log(String.Format("Read {0} header chars on message {1}, section {2}", sHeaders.Length, messageNumber, section));
			}
			string sBody = BodySection(messageNumber, section, indexType, markAsRead);
			if(sBody != null) {
				Log(String.Format("Read {0} body chars on message {1}, section {2}", sBody.Length, messageNumber, section));
			}
			// The blank-line separator is what lets MimeMessage.ParseString split the headers from
			// the body; the headers were trimmed above so that trailing line breaks do not spill
			// into the body.
			string sMsg = sHeaders + "\r\n\r\n" + sBody;
			MimeMessage msg = MimeMessage.ParseString(sMsg);
			return msg;
		}
		/// <summary>
		/// The whole-message overloads pass a null section, which becomes an empty specifier below,
		/// and mark messages read; the three-argument overload that takes a section uses peek
		/// instead.
		/// </summary>
		public string[] BodySections() {
			return BodySections(ProtocolConstants.AllMessages, IndexType.Ordinal, true);
		}
		public string[] BodySections(string messageSet) {
			ImapHelper.RequireNonBlank("messageSet", messageSet);
			return BodySections(messageSet, IndexType.Ordinal, true);
		}
		public string[] BodySections(string messageSet, IndexType indexType, bool markAsRead) {
			ImapHelper.RequireNonBlank("messageSet", messageSet);
			return BodySections(messageSet, null, indexType, markAsRead);
		}
		public string[] BodySections(string messageSet, string section, IndexType indexType) {
			ImapHelper.RequireNonBlank("messageSet", messageSet);
			return BodySections(messageSet, section, indexType, false);
		}
		/// <summary>
		/// A null section becomes empty, and any other section is trimmed before being formatted
		/// into the peek or non-peek item. ImapHelper.GetTokens, given the IMAP4 client, then
		/// splits the reply into one string per message.
		/// </summary>
		public string[] BodySections(string messageSet, string section, IndexType indexType, bool markAsRead) {
			ImapHelper.RequireNonBlank("messageSet", messageSet);
			if(section == null) {
				section = String.Empty;
			} else {
				section = section.Trim();
			}
			string fetchItem = string.Format(IMAP4FetchItem.BodySectionPeek, section);
			if(markAsRead) {
				fetchItem = string.Format(IMAP4FetchItem.BodySection, section);
			}
			ImapResponse cr = RunFetch(messageSet, fetchItem, indexType);
			string[] replies = ImapHelper.GetTokens(cr, GetContextIMAP4Client());
			return replies;
		}
		/// <summary>
		/// Returns the first partial result for one message, or null when nothing comes back;
		/// PartialBodySections describes how startIndex and length are checked.
		/// </summary>
		public string PartialBodySection(int messageNumber, string section, int startIndex, int length, IndexType indexType, bool markAsRead) {
			ImapHelper.ValidatePositive(messageNumber);
			string[] partialBodySections = PartialBodySections(messageNumber.ToString(), section, startIndex, length, indexType, markAsRead);
			if(partialBodySections == null || partialBodySections.Length == 0) {
				return null;
			}
			return partialBodySections[0];
		}
		public string[] PartialBodySections(string messageSet, string section, int startIndex, int length, IndexType indexType, bool markAsRead) {
			ImapHelper.RequireNonBlank("messageSet", messageSet);
			if(section == null) {
				section = String.Empty;
			}
			// When both values are negative, no range was asked for, so the call becomes a plain
			// BodySections fetch, and that overload always uses peek regardless of markAsRead.
			if(startIndex < 0 && length < 0) {
				// same as BodySections
				return BodySections(messageSet, section, indexType);
			} else if (startIndex > -1 && length < 1) {
				throw new ArgumentOutOfRangeException("length", "The specifed parameter 'startIndex' is greater than 0 and the specified parameter 'length' is less than 1. (startIndex > -1 && length < 1)");
			}
			// The item receives section, start and length as format arguments 0, 1 and 2, and
			// GetTokensWithCrLf turns the reply into per-message strings.
			string fetchItem = string.Format(IMAP4FetchItem.BodySectionPartialPeek, new object[]{ section, startIndex, length});
			if(markAsRead) {
				fetchItem = string.Format(IMAP4FetchItem.BodySectionPartial, new object[]{ section, startIndex, length});
			}
			ImapResponse cr = RunFetch(messageSet, fetchItem, indexType);
			string[] replies = ImapHelper.GetTokensWithCrLf(cr, GetContextIMAP4Client());
			return replies;
		}
		/// <summary>
		/// Envelope lookups for one message use the message number as the set and return the first
		/// parsed envelope, or null when there is none.
		/// </summary>
		public Envelope Envelope(int messageNumber) {
			ImapHelper.ValidatePositive(messageNumber);
			return Envelope(messageNumber, IndexType.Ordinal);
		}
		public Envelope Envelope(int messageNumber, IndexType indexType) {
			ImapHelper.ValidatePositive(messageNumber);
			Envelope[] envelopes = Envelope(messageNumber.ToString(), indexType);
			if(envelopes.Length > 0) {
				return envelopes[0];
			}
			return null;
		}
		public Envelope[] Envelope() {
			return Envelope(ProtocolConstants.AllMessages, IndexType.Ordinal);
		}
		public Envelope[] Envelope(string messageSet) {
			ImapHelper.RequireNonBlank("messageSet", messageSet);
			return Envelope(messageSet, IndexType.Ordinal);
		}
		/// <summary>
		/// Sends one FETCH ENVELOPE for the whole set and hands the entire response text to
		/// Envelope.Parse.
		/// </summary>
		public Envelope[] Envelope(string messageSet, IndexType indexType) {
			ImapHelper.RequireNonBlank("messageSet", messageSet);
			ImapResponse cr = RunFetch(messageSet, IMAP4FetchItem.Envelope, indexType);
			string clientData = cr.ToString();
			return aspNetIMAP.Envelope.Parse(clientData);
		}
		/// <summary>
		/// Casts the parsed ArrayList to FastItem[] and returns its first element, or null when
		/// nothing was parsed.
		/// </summary>
		public FastItem Fast(int messageNumber, IndexType indexType) {
			ImapHelper.ValidatePositive(messageNumber);
			ArrayList al = Fast(messageNumber.ToString(), indexType);
			if(al.Count > 0) {
				return ((FastItem[])al.ToArray(typeof(FastItem)))[0];
			}
			return null;
		}
		/// <summary>
		/// This overload always wraps the FAST item in parentheses; the three-argument overload
		/// lets the caller send it bare.
		/// </summary>
		public ArrayList Fast(string messageSet, IndexType indexType) {
			ImapHelper.RequireNonBlank("messageSet", messageSet);
			ImapResponse cr = RunFetch(messageSet, "(" + IMAP4FetchItem.Fast + ")", indexType);
			ArrayList data = FastItem.Parse(cr.ToString());
			return data;
		}
		public ArrayList Fast(string messageSet, IndexType indexType, bool addParenthesis) {
			ImapHelper.RequireNonBlank("messageSet", messageSet);
			string fetchItem = IMAP4FetchItem.Fast;
			if(addParenthesis) {
				fetchItem = "(" + IMAP4FetchItem.Fast + ")";
			}
			ImapResponse cr = RunFetch(messageSet, fetchItem, indexType);
			ArrayList data = FastItem.Parse(cr.ToString());
			return data;
		}
		/// <summary>
		/// The header overloads without a markAsRead argument default to peek (markAsRead false).
		/// </summary>
		public string Headers(int messageNumber) {
			return Headers(messageNumber, IndexType.Ordinal);
		}
		public string Headers(int messageNumber, IndexType indexType) {
			return Headers(messageNumber, indexType, false);
		}
		/// <summary>
		/// Returns the first header block, or null when the reply has none.
		/// </summary>
		public string Headers(int messageNumber, IndexType indexType, bool markAsRead) {
			ImapHelper.ValidatePositive(messageNumber);
			string[] headers = Headers(messageNumber.ToString(), indexType, markAsRead);
			if(headers == null || headers.Length == 0) {
				return null;
			}
			return headers[0];
		}
		public string[] Headers() {
			return Headers(ProtocolConstants.AllMessages, IndexType.Ordinal, false);
		}
		public string[] Headers(string messageSet, IndexType indexType) {
			return Headers(messageSet, indexType, false);
		}
		/// <summary>
		/// On IMAP4rev1 servers the headers come from the HEADER body section, which honours
		/// markAsRead; otherwise the Rfc822Header item is sent and markAsRead has no effect.
		/// </summary>
		public string[] Headers(string messageSet, IndexType indexType, bool markAsRead) {
			ImapHelper.RequireNonBlank("messageSet", messageSet);
			string[] replies = null;
			if(UsingPeekCapableProtocol()) {
				Log("Server Supports Peek Protocol (IMAP4 rev1)..");
				replies = BodySections(messageSet, BodySectionHeader, indexType, markAsRead);
			} else {
				ImapResponse cr = RunFetch(messageSet, IMAP4FetchItem.Rfc822Header, indexType);
				replies = ImapHelper.GetTokensWithCrLf(cr, GetContextIMAP4Client());
			}
			return replies;
		}
		/// <summary>
		/// includeUniqueId defaults to false here; the MsgUniqueId column is still added and left
		/// empty.
		/// </summary>
		public DataTable HeaderTable(string messageSet, IndexType indexType, bool markAsRead, bool htmlEncode, bool throwException, bool checkForSpam, bool includeFlags) {
			return HeaderTable(messageSet, indexType, markAsRead, htmlEncode, throwException, checkForSpam, includeFlags, false);
		}
		/// <summary>
		/// Builds one row per header block: column 0 holds the position in the reply and column 1
		/// the raw headers, and the named columns come from a MimeMessage parsed from those
		/// headers. Each field is set inside its own try, so one unparsable header only leaves its
		/// column empty and logs the error. If the MimeMessage itself cannot be built, the row is
		/// dropped. A failure of the whole fetch is swallowed unless throwException is set.
		/// </summary>
		public DataTable HeaderTable(string messageSet, IndexType indexType, bool markAsRead, bool htmlEncode, bool throwException, bool checkForSpam, bool includeFlags, bool includeUniqueId) {
			DataTable dataTable = ImapHelper.CreateMessageTable("HeaderTable");
			try {
				string[] headers = Headers(messageSet, indexType, markAsRead);
				for(int intHeadersCount = 0; intHeadersCount < headers.Length; intHeadersCount ++) {
					string strMessage = headers[intHeadersCount];
					DataRow dataRow = dataTable.NewRow();
					dataRow[0] = intHeadersCount;
					dataRow[1] = strMessage;
					try {
						MimeMessage miMessage = new MimeMessage(strMessage);
						try {
							if(miMessage.From != null) {
								if(miMessage.From.Name != null) {
									dataRow["FromName"] = miMessage.From.Name;
								}
								if(miMessage.From.EmailAddress != null) {
									dataRow["FromEmail"] = miMessage.From.EmailAddress;
								}
							}
						} catch(Exception ex) {
							Log("An error occurred while trying to parse 'From' header... Error: " + ex.Message);
						}
						try {
							if(miMessage.To != null) {
								dataRow["To"] = miMessage.To.ToString();
							}
						} catch(Exception ex) {
							Log("An error occurred while trying to parse 'To' header... Error: " + ex.Message);
						}
						try {
							if(miMessage.CC != null) {
								dataRow["CC"] = miMessage.CC.ToString();
							}
						} catch(Exception ex) {
							Log("An error occurred while trying to parse 'CC' header... Error: " + ex.Message);
						}
						try {
							dataRow["Subject"] = Header.EmptyHeader(miMessage.Subject).Value;
						} catch(Exception ex) {
							Log("An error occurred while trying to parse 'Subject' header... Error: " + ex.Message);
						}
						try {
							// LongDate prefers the value converted by Utility.FromEmailDate; when
							// that throws, the raw Date text is stored instead if it is present.
							dataRow["LongDate"] = Utility.FromEmailDate(miMessage.Date);
						} catch {
							if(miMessage.Date != null) {
								dataRow["LongDate"] = miMessage.Date;
							}
						}
						try {
							if(miMessage.Date != null) {
								dataRow["ShortLongDate"] = miMessage.Date;
							}
						} catch {
							// do nothing on this date..
						}
						try {
							dataRow["ContentType"] = Header.EmptyHeader(miMessage.ContentType).Value;
						} catch(Exception ex) {
							Log("An error occurred while trying to parse 'ContentType' header... Error: " + ex.Message);
						}
						// The blacklist checker is shared on the IMAP4 client, so LoadText must
						// run before IsBlackListed for the verdict to belong to this message's
						// headers.
						if(checkForSpam) {
							// Check for Spam..
							fc.IMAP4.BlackListChecker.LoadText(strMessage);
							bool blackListed = fc.IMAP4.BlackListChecker.IsBlackListed();
							dataRow["BlackListed"] = blackListed;
						}
						dataTable.Rows.Add(dataRow);
					} catch(Exception ex) {
						Log("An error occurred while creating 'HeaderTable'... Error: " + ex.Message);
					}
				}
			} catch {
				if(throwException) throw;
			}
			// HTML escaping runs after the header rows are filled and before the flag and unique
			// id values are written, so those later values are not passed through
			// EscapeTableCells.
			if(htmlEncode) {
				ImapHelper.EscapeTableCells(dataTable);
			}
				
			if(includeFlags) {
				try {
					// Flags are fetched for the same set and matched to rows by position; the loop
					// stops at whichever of the two lists is shorter.
					FlagCollection[] flags = fc.MessageClient.Flags(messageSet, indexType);
					for(int intFlagsCount=0; intFlagsCount < dataTable.Rows.Count; intFlagsCount++) {
						if(intFlagsCount >= flags.Length) break;
						dataTable.Rows[intFlagsCount]["Flags"] = flags[intFlagsCount].ToString();
					}
				} catch {
					if(throwException) throw;
				}
			}
			// The unique id column is added whether or not ids are requested, so the shape of the
			// table does not depend on includeUniqueId.
			ImapHelper.AddColumn(dataTable, "MsgUniqueId", "System.String");
			if(includeUniqueId) {
				try {
					int[] uids = fc.MessageClient.ToUniqueIds(messageSet, indexType);
					for(int intUidIndex=0; intUidIndex < dataTable.Rows.Count; intUidIndex++) {
						if(intUidIndex >= uids.Length) break;
						dataTable.Rows[intUidIndex]["MsgUniqueId"] = uids[intUidIndex];
					}
				} catch {
					if(throwException) throw;
				}
			}
			return dataTable;
		}
		/// <summary>
		/// Turns a search flag into a message set through the folder's SearchClient and builds the
		/// table from it with ordinal indexes. An empty set, or a lookup failure that was
		/// swallowed, returns an empty but fully shaped table without any fetch.
		/// </summary>
		public DataTable HeaderTable(SearchFlags flag, bool markAsRead, bool htmlEncode, bool throwException, bool checkForSpam, bool includeFlags, bool includeUniqueId) {
			string dataItem = string.Empty;
			try {
				dataItem = fc.SearchClient.FlagSet(flag);
			} catch(Exception ex) {
				if(throwException) throw ex;
				dataItem = string.Empty;
			}
			if(dataItem.Length == 0) {
				return ImapHelper.CreateMessageTable("HeaderTable");
			}
			DataTable dta = HeaderTable(dataItem, IndexType.Ordinal, markAsRead, htmlEncode, throwException, checkForSpam, includeFlags, includeUniqueId);
			return dta;
		}
		/// <summary>
		/// Uses the same flag-to-set lookup without catching errors; a null or empty set returns an
		/// empty array instead of fetching.
		/// </summary>
		public string[] Headers(SearchFlags flag, bool markAsRead) {
			string[] headers = new string[0];
			string flagSet = fc.SearchClient.FlagSet(flag);
			if(flagSet != null && flagSet.Length > 0) {
				headers = Headers(flagSet, IndexType.Ordinal, markAsRead);
			}
			return headers;
		}
		/// <summary>
		/// Fetches only the listed header fields, or every field except those when reverseFilters
		/// is set. On IMAP4rev1, the filter "From Subject" becomes the section HEADER.FIELDS (From
		/// Subject), or HEADER.FIELDS.NOT (From Subject) when reversed, and a blank filter keeps
		/// plain HEADER. Older servers get the same suffixes appended to the Rfc822Header item or
		/// its peek variant.
		/// </summary>
		public string[] HeadersFiltered(string messageSet, IndexType indexType, string filterHeadersBy, bool reverseFilters, bool markAsRead) {
			ImapHelper.RequireNonBlank("messageSet", messageSet);
			string[] replies = null;
			if(UsingPeekCapableProtocol()) {
				string section = BodySectionHeader;
				if(filterHeadersBy != null && filterHeadersBy.Trim().Length > 0) {
					if(reverseFilters) {
						section += ".FIELDS.NOT ";
					} else {
						section += ".FIELDS ";
					}
					section += "(" + filterHeadersBy.Trim() + ")";
				}
				replies = BodySections(messageSet, section, indexType, markAsRead);
			} else {
				// Without IMAP4rev1, markAsRead chooses between the Rfc822Header item and its peek
				// variant before any field suffix is added.
				string fetchItem = IMAP4FetchItem.Rfc822Header;
				if(!markAsRead) {
					fetchItem = IMAP4FetchItem.Rfc822HeaderPeek;
				}
				// we have support for filtering the results.. see if the client is using this functionality.
				if(filterHeadersBy != null && filterHeadersBy.Trim().Length > 0) {
					fetchItem += ".FIELDS";
					if(reverseFilters) {
						fetchItem += ".NOT";
					}
					fetchItem += " (" + filterHeadersBy.Trim() + ")";
				}
				ImapResponse cr = RunFetch(messageSet, fetchItem, indexType);
				replies = ImapHelper.GetTokensWithCrLf(cr, GetContextIMAP4Client());
			}
			return replies;
		}
		/// <summary>
		/// Defaults among the partial header overloads differ: the single-message ones mark read,
		/// the overload over all messages taking only startIndex and length peeks, and the
		/// three-argument message-set overload marks read.
		/// </summary>
		public string PartialHeaders(int messageNumber, int startIndex, int length) {
			ImapHelper.ValidatePositive(messageNumber);
			return PartialHeaders(messageNumber, startIndex, length, IndexType.Ordinal);
		}
		public string PartialHeaders(int messageNumber, int startIndex, int length, IndexType indexType) {
			ImapHelper.ValidatePositive(messageNumber);
			return PartialHeaders(messageNumber, startIndex, length, indexType, true);
		}
		/// <summary>
		/// Returns an empty string rather than null when nothing comes back.
		/// </summary>
		public string PartialHeaders(int messageNumber, int startIndex, int length, IndexType indexType, bool markAsRead) {
			ImapHelper.ValidatePositive(messageNumber);
			string[] rh = PartialHeaders(messageNumber.ToString(), startIndex, length, indexType, markAsRead);
			if(rh == null || rh.Length == 0) {
				return String.Empty;
			}
			return rh[0];
		}
		public string[] PartialHeaders(int startIndex, int length) {
			return PartialHeaders(ProtocolConstants.AllMessages, startIndex, length, IndexType.Ordinal, false);
		}
		public string[] PartialHeaders(string messageSet, int startIndex, int length) {
			ImapHelper.RequireNonBlank("messageSet", messageSet);
			return PartialHeaders(messageSet, startIndex, length, IndexType.Ordinal, true);
		}
		/// <summary>
		/// Delegates to PartialBodySections with the HEADER section, so the same startIndex and
		/// length rules apply.
		/// </summary>
		public string[] PartialHeaders(string messageSet, int startIndex, int length, IndexType indexType, bool markAsRead) {
			ImapHelper.RequireNonBlank("messageSet", messageSet);
			return PartialBodySections(messageSet, BodySectionHeader, startIndex, length, indexType, markAsRead);
		}
		public string MessagePlainBody(int messageNumber, IndexType indexType, bool markAsRead) {
			// The plain and HTML wrappers only fix contentTypes; decode defaults to false.
			return MessagePlainBody(messageNumber, indexType, markAsRead, false);
		}
		/// <summary>
		/// Will decode contents if contentTransferEncoding is base64 or quoted-printable
		/// </summary>
		public string MessagePlainBody(int messageNumber, IndexType indexType, bool markAsRead, bool decode) {
			return MessageBody(messageNumber, indexType, markAsRead, "text/plain", decode);
		}
		public string MessageHtmlBody(int messageNumber, IndexType indexType, bool markAsRead) {
			return MessageHtmlBody(messageNumber, indexType, markAsRead, false);
		}
		/// <summary>
		/// Will decode contents if contentTransferEncoding is base64 or quoted-printable
		/// </summary>
		public string MessageHtmlBody(int messageNumber, IndexType indexType, bool markAsRead, bool decode) {
			return MessageBody(messageNumber, indexType, markAsRead, "text/html", decode);
		}
		public string MessageBody(int messageNumber, IndexType indexType, bool markAsRead, string contentTypes) {
			return MessageBody(messageNumber, indexType, markAsRead, contentTypes, false);
		}
		/// <summary>
		/// Will decode contents if contentTransferEncoding is base64 or quoted-printable
		/// </summary>
		public string MessageBody(int messageNumber, IndexType indexType, bool markAsRead, string contentTypes, bool decode) {
			// Picks one text part from the body structure and fetches only that section.
			// contentTypes may list several types separated by commas or semicolons, tried in
			// order, so "text/html; text/plain" splits into text/html and text/plain. A first pass
			// accepts only parts without a Content-Disposition; if none matches, a second pass
			// accepts parts whose disposition is inline, and parts with any other disposition are
			// never chosen.
			ImapHelper.ValidatePositive(messageNumber);
			ImapHelper.RequireNonBlank("contentTypes", contentTypes);
			BodyStructure[] bs = BodyStructures(messageNumber.ToString(), indexType);
			byte[] body = null;
			string sectionToDownload = null;
			contentTypes = contentTypes.Replace(";", ",");
			string[] desiredContentTypes = contentTypes.Trim().Split(',');
			bool foundBodyStructure = false;
			BodyStructure foundBS = null;
			// get first BodyStructure with contentType = to value in contentTypes
			if(bs != null && bs.Length > 0) {
				// get text bodies that aren't specified as attachments..
				foreach(string contentType in desiredContentTypes) {
					string input = contentType.Trim();
					if(input.Length > 0) {
						BodyStructure bodyStructure = bs[0].FindByContentType(input);
						if(bodyStructure != null && bodyStructure.ContentDisposition == null) {
							sectionToDownload = bodyStructure.BodySectionId;
							foundBS = bodyStructure;
							foundBodyStructure = true;
							break;
						}
					}
				}
				if(foundBodyStructure == false) {
					// second pass.. locate inline bodies
					foreach(string contentType in desiredContentTypes) {
						string input = contentType.Trim();
						if(input.Length > 0) {
							BodyStructure bodyStructure = bs[0].FindByContentType(input);
							if(bodyStructure != null && bodyStructure.ContentDisposition != null && bodyStructure.ContentDisposition.ToLower() == "inline") {
								sectionToDownload = bodyStructure.BodySectionId;
								foundBS = bodyStructure;
								foundBodyStructure = true;
								break;
							}
						}
					}
				}
			}
			// When no part matched, sectionToDownload stays null, nothing is fetched, and an empty
			// string is returned.
			if(sectionToDownload != null) {
				// 1. if no bodystructures were found use "body[]"
				if(sectionToDownload.Length == 0) {
					sectionToDownload = "[]";
				}
				// 2. we have a section, query the server
				body = this.BodySectionAsBinary(messageNumber, sectionToDownload, indexType, markAsRead);
			}
			// 3. create the contents of the response by:
			//     1. get contents of body
			//     2. get contentTransferEncoding of body or MessageEncoding type
			//     3. get charset of body or default text encoding
			//     4. if contentTransferEncoding == base64 -> decode base64, if contentTransferEncoding == quoted-printable -> decode quoted printable
			//	   5. convert bytes with charset or default encoding
			string bodyText = String.Empty;
			string charSet = String.Empty;
			string contentTransferEncoding = String.Empty;
			// The charset is taken from the part, or from the client's ResponseEncoding, only when
			// the part names a transfer encoding; in every other case us-ascii is used. An unknown
			// charset name makes GetEncoding throw, and the platform default encoding is used
			// instead.
			if(foundBS != null) {
				if(foundBS.ContentTransferEncoding != null && foundBS.ContentTransferEncoding.Length > 0) {
					contentTransferEncoding = foundBS.ContentTransferEncoding.ToLower().Trim();
					if(foundBS.CharSet != null && foundBS.CharSet.Length > 0) {
						charSet = foundBS.CharSet.ToLower().Trim();
					} else {
						if(GetContextIMAP4Client().ResponseEncoding != null) {
							charSet = GetContextIMAP4Client().ResponseEncoding.BodyName;
						}
					}
				}
			}
			if(charSet == String.Empty) {
				charSet = "us-ascii";
			}
			System.Text.Encoding encoding = System.Text.Encoding.Default;
			try {
				encoding = System.Text.Encoding.GetEncoding(charSet);
			} catch {
				encoding = System.Text.Encoding.Default;
			}
			if(body != null && body.Length > 0) {
				bodyText = encoding.GetString(body);
			} else {
				bodyText = String.Empty;
			}
			// Decoding happens only when decode is requested and only for base64 or
			// quoted-printable; any other transfer encoding, such as 7bit, returns the text
			// exactly as the charset above decoded it.
			if(decode && bodyText != null && bodyText.Length > 0) {
				if(contentTransferEncoding == "base64") {
					bodyText = Utility.FromBase64String(bodyText, charSet);
				} else if (contentTransferEncoding == "quoted-printable") {
					bodyText = Utility.DecodeQP(bodyText, charSet, true);
				}
			}
			return bodyText;
		}
		/// <summary>
		/// MessageAsText marks the message read by default; every overload fetches the whole
		/// message as one string through BodySection.
		/// </summary>
		public string MessageAsText(int messageNumber) {
			ImapHelper.ValidatePositive(messageNumber);
			return MessageAsText(messageNumber, IndexType.Ordinal);
		}
		public string MessageAsText(int messageNumber, IndexType indexType) {
			ImapHelper.ValidatePositive(messageNumber);
			return BodySection(messageNumber, null, indexType, true);
		}
		public string MessageAsText(int messageNumber, IndexType indexType, bool markAsRead) {
			ImapHelper.ValidatePositive(messageNumber);
			return BodySection(messageNumber, null, indexType, markAsRead);
		}
		/// <summary>
		/// Fetches the raw message bytes and parses them with the IMAP4 client's RequestEncoding
		/// or, if that is null, the platform default; an empty fetch returns null rather than an
		/// empty message.
		/// </summary>
		public MimeMessage Message(int messageNumber, IndexType indexType, bool markAsRead) {
			byte[] body = MessageAsBinary(messageNumber, indexType, markAsRead);
			if(body == null || body.Length == 0) {
				return null;
			}
			System.Text.Encoding encoding = fc.IMAP4.RequestEncoding;
			if(encoding == null) {
				encoding = System.Text.Encoding.Default;
			}
			return MimeMessage.ParseBinary(body, encoding);
		}
		public byte[] MessageAsBinary(int messageNumber, IndexType indexType, bool markAsRead) {
			// An empty section requests the complete message.
			return BodySectionAsBinary(messageNumber, string.Empty, indexType, markAsRead);
		}
		public string[] MessagesAsText() {
			return MessagesAsText(ProtocolConstants.AllMessages, IndexType.Ordinal);
		}
		public string[] MessagesAsText(string messageSet) {
			ImapHelper.RequireNonBlank("messageSet", messageSet);
			return MessagesAsText(messageSet, IndexType.Ordinal);
		}
		/// <summary>
		/// Sends the RFC822 item with no markAsRead choice and splits the reply into one string per
		/// message.
		/// </summary>
		public string[] MessagesAsText(string messageSet, IndexType indexType) {
			ImapHelper.RequireNonBlank("messageSet", messageSet);
			ImapResponse cr = RunFetch(messageSet, IMAP4FetchItem.RFC822, indexType);
			return ImapHelper.GetTokens(cr, GetContextIMAP4Client());
		}
		/// <summary>
		/// Fetches whole messages through BodySections with an empty section, so markAsRead chooses
		/// between the peek and non-peek body item.
		/// </summary>
		public string[] MessagesAsText(string messageSet, IndexType indexType, bool markAsRead) {
			ImapHelper.RequireNonBlank("messageSet", messageSet);
			return BodySections(messageSet, indexType, markAsRead);
		}
		/// <summary>
		/// Resolves the flag to a message set through the SearchClient; an empty set returns an
		/// empty array without fetching.
		/// </summary>
		public string[] MessagesAsText(SearchFlags flag, bool markAsRead) {
			string[] messages = new string[0];
			string flagSet = fc.SearchClient.FlagSet(flag);
			if(flagSet != null && flagSet.Length > 0) {
				messages = MessagesAsText(flagSet, IndexType.Ordinal, markAsRead);
			}
			return messages;
		}
		/// <summary>
		/// Parses each message string with the IMAP4 client's RequestEncoding into the collection;
		/// an empty reply gives an empty collection.
		/// </summary>
		public MimePartCollection Messages(string messageSet, IndexType indexType, bool markAsRead) {
			MimePartCollection mpc = new MimePartCollection();
			string[] messages = MessagesAsText(messageSet, indexType, markAsRead);
			if(messages != null && messages.Length > 0) {
				foreach(string message in messages) {
					MimeMessage msg = MimeMessage.ParseString(message, fc.IMAP4.RequestEncoding);
					mpc.Add(msg);
				}
			}
			return mpc;
		}
		public DataTable MessageTable(string messageSet, IndexType indexType, bool markAsRead, bool throwException, bool checkForSpam, bool includeFlags) {
			return MessageTable(messageSet, indexType, markAsRead, throwException, checkForSpam, includeFlags, false);
		}
		/// <summary>
		/// Works like HeaderTable but from full messages: each row stores the raw message, the raw
		/// headers and body split at the first blank line, the parsed header fields and MainBody. A
		/// row is added even when parsing fails, so each message in the reply gets one row; an
		/// error inside a row is rethrown only when throwException is set. Flags and unique ids are
		/// then matched to rows by position.
		/// </summary>
		public DataTable MessageTable(string messageSet, IndexType indexType, bool markAsRead, bool throwException, bool checkForSpam, bool includeFlags, bool includeUniqueId) {
			ImapHelper.RequireNonBlank("messageSet", messageSet);
			DataTable dataTable = ImapHelper.CreateExtendedMessageTable("MessageTable");
			try {
				string[] messages = MessagesAsText(messageSet, indexType, markAsRead);
				if(messages != null && messages.Length > 0) {
					for(int intMessageCount = 0; intMessageCount < messages.Length; intMessageCount ++) {
						DataRow dr = dataTable.NewRow();
						dr[0] = intMessageCount;
						MimeMessage mm = null;
						string sHeadersAndContent = null;
						try {
							sHeadersAndContent = messages[intMessageCount];
							dr["RawMessage"] = sHeadersAndContent;
							try {
								// For "A: b" followed by CRLF CRLF and "Hi", the separator is at
								// 4, so RawHeaders is "A: b" plus CRLF CRLF, and RawMessageBody is
								// CRLF CRLF "Hi", because the body substring starts at the
								// separator itself. A message without a blank line leaves both
								// columns unset.
								int headerBodySeparator = sHeadersAndContent.IndexOf("\r\n\r\n");
								if(headerBodySeparator > -1) {
									string rawHeaders = sHeadersAndContent.Substring(0, headerBodySeparator) + "\r\n\r\n";
									dr["RawHeaders"] = rawHeaders;
									if(sHeadersAndContent.Length > headerBodySeparator) {
										string rawBody = sHeadersAndContent.Substring(headerBodySeparator);
										dr["RawMessageBody"] = rawBody;
									}
								}
							} catch(Exception ex) {
								Log("An error occurred while trying to set 'RawHeaders' and/or 'RawMessageBody' DataColumn value... Error: " + ex.Message);
							}
							try {
								// The message is parsed with the client's RequestEncoding when one
								// is set, the same encoding Messages uses.
								if(fc.IMAP4.RequestEncoding != null) {
									mm = new MimeMessage(sHeadersAndContent, fc.IMAP4.RequestEncoding);
								} else {
									mm = new MimeMessage(sHeadersAndContent);
								}
								try {
									if(mm.From != null) {
										if(mm.From.Name != null) {
											dr["FromName"] = mm.From.Name;
										}
										if(mm.From.EmailAddress != null) {
											dr["FromEmail"] = mm.From.EmailAddress;
										}
									}
								} catch(Exception ex) {
									Log("An error occurred while trying to parse 'From' header of type MimeMessage... Error: " + ex.Message);
								}
								try {
									if(mm.To != null) {
										dr["To"] = mm.To.ToString();
									}
								} catch(Exception ex) {
									Log("An error occurred while trying to parse 'To' header of type MimeMessage... Error: " + ex.Message);
								}
								try {
									if(mm.CC != null) {
										dr["CC"] = mm.CC.ToString();
									}
								} catch(Exception ex) {
									Log("An error occurred while trying to parse 'CC' header of type MimeMessage... Error: " + ex.Message);
								}
								try {
									dr["Subject"] = Header.EmptyHeader(mm.Subject).Value;
								} catch(Exception ex) {
									Log("An error occurred while trying to parse 'Subject' header of type MimeMessage... Error: " + ex.Message);
								}
								try {
									dr["LongDate"] = Utility.FromEmailDate(mm.Date);
								} catch {
									if(mm.Date != null) {
										dr["LongDate"] = mm.Date;
									}
								}
								try {
									if(mm.Date != null) {
										dr["ShortLongDate"] = mm.Date;
									}	
								} catch {
									// do nothing on this date..
								}
								try {
									dr["ContentType"] = Header.EmptyHeader(mm.ContentType).Value;
								} catch(Exception ex) {
									Log("An error occurred while trying to parse 'ContentType' header of type MimeMessage... Error: " + ex.Message);
								}
								try {
									dr["MainBody"] = mm.MainBody;
								} catch(Exception ex) {
									Log("An error occurred while trying to parse 'MainBody' header of type MimeMessage... Error: " + ex.Message);
								}
								if(checkForSpam) {
									// Check for Spam..
									fc.IMAP4.BlackListChecker.LoadText(sHeadersAndContent);
									bool blackListed = fc.IMAP4.BlackListChecker.IsBlackListed();
									dr["BlackListed"] = blackListed;
								}
							} catch(Exception ex) {
								Log("An error occurred while trying to parse headers for message... Error: " + ex.Message);
							}
						} catch(Exception ex) {
							Log("An error occurred while cycling message responses from the server "+ messageSet + "... Error: " + ex.Message);
							if(throwException) throw;
						}
						dataTable.Rows.Add(dr);
					}
				}
			} catch(Exception ex) {
				Log("An error occurred while trying to create a message table for messageSet "+ messageSet + "... Error: " + ex.Message);
				if(throwException) throw;
			}
			if(includeFlags) {
				try {
					FlagCollection[] flags = fc.MessageClient.Flags(messageSet, indexType);
					for(int intFlagsCount=0; intFlagsCount < dataTable.Rows.Count; intFlagsCount++) {
						if(intFlagsCount >= flags.Length) break;
						dataTable.Rows[intFlagsCount]["Flags"] = flags[intFlagsCount].ToString();
					}
				} catch {
					if(throwException) throw;
				}
			}
			// Unlike HeaderTable, the MsgUniqueId column exists only when ids are requested.
			if(includeUniqueId) {
				ImapHelper.AddColumn(dataTable, "MsgUniqueId", "System.String");
				try {
					int[] uids = fc.MessageClient.ToUniqueIds(messageSet, indexType);
					for(int intUidIndex=0; intUidIndex < uids.Length; intUidIndex++) {
						dataTable.Rows[intUidIndex]["MsgUniqueId"] = uids[intUidIndex];
					}
				} catch {
					if(throwException) throw;
				}
			}
			return dataTable;
		}
		/// <summary>
		/// Both bounds must be non-negative here, and PartialBodySections also rejects a length of
		/// 0, so a request for 0 bytes from offset 10 throws there. The empty section applies the
		/// range to the complete message.
		/// </summary>
		public string[] PartialMessageAsText(string messageSet, int startIndex, int length, IndexType indexType, bool markAsRead) {
			ImapHelper.RequireNonBlank("messageSet", messageSet);
			if(startIndex < 0) {
				throw new ArgumentOutOfRangeException("startIndex", startIndex, "The specified parameter 'startIndex' cannot be less than 0.");
			}
			if(length < 0) {
				throw new ArgumentOutOfRangeException("length", length, "The specified parameter 'length' cannot be less than 0.");
			}
			return PartialBodySections(messageSet, BodySectionCompleteMessage, startIndex, length, indexType, markAsRead);
		}

		/// <summary>
		/// The shorter overloads use the network-optimised path by default.
		/// </summary>
		public MimeEnvelope MimeEnvelope(int messageNumber, IndexType indexType) {
			return MimeEnvelope(messageNumber, indexType, true);
		}
		public MimeEnvelope MimeEnvelope(int messageNumber, IndexType indexType, bool optimizedForNetwork) {
			MimeEnvelope[] envelopes = MimeEnvelope(messageNumber.ToString(), indexType, optimizedForNetwork);
			if(envelopes.Length > 0) {
				return envelopes[0];
			}
			return null;
		}
		public MimeEnvelope[] MimeEnvelope(string messageSet, IndexType indexType) {
			return MimeEnvelope(messageSet, indexType, true);
		}
		public MimeEnvelope[] MimeEnvelope(string messageSet, IndexType indexType, bool optimizedForNetwork) {
			return MimeEnvelopeFromMessageSet(messageSet, indexType, optimizedForNetwork);
		}
		/// <summary>
		/// Offers two ways to fill MimeEnvelope objects. The optimised path sends one FETCH for the
		/// MimeEnvelope item and parses the reply together with its command tag. The other path
		/// maps the set to unique ids and issues separate fetches for flags, internal dates, sizes
		/// and body structures, applying each result only when its count matches the envelope
		/// count. Both paths end by fetching headers by unique id and extracting them into each
		/// envelope.
		/// </summary>
		private MimeEnvelope[] MimeEnvelopeFromMessageSet(string messageSet, IndexType indexType, bool optimizedForNetwork) {
			ImapHelper.RequireNonBlank("messageSet", messageSet);
			string strUniqueIds = string.Empty;
			MimeEnvelope[] mimeEnvelopes = new MimeEnvelope[0];
			if(optimizedForNetwork) {
				ImapResponse cr = RunFetch(messageSet, IMAP4FetchItem.MimeEnvelope, indexType);
				string clientResult = cr.ToString();
				mimeEnvelopes = aspNetIMAP.MimeEnvelope.Parse(clientResult, cr.GetTag());
			} else {
				// NOT a network optimized way of getting MimeEnvelopes (get's headers, then each part of bodystructure individually)
				// get headers.. create message..
				if(this.Folder == null) {
					throw new ArgumentNullException("Folder", "The Folder parameter on the FetchClient object cannot be null.");
				}
				if(this.Folder.MessageClient == null) {
					throw new ArgumentNullException("Folder.MessageClient", "The MessageClient parameter on the FetchClient.Folder object cannot be null.");
				}
				// The follow-up flag, date, size and header fetches use this comma-joined list
				// with UniqueId indexing; ids 12, 15 and 20 become 12,15,20 once the trailing
				// comma is removed.
				int[] uniqueIds = this.Folder.MessageClient.ToUniqueIds(messageSet, indexType);
				if(uniqueIds.Length > 0) {
					StringBuilder sb = new StringBuilder();
					mimeEnvelopes = aspNetIMAP.MimeEnvelope.CreateFromIds(uniqueIds);
					for(int i = 0; i < uniqueIds.Length; i ++) {
						int uid = uniqueIds[i];
						sb.Append(uid);
						sb.Append(",");
					}
					strUniqueIds = sb.ToString();
					if(strUniqueIds.EndsWith(",")) {
						strUniqueIds = strUniqueIds.Remove(strUniqueIds.Length - 1, 1);
					}
				}
				// flags
				try {
					// A failure in any of these three lookups is only logged, and the envelopes
					// keep their default values, so one failed FETCH does not stop the rest.
					FlagCollection[] flags =  this.Folder.MessageClient.Flags(strUniqueIds, IndexType.UniqueId);
					if(flags != null && flags.Length == mimeEnvelopes.Length) {
						for(int i = 0; i < mimeEnvelopes.Length; i ++) {
							mimeEnvelopes[i].Flags = flags[i];
						}
					}
				} catch(Exception) {
					this.Log("Error occurred while trying to get the flags for the MimeEnvelopes.");
				}
				// internaldate
				try {
					DateTime[] internalDates = this.Folder.MessageClient.InternalDate(strUniqueIds, IndexType.UniqueId);
					if(internalDates.Length == mimeEnvelopes.Length) {
						for(int i = 0; i < mimeEnvelopes.Length; i ++) {
							mimeEnvelopes[i].InternalDate = internalDates[i];
						}
					}
				} catch(Exception ex) {
					this.Log("Error occurred while trying to get the 'Internaldate' result of the FETCH IMAP4 Command for the MimeEnvelopes."
						+ "  Exception Message: " + ex.ToString() + "  Continuing to Populate the MimeEnvelopes now..");
				}
				// size
				try {
					int[] sizes = this.Folder.MessageClient.Size(strUniqueIds, IndexType.UniqueId);
					if(sizes != null && sizes.Length == mimeEnvelopes.Length) {
						for(int i = 0; i < mimeEnvelopes.Length; i ++) {
							mimeEnvelopes[i].Size = sizes[i];
						}
					}
				} catch(Exception) {
					this.Log("Error occurred while trying to get the sizes for the MimeEnvelopes.");
				}
				// Body structures are fetched with the caller's set and index type rather than the
				// unique id list, assigned by position, and then used to derive each envelope's
				// attachment names.
				BodyStructure[] bodyStructures = BodyStructures(messageSet, indexType);
				if(bodyStructures != null && mimeEnvelopes != null) {
					if(mimeEnvelopes.Length != bodyStructures.Length) {
						this.Log(string.Format("Error occurred while trying to set the BodyStrutures for the MimeEnvelopes." 
							+ "  Length of MimeEnvelopes array = {0}; Length of BodyStructures array = {1}", bodyStructures.Length, mimeEnvelopes.Length));
					} else {
						for(int i = 0; i < mimeEnvelopes.Length; i ++) {
							mimeEnvelopes[i].BodyStructure = bodyStructures[i];
							aspNetIMAP.MimeEnvelope.SetAttachmentNames(mimeEnvelopes[i]);
						}
					}
				}
			}
			// Range check is not needed on mimeEnvelopes array.. As the loop would simply not be entered if length was 0
			if(mimeEnvelopes.Length > 0) {
				// The optimised path has no id list yet, so the list is rebuilt from the parsed
				// envelopes, skipping any UniqueId of 0 or less; ids 7 and 9 give 7,9 after the
				// trailing comma is removed.
				if(strUniqueIds.Length == 0) {
					StringBuilder sb = new StringBuilder();
					for(int i = 0; i < mimeEnvelopes.Length; i ++) {
						MimeEnvelope envelope = mimeEnvelopes[i];
						if(envelope.UniqueId > 0) {
							sb.Append(envelope.UniqueId.ToString());
							sb.Append(",");
						}
					}
					strUniqueIds = sb.ToString();
				}
				if(strUniqueIds.EndsWith(",")) {
					strUniqueIds = strUniqueIds.Remove(strUniqueIds.Length - 1, 1);
				}
				// Headers are fetched with peek by unique id and assigned by position, and any
				// header blocks beyond the envelope count are ignored. HeaderString must be set
				// before ExtractHeaders runs.
				string[] envelopeHeaders = Headers(strUniqueIds, IndexType.UniqueId, false);
				if(envelopeHeaders != null && envelopeHeaders.Length > 0) {
					for(int i = 0; i < envelopeHeaders.Length; i ++) {
						if(i < mimeEnvelopes.Length) {
							mimeEnvelopes[i].HeaderString = envelopeHeaders[i];
							mimeEnvelopes[i].ExtractHeaders();
						}
					}
				}
			}
			return mimeEnvelopes;
		}
		/// <summary>
		/// The Text overloads mark messages read by default, and the single-message forms return an
		/// empty string rather than null.
		/// </summary>
		public string Text(int messageNumber) {
			ImapHelper.ValidatePositive(messageNumber);
			return Text(messageNumber, IndexType.Ordinal);
		}
		public string Text(int messageNumber, IndexType indexType) {
			ImapHelper.ValidatePositive(messageNumber);
			return Text(messageNumber, indexType, true);
		}
		public string Text(int messageNumber, IndexType indexType, bool markAsRead) {
			ImapHelper.ValidatePositive(messageNumber);
			string[] results = Text(messageNumber.ToString(), indexType, markAsRead);
			if(results == null || results.Length == 0) {
				return String.Empty;
			}
			return results[0];
		}
		public string[] Text() {
			return Text(ProtocolConstants.AllMessages, IndexType.Ordinal, true);
		}
		/// <summary>
		/// On IMAP4rev1 the TEXT body section is fetched; older servers get the Rfc822Text item or
		/// its peek variant, depending on markAsRead.
		/// </summary>
		public string[] Text(string messageSet, IndexType indexType, bool markAsRead) {
			string[] replies = new string[0];
			string fetchItem = string.Empty;
			if(UsingPeekCapableProtocol()) {
				replies = BodySections(messageSet, BodySectionText, indexType, markAsRead);
			} else {
				if(markAsRead) {
					fetchItem = IMAP4FetchItem.Rfc822Text;
				} else {
					fetchItem = IMAP4FetchItem.Rfc822TextPeek;
				}
				ImapResponse cr = RunFetch(messageSet, fetchItem, indexType);
				replies = ImapHelper.GetTokens(cr, GetContextIMAP4Client());
			}
			return replies;
		}
		/// <summary>
		/// Applies a partial range to the TEXT section under the PartialBodySections rules.
		/// </summary>
		public string[] PartialText(string messageSet, int startIndex, int length, IndexType indexType, bool markAsRead) {
			ImapHelper.RequireNonBlank("messageSet", messageSet);
			string[] replies = PartialBodySections(messageSet, BodySectionText, startIndex, length, indexType, markAsRead);
			return replies;
		}
		/// <summary>
		/// Partial counterpart of MessageBody: it uses the same two-pass part selection and charset
		/// rules, but fetches the chosen section with PartialBodySection from startBodyIndex for
		/// length bytes and decodes the fetched slice only when decode is set.
		/// </summary>
		public string PartialText(int messageNumber, int startBodyIndex, int length, IndexType indexType, bool markAsRead, string contentTypes, bool decode) {
			ImapHelper.ValidatePositive(messageNumber);
			ImapHelper.RequireNonBlank("contentTypes", contentTypes);
			BodyStructure[] bs = BodyStructures(messageNumber.ToString(), indexType);
			string sectionToDownload = null;
			contentTypes = contentTypes.Replace(";", ",");
			string[] desiredContentTypes = contentTypes.Trim().Split(',');
			bool foundBodyStructure = false;
			BodyStructure foundBS = null;
			// get first BodyStructure with contentType = to value in contentTypes
			if(bs != null && bs.Length > 0) {
				// get text bodies that aren't specified as attachments..
				foreach(string contentType in desiredContentTypes) {
					string input = contentType.Trim();
					if(input.Length > 0) {
						BodyStructure bodyStructure = bs[0].FindByContentType(input);
						if(bodyStructure != null && bodyStructure.ContentDisposition == null) {
							sectionToDownload = bodyStructure.BodySectionId;
							foundBS = bodyStructure;
							foundBodyStructure = true;
							break;
						}
					}
				}
				if(foundBodyStructure == false) {
					// second pass.. locate inline bodies
					foreach(string contentType in desiredContentTypes) {
						string input = contentType.Trim();
						if(input.Length > 0) {
							BodyStructure bodyStructure = bs[0].FindByContentType(input);
							if(bodyStructure != null && bodyStructure.ContentDisposition != null && bodyStructure.ContentDisposition.ToLower() == "inline") {
								sectionToDownload = bodyStructure.BodySectionId;
								foundBS = bodyStructure;
								foundBodyStructure = true;
								break;
							}
						}
					}
				}
			}
			string partialBody = string.Empty;
			// When no part matches, partialBody stays empty; when PartialBodySection finds nothing
			// it returns null, and that null reaches the caller unchanged.
			if(sectionToDownload != null) {
				// 1. if no bodystructures were found use "body[]"
				if(sectionToDownload.Length == 0) {
					sectionToDownload = "[]";
				}
				// 2. we have a section, query the server
				partialBody = this.PartialBodySection(messageNumber, sectionToDownload, startBodyIndex, length, indexType, markAsRead);
			}
			// 3. create the contents of the response by:
			//     1. get contents of body
			//     2. get contentTransferEncoding of body or MessageEncoding type
			//     3. get charset of body or default text encoding
			//     4. if contentTransferEncoding == base64 -> decode base64, if contentTransferEncoding == quoted-printable -> decode quoted printable
			string charSet = String.Empty;
			string contentTransferEncoding = String.Empty;
			if(foundBS != null) {
				if(foundBS.ContentTransferEncoding != null && foundBS.ContentTransferEncoding.Length > 0) {
					contentTransferEncoding = foundBS.ContentTransferEncoding.ToLower().Trim();
					if(foundBS.CharSet != null && foundBS.CharSet.Length > 0) {
						charSet = foundBS.CharSet.ToLower().Trim();
					} else {
						if(GetContextIMAP4Client().ResponseEncoding != null) {
							charSet = GetContextIMAP4Client().ResponseEncoding.BodyName;
						}
					}
				}
			}
			if(charSet == String.Empty) {
				charSet = "us-ascii";
			}
			System.Text.Encoding encoding = System.Text.Encoding.Default;
			try {
				encoding = System.Text.Encoding.GetEncoding(charSet);
			} catch {
				encoding = System.Text.Encoding.Default;
			}
			if(decode && partialBody != null && partialBody.Length > 0) {
				if(contentTransferEncoding == "base64") {
					partialBody = Utility.FromBase64String(partialBody, charSet);
				} else if (contentTransferEncoding == "quoted-printable") {
					partialBody = Utility.DecodeQP(partialBody, charSet, true);
				}
			}
			return partialBody;
		}
		
		public byte[] ToByteArray(string mailContents) {
			if(mailContents == null) {
				return new byte[0];
			}
			// Throws when there is no folder or client; a null string is turned into an empty
			// array before these checks. Without a request encoding the platform default is used.
			ImapHelper.RequireNotNull("FetchClient", fc);
			ImapHelper.RequireNotNull("MailFolder", fc.IMAP4);
			System.Text.Encoding encoding = fc.IMAP4.RequestEncoding;
			if(encoding == null) {
				encoding = System.Text.Encoding.Default;
			}
			return encoding.GetBytes(mailContents);
		}
		/// <summary>
		/// The MemoryStream wraps the encoded bytes at position 0; a null string gives an empty
		/// stream.
		/// </summary>
		public Stream ToStream(string mailContents) {
			byte[] data = ToByteArray(mailContents);
			MemoryStream ms = new MemoryStream(data);
			return ms;
		}
		/// <summary>
		/// Writes at the stream's current position and leaves the stream open; nothing is written
		/// for a null or empty string.
		/// </summary>
		public void WriteToStream(string mailContents, Stream stream) {
			byte[] data = ToByteArray(mailContents);
			if(data != null && data.Length > 0) {
				stream.Write(data, 0, data.Length);
			}
		}
		
		#region Methods Related to IMAP Access / Operation
		/// <summary>
		/// Both helpers read through the shared folder, so they need Folder to be set;
		/// UsingPeekCapableProtocol reports the client's IMAP4rev1 flag, which decides between BODY
		/// section items and the older RFC822 items throughout this class.
		/// </summary>
		private IMAP4 GetContextIMAP4Client() {
			return fc.IMAP4;
		}
		private bool UsingPeekCapableProtocol() {
			return fc.IMAP4.IMAP4rev1;
		}
		/// <summary>
		/// Writes a message to the IMAP4 logger, if one is set.
		/// </summary>
		private void Log(string message) {
			// Reaches the logger through the folder's client, so even logging needs a folder to be
			// set.
			if(fc.IMAP4.Logger != null) {
				fc.IMAP4.Logger.WriteLineToLog(message);
			}
		}
		#endregion Methods Related to IMAP Access / Operation

		/// <summary>
		/// Only IndexType.UniqueId makes the fetch address unique ids; every other index type is
		/// sent as an ordinal set.
		/// </summary>
		internal ImapResponse RunFetch(string messageSet, string dataItem, IndexType indexType) {
			bool isUniqueIndexType = false;
			if(indexType == IndexType.UniqueId) {
				isUniqueIndexType = true;
			}
			return ExecuteFetch(messageSet, dataItem, isUniqueIndexType);
		}
		/// <summary>
		/// Each request gets a fresh random-digit tag, and ThrowOnCompletion checks the reply
		/// against that tag and throws, with the message set in the error text, when the server
		/// answers badly, so callers only parse replies that passed that check.
		/// </summary>
		private ImapResponse ExecuteFetch(string messageSet, string dataItem, bool uniqueBasedMessageSet) {
			ImapHelper.RequireNotNull("MailFolder", fc.IMAP4);
			string tag = ImapHelper.NextRandomDigits();
			ImapResponse cr = Command.Fetch(fc.IMAP4, tag, messageSet, dataItem, uniqueBasedMessageSet);
			ImapHelper.ThrowOnCompletion(tag, cr, "Command received a bad response from the server relating to fetch request '" + messageSet + "'.");
			return cr;
		}
	}
}
