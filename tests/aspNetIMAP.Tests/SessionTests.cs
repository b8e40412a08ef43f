using System;
using System.ComponentModel;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using aspNetMmieInternal;
using Xunit;

namespace aspNetIMAP.Tests
{
	/// <summary>
	/// Connections (plain, SOCKS4, SOCKS5, TLS) and the commands that open a session. The peers
	/// are found through IMAP_TEST_SOCKS and IMAP_TEST_TLS (host:port) and IMAP_TEST_SOCKS_AUTH
	/// (host:port:user:password), which tests/run sets.
	/// </summary>
	public class SessionTests
	{
		private static string[] Peer(string variable)
		{
			string value = Environment.GetEnvironmentVariable(variable);
			Assert.False(string.IsNullOrEmpty(value), variable + " is not set: run the tests with tests/run");
			return value.Split(':');
		}

		private static string Ok(string tag, string command)
		{
			return "* CAPABILITY IMAP4rev1\r\n" + tag + " OK done\r\n";
		}

		/// <summary>
		/// Connects through the proxy from 127.0.0.3, so that the server sees the proxy's address
		/// only when the connection went through the proxy. SOCKS5 with remote DNS sends the host
		/// name; danted has no SOCKS4a.
		/// </summary>
		[Theory]
		[InlineData(IMAPProxyType.Socks4, "127.0.0.1", false)]
		[InlineData(IMAPProxyType.Socks5, "127.0.0.1", false)]
		[InlineData(IMAPProxyType.Socks5, "localhost", true)]
		public void ConnectsThroughSocksProxy(IMAPProxyType type, string host, bool remoteDns)
		{
			string[] socks = Peer("IMAP_TEST_SOCKS");
			using(FakeServer server = new FakeServer(Ok))
			{
				IMAP4 imap = TestLicense.NewClient();
				imap.LocalEndPoint = new IPEndPoint(IPAddress.Parse("127.0.0.3"), 0);
				imap.Proxy = new IMAPProxy(socks[0], int.Parse(socks[1]));
				imap.Proxy.Type = type;
				imap.Proxy.UseRemoteDns = remoteDns;
				// The greeting is read; the CAPABILITY reply is then taken for an error, since the
				// status check rests on hidden strings.
				Assert.Throws<IMAPProtocolException>(() => imap.Connect(host, server.Port));
				Assert.True(imap.IsConnected);
				Assert.EndsWith("CAPABILITY", server.Lines(1)[0]);
				Assert.Equal(IPAddress.Loopback, server.ClientEndPoint.Address);
			}
		}

		/// <summary>
		/// SOCKS5 through a danted that asks for a user name and a password: a wrong password is
		/// refused by the proxy, the right one reaches the server.
		/// </summary>
		[Fact]
		public void ConnectsThroughSocks5WithUsernameAndPassword()
		{
			string[] socks = Peer("IMAP_TEST_SOCKS_AUTH");
			using(FakeServer server = new FakeServer(Ok))
			{
				IMAP4 imap = TestLicense.NewClient();
				imap.LocalEndPoint = new IPEndPoint(IPAddress.Parse("127.0.0.3"), 0);
				imap.Proxy = new IMAPProxy(socks[0], int.Parse(socks[1]));
				imap.Proxy.Type = IMAPProxyType.Socks5;
				imap.Proxy.Username = socks[2];
				imap.Proxy.Password = "wrong";
				IMAPException refused = Assert.Throws<IMAPException>(() => imap.Connect("127.0.0.1", server.Port));
				Assert.IsType<IMAPProxyException>(refused.InnerException);
				imap.Proxy.Password = socks[3];
				Assert.Throws<IMAPProtocolException>(() => imap.Connect("127.0.0.1", server.Port));
				Assert.True(imap.IsConnected);
				Assert.EndsWith("CAPABILITY", server.Lines(1)[0]);
				Assert.Equal(IPAddress.Loopback, server.ClientEndPoint.Address);
			}
		}

