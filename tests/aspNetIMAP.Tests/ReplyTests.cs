using System;
using System.Collections;
using System.Text;
using aspNetMmieInternal;
using Xunit;

namespace aspNetIMAP.Tests
{
	/// <summary>
	/// Server replies in RFC 3501 syntax read by the folder, fetch and message classes.
	/// </summary>
	public class ReplyTests
	{
		// multipart/mixed: a multipart/alternative (plain, html), a PDF whose name is RFC 2231
		// encoded, and an image whose name is an RFC 2047 encoded word.
		private const string Structure = "* 4 FETCH (UID 40 BODYSTRUCTURE ("
			+ "((\"TEXT\" \"PLAIN\" (\"CHARSET\" \"utf-8\") NIL NIL \"QUOTED-PRINTABLE\" 120 4 NIL NIL NIL NIL)"
			+ "(\"TEXT\" \"HTML\" (\"CHARSET\" \"iso-8859-1\") NIL NIL \"BASE64\" 300 5 NIL NIL NIL NIL) \"ALTERNATIVE\" (\"BOUNDARY\" \"in\") NIL NIL NIL)"
			+ "(\"APPLICATION\" \"PDF\" NIL NIL NIL \"BASE64\" 2048 NIL (\"ATTACHMENT\" (\"FILENAME*\" \"utf-8''%E2%82%AC%20rates.pdf\")) NIL NIL)"
			+ "(\"IMAGE\" \"PNG\" (\"NAME\" \"=?iso-8859-1?Q?caf=E9_photo.png?=\") NIL NIL \"BASE64\" 512 NIL (\"INLINE\" NIL) NIL NIL)"
			+ " \"MIXED\" (\"BOUNDARY\" \"out\") NIL NIL NIL))\r\nA7 OK FETCH completed\r\n";

		[Fact]
		public void BodyStructureGivesSectionsTypesAndAttachments()
		{
			BodyStructure root = new BodyStructure(Structure);
			// The root of a multipart body has section "", its parts count from 1, and nested
			// parts join with dots, as in "1.2".
			Assert.Equal("", root.BodySectionId);
			Assert.Equal(3, root.Parts.Length);
			BodyStructure html = root.FindByContentType("text/html");
			Assert.Equal("1.2", html.BodySectionId);
			Assert.Equal("iso-8859-1", html.CharSet);
			Assert.Equal("BASE64", html.ContentTransferEncoding);
			Assert.Null(html.ContentDisposition);
			// Content type lookup ignores case.
			Assert.Equal("1.1", root.FindByContentType("TEXT/PLAIN").BodySectionId);

			BodyStructureAttachment[] attachments = root.Attachments();
			// The ATTACHMENT PDF and the INLINE image both count; the two text parts do not.
			Assert.Equal(2, attachments.Length);
			Assert.Equal("\u20ac rates.pdf", attachments[0].DecodedName());
			Assert.Equal("caf\u00e9 photo.png", attachments[1].DecodedName());
			// Name lookup ignores case, including é against É.
			Assert.Equal("3", root.FindAttachment("CAF\u00c9 PHOTO.PNG").BodySectionId);
			Assert.Equal("ATTACHMENT", root.FindAttachment(0).ContentDisposition);
			// An index past the end gives null, not an exception.
			Assert.Null(root.FindAttachment(2));
			Assert.Null(root.FindAttachment("missing.txt"));
		}

		[Fact]
		public void SinglePartAndAttachedMessageSections()
		{
			BodyStructure single = new BodyStructure("(\"text\" \"plain\" (\"charset\" \"us-ascii\") NIL NIL \"7bit\" 25 2)");
			// A single-part body is section "1", not "", and has no parts.
			Assert.Equal("1", single.BodySectionId);
			Assert.Empty(single.Parts);

			BodyStructure forwarded = new BodyStructure("((\"text\" \"plain\" NIL NIL NIL \"7bit\" 10 1)"
				+ "(\"message\" \"rfc822\" NIL NIL NIL \"7bit\" 400 (NIL \"Fwd\" NIL NIL NIL NIL NIL NIL NIL NIL)"
				+ "((\"text\" \"plain\" NIL NIL NIL \"7bit\" 20 1)(\"text\" \"html\" NIL NIL NIL \"7bit\" 30 1) \"alternative\" NIL NIL NIL NIL) 12) \"mixed\")");
			// The message/rfc822 part is section 2, and the parts of its own body are numbered
			// under it: 2.1, 2.2.
			Assert.Equal("2.2", forwarded.Parts[1].FindByContentType("text/html").BodySectionId);
		}

