using System;
using aspNetIMAP;

namespace Example
{
	/// <summary>
	/// Connects to an IMAP server, lists its folders and shows the first message of INBOX.
	/// Usage: Example.exe server port user password [licence file]
	/// </summary>
	class Program
	{
		static int Main(string[] args)
		{
			if(args.Length < 4)
			{
				Console.WriteLine("Usage: Example.exe server port user password [licence file]");
				return 2;
			}
			IMAP4 imap = null;
			try
			{
				if(args.Length > 4)
				{
					IMAP4.LoadLicenseFile(args[4]);
				}
				imap = new IMAP4();
				imap.Logger = new IMAPLog();
				imap.Logger.InMemory = true;
				imap.Connect(args[0], int.Parse(args[1]));
				imap.Login(args[2], args[3]);
				foreach(MailFolder folder in imap.FolderList())
				{
					Console.WriteLine(folder.Path);
				}
				MailFolder inbox = imap.SelectInbox();
				Console.WriteLine("INBOX holds " + inbox.MessageCount + " messages.");
				if(inbox.MessageCount > 0)
				{
					Console.WriteLine(inbox.FetchClient.Headers(1));
				}
				imap.Disconnect();
				return 0;
			}
			catch(Exception e)
			{
				Console.WriteLine(e.Message);
				if(imap != null && imap.Logger != null)
				{
					Console.WriteLine(imap.Logger.ToString());
				}
				return 1;
			}
		}
	}
}
