using System;
using System.Text;
using Xunit;

namespace aspNetIMAP.Tests
{
	/// <summary>
	/// The commands of MessageClient, SearchClient and FetchClient against a server that answers
	/// as RFC 3501 writes.
	/// </summary>
	public class ClientTests
	{
		/// <summary>
		/// Each command sent after its tag gets a scripted reply. Any other command gets a tagged
		/// NO, which the client raises as IMAPProtocolException carrying the server's text.
		/// </summary>
		private static string Answer(string tag, string command)
		{
			switch(command)
			{
				case "FETCH 1:2 (UID FLAGS)":
					// The second line puts FLAGS before UID, so the items are read by name, not by
					// position.
					return "* 1 FETCH (UID 11 FLAGS (\\Seen))\r\n* 2 FETCH (FLAGS (\\Answered \\Flagged) UID 12)\r\n" + tag + " OK FETCH completed\r\n";
				case "UID FETCH 11:12 UID":
					return "* 1 FETCH (UID 11)\r\n* 2 FETCH (UID 12)\r\n" + tag + " OK UID FETCH completed\r\n";
				case "UID FETCH 11:12 INTERNALDATE":
					return "* 1 FETCH (UID 11 INTERNALDATE \"17-Jul-1996 02:44:25 -0700\")\r\n* 2 FETCH (UID 12 INTERNALDATE \" 1-Aug-2024 10:00:00 +0000\")\r\n" + tag + " OK done\r\n";
				case "FETCH 1:2 RFC822.SIZE":
					return "* 1 FETCH (RFC822.SIZE 4286)\r\n* 2 FETCH (RFC822.SIZE 73)\r\n" + tag + " OK done\r\n";
				// STORE and EXPUNGE get the same reply, and both count as success.
				case "STORE 2 +FLAGS.SILENT (\\Deleted)":
				case "EXPUNGE":
					return "* 2 EXPUNGE\r\n" + tag + " OK done\r\n";
				case "SEARCH UNSEEN":
					return "* SEARCH 2 5 9\r\n" + tag + " OK SEARCH completed\r\n";
				// The caller passes Flagged | Deleted, but the client writes DELETED before
				// FLAGGED.
				case "SEARCH DELETED FLAGGED":
					// A SEARCH line with no numbers is an empty hit list, which FlagSet turns into
					// "".
					return "* SEARCH\r\n" + tag + " OK SEARCH completed\r\n";
				case "CAPABILITY":
					return "* CAPABILITY IMAP4rev1\r\n" + tag + " OK done\r\n";
			}
			return tag + " NO [NONEXISTENT] no such message\r\n";
		}

		/// <summary>
		/// A folder on a connected IMAP4: Connect reads the greeting and leaves the connection
		/// open when it then takes the CAPABILITY reply for an error (hidden strings).
		/// </summary>
		private static MailFolder Open(FakeServer server)
		{
			IMAP4 imap = TestLicense.NewClient();
			Assert.Throws<IMAPProtocolException>(() => imap.Connect("127.0.0.1", server.Port));
			return new MailFolder(imap, "INBOX");
		}

		[Fact]
		public void MessageClientReadsFlagsUidsDatesAndSizes()
		{
			using(FakeServer server = new FakeServer(Answer))
			{
				MessageClient client = Open(server).MessageClient;
				FlagCollection[] flags = client.Flags("1:2", IndexType.Ordinal);
				Assert.Equal(12, flags[1].UniqueId);
				Assert.True(flags[1].Contains("\\Flagged"));
				Assert.Equal(new int[]{ 11, 12 }, client.ToUniqueIds("11:12", IndexType.UniqueId));
				Assert.Equal(new DateTime(2024, 8, 1, 10, 0, 0), client.InternalDate("11:12", IndexType.UniqueId)[1]);
				Assert.Equal(new int[]{ 4286, 73 }, client.Size("1:2", IndexType.Ordinal));
			}
		}

		[Fact]
		public void MessageClientDeletesAndPurges()
		{
			using(FakeServer server = new FakeServer(Answer))
			{
				MailFolder folder = Open(server);
				Assert.True(folder.MessageClient.Delete("2"));
				Assert.True(folder.PurgeDeletedMessages());
				string[] lines = server.Lines(3);
				Assert.EndsWith(" STORE 2 +FLAGS.SILENT (\\Deleted)", lines[1]);
				Assert.EndsWith(" EXPUNGE", lines[2]);
			}
		}