		/// <summary>
		/// The asynchronous connect through SOCKS5: a callback gets the result that BeginConnect
		/// gave, with the caller's state; without one the caller waits on the result's handle.
		/// </summary>
		[Fact]
		public void ProxySocketConnectsAsynchronously()
		{
			string[] socks = Peer("IMAP_TEST_SOCKS");
			IMAPProxy proxy = new IMAPProxy(socks[0], int.Parse(socks[1]));
			proxy.Type = IMAPProxyType.Socks5;
			IMAP4 imap = TestLicense.NewClient();
			object state = new object();
			string Greeting(ProxySocket socket, IAsyncResult started)
			{
				socket.EndConnect(started);
				byte[] buffer = new byte[100];
				int read = socket.Receive(buffer, buffer.Length, SocketFlags.None);
				socket.Close();
				return Encoding.ASCII.GetString(buffer, 0, read);
			}
			using(FakeServer server = new FakeServer(Ok))
			{
				ProxySocket socket = proxy.CreateConnection(imap);
				IAsyncResult called = null;
				ManualResetEvent done = new ManualResetEvent(false);
				IAsyncResult started = socket.BeginConnect(new IPEndPoint(IPAddress.Loopback, server.Port), delegate(IAsyncResult r) { called = r; done.Set(); }, state);
				Assert.True(done.WaitOne(10000));
				Assert.Same(started, called);
				Assert.Same(state, started.AsyncState);
				Assert.StartsWith("* OK", Greeting(socket, started));
			}
			using(FakeServer server = new FakeServer(Ok))
			{
				ProxySocket socket = proxy.CreateConnection(imap);
				IAsyncResult started = socket.BeginConnect(new IPEndPoint(IPAddress.Loopback, server.Port), null, state);
				Assert.True(started.AsyncWaitHandle.WaitOne(10000));
				Assert.StartsWith("* OK", Greeting(socket, started));
			}
		}

		[Fact]
		public void ProxyRefusesMissingServerAndPortBelowOne()
		{
			IMAP4 imap = TestLicense.NewClient();
			imap.Proxy = new IMAPProxy();
			imap.Proxy.Type = IMAPProxyType.Socks5;
			ArgumentNullException missing = Assert.Throws<ArgumentNullException>(() => imap.Connect("127.0.0.1", 143));
			Assert.Contains(Messages.PropertyCanNotBeNullOrEmpty, missing.Message);
			imap.Proxy.Server = "127.0.0.1";
			imap.Proxy.Port = 0;
			ArgumentOutOfRangeException port = Assert.Throws<ArgumentOutOfRangeException>(() => imap.Connect("127.0.0.1", 143));
			Assert.Contains(Messages.ValueMustBeGreaterThanZero, port.Message);
		}

