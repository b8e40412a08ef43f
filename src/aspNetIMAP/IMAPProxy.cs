using System;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using aspNetMmieInternal;

namespace aspNetIMAP {
	/// <summary>
	/// Provides a connection through a proxy server.
	/// </summary>
	[Serializable]
	[CLSCompliant(true)]
	public class IMAPProxy {
		private IMAPProxyAuthentication proxyAuthentication = IMAPProxyAuthentication.None;
		private bool proxyEnabled = false;
		private string proxyPassword = string.Empty;
		/// <summary>
		/// 1080 is used as the port unless a constructor or Port sets another value.
		/// </summary>
		private int proxyPort = 1080;
		private IMAPProxyType proxyType = IMAPProxyType.None;
		private string proxyUsername = string.Empty;
		private bool useRemoteDns = false;
		private string proxyServer;
		/// <summary>
		/// Initializes a new instance of the <see cref="IMAPProxy"/> class.
		/// </summary>
		public IMAPProxy() {
		}
		/// <summary>
		/// Initializes a new instance of the <see cref="IMAPProxy"/> class.
		/// </summary>
		/// <param name="server">The server.</param>
		public IMAPProxy(string server) {
			proxyServer = server;
		}
		/// <summary>
		/// Initializes a new instance of the <see cref="IMAPProxy"/> class.
		/// </summary>
		/// <param name="server">The server.</param>
		/// <param name="port">The port.</param>
		public IMAPProxy(string server, int port) {
			proxyServer = server;
			proxyPort = port;
		}

		/// <summary>
		/// Gets or sets the authentication.
		/// </summary>
		/// <value>The authentication.</value>
		public IMAPProxyAuthentication Authentication {
			get {
				return proxyAuthentication;
			}			
			set {
				proxyAuthentication = value;
			}
		}
		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="IMAPProxy"/> is enabled.
		/// </summary>
		/// <value><c>true</c> if enabled; otherwise, <c>false</c>.</value>
		public bool Enabled {
			get {
				return proxyEnabled;
			}
			set {
				proxyEnabled = value;
			}
		}
		/// <summary>
		/// Gets or sets the password.
		/// </summary>
		/// <value>The password.</value>
		public string Password {
			get {
				if (proxyPassword == null) {
					return string.Empty;
				}
				return proxyPassword;
			}			
			set {
				// Any non-null value, including an empty string, switches Authentication to
				// UsernamePassword.
				if (value != null) {
					// ensure that the authentication is set (backwards compatible)
					proxyAuthentication = IMAPProxyAuthentication.UsernamePassword;
				}
				// Null is stored as an empty string, so the getter never returns null.
				if (value == null) {
					// backwards compatible ... set to string.empty
					proxyPassword = string.Empty;
				} else {
					proxyPassword = value;
				}
			}
		}
		/// <summary>
		/// Gets or sets the port.
		/// </summary>
		/// <value>The port.</value>
		public int Port {
			get {
				return proxyPort;
			}
			set {
				proxyPort = value;
			}
		}

		/// <summary>
		/// Gets or sets the server.
		/// </summary>
		/// <value>The server.</value>
		public string Server {
			get {
				return proxyServer;
			}
			set {
				proxyServer = value;
			}
		}
		/// <summary>
		/// Gets or sets the type.
		/// </summary>
		/// <value>The type.</value>
		public IMAPProxyType Type {
			get {
				return proxyType;
			}
			// Setting Type also sets Enabled, so assign Type before Enabled when both must be set;
			// setting Type after Enabled overwrites it.
			set {
				// if type is none, set enabled to false
				if (value == IMAPProxyType.None) {
					proxyEnabled = false;
				} else {
					proxyEnabled = true;
				}

				proxyType = value;
			}
		}

