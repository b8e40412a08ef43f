using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace aspNetMmieInternal
{
	/// <summary>
	/// Loads and checks the licence: a signed XML document whose Version, Type and Expires
	/// elements fill an ImapMessage. A document is only read once its signature verifies against
	/// the key from ImapHelper.DecryptSecret.
	/// </summary>
	internal sealed class LicenseManager
	{
		private LicenseManager()
		{
		}

		/// <summary>
		/// A blank path means the default licence file in the application's base directory.
		/// </summary>
		internal static ImapMessage LoadFile(string path)
		{
			if(path == null || path.Trim().Length == 0)
			{
				path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ProxyMessages.ProxyText10);
			}
			return LoadString(File.ReadAllText(path), path);
		}

		internal static ImapMessage LoadString(string xml, string path)
		{
			XmlDocument document = new XmlDocument();
			document.PreserveWhitespace = true;
			document.LoadXml(xml);
			XmlNodeList signatures = document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
			if(signatures.Count != 1)
			{
				throw new Exception("Invalid license, the license is not signed.");
			}
			RSA key = RSA.Create();
			key.FromXmlString(ImapHelper.DecryptSecret());
			SignedXml signedXml = new SignedXml(document);
			signedXml.LoadXml((XmlElement)signatures[0]);
			if(!signedXml.CheckSignature(key))
			{
				throw new Exception("Invalid license, the signature does not match.");
			}
			ImapMessage license = new ImapMessage();
			license.Folder = ElementText(document, "Version");
			license.Body = ElementText(document, "Type");
			license.Subject = ElementText(document, "Expires");
			license.Recipient = xml;
			license.Sender = path;
			return license;
		}

		/// <summary>
		/// Refuses a missing licence and one without a version.
		/// </summary>
		internal static void Validate(ImapMessage license)
		{
			if(license == null)
			{
				throw new Exception("Invalid license, no license was found.");
			}
			if(license.Folder == null || license.Folder.Trim().Length == 0)
			{
				throw new Exception("Invalid license, no product version was found.");
			}
		}

		/// <summary>
		/// Notes in SentDate when the licence was first registered.
		/// </summary>
		internal static void Register(ImapMessage license)
		{
			if(license.SentDate == DateTime.MinValue)
			{
				license.SentDate = DateTime.Now;
			}
		}

		internal static string GetExpirationDate(ImapMessage license)
		{
			if(license == null || license.Subject == null)
			{
				return string.Empty;
			}
			return license.Subject;
		}

		private static string ElementText(XmlDocument document, string name)
		{
			XmlNodeList nodes = document.DocumentElement.GetElementsByTagName(name);
			if(nodes.Count == 0)
			{
				return null;
			}
			return nodes[0].InnerText.Trim();
		}
	}
}