		[Fact]
		public void SslSocketHandshakesAndRoundTrips()
		{
			string[] tls = Peer("IMAP_TEST_TLS");
			string subject = null;
			SslImapSocket socket = new SslImapSocket(new RemoteCertificateValidationCallback(delegate(object s, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors errors)
			{
				subject = certificate.Subject;
				return true;
			}), null);
			socket.InitSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp, "localhost");
			socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 10000);
			socket.Connect(tls[0], int.Parse(tls[1]));
			socket.StartTLS();
			socket.Send(Encoding.ASCII.GetBytes("imap\n"));
			byte[] buffer = new byte[100];
			int read = socket.Receive(buffer, buffer.Length, SocketFlags.None);
			socket.Close();
			Assert.Equal("pami", Encoding.ASCII.GetString(buffer, 0, read).Trim());
			Assert.Contains("CN=localhost", subject);
		}

		[Fact]
		public void SslConnectFailsWhenCallbackRefusesCertificate()
		{
			string[] tls = Peer("IMAP_TEST_TLS");
			bool asked = false;
			IMAP4 imap = TestLicense.NewClient();
			imap.LoadSslSocket(new RemoteCertificateValidationCallback(delegate(object s, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors errors)
			{
				asked = true;
				return false;
			}));
			Assert.Throws<IMAPException>(() => imap.Connect(tls[0], int.Parse(tls[1])));
			Assert.True(asked);
			Assert.False(imap.IsConnected);
			// s_server serves one connection at a time.
			imap.Dispose();
		}

		[Fact]
		public void LoginSendsCredentialsAndMasksThemInLog()
		{
			// An empty reply, which is all a server that stops sending gives, counts as success.
			using(FakeServer server = new FakeServer(delegate(string tag, string command) { return null; }))
			{
				IMAP4 imap = TestLicense.NewClient();
				imap.Logger.InMemory = true;
				Assert.True(imap.Connect("127.0.0.1", server.Port));
				// Sent as quoted strings: a space and a quote stay part of the password.
				Assert.True(imap.Login("someone", "s3 \"cret"));
				string[] lines = server.Lines(2);
				Assert.EndsWith(" LOGIN \"someone\" \"s3 \\\"cret\"", lines[1]);
				string log = imap.Logger.ToString();
				Assert.Contains(" LOGIN ********** **********", log);
				Assert.DoesNotContain("cret", log);
				Assert.DoesNotContain("someone", log);
			}
		}

		[Fact]
		public void ExecuteCommandSendsRawTextAndReturnsReply()
		{
			using(FakeServer server = new FakeServer(Ok))
			{
				IMAP4 imap = TestLicense.NewClient();
				Assert.Throws<IMAPProtocolException>(() => imap.Connect("127.0.0.1", server.Port));
				Assert.Equal("* CAPABILITY IMAP4rev1\r\nX1 OK done\r\n", imap.ExecuteCommand("X1", "X1 NOOP"));
				Assert.Equal("X1 NOOP", server.Lines(2)[1]);
			}
		}

		[Fact]
		public void AuthenticateLoginStepsKeepCredentialsOutOfLog()
		{
			Command start = new Command((int)CommandCode.AuthLogin, MessageSetSelector.Empty(), "A1");
			Assert.Equal("A1 AUTHENTICATE LOGIN\r\n", start.GetRequestText());
			Assert.True(start.ExpectsContinuation());
			// The steps as IMAP4.Login takes them.
			Command step = new Command((int)CommandCode.CUSTOM);
			step.SetArgument("dXNlcg==");
			step.SetRequestText("dXNlcg==\r\n");
			step.SetLogText(step.GetLogText().Replace("dXNlcg==", "**********"));
			Assert.DoesNotContain("dXNlcg==", step.GetLogText());
			step.SetArgument("c2VjcmV0");
			step.SetLogText(step.GetLogText().Replace("c2VjcmV0", "**********"));
			step.SetRequestText("c2VjcmV0\r\n");
			Assert.Equal("c2VjcmV0\r\n", step.GetRequestText());
			Assert.DoesNotContain("c2VjcmV0", step.GetLogText());
		}

		[Fact]
		public void CancelEndsBlockedCommandWithCancellation()
		{
			// The server greets, then stays silent: the CAPABILITY that Reconnect sends blocks
			// until another thread cancels. The race is tried a few times.
			for(int i = 0; i < 5; i++)
			{
				using(FakeServer server = new FakeServer(delegate(string tag, string command) { return string.Empty; }))
				{
					IMAP4 imap = TestLicense.NewClient();
					imap.Server = "127.0.0.1";
					imap.Port = server.Port;
					new Thread(delegate() { server.Lines(1); imap.Cancel(); }).Start();
					Assert.Throws<IMAPConnectionCancelledException>(() => imap.Reconnect());
				}
			}
		}

		[Fact]
		public void ServerResponseEventRunsThroughSynchronizingObject()
		{
			using(FakeServer server = new FakeServer(Ok))
			{
				IMAP4 imap = TestLicense.NewClient();
				Invoker invoker = new Invoker();
				imap.SynchronizingObject = invoker;
				object sender = null;
				StringBuilder received = new StringBuilder();
				imap.ServerResponse += delegate(object s, ServerResponseEventArgs e)
				{
					sender = s;
					received.Append(e.Command).Append(Encoding.UTF8.GetString(e.Data, 0, e.DataCount));
				};
				Assert.Throws<IMAPProtocolException>(() => imap.Connect("127.0.0.1", server.Port));
				Assert.Same(imap, sender);
				Assert.Contains("CAPABILITY\r\n* CAPABILITY IMAP4rev1", received.ToString());
				Assert.True(invoker.Calls > 0);
			}
		}

		/// <summary>
		/// Runs what it is given at once, on the calling thread.
		/// </summary>
		private class Invoker : ISynchronizeInvoke
		{
			internal int Calls;

			public bool InvokeRequired
			{
				get { return true; }
			}

			public IAsyncResult BeginInvoke(Delegate method, object[] args)
			{
				Calls++;
				method.DynamicInvoke(args);
				return null;
			}

			public object EndInvoke(IAsyncResult result)
			{
				return null;
			}

			public object Invoke(Delegate method, object[] args)
			{
				return method.DynamicInvoke(args);
			}
		}
	}
}
