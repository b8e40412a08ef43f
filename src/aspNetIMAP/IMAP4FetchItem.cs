using System;

namespace aspNetIMAP
{
	/// <summary>
	/// FETCH data items (RFC 3501). The body section items are formats: {0} is the section
	/// ("HEADER", "TEXT", "1.2", "1.MIME", "" for the whole message); the partial ones take the
	/// first byte in {1} and the byte count in {2}.
	/// </summary>
	[CLSCompliant(true)]
	public class IMAP4FetchItem
	{
		public static readonly string BodySection = "BODY[{0}]";
		public static readonly string BodySectionPeek = "BODY.PEEK[{0}]";
		public static readonly string BodySectionPartial = "BODY[{0}]<{1}.{2}>";
		public static readonly string BodySectionPartialPeek = "BODY.PEEK[{0}]<{1}.{2}>";
		public static readonly string BodyStructure = "BODYSTRUCTURE";
		public static readonly string Envelope = "ENVELOPE";
		public static readonly string Fast = "FAST";
		/// <summary>
		/// The items MimeEnvelope.Parse reads, in one fetch.
		/// </summary>
		public static readonly string MimeEnvelope = "(UID RFC822.SIZE INTERNALDATE FLAGS BODYSTRUCTURE)";
		public static readonly string RFC822 = "RFC822";
		public static readonly string Rfc822Header = "RFC822.HEADER";
		/// <summary>
		/// RFC822.HEADER never sets \Seen, so it is its own peek form.
		/// </summary>
		public static readonly string Rfc822HeaderPeek = "RFC822.HEADER";
		public static readonly string Rfc822Text = "RFC822.TEXT";
		public static readonly string Rfc822TextPeek = "BODY.PEEK[TEXT]";

		private IMAP4FetchItem()
		{
		}
	}
}
