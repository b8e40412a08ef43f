using System.Net;
using System.Net.Sockets;

namespace aspNetMmieInternal
{
	/// <summary>
	/// The connection IMAP4 talks through: a plain or proxied socket, or a TLS one.
	/// </summary>
	internal interface ImapSocket
	{
		Socket Socket { get; }

		string ProxyRemoteHost { get; set; }

		int Send(byte[] buffer);

		int Receive(byte[] buffer, int size, SocketFlags socketFlags);

		void InitSocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType, string serverName);

		void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, int optionValue);

		void Bind(IPEndPoint localEP);

		void Connect(string server, int port);

		void StartTLS();

		void Shutdown(SocketShutdown how);

		void Close();
	}
}
