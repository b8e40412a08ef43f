using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace aspNetIMAP.Tests
{
	/// <summary>
	/// An IMAP server on 127.0.0.1 for one client: it greets, records each command line and
	/// answers it with what the test's reply function gives for (tag, command); a null answer
	/// closes its sending side, so the client reads an empty reply from then on.
	/// </summary>
	internal class FakeServer : IDisposable
	{
		private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		private readonly Func<string, string, string> reply;
		private readonly List<string> lines = new List<string>();
		private TcpClient client;

		internal FakeServer(Func<string, string, string> reply)
		{
			this.reply = reply;
			listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		internal int Port
		{
			get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
		}

		/// <summary>
		/// Where the client connected from.
		/// </summary>
		internal IPEndPoint ClientEndPoint { get; private set; }

		/// <summary>
		/// The command lines received, waiting up to five seconds for at least count of them.
		/// </summary>
		internal string[] Lines(int count)
		{
			for(int i = 0; i < 50 && Received().Length < count; i++)
			{
				Thread.Sleep(100);
			}
			return Received();
		}

		private string[] Received()
		{
			lock(lines)
			{
				return lines.ToArray();
			}
		}

		private void Serve()
		{
			try
			{
				client = listener.AcceptTcpClient();
				ClientEndPoint = (IPEndPoint)client.Client.RemoteEndPoint;
				NetworkStream stream = client.GetStream();
				StreamReader reader = new StreamReader(stream, Encoding.UTF8);
				Send(stream, "* OK IMAP4rev1 test server ready\r\n");
				string line;
				bool open = true;
				while((line = reader.ReadLine()) != null)
				{
					lock(lines)
					{
						lines.Add(line);
					}
					string[] parts = line.Split(new char[]{' '}, 2);
					string answer = open ? reply(parts[0], parts.Length > 1 ? parts[1] : string.Empty) : null;
					if(answer != null)
					{
						Send(stream, answer);
					}
					else if(open)
					{
						client.Client.Shutdown(SocketShutdown.Send);
						open = false;
					}
				}
			}
			catch(Exception)
			{
			}
		}

		private static void Send(NetworkStream stream, string text)
		{
			byte[] data = Encoding.UTF8.GetBytes(text);
			stream.Write(data, 0, data.Length);
		}

		public void Dispose()
		{
			listener.Stop();
			if(client != null)
			{
				client.Close();
			}
		}
	}
}
