using System;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using aspNetIMAP;

namespace aspNetMmieInternal
{
	/// <summary>
	/// TLS connection over a TCP socket. StartTLS does the client handshake for the server name
	/// given to InitSocket; afterwards all data goes through the SslStream.
	/// </summary>
	[Serializable]
	internal class SslImapSocket : ImapSocket
	{
		private object sslSocket;
		private IMAP4 imap;
		private string serverName;
		private string proxyRemoteHost = string.Empty;
		[NonSerialized]
		private Socket socket;
		[NonSerialized]
		private SslStream stream;

		/// <summary>
		/// sslSocket is the object given to IMAP4.LoadSslSocket. When it is a
		/// RemoteCertificateValidationCallback it decides which server certificates are accepted;
		/// otherwise the system's validation does.
		/// </summary>
		public SslImapSocket(object sslSocket, IMAP4 imap)
		{
			this.sslSocket = sslSocket;
			this.imap = imap;
		}

		public Socket Socket
		{
			get { return socket; }
		}

		public string ProxyRemoteHost
		{
			get { return proxyRemoteHost; }
			set { proxyRemoteHost = value; }
		}

		public void InitSocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType, string serverName)
		{
			this.serverName = serverName;
			socket = new Socket(addressFamily, socketType, protocolType);
		}

		public void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, int optionValue)
		{
			socket.SetSocketOption(optionLevel, optionName, optionValue);
		}

		public void Bind(IPEndPoint localEP)
		{
			socket.Bind(localEP);
		}

		public void Connect(string server, int port)
		{
			if(serverName == null || serverName.Trim().Length == 0)
			{
				serverName = server;
			}
			socket.Connect(new IPEndPoint(ImapHelper.ResolveHost(server, imap), port));
		}

		public void StartTLS()
		{
			RemoteCertificateValidationCallback validation = sslSocket as RemoteCertificateValidationCallback;
			stream = new SslStream(new NetworkStream(socket, false), false, validation);
			stream.AuthenticateAsClient(serverName, null, SslProtocols.Tls12, false);
		}

		public int Send(byte[] buffer)
		{
			stream.Write(buffer, 0, buffer.Length);
			stream.Flush();
			return buffer.Length;
		}

		public int Receive(byte[] buffer, int size, SocketFlags socketFlags)
		{
			return stream.Read(buffer, 0, size);
		}

		public void Shutdown(SocketShutdown how)
		{
			if(stream != null)
			{
				stream.Close();
				stream = null;
			}
			socket.Shutdown(how);
		}

		public void Close()
		{
			if(stream != null)
			{
				stream.Close();
				stream = null;
			}
			socket.Close();
		}
	}
}