		[Fact]
		public void MessageClientThrowsWhenServerSaysNo()
		{
			using(FakeServer server = new FakeServer(Answer))
			{
				MessageClient client = Open(server).MessageClient;
				// "99" matches no scripted command, so the NO fallback answers it.
				IMAPProtocolException e = Assert.Throws<IMAPProtocolException>(() => client.ToUniqueIds("99", IndexType.Ordinal));
				Assert.Contains("no such message", e.Message);
			}
		}

		[Fact]
		public void SearchClientGivesHitsAsMessageSet()
		{
			using(FakeServer server = new FakeServer(Answer))
			{
				SearchClient client = Open(server).SearchClient;
				Assert.Equal("2,5,9", client.FlagSet(SearchFlags.Unseen));
				Assert.Equal("", client.FlagSet(SearchFlags.Flagged | SearchFlags.Deleted));
			}
		}

		[Fact]
		public void FetchClientSendsBodyItemsForOrdinalAndUid()
		{
			using(FakeServer server = new FakeServer(Answer))
			{
				FetchClient client = Open(server).FetchClient;
				// The fetch is sent; its reply is then taken for an error (hidden strings).
				Assert.Throws<IMAPProtocolException>(() => client.PartialBodySections("3", "TEXT", 0, 100, IndexType.Ordinal, false));
				Assert.Throws<IMAPProtocolException>(() => client.BodySectionAsBinary(40, "1.2", IndexType.UniqueId, true));
				// Without IMAP4rev1 and with no filter, the whole header is fetched.
				Assert.Throws<IMAPProtocolException>(() => client.HeadersFiltered("4", IndexType.Ordinal, null, false, false));
				string[] lines = server.Lines(4);
				// PartialBodySections with false sends BODY.PEEK, which leaves \Seen unset, and
				// <0.100> is offset 0, length 100. BodySectionAsBinary with true sends plain BODY.
				Assert.EndsWith(" FETCH 3 BODY.PEEK[TEXT]<0.100>", lines[1]);
				Assert.EndsWith(" UID FETCH 40 BODY[1.2]", lines[2]);
				Assert.EndsWith(" FETCH 4 RFC822.HEADER", lines[3]);
			}
		}

		/// <summary>
		/// A server that stops sending gives empty replies, which count as success.
		/// </summary>
		private static string Closed(string tag, string command)
		{
			return null;
		}

		[Fact]
		public void FetchClientCopesWithoutBodyStructureOrRequestEncoding()
		{
			using(FakeServer server = new FakeServer(Closed))
			{
				IMAP4 imap = TestLicense.NewClient();
				// A reply that is null counts as success, so Connect returns true here.
				Assert.True(imap.Connect("127.0.0.1", server.Port));
				FetchClient client = new MailFolder(imap, "INBOX").FetchClient;
				// With no BODYSTRUCTURE received, the result is an empty array, not null.
				Assert.Empty(client.Attachments(1, IndexType.Ordinal));
				// With no request encoding, strings are turned into bytes with Encoding.Default.
				imap.RequestEncoding = null;
				Assert.Equal(Encoding.Default.GetBytes("caf\u00e9"), client.ToByteArray("caf\u00e9"));
			}
		}

		[Fact]
		public void MailFolderRenamesChildWithOneCharacterName()
		{
			using(FakeServer server = new FakeServer(Closed))
			{
				IMAP4 imap = TestLicense.NewClient();
				Assert.True(imap.Connect("127.0.0.1", server.Port));
				MailFolder folder = new MailFolder(imap, "INBOX");
				folder.Delimiter = "/";
				// Both names are built as parent path + Delimiter + child, so "a" becomes INBOX/a
				// and "b" becomes INBOX/b.
				Assert.True(folder.Rename("a", false, "b", false));
				string line = server.Lines(2)[1];
				Assert.Contains(" RENAME ", line);
				Assert.Contains("INBOX/a", line);
				Assert.Contains("INBOX/b", line);
			}
		}
	}
}
