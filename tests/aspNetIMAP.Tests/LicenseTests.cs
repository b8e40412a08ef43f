using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using Xunit;

namespace aspNetIMAP.Tests
{
	public class LicenseTests
	{
		[Fact]
		public void ConstructingWithoutLicenseIsRefused()
		{
			// With the license removed, the constructor has none to check.
			TestLicense.Remove();
			Assert.ThrowsAny<Exception>(() => new IMAP4());
		}

		[Fact]
		public void LicenseSignedWithAnotherKeyIsRefused()
		{
			TestLicense.Remove();
			// The document is validly signed, but with a freshly made RSA key rather than the one
			// the license check expects.
			XmlDocument document = new XmlDocument();
			document.PreserveWhitespace = true;
			document.LoadXml("<License><Version>99</Version><Type>full</Type></License>");
			RSA key = RSA.Create();
			SignedXml signed = new SignedXml(document);
			signed.SigningKey = key;
			Reference reference = new Reference("");
			reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
			signed.AddReference(reference);
			signed.ComputeSignature();
			document.DocumentElement.AppendChild(document.ImportNode(signed.GetXml(), true));

			Assert.ThrowsAny<Exception>(() => IMAP4.LoadLicenseString(document.OuterXml));
			// A refused load leaves no license behind, so construction still fails.
			Assert.ThrowsAny<Exception>(() => new IMAP4());
		}

		[Fact]
		public void ConnectToClosedPortThrowsIMAPException()
		{
			// Port 0 takes a free port. Stopping the listener leaves that port with nothing
			// listening.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			IMAP4 imap = TestLicense.NewClient();
			Assert.Throws<IMAPException>(() => imap.Connect("127.0.0.1", port));
			Assert.False(imap.IsConnected);
		}
	}
}
