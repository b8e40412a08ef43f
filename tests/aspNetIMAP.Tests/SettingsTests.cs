using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using Xunit;

namespace aspNetIMAP.Tests
{
	/// <summary>
	/// The log, the settings read from the .config file, and serialization of IMAP4.
	/// </summary>
	public class SettingsTests
	{
		[Fact]
		public void LogWritesToFileMemoryEventAndWriter()
		{
			string path = Path.GetTempFileName();
			// The file is filled first, so the absence of this text shows Overwrite dropped it.
			File.WriteAllText(path, "from an earlier run");
			MemoryStream stream = new MemoryStream();
			IMAPLog log = new IMAPLog(path);
			log.Overwrite = true;
			log.InMemory = true;
			log.Writer = new StreamWriter(stream);
			string raised = null;
			log.WriteLogEntry += delegate(object sender, WriteLogEntryEventArgs e) { raised = e.LogEntry; };
			// No bytes: an entry with the time alone.
			log.WriteBytes(null, 0, 0, false);
			log.WriteToLog("first entry");
			log.WriteToLog("second entry");

			string file = File.ReadAllText(path);
			File.Delete(path);
			Assert.DoesNotContain("earlier run", file);
			Assert.Contains("first entry", file);
			Assert.Contains("second entry", file);
			Assert.Contains("first entry", log.ToString());
			// Entries start with the time, so only the end of the raised entry is compared.
			Assert.EndsWith("second entry", raised);
			Assert.Contains("second entry", Encoding.UTF8.GetString(stream.ToArray()));
		}

		[Fact]
		public void ConstructorsReadConfigWithAndWithoutPrefix()
		{
			// The values come from the test .config file. The constructor without a prefix reads
			// the plain keys, and "Box1." selects the keys that carry that prefix.
			TestLicense.Install();
			IMAP4 plain = new IMAP4(true, false);
			Assert.Equal("mail.example.invalid", plain.Server);
			Assert.Equal(1143, plain.Port);
			Assert.Equal(AuthenticationType.ClearText, plain.AuthenticationType);
			Assert.True(plain.Logger.InMemory);

			IMAP4 prefixed = new IMAP4(true, false, "Box1.");
			Assert.Equal("reader", prefixed.Username);
			Assert.Equal(2143, prefixed.Port);
			Assert.Equal(AuthenticationType.LoginAuthentication, prefixed.AuthenticationType);
		}

		[Fact]
		public void SerializesToXmlAndFormatter()
		{
			IMAP4 imap = TestLicense.NewClient();
			imap.Server = "mail.example.invalid";
			imap.Port = 993;
			imap.Username = "reader";
			imap.Proxy = new IMAPProxy("proxy.example.invalid", 1081);

			MemoryStream xml = new MemoryStream();
			imap.Serialize(xml);
			xml.Position = 0;
			// The proxy and its port survive the XML round trip as well as the server and port.
			IMAP4 fromXml = IMAP4.DeSerialize(xml);
			Assert.Equal("mail.example.invalid", fromXml.Server);
			Assert.Equal(993, fromXml.Port);
			Assert.Equal(1081, fromXml.Proxy.Port);

			string path = Path.GetTempFileName();
			imap.Serialize(path, new BinaryFormatter());
			// The formatter round trip goes through a file and keeps the username and the proxy
			// server.
			IMAP4 fromFile = IMAP4.DeSerialize(path, new BinaryFormatter());
			File.Delete(path);
			Assert.Equal("reader", fromFile.Username);
			Assert.Equal("proxy.example.invalid", fromFile.Proxy.Server);
		}
	}
}