		/// <summary>
		/// Gets or sets the username.
		/// </summary>
		/// <value>The username.</value>
		public string Username {
			get {
				if (proxyUsername == null) {
					return string.Empty;
				}
				return proxyUsername;
			}			
			set {
				// Any non-null value, including an empty string, switches Authentication to
				// UsernamePassword.
				if (value != null) {
					// this helps with backwards compatibility.  Might be a case where the authentication 
					// flag is not explicitly set to use username/password
					proxyAuthentication = IMAPProxyAuthentication.UsernamePassword;
				}

				if (value == null) {
					// backwards compatible ... set to string.empty
					proxyUsername = string.Empty;
				} else {
					proxyUsername = value;
				}

			}

		}

		/// <summary>
		/// Gets or sets a value indicating whether [use remote DNS].
		/// </summary>
		/// <value><c>true</c> if [use remote DNS]; otherwise, <c>false</c>.</value>
		public bool UseRemoteDns {
			get {
				return useRemoteDns;
			}
			set {
				useRemoteDns = value;
			}
		}
		
		/// <summary>
		/// Text that matches the dotted IPv4 pattern is parsed directly; any other text goes
		/// through DNS, and the first address returned is used.
		/// </summary>
		private IPAddress GetHostAddress(string hostname) {
			IPAddress ipAddress = null;
			if(IsIP(hostname) == false) {
				try {
					ipAddress = System.Net.Dns.Resolve(hostname).AddressList[0];
				} catch(Exception e) {
					// Any lookup failure is rethrown as IMAPConnectionException, with the host
					// name and the original exception text in the message.
					string msg = "Could not resolve " + hostname + ".  Please check that the host name is correct and your internet connection is active." + Environment.NewLine;
					throw new IMAPConnectionException( msg + "Caught the following exception: " + e.ToString() + ".");
				}
			} else
				ipAddress = IPAddress.Parse(hostname);

			return ipAddress;
		}
		private bool IsIP(string address) {
			// IP address pattern
			string ipAddressPattern = @"\b(?:(?:25[0-5]|2[0-4][0-9]|[01]?[0-9]?[0-9])\.){3}(?:25[0-5]|2[0-4][0-9]|[01]?[0-9]?[0-9])\b";
			// The pattern uses \b and is not anchored, so text merely containing a dotted quad
			// counts as an IP; IPAddress.Parse then gets the whole string.
			return Regex.IsMatch(address, ipAddressPattern);
		}
		private IPEndPoint GetProxyEndPoint() {
			// Type None means no proxy, so a null end point is returned before Server or Port are
			// checked; a client with no proxy needs neither set.
			if (Type == IMAPProxyType.None) {
				return null;
			}

			if (proxyServer == null || proxyServer.Length == 0) {
				throw new ArgumentNullException("Server", Messages.PropertyCanNotBeNullOrEmpty + " [Server]");
			}
			// Only values below 1 are rejected here; the upper bound is left to the IPEndPoint
			// constructor.
			if (proxyPort < 1) {
				throw new ArgumentOutOfRangeException("Port", Messages.ValueMustBeGreaterThanZero + " [Port]");
			}

			// get the proxy point
			IPAddress ipAddress = GetHostAddress(proxyServer);
			// create the end point

			return new IPEndPoint(ipAddress, proxyPort);

		}

		internal ProxySocket CreateConnection(IMAP4 imap) {
			// The socket is always IPv4 TCP, whatever address family the proxy resolves to.
			ProxySocket proxySocket = new ProxySocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			proxySocket.SetProxyAuthentication(this.Authentication);
			proxySocket.SetUseProxy(this.Enabled);
			proxySocket.SetProxyPassword(this.Password);
			// GetProxyEndPoint runs here, so missing settings and name lookup failures surface
			// when the connection is created, not when the properties are set.
			proxySocket.SetProxyEndPoint(this.GetProxyEndPoint());
			proxySocket.SetProxyType(this.Type);
			proxySocket.SetUseRemoteHostName(this.UseRemoteDns);
			proxySocket.SetUserId(this.Username);
			// assign the IMAP Client
			proxySocket.IMAP4 = imap;
			
			return proxySocket;
		}
	}
}
