/*
 * Opens a TCP connection to a target endpoint, either directly or through a SOCKS4 or SOCKS5
 * proxy, and forwards sends, receives and socket options to the underlying Socket. The proxy
 * settings must be set before Connect or BeginConnect, and both of these reset negotiationStep and
 * record the target. The blocking path loops over a build method, SendAndReceive and a check
 * method. The asynchronous path chains OnProxyConnected, OnRequestSent and OnReplyReceived,
 * keeping the outstanding socket result in pendingResult and its kind in pendingOperation, so that
 * EndConnect can finish it or rethrow handshakeError. Handshake bytes go to the IMAP4 object's
 * logger when it is enabled.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Serialization;
using aspNetIMAP;

namespace aspNetMmieInternal
{
	[Serializable]
	internal class ProxySocket : ImapSocket
	{
		private AsyncCallback userCallback;
		private object userState;
		/// <summary>
		/// Reply length that the current asynchronous request expects, as returned by the build
		/// method that made it.
		/// </summary>
		private int expectedLength;
		private byte[] receiveBuffer;
		/// <summary>
		/// The latest result returned by a Begin call on the underlying socket; EndConnect ends it.
		/// </summary>
		private IAsyncResult pendingResult;
		/// <summary>
		/// Kind of operation behind pendingResult: 0 is connect, 1 is send, 2 is receive.
		/// </summary>
		private int pendingOperation;
		/// <summary>
		/// The failure that ended the asynchronous handshake, thrown again by EndConnect.
		/// </summary>
		private Exception handshakeError;
		/// <summary>
		/// Returned by BeginConnect in proxy mode, and completed only when the handshake ends or
		/// fails.
		/// </summary>
		private ProxyAsyncResult proxyResult;
		private Socket socket;
		/// <summary>
		/// Set by Connect(string, int) only while it is still null or blank, so the first server
		/// name is kept.
		/// </summary>
		private string serverName;
		private EndPoint proxyEndPoint;
		private aspNetIMAP.IMAP4 imap;
		private EndPoint targetEndPoint;
		/// <summary>
		/// Counts handshake rounds; BuildSocks5Request increments it before building, so step 1 is
		/// method selection and step 2 is the connect request, or the username/password request
		/// when the proxy chose that method, and then step 3 is the connect request.
		/// </summary>
		private int negotiationStep = 0;
		private bool useProxy = false;
		private string proxyPassword = ResourceStrings.Decode("");
		private IMAPProxyType proxyType = IMAPProxyType.None;
		private IMAPProxyAuthentication proxyAuthentication = IMAPProxyAuthentication.None;
		private string proxyRemoteHost = ResourceStrings.Decode("");
		private string userId = ResourceStrings.Decode("");
		private bool useRemoteHostName = false;

		/// <summary>
		/// Creates the underlying Socket at once, so members that use socket without a null check
		/// work right after construction.
		/// </summary>
		public ProxySocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType)
		{
			InitSocket(addressFamily, socketType, protocolType, null);
		}

		public bool GetUseProxy()
		{
			return useProxy;
		}

		public void SetUseProxy(bool value)
		{
			useProxy = value;
		}

		public string GetProxyPassword()
		{
			// Null is reported as an empty string, so the byte-encoding steps never receive null.
			if (proxyPassword == null)
			{
				return string.Empty;
			}
			return proxyPassword;
		}

		public void SetProxyPassword(string value)
		{
			proxyPassword = value;
		}

		public EndPoint GetProxyEndPoint()
		{
			return proxyEndPoint;
		}

		public void SetProxyEndPoint(EndPoint value)
		{
			proxyEndPoint = value;
		}

		public aspNetIMAP.IMAP4 IMAP4
		{
			get { return imap; }
			set { imap = value; }
		}

		public IMAPProxyType GetProxyType()
		{
			return proxyType;
		}

		public void SetProxyType(IMAPProxyType value)
		{
			proxyType = value;
		}

		public IMAPProxyAuthentication GetProxyAuthentication()
		{
			return proxyAuthentication;
		}

		public void SetProxyAuthentication(IMAPProxyAuthentication value)
		{
			proxyAuthentication = value;
		}

		public string ProxyRemoteHost
		{
			get { return proxyRemoteHost; }
			set { proxyRemoteHost = value; }
		}

		public EndPoint GetTargetEndPoint()
		{
			return targetEndPoint;
		}

		public string GetUserId()
		{
			if (userId == null)
			{
				return string.Empty;
			}
			return userId;
		}

		public void SetUserId(string value)
		{
			userId = value;
		}

		public bool GetUseRemoteHostName()
		{
			return useRemoteHostName;
		}

		public void SetUseRemoteHostName(bool value)
		{
			useRemoteHostName = value;
		}

		/// <summary>
		/// Keeps the live Socket out of XML serialization.
		/// </summary>
		[XmlIgnore]
		public Socket Socket
		{
			get { return socket; }
		}

		public void Bind(IPEndPoint localEP)
		{
			socket.Bind(localEP);
		}

		public void Close()
		{
			if (socket != null)
			{
				socket.Close();
			}
		}

		/// <summary>
		/// Resolves the host through ImapHelper with the IMAP4 object, then takes the same
		/// proxy-or-direct path as an EndPoint connect.
		/// </summary>
		public void Connect(string server, int port)
		{
			if (serverName == null || serverName.Trim().Length == 0)
			{
				serverName = server;
			}
			IPAddress address = ImapHelper.ResolveHost(server, imap);
			IPEndPoint endPoint = new IPEndPoint(address, port);
			ConnectIPEndPoint(endPoint);
		}

		public void Connect(EndPoint remoteEP)
		{
			// Resetting the step lets a repeated connect start the SOCKS5 handshake from method
			// selection.
			negotiationStep = 0;
			targetEndPoint = remoteEP;
			// The proxy is used only when it is enabled, its type is not None and the socket is
			// TCP; otherwise the target is connected directly.
			if (GetUseProxy() && GetProxyType() != IMAPProxyType.None && socket.ProtocolType == ProtocolType.Tcp)
			{
				Log(ResourceStrings.Decode("ᒬᓘᓗᓗᓎᓌᓝᓒᓗᓐᒉᓝᓘᒉᓙᓛᓘᓡᓢᒉᓎᓗᓍᓙᓘᓒᓗᓝᒉ") + GetProxyEndPoint().ToString());
				try
				{
					socket.Connect(GetProxyEndPoint());
				}
				catch (Exception ex)
				{
					// The failure is wrapped with the proxy endpoint text and the original
					// exception as inner.
					throw new IMAPProxyException(ResourceStrings.Decode("ᒾᓗᓊᓋᓕᓎᒉᓝᓘᒉᓌᓘᓗᓝᓊᓌᓝᒉᓙᓛᓘᓡᓢᒉᓜᓎᓛᓟᓎᓛᒗᒉᒹᓕᓎᓊᓜᓎᒉᓌᓑᓎᓌᓔᒉᓝᓑᓎᒉᒲᒶᒪᒹᒗᒹᓛᓘᓡᓢᒉᒼᓎᓛᓟᓎᓛᒉᓊᓗᓍᒉᒹᓘᓛᓝᒉᓙᓛᓘᓙᓎᓛᓝᓒᓎᓜᒉᓄ") + GetProxyEndPoint().ToString() + ResourceStrings.Decode("ᓆᒗ"), ex);
				}
				int replyLength;
				byte[] request = null;
				if (GetProxyType() == IMAPProxyType.Socks4)
				{
					Log(ResourceStrings.Decode("ᒬᓘᓗᓗᓎᓌᓝᓎᓍᒉᓝᓘᒉᒼᓘᓌᓔᓜᒝᒉᓙᓛᓘᓡᓢ"));
					// SOCKS4 takes a single round, and its reply is 8 bytes.
					replyLength = BuildSocks4Request(ref request);
					CheckSocks4Reply(SendAndReceive(request, replyLength));
					return;
				}
				if (GetProxyType() == IMAPProxyType.Socks5)
				{
					Log(ResourceStrings.Decode("ᒬᓘᓗᓗᓎᓌᓝᓎᓍᒉᓝᓘᒉᒼᓘᓌᓔᓜᒞᒉᓙᓛᓘᓡᓢᑶᑳ"));
					// With username/password chosen, the rounds expect replies of 2, 2 and 10
					// bytes, and the fourth build returns 0; without it they expect 2 and 10, and
					// the third build returns 0.
					replyLength = BuildSocks5Request(ref request);
					// A build result of 0 ends the handshake, which happens after the connect
					// request.
					while (replyLength > 0)
					{
						CheckSocks5Reply(SendAndReceive(request, replyLength));
						replyLength = BuildSocks5Request(ref request);
					}
					return;
				}
			}
			else
			{
				Log(ResourceStrings.Decode("ᒑᒷᓘᒉᓙᓛᓘᓡᓢᒉᓞᓜᓎᓍᒗᒒᑶᑳ"));
				socket.Connect(remoteEP);
			}
		}

		public void ConnectIPEndPoint(IPEndPoint remoteEP)
		{
			Connect(remoteEP);
		}

		/// <summary>
		/// Clears the state of any earlier attempt, so a failure stored from a previous handshake
		/// is not rethrown.
		/// </summary>
		public IAsyncResult BeginConnect(EndPoint remoteEP, AsyncCallback callback, object state)
		{
			negotiationStep = 0;
			targetEndPoint = remoteEP;
			pendingOperation = 0;
			handshakeError = null;
			if (GetUseProxy() && GetProxyType() != IMAPProxyType.None && socket.ProtocolType == ProtocolType.Tcp)
			{
				proxyResult = new ProxyAsyncResult();
				proxyResult.Start(state);
				// A caller that waits on the result's handle may pass no callback.
				userCallback = callback ?? delegate(IAsyncResult result) { };
				userState = state;
				// The socket's callback gets null state, because the caller's state is carried by
				// proxyResult.
				pendingResult = socket.BeginConnect(GetProxyEndPoint(), new AsyncCallback(OnProxyConnected), null);
				return proxyResult;
			}
			// Without a proxy, the caller's callback and state go straight to the socket, and its
			// result is returned.
			pendingResult = socket.BeginConnect(remoteEP, callback, state);
			return pendingResult;
		}

		public void EndConnect(IAsyncResult asyncResult)
		{
			// On the direct path the given result is ended; on the proxy path the argument is
			// ignored and pendingResult is used.
			if (!GetUseProxy() || GetProxyType() == IMAPProxyType.None)
			{
				socket.EndConnect(asyncResult);
				return;
			}
			if (handshakeError != null)
			{
				throw handshakeError;
			}
			if (pendingOperation == 0)
			{
				socket.EndConnect(pendingResult);
			}
			else if (pendingOperation == 1)
			{
				socket.EndSend(pendingResult);
			}
			else if (pendingOperation == 2)
			{
				socket.EndReceive(pendingResult);
			}
			pendingOperation = 0;
		}

		public void InitSocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType, string serverName)
		{
			// Replaces any existing socket field with a new Socket.
			socket = new Socket(addressFamily, socketType, protocolType);
		}

		public bool IsSecure()
		{
			return false;
		}

		public int Receive(byte[] buffer, int size, SocketFlags socketFlags)
		{
			// -1 is returned when no socket exists, which tells this apart from a 0 that marks a
			// closed connection.
			int received = -1;
			if (socket != null)
			{
				received = socket.Receive(buffer, size, socketFlags);
			}
			return received;
		}

		public int Send(byte[] buffer)
		{
			// A null buffer is sent as size 0.
			return Send(buffer, 0, buffer != null ? buffer.Length : 0, SocketFlags.None);
		}

		public int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags)
		{
			int sent = -1;
			if (socket != null)
			{
				sent = socket.Send(buffer, offset, size, socketFlags);
			}
			return sent;
		}

		public void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, int optionValue)
		{
			if (socket != null)
			{
				socket.SetSocketOption(optionLevel, optionName, optionValue);
			}
		}

		public void Shutdown(SocketShutdown how)
		{
			if (socket != null)
			{
				socket.Shutdown(how);
			}
		}

		public void StartTLS()
		{
		}

		private int BuildSocks4Request(ref byte[] request)
		{
			ASCIIEncoding encoding = new ASCIIEncoding();
			if (negotiationStep == 0)
			{
				byte[] buffer, userBytes;
				int length = GetUserId().Length + 9;
				if (GetUseRemoteHostName())
				{
					length += ProxyRemoteHost.Length + 1;
				}
				buffer = new byte[length];
				buffer[0] = 4;
				buffer[1] = 1;
				// Port high byte then low byte; for example, 993 gives 3 and 225.
				buffer[2] = (byte)(((IPEndPoint)GetTargetEndPoint()).Port / 256);
				buffer[3] = (byte)(((IPEndPoint)GetTargetEndPoint()).Port % 256);
				if (GetUseRemoteHostName())
				{
					buffer[4] = 0;
					buffer[5] = 0;
					buffer[6] = 0;
					buffer[7] = 1;
				}
				else
				{
					buffer[4] = (byte)(((IPEndPoint)GetTargetEndPoint()).Address.Address % 256L);
					buffer[5] = (byte)(((IPEndPoint)GetTargetEndPoint()).Address.Address / 256L % 256L);
					buffer[6] = (byte)(((IPEndPoint)GetTargetEndPoint()).Address.Address / 65536L % 256L);
					buffer[7] = (byte)(((IPEndPoint)GetTargetEndPoint()).Address.Address / 16777216L);
				}
				userBytes = encoding.GetBytes(GetUserId());
				userBytes.CopyTo(buffer, 8);
				// Offsets use the string length, which matches the ASCII byte count of one byte
				// per character.
				buffer[GetUserId().Length + 8] = 0;
				if (GetUseRemoteHostName() && ProxyRemoteHost.Length > 0)
				{
					Array.Copy(encoding.GetBytes(ProxyRemoteHost), 0, buffer, GetUserId().Length + 9, ProxyRemoteHost.Length);
					buffer[GetUserId().Length + 9 + ProxyRemoteHost.Length] = 0;
				}
				request = buffer;
				LogBytes(buffer, ResourceStrings.Decode("ᒭᓊᓝᓊᒉᓌᓘᓗᓗᓎᓌᓝᓒᓗᓐᒉᓝᓘᒉᓙᓛᓘᓡᓢᒉᓜᓎᓛᓟᓎᓛᒉ"));
				// The SOCKS4 reply is always read as 8 bytes.
				return 8;
			}
			return 0;
		}

		private void CheckSocks4Reply(byte[] reply)
		{
			// The reply's first byte must be 0 and its second 90, which is request granted; any
			// other value throws IMAPProxyException.
			if (reply[0] != 0)
			{
				throw new IMAPProxyException(ResourceStrings.Decode("ᒾᓗᓔᓗᓘᓠᓗᒉᒹᓛᓘᓡᓢᒉᒮᓛᓛᓘᓛ"));
			}
			if (reply[1] != 90)
			{
				throw new IMAPProxyException(ResourceStrings.Decode("ᒽᓑᓎᒉᒹᓛᓘᓡᓢᒉᓛᓎᓚᓞᓎᓜᓝᒉᓠᓊᓜᒉᓛᓎᓓᓎᓌᓝᓎᓍᒉᓘᓛᒉᓏᓊᓒᓕᓎᓍ"));
			}
		}

		private int BuildSocks5Request(ref byte[] request)
		{
			ASCIIEncoding encoding = new ASCIIEncoding();
			// The step is advanced before building, so CheckSocks5Reply, which runs before the
			// next build, sees the step of the request being answered.
			negotiationStep++;
			byte[] buffer;
			if (negotiationStep == 1)
			{
				if (GetProxyAuthentication() == IMAPProxyAuthentication.UsernamePassword)
				{
					buffer = new byte[4];
				}
				else
				{
					buffer = new byte[3];
				}
				buffer[0] = 5;
				// Method count: 3 bytes offer one method (0, no authentication), and 4 bytes offer
				// two (0 and 2).
				buffer[1] = (byte)(buffer.Length - 2);
				buffer[2] = 0;
				if (GetProxyAuthentication() == IMAPProxyAuthentication.UsernamePassword)
				{
					buffer[3] = 2;
				}
				LogBytes(buffer, ResourceStrings.Decode("ᒭᓊᓝᓊᒉᓌᓘᓗᓗᓎᓌᓝᓒᓗᓐᒉᓝᓘᒉᓙᓛᓘᓡᓢᒉᓜᓎᓛᓟᓎᓛᒉ"));
				request = buffer;
				// The method-selection reply is 2 bytes: version and chosen method.
				return 2;
			}
			if (negotiationStep == 2 && GetProxyAuthentication() == IMAPProxyAuthentication.UsernamePassword)
			{
				// RFC 1929: version 1, then the user and the password, each after its length.
				byte[] user = encoding.GetBytes(GetUserId());
				byte[] password = encoding.GetBytes(GetProxyPassword());
				buffer = new byte[3 + user.Length + password.Length];
				buffer[0] = 1;
				buffer[1] = (byte)user.Length;
				user.CopyTo(buffer, 2);
				buffer[2 + user.Length] = (byte)password.Length;
				password.CopyTo(buffer, 3 + user.Length);
				request = buffer;
				// The reply is 2 bytes: version and status.
				return 2;
			}
			if (negotiationStep == 2 || negotiationStep == 3)
			{
				// The connect request follows method selection, or the username/password step.
				if (negotiationStep == 2 || GetProxyAuthentication() == IMAPProxyAuthentication.UsernamePassword)
				{
					if (GetUseRemoteHostName())
					{
						// Host form is version, command, reserved, address type, length byte, host
						// and 2 port bytes, which is 7 plus the host length; IPv4 form is 4+4+2 =
						// 10.
						buffer = new byte[7 + ProxyRemoteHost.Length];
					}
					else
					{
						buffer = new byte[10];
					}
					buffer[0] = 5;
					buffer[1] = 1;
					buffer[2] = 0;
					if (GetUseRemoteHostName())
					{
						buffer[3] = 3;
						buffer[4] = (byte)ProxyRemoteHost.Length;
						Array.Copy(encoding.GetBytes(ProxyRemoteHost), 0, buffer, 5, ProxyRemoteHost.Length);
					}
					else
					{
						buffer[3] = 1;
						buffer[4] = (byte)(((IPEndPoint)GetTargetEndPoint()).Address.Address % 256L);
						buffer[5] = (byte)(((IPEndPoint)GetTargetEndPoint()).Address.Address / 256L % 256L);
						buffer[6] = (byte)(((IPEndPoint)GetTargetEndPoint()).Address.Address / 65536L % 256L);
						buffer[7] = (byte)(((IPEndPoint)GetTargetEndPoint()).Address.Address / 16777216L);
					}
					buffer[buffer.Length - 2] = (byte)(((IPEndPoint)GetTargetEndPoint()).Port / 256);
					buffer[buffer.Length - 1] = (byte)(((IPEndPoint)GetTargetEndPoint()).Port % 256);
					request = buffer;
					LogBytes(buffer, ResourceStrings.Decode("ᒭᓊᓝᓊᒉᓌᓘᓗᓗᓎᓌᓝᓒᓗᓐᒉᓝᓘᒉᓙᓛᓘᓡᓢᒉᓜᓎᓛᓟᓎᓛᒉ"));
					// 10 bytes is the size of a reply that carries an IPv4 address and a port.
					return 10;
				}
				request = null;
				return 0;
			}
			request = null;
			return 0;
		}

		private void CheckSocks5Reply(byte[] reply)
		{
			if (negotiationStep == 1)
			{
				// 255 means the proxy accepted none of the offered methods.
				if (reply[1] == 255)
				{
					throw new IMAPProxyException(ResourceStrings.Decode("ᒽᓑᓎᒉᓜᓎᓕᓎᓌᓝᓎᓍᒉᓊᓞᓝᓑᓎᓗᓝᓒᓌᓊᓝᓒᓘᓗᒉᓖᓎᓝᓑᓘᓍᒉᓠᓊᓜᒉᓗᓘᓝᒉᓊᓌᓌᓎᓙᓝᓎᓍ"));
				}
				if (reply[1] != 0 && reply[1] != 2)
				{
					throw new IMAPProxyException(ResourceStrings.Decode("ᒾᓗᓔᓗᓘᓠᓗᒉᒹᓛᓘᓡᓢᒉᒮᓛᓛᓘᓛ"));
				}
				// The method the proxy chose replaces the configured authentication, so the next
				// build sends credentials only when method 2 was chosen.
				SetProxyAuthentication((IMAPProxyAuthentication)reply[1]);
				return;
			}
			if (negotiationStep == 2 && GetProxyAuthentication() == IMAPProxyAuthentication.UsernamePassword)
			{
				// Status 0 means the proxy accepted the user and the password.
				if (reply[1] != 0)
				{
					throw new IMAPProxyException("The proxy server refused the user name or the password.");
				}
				return;
			}
			if (negotiationStep == 2 || negotiationStep == 3)
			{
				// The connect reply must start with version 5, and its status must be 0.
				if (reply[0] != 5)
				{
					throw new IMAPProxyException(ResourceStrings.Decode("ᒾᓗᓔᓗᓘᓠᓗᒉᒹᓛᓘᓡᓢᒉᒮᓛᓛᓘᓛ"));
				}
				if (reply[1] != 0)
				{
					throw new IMAPProxyException(ResourceStrings.Decode("ᒽᓑᓎᒉᒹᓛᓘᓡᓢᒉᓛᓎᓚᓞᓎᓜᓝᒉᓠᓊᓜᒉᓛᓎᓓᓎᓌᓝᓎᓍᒉᓘᓛᒉᓏᓊᓒᓕᓎᓍ"));
				}
			}
		}

		/// <summary>
		/// Sends the whole request in one Send call, then reads until replyLength bytes arrive or a
		/// receive returns 0 or less. After an early close, the unread bytes stay zero; for SOCKS4
		/// a second byte of 0 is then rejected as not 90.
		/// </summary>
		private byte[] SendAndReceive(byte[] request, int replyLength)
		{
			byte[] chunk = new byte[replyLength];
			int total = 0;
			int received;
			byte[] reply = new byte[replyLength];
			socket.Send(request);
			while (total < replyLength)
			{
				// Only the bytes still missing are requested; for example, with 10 expected and 4
				// received, the next read asks for 6.
				received = socket.Receive(chunk, replyLength - total, SocketFlags.None);
				if (received > 0)
				{
					Array.Copy(chunk, 0, reply, total, received);
					total += received;
				}
				else
				{
					break;
				}
			}
			return reply;
		}

		private void OnProxyConnected(IAsyncResult result)
		{
			// Each callback builds and sends the next request, and the reply callback repeats this
			// until the handshake ends or fails; any error is kept for EndConnect, closes the socket
			// and still completes proxyResult before calling the user callback.
			if (result.IsCompleted)
			{
				// Marks a send as outstanding, so EndConnect ends the right operation.
				pendingOperation = 1;
				byte[] request = null;
				if (GetProxyType() == IMAPProxyType.Socks4)
				{
					expectedLength = BuildSocks4Request(ref request);
				}
				else
				{
					expectedLength = BuildSocks5Request(ref request);
				}
				try
				{
					pendingResult = socket.BeginSend(request, 0, request.Length, SocketFlags.None, new AsyncCallback(OnRequestSent), null);
				}
				catch (Exception ex)
				{
					handshakeError = ex;
					socket.Close();
					proxyResult.Complete();
					userCallback(proxyResult);
				}
			}
		}

		private void OnRequestSent(IAsyncResult result)
		{
			if (result.IsCompleted)
			{
				pendingOperation = 2;
				try
				{
					// A fresh buffer sized to the reply of the request just sent.
					receiveBuffer = new byte[expectedLength];
					pendingResult = socket.BeginReceive(receiveBuffer, 0, expectedLength, SocketFlags.None, new AsyncCallback(OnReplyReceived), null);
				}
				catch (Exception ex)
				{
					handshakeError = ex;
					socket.Close();
					proxyResult.Complete();
					userCallback(proxyResult);
				}
			}
		}

		private void OnReplyReceived(IAsyncResult result)
		{
			if (result.IsCompleted)
			{
				pendingOperation = 1;
				try
				{
					if (GetProxyType() == IMAPProxyType.Socks4)
					{
						CheckSocks4Reply(receiveBuffer);
						proxyResult.Complete();
						userCallback(proxyResult);
					}
					else
					{
						byte[] request = null;
						// The reply is checked before the next build, because building advances
						// negotiationStep and reads the authentication that the step-1 check may
						// have changed.
						CheckSocks5Reply(receiveBuffer);
						expectedLength = BuildSocks5Request(ref request);
						// A length of 0 means the connect reply was accepted, so the handshake is
						// complete.
						if (expectedLength > 0)
						{
							pendingResult = socket.BeginSend(request, 0, request.Length, SocketFlags.None, new AsyncCallback(OnRequestSent), null);
						}
						else
						{
							proxyResult.Complete();
							userCallback(proxyResult);
						}
					}
				}
				catch (Exception ex)
				{
					handshakeError = ex;
					socket.Close();
					proxyResult.Complete();
					userCallback(proxyResult);
				}
			}
		}

		private void Log(string text)
		{
			// Null text is ignored, and nothing is written unless the IMAP4 logger exists and is
			// enabled.
			if (text == null)
			{
				return;
			}
			if (imap.Logger != null && imap.Logger.Enabled)
			{
				imap.Logger.AppendEntry(text, true);
			}
		}

		private void LogBytes(byte[] data, string prefix)
		{
			// Returns early unless there is an enabled logger and at least one byte to log.
			if (imap == null)
			{
				return;
			}
			if (imap.Logger == null || !imap.Logger.Enabled)
			{
				return;
			}
			if (data == null)
			{
				return;
			}
			if (data.Length == 0)
			{
				return;
			}
			StringBuilder builder = new StringBuilder();
			if (prefix != null)
			{
				builder.Append(prefix);
			}
			// Each byte is written in decimal followed by a separator, so bytes 5, 1 and 0 appear
			// as three numbers after the prefix.
			foreach (byte value in data)
			{
				builder.Append(value);
				builder.Append(ResourceStrings.Decode("ᒉ"));
			}
			Log(builder.ToString());
		}
	}
}