		[Fact]
		public void MimeEnvelopeTakesAttachmentNamesFromBodyStructure()
		{
			MimeEnvelope[] envelopes = MimeEnvelope.Parse(Structure, "A7");
			Assert.Single(envelopes);
			Assert.Equal(new string[]{ "\u20ac rates.pdf", "caf\u00e9 photo.png" }, envelopes[0].AttachmentNames);
		}

		[Fact]
		public void EnvelopeReadsNilFieldsAndAddressLists()
		{
			string reply = "* 12 FETCH (ENVELOPE (\"Wed, 17 Jul 1996 02:23:25 -0700 (PDT)\" \"IMAP4rev1 WG mtg summary\""
				+ " ((\"Terry Gray\" NIL \"gray\" \"cac.washington.edu\")) ((\"Terry Gray\" NIL \"gray\" \"cac.washington.edu\"))"
				+ " ((\"Terry Gray\" NIL \"gray\" \"cac.washington.edu\")) ((NIL NIL \"imap\" \"cac.washington.edu\"))"
				+ " ((NIL NIL \"minutes\" \"CNRI.Reston.VA.US\")(\"John Klensin\" NIL \"KLENSIN\" \"MIT.EDU\")((NIL NIL \"team\" NIL)(NIL NIL \"a\" \"b.example\")(NIL NIL NIL NIL)))"
				+ " NIL NIL \"<B27397-0100000@cac.washington.edu>\"))\r\nA3 OK FETCH completed\r\n";
			Envelope envelope = Envelope.Parse(reply)[0];
			Assert.Equal(12, envelope.MessageNumber);
			Assert.Equal("IMAP4rev1 WG mtg summary", envelope.Subject);
			Assert.Equal("Terry Gray", envelope.From["gray@cac.washington.edu"]);
			// An address with no personal name maps to "", and keys are mailbox@host.
			Assert.Equal("", envelope.To["imap@cac.washington.edu"]);
			Assert.Equal(new string[]{ "minutes@CNRI.Reston.VA.US", "KLENSIN@MIT.EDU" }, envelope.Cc.AllKeys);
			// A NIL address list gives an empty collection, while the NIL In-Reply-To below gives
			// null.
			Assert.Empty(envelope.Bcc);
			Assert.Null(envelope.InReplyTo);
			Assert.Equal("<B27397-0100000@cac.washington.edu>", envelope.MessageId);
		}

		[Fact]
		public void FastItemsReadFlagsDateAndSize()
		{
			ArrayList items = FastItem.Parse("* 1 FETCH (FLAGS (\\Seen \\Answered) INTERNALDATE \" 7-Jul-1996 02:44:25 -0700\" RFC822.SIZE 4286)\r\n"
				+ "* 2 FETCH (FLAGS () INTERNALDATE \"17-Dec-2024 23:05:00 +0000\" RFC822.SIZE 512)\r\nA4 OK FETCH completed\r\n");
			Assert.Equal(2, items.Count);
			FastItem first = (FastItem)items[0];
			// The date keeps the wall time written; the -0700 offset is not applied.
			Assert.Equal(new DateTime(1996, 7, 7, 2, 44, 25), first.InternalDate);
			Assert.Equal(4286, first.Size);
			Assert.Equal("\\Seen \\Answered", first.Flags.ToString());
			// Flag lookup ignores case.
			Assert.True(first.Flags.Contains("\\ANSWERED"));
			Assert.False(first.Flags.Contains("\\Deleted"));
			// FLAGS () gives an empty collection.
			Assert.Empty(((FastItem)items[1]).Flags);
		}

		[Fact]
		public void UntaggedDataKeepsLiteralBytesQuotedStringsAndNil()
		{
			// The first literal holds a line that looks like an untagged reply, and a two-byte
			// character: its length counts bytes.
			string reply = "* 1 FETCH (UID 9 BODY[HEADER] {25}\r\nSubject: caf\u00e9\r\n* 2 x\r\n\r\n)\r\n"
				+ "* 2 FETCH (BODY[HEADER] \"Subject: q\\\"uoted\")\r\n"
				+ "* 3 EXISTS\r\n"
				+ "* 3 FETCH (FLAGS (\\Seen) BODY[HEADER] NIL)\r\nA5 OK FETCH completed\r\n";
			// {25} counts UTF-8 bytes: 12 for "Subject: caf", 2 for é, and 11 for "\r\n* 2
			// x\r\n\r\n". The EXISTS line yields no item, and NIL data yields "".
			ResponseParser[] items = ResponseParser.GetUntaggedData(reply, false);
			Assert.Equal(new string[]{ "Subject: caf\u00e9\r\n* 2 x\r\n\r\n", "Subject: q\"uoted", "" }, ResponseParser.SelectData(items));
			// With true, the bare LF inside the 3-byte literal comes back as CRLF.
			Assert.Equal("a\r\nb", ResponseParser.GetUntaggedData("* 1 FETCH (RFC822.TEXT {3}\r\na\nb)\r\n", true)[0].Data);
		}

		[Fact]
		public void StripStatusTrailerCutsTaggedLineAndClosingParenthesis()
		{
			// Only the closing ")" line and the tagged line are cut; parentheses inside the text
			// stay.
			Assert.Equal("Hello (world)\r\n", ResponseParser.StripStatusTrailer("Hello (world)\r\n)\r\nA6 OK Fetch completed (0.001 secs).\r\n"));
		}

		[Fact]
		public void FolderListParsesEachListLine()
		{
			IMAP4 imap = TestLicense.NewClient();
			MailFolderCollection folders = MailFolderCollection.Parse("* LIST (\\HasNoChildren) \"/\" INBOX\r\n"
				+ "* LSUB () \"/\" Old\r\n* LIST (\\HasChildren) \"/\" \"Sent Items\"\r\nA2 OK LIST completed\r\n", imap, Encoding.BigEndianUnicode);
			// The LSUB line is skipped; only the two LIST lines become folders.
			Assert.Equal(2, folders.Count);
			Assert.Contains("INBOX", folders[0].Path);
			Assert.Contains("Sent Items", folders[1].Path);
			Assert.Same(imap, folders[1].IMAP4);
		}

		/// <summary>
		/// The date ends in the local zone's offset as a sign and four digits; tests/run sets a
		/// zone behind UTC by hours and a half.
		/// </summary>
		[Fact]
		public void ImapDateEndsInLocalOffset()
		{
			DateTime date = new DateTime(2024, 1, 15, 9, 30, 0);
			TimeSpan offset = TimeZoneInfo.Local.GetUtcOffset(date);
			// The "hhmm" format drops the sign, so the sign is added here. An offset of -03:30
			// gives "-0330".
			string zone = (offset < TimeSpan.Zero ? "-" : "+") + offset.ToString("hhmm");
			Assert.EndsWith(" 09:30:00 " + zone, IMAPUtility.ToIMAPDate(date), StringComparison.Ordinal);
		}

		[Fact]
		public void FlagTypesAndSearchFlagsCombine()
		{
			Assert.True(ImapHelper.ContainsFlag(FlagTypes.Seen | FlagTypes.Answered, FlagTypes.Answered));
			Assert.False(ImapHelper.ContainsFlag(FlagTypes.Seen, FlagTypes.Deleted));
			// HasSearchFlags is true when every flag of the first argument is in the second. The
			// order is reversed from ContainsFlag.
			Assert.True(ImapHelper.HasSearchFlags(SearchFlags.Unseen, SearchFlags.Unseen | SearchFlags.Flagged));
			Assert.False(ImapHelper.HasSearchFlags(SearchFlags.Unseen | SearchFlags.Draft, SearchFlags.Unseen));
		}
	}
}
