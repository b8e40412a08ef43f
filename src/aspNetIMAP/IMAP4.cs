using System;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Serialization;
using aspNetMime;
using aspNetMmieInternal;

namespace aspNetIMAP
{
	/// <summary>
	/// One instance owns at most one socket. Every command blocks until its tagged reply is read,
	/// and construction fails without a license.
	/// </summary>
	[CLSCompliant(true)]
	[Serializable]
	public class IMAP4 : IDisposable
	{
		// ** INTERNAL
		#region INTERNAL

		internal static int tagLength=8;

		/// <summary>
		///	Sends a command to the server.
		/// </summary> 
		/// <param name="tag">The tag for this command.</param> 
		/// <param name="command">The <see cref="Command"/> for this request.</param>
		internal ImapResponse SendCommand(string tag,Command command)
		{
			if(mSocket==null || (mSocket.Socket != null && !mSocket.Socket.Connected))
			{
				throw new IMAPException("A connection with the server is needed to execute commands. Maybe you didn't call the Connect() method or once your first command was not successful the connection was automatically canceled."); 
			}
			string request = command.GetRequestText();
			// The logged text comes from GetLogText, which Login overwrites with masked
			// credentials. The log can therefore differ from the bytes actually sent.
			this.LogText(command.GetLogText(),true);
			// The tag is encoded with the same encoding as the request, so its bytes can be
			// matched against the received bytes.
			byte[] data=m_ResponseEncoding.GetBytes(request);
			mSocket.Send(data);
			byte[] tagBytes=m_ResponseEncoding.GetBytes(tag);
			// First time we try to find our answered tag in the received buffer.
			byte[] buffer=new byte[m_Socketbuffersize];
			int lread=0;
			try{lread=mSocket.Receive(buffer,buffer.Length,SocketFlags.None);}
			catch(Exception er)
			{
				this.LogText(er.ToString(),true);
				if(mConnectionCanceled){throw new IMAPConnectionCancelledException("The connection between the server and the client was canceled.");}
				else{throw new IMAPException("The following exception occurred while trying to receive a server response: ("+er.Message+").",er);}
			}
			
			SegmentReader bufferStore=new SegmentReader();
			try
			{
				bool found=false;
				// Only the first byte of the first chunk is tested, so a reply that starts with
				// the plus byte is accepted without looking for the tag.
				if(buffer[0]==ProtocolConstants.PlusByte){found=true;}
				do
				{
					bufferStore.AddSegment(new ByteSegment(buffer,lread));
					bool logBytes=this.ShouldLogBytes();
					if(logBytes){this.LogBytes(buffer,0,lread,false);}
					if(lread!=0)
					{
						if(mResponseCallback!=null)
						{
							ServerResponseEventArgs e=new ServerResponseEventArgs(request,buffer,lread);
							OnServerResponse(e);
						}
						string note=null;
						// Once the tag bytes appear anywhere in the accumulated reply, the command
						// counts as answered. The note is logged only if more bytes still have to
						// be read to finish the line.
						if(!found && bufferStore.MatchesLiteral(tagBytes))
						{
							found=true;
							note="The server is trying to read more commands from this client. That can't be since the check for more content inside the server response already found the command";
						}
						// The continuation prefix ends the wait only for commands that expect a
						// continuation, such as the steps of the LOGIN authentication exchange.
						if(!found && command.ExpectsContinuation())
						{
							if(bufferStore.MatchesLiteral(ProtocolConstants.ContinuationPrefix))
							{
								found=true;
							}
						}

						if(found)
						{
							// A reply counts as complete only when the latest chunk ends with a
							// line feed. Otherwise exactly one more read is taken, and the loop
							// ends after it whether or not that chunk ends the line.
							if(buffer[lread-1]==ProtocolConstants.LineFeed){break;}
							else
							{
								if(note!=null){this.LogText(note,true);}
								lread=mSocket.Receive(buffer,buffer.Length,SocketFlags.None);
								bufferStore.AddSegment(new ByteSegment(buffer,lread));
								bool logMoreBytes=this.ShouldLogBytes();
								if(logMoreBytes){this.LogBytes(buffer,0,lread,false);}
								if(mResponseCallback==null){break;}
								ServerResponseEventArgs er=new ServerResponseEventArgs(request,buffer,lread);
								OnServerResponse(er);
								break;
							}
						}
						else
						{
							// A completely filled buffer while the tag is still missing doubles
							// the buffer for the next read, so a 4096-byte buffer becomes 8192
							// bytes.
							if(lread==buffer.Length)
							{
								buffer=new byte[lread*2];
							}
						}
					}
					// Apart from the break paths above, the loop ends only when a read returns
					// zero bytes.
					lread=mSocket.Receive(buffer,buffer.Length, SocketFlags.None);
				}while(lread>0);
			}
			catch(Exception er)
			{
				// Cancel() closes the socket, which makes a blocked read fail. The flag turns that
				// failure into a cancellation exception instead of a read error.
				if(mConnectionCanceled){throw new IMAPConnectionCancelledException("The connection between the server and the client was canceled.");}
				string message="The following exception occurred while reading from the IMAP server: "+er.Message;
				this.LogText(message,true);
				throw new IMAPException(message,er);
			}

			byte[] responseData=new byte[bufferStore.TotalLength()];
			bufferStore.CopyTo(ref responseData);
			// With caching off, LastResponse keeps the last cached reply. Until a reply is cached,
			// that is the empty response created in the constructor.
			if(mLastResponseCaching)
			{
				mLastResponse=new ImapResponse(responseData,command,this.RequestEncoding,tag);
				return mLastResponse;
			}
			else
			{
				return new ImapResponse(responseData,command,this.RequestEncoding,tag);
			}
		}

		/// <summary>
		/// Executes a command like the <see cref="ExecuteCommand"/> method but allows multiple parameters to be used.
		/// </summary>
		internal ImapResponse SendTaggedCommand(CommandCode sCommand, params string[] sParameters)
		{
			// sParameters[0] must be the tag. It is both the tag matched in the reply and the
			// first command argument, and an empty array throws IndexOutOfRangeException.
			string sTag = sParameters[0].ToString();
			Command sc = new Command((int)CommandCode.Create,MessageSetSelector.Empty(),sParameters);
			ImapResponse r = SendCommand(sTag,sc);
			ImapHelper.ThrowOnCompletion(sTag,r,"Command encountered error:");
			return r;
		}
		#endregion

		// ** PRIVATE
		#region PRIVATE

		/// <summary>
		/// Checks the license, creates the socket and reads the greeting of the IMAP server.
		/// </summary>
		/// <param name="server">Hostname of the remote IMAP server.</param>
		/// <param name="port">The IMAP port.</param>
		private void OpenConnection(string server,int port)
		{
			if(mSocket!=null)
			{
				this.CloseSocket();
			}
			if(license==null)
			{
				throw new Exception("Invalid license, no license was found.");
			}
			if(license.GetFolder()==null || license.GetFolder().Trim().Length==0)
			{
				throw new Exception("Invalid license, no product version was found.");
			}
			// The license folder must hold an integer major version. An assembly with a higher
			// major version is rejected: license 3 with assembly 4.x fails, while 3.x passes.
			int licensedVersion=-1;
			try
			{
				licensedVersion=int.Parse(license.GetFolder());
			}
			catch(Exception er)
			{
				throw new Exception(er.ToString());
			}
			int assemblyVersion=Assembly.GetExecutingAssembly().GetName().Version.Major;
			if(assemblyVersion>licensedVersion)
			{
				throw new Exception("The license is not valid for version "+assemblyVersion+".x. Please obtain an updated license.");
			}
			// The date check applies only to licenses whose body matches this marker. The subject
			// must be yyyy-MM-dd, and the license stays valid through the whole expiration day in
			// local time.
			if(license.GetBody().Trim().ToLower()==ProxyMessages.ProxyText04)
			{
				string download="Download a new license from "+ProxyMessages.ProxyText01+".";
				if(license.GetSubject()==null)
				{
					throw new IMAPException("Unable to determine the expiration date. "+download);
				}
				DateTime expiration=DateTime.MinValue;
				try
				{
					expiration=DateTime.ParseExact(license.GetSubject(),"yyyy-MM-dd",CultureInfo.InvariantCulture);
				}
				catch(Exception er)
				{
					throw new Exception("Unable to validate the license date. "+download,er);
				}
				if(DateTime.Now>expiration.AddDays(1))
				{
					throw new Exception("This license has expired. Please obtain a license at "+ProxyMessages.ProxyText01+" to continue using the component.");
				}
			}
			// The proxy is used only on non-SSL connections. A default IMAPProxy is created once
			// and kept on the instance.
			if(mUseSsl)
			{
				if(mSslSocket==null)
				{
					throw new ArgumentNullException("SslSocket","The SslSocket is null. To use SSL, the SslSocket must be loaded with the LoadSslSocket() method.");
				}
				mSocket=new SslImapSocket(mSslSocket,this);
				mSocket.InitSocket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp,server);
			}
			else
			{
				if(mProxy==null)
				{
					mProxy=new IMAPProxy();
				}
				mSocket=mProxy.CreateConnection(this);
				mSocket.ProxyRemoteHost=server;
			}
			try
			{
				this.LogText("Attempting connection to "+server+" at port "+port.ToString(),true);
				// Timeouts are in milliseconds and are set before bind and connect, so they also
				// cover the greeting read. The default 20000 means 20 seconds.
				mSocket.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.ReceiveTimeout,mTimeOut);
				mSocket.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.SendTimeout,mTimeOut);
				if(mLocalEndPoint!=null)
				{
					this.LogText("Binding to LocalEndPoint: "+mLocalEndPoint.ToString(),true);
					// Binding has to happen before Connect, because the local end point cannot be
					// chosen after the socket is connected.
					mSocket.Bind(mLocalEndPoint);
				}
				else
				{
					this.LogText("No LocalEndPoint set.",true);
				}
				mSocket.Connect(server,port);
				// StartTLS is called for every socket type, plain or SSL.
				mSocket.StartTLS();
			}
			catch(Exception er)
			{
				throw new IMAPException("Unable to connect to server "+server+" at port "+port.ToString()+". Verify that the server exists and accepts IMAP connections. Additional information: "+er.Message,er);
			}
			byte[] buffer=new byte[m_Socketbuffersize];
			int read=0;
			StringBuilder greeting=new StringBuilder();
			try
			{
				read=mSocket.Receive(buffer,buffer.Length,SocketFlags.None);
				do
				{
					string text=m_RequestEncoding.GetString(buffer,0,read);
					this.LogText(text,true);
					greeting.Append(text);
					string all=greeting.ToString();
					// The greeting counts as complete once the accumulated text contains both
					// markers. If the server closes before that, the loop ends without an
					// exception.
					if(all.IndexOf(ProtocolConstants.LineEnd)>-1 && all.IndexOf("OK")>-1)
					{
						break;
					}
					read=mSocket.Receive(buffer,buffer.Length,SocketFlags.None);
				}while(read>0);
			}
			catch(Exception er)
			{
				if(mConnectionCanceled){throw new IMAPConnectionCancelledException("The connection between the server and the client was canceled.");}
				throw new IMAPException("The following exception occurred while waiting for the welcome response of the IMAP server "+server+". "+er.Message,er);
			}
			this.LogText("Connected to "+server,true);
			// The connected flag is set only after a greeting, so any failure above leaves
			// IsConnected false. Clearing the cancel flag lets a cancelled instance connect again.
			mConnectionCanceled=false;
			mIsConnected=true;
		}

		/// <summary>
		/// Sends the LOGOUT command to the server.
		/// </summary>
		private bool Logout()
		{
			string sTag=ImapHelper.NextRandomDigits();
			ImapResponse r = SendCommand(sTag,new Command((int)CommandCode.LOGOUT,MessageSetSelector.Empty(),sTag));
			// Throughout this class, HasFinalStatus returning true is treated as failure. Here
			// that returns false and leaves IsAuthenticated unchanged.
			if(ImapHelper.HasFinalStatus(sTag,r))
			{
				return false;
			}
			else
			{
				mIsAuthenticated=false;
				return true;
			}
		}

		/// <summary>
		/// Closes the actual socket with the server and disposes the Socket object.
		/// </summary>
		private void CloseSocket()
		{
			if(mSocket!=null)
			{
				try
				{
					// The flags are reset before Shutdown, so the object reports disconnected even
					// if Shutdown throws. In that case mSocket is not cleared, and the next
					// Connect closes it again.
					this.mIsConnected=false;
					this.mIsAuthenticated=false;
					// Closing also switches SSL off, so reconnecting over SSL needs LoadSslSocket
					// again before Connect. Otherwise OpenConnection takes the proxy path.
					this.mUseSsl=false;
					mSocket.Shutdown(SocketShutdown.Both);
					mSocket.Close();
					mSocket=null;
				}
				catch{}
			}
		}

		/// <summary>
		/// Determines if we should log the bytes read from or written to the IMAP server.
		/// </summary>
		private bool ShouldLogBytes()
		{
			if(mLogger==null){return false;}
			return mLogger.IsLoggingActive();
		}

		/// <summary>
		/// Logs the bytes read from or written to the IMAP server.
		/// </summary>
		/// <param name="buffer"></param>
		/// <param name="offset"></param>
		/// <param name="read"></param>
		/// <param name="timestamp">true to prefix the entry with a timestamp</param>
		private void LogBytes(byte[] buffer,int offset,int read,bool timestamp)
		{
			if(mLogger==null){return;}
			mLogger.WriteBytes(buffer,offset,read,timestamp);
		}
		#endregion

		// ** INTERNALLY SHARED
		#region INTERNALLY SHARED

		/// <summary>
		/// Attempts to write a message to the logger, if any logger exists
		/// </summary>
		/// <param name="message">The message to write</param>
		/// <param name="timestamp">true to prefix the entry with a timestamp</param>
		internal void LogText(string message, bool timestamp)
		{
			if(mLogger==null) return;
			mLogger.AppendEntry(message, timestamp);
		}
		#endregion

		#region LISCENSE
		private static aspNetMmieInternal.ImapMessage license;
		private static bool TranslateLiscence=true;

		private static void CheckLicense()
		{
			// The file load runs first, then the embedded resource. Errors from the file load are
			// collected only so they can be reported if both fail.
			string em="";

			if(license==null)
			{
				try
				{
					license=aspNetMmieInternal.LicenseManager.LoadFile(null);
				}
				catch(Exception sErr)
				{
					em+=sErr.ToString();
				}
			}
			if(license==null)
			{
				LoadLicenseResource();
			}
			if(license==null)
			{
				throw new Exception("Problem with the liscence file, cannot continue. \r\n"+em);
			}
			//Set the Productname for MimeMessage If Not Streamed In.
			if(TranslateLiscence)
			{
				if(license.Recipient!=null && license.Recipient.Length>0)
				{
					aspNetMime.MimeMessage.LoadLicenseString(license.Recipient);
				}
				else if(license.Sender!=null && license.Sender.Length>0)
				{
					aspNetMime.MimeMessage.LoadLicenseFile(license.Sender);
				}
				TranslateLiscence=false;
			}
			// Validate and Register run on every constructor call and every ExpirationDate call.
			aspNetMmieInternal.LicenseManager.Validate(license);
			aspNetMmieInternal.LicenseManager.Register(license);
		}
		#endregion

		// ** PUBLIC
		#region PUBLIC

		/// <summary>
		/// Gets or sets the <see cref="AuthenticationType"/> that should be used to login to the IMAP server.
		/// </summary>
		public AuthenticationType AuthenticationType
		{
			set
			{
				mAuthenticationType=value;
			}
			get
			{
				return mAuthenticationType;
			}
		}
		/// <summary>
		/// Gets or sets the <see cref="aspNetMime.BlackListChecker"/> associated with the <see cref="IMAP4"/> object.
		/// </summary>
		[System.Xml.Serialization.XmlIgnore()]
		public aspNetMime.BlackListChecker BlackListChecker
		{
			set
			{
				mBlackListChecker=value;
			}
			get
			{
				return mBlackListChecker;
			}
		}
		/// <summary>
		/// Gets the capabilities of the IMAP server. Will be null if the CheckCapabilities() method has not been used before.
		/// </summary>
		public string Capabilities
		{
			get 
			{
				return mCapabilities;
			}
		}
		/// <summary>
		/// Gets or sets the event handler that is raised for each server response.
		/// </summary>
		public event ServerResponseEventHandler ServerResponse
		{
			add
			{
				this.mResponseCallback=this.mResponseCallback+value;
			}
			remove
			{
				this.mResponseCallback=this.mResponseCallback-value;
			}
		}

		/// <summary>
		/// Gets or sets whether the object always caches the last server response. Defaults to true.
		/// </summary>
		public bool CacheLastResponse
		{
			get
			{
				return mLastResponseCaching;
			}
			set
			{
				mLastResponseCaching=value;
			}
		}

		/// <summary>
		/// Gets or sets the <see cref="System.Text.Encoding"/> object to manage the mail folder names. Not the names of the mailboxes, but the folder names in such!
		/// </summary>
		[System.Xml.Serialization.XmlIgnore()]
		public System.Text.Encoding FolderNameEncoding
		{
			get
			{
				return m_FolderNameEncoding;
			}
			set
			{
				if(m_FolderNameEncoding==null)
				{
					m_FolderNameEncoding=ImapHelper.GetUtf16BigEndian();
				}
				m_FolderNameEncoding=value;
			}
		}

		public bool IMAP4rev1
		{
			get 
			{
				return mIMAP4rev1;
			}
			set
			{
				mIMAP4rev1=value;
			}
		}

		public bool IsAuthenticated
		{
			get 
			{
				return mIsAuthenticated;
			}
		}

		public bool IsConnected
		{
			get
			{
				return mIsConnected;
			}
		}

		/// <summary>
		/// Gets the last server response.
		/// </summary>
		public string LastResponse
		{
			get
			{
				if(mLastResponse==null)
				{
					return string.Empty;
				}
				return mLastResponse.ToString();
			}
		}

		/// <summary>
		/// Gets or sets the IPEndPoint associated with the socket. This can be used for Ip adresses or ports etc.
		/// </summary>
		[System.Xml.Serialization.XmlIgnore()]
		public IPEndPoint LocalEndPoint
		{
			set
			{
				mLocalEndPoint=value;
			}
			get
			{
				return mLocalEndPoint;
			}
		}

		/// <summary>
		/// Gets or sets the <see cref="IMAPLog"/> object to log the IMAP communication with the server.
		/// </summary>
		public IMAPLog Logger
		{
			get 
			{
				return mLogger;
			}
			set
			{
				mLogger=value;
			}
		}

		/// <summary>
		/// Gets or sets wheter to log usernames and passwords used within the LOGIN command. Defaults to false.
		/// </summary>
		public bool LogUsernamePassword
		{
			get
			{
				return mLogCredentialInformation;
			}
			set
			{
				mLogCredentialInformation=value;
			}
		}

		public string Password
		{
			get 
			{
				return mPassword;
			}
			set
			{
				mPassword=value;
			}
		}

		public int Port 
		{
			set
			{
				mPort=value;
			}
			get
			{
				return mPort;
			}
		}

		/// <summary>
		/// Gets or sets the <see cref="IMAPProxy"/> object to use aspNetIMAP behind a proxy server.
		/// </summary>
		public IMAPProxy Proxy
		{
			get
			{
				return this.mProxy;
			}
			set
			{
				mProxy=value;
			}
		}

		[System.Xml.Serialization.XmlIgnore()]
		public Encoding ResponseEncoding
		{
			get 
			{
				return m_ResponseEncoding;
			}
			set
			{
				m_ResponseEncoding=value;
			}
		}

		[System.Xml.Serialization.XmlIgnore()]
		public Encoding RequestEncoding
		{
			get 
			{
				return m_RequestEncoding;
			}
			set
			{
				m_RequestEncoding=value;
			}
		}

		public string Server 
		{
			set
			{
				mServer=value;
			}
			get
			{
				return mServer;
			}
		}

		/// <summary>
		/// Gets or sets the size of the receive buffer. Defaults to <see cref="ProtocolConstants.BufferSize"/>.
		/// </summary>
		public int SocketBufferSize
		{
			get
			{
				return this.m_Socketbuffersize;
			}
			set
			{
				m_Socketbuffersize=value;
			}
		}

		/// <summary>
		/// Gets or sets the object to use to synchronize invocation of IMAP4 events. This should be set, i.e. to your main form or a hidden window, if you use the IMAP4 object in a WINFORM application!
		/// Not needed within ASP.NET Applications.
		/// </summary>
		[System.Xml.Serialization.XmlIgnore()]
		public ISynchronizeInvoke SynchronizingObject
		{
			get
			{
				return mSynchronizingObject;
			}
			set
			{
				mSynchronizingObject=value;
			}
		}

		/// <summary>
		/// Gets or sets the time in milliseconds this object should wait for a server response.
		/// </summary>
		public int TimeOut
		{
			set
			{
				mTimeOut=value;
			}
			get
			{
				return mTimeOut;
			}
		}

		public string Username 
		{
			set
			{
				mUsername=value;
			}
			get 
			{
				return mUsername;
			}
		}

		/// <summary>
		/// Gets a value indicating if the object is using an SSL encrypted connection.
		/// </summary>
		public bool UseSsl
		{
			get
			{
				return mUseSsl;
			}
			set
			{
				mUseSsl=value;
			}
		}
		#endregion

		#region Event
		/// <param name="e"></param>
		protected virtual void OnServerResponse(ServerResponseEventArgs e) 
		{
			if(mResponseCallback!=null)
			{
				// BeginInvoke returns without waiting for the handler, so reading continues while
				// the handler runs on the synchronizing object's thread.
				if(mSynchronizingObject!=null)
				{
					mSynchronizingObject.BeginInvoke(mResponseCallback,new object[]{this,e});
				}
				else
				{
					mResponseCallback(this,e);
				}
			}
		}
		#endregion

		#region CONSTANTS
		/// <summary>
		/// Determines if the object caches the last incoming response from the server. Defaults to true.
		/// Be aware that a response can be fairly large in size depending on your usage of the object. So you can decide to cache every response or not.
		/// </summary>
		private bool mLastResponseCaching=true;

		/// <summary>
		/// Declares if a SSL connection should be used to communicate with the IMAP server
		/// </summary>
		private bool mUseSsl = false;

		/// <summary>
		/// The parameter prefix
		/// </summary>
		private string m_PARAMPREFIX="aspnetimap.";

		#endregion

		#region FIELDS
		private aspNetMime.BlackListChecker mBlackListChecker;
		private bool mIMAP4rev1;
		private IPEndPoint mLocalEndPoint;
		private IMAPLog mLogger;
		private IMAPProxy mProxy;
		/// <summary>
		/// Binary serialization drops the handlers, so a deserialized instance has no subscribers.
		/// </summary>
		[NonSerialized]
		private ServerResponseEventHandler mResponseCallback;
		private AuthenticationType mAuthenticationType;
		private string mCapabilities;
		private Encoding m_FolderNameEncoding;
		private bool mIsAuthenticated;
		private bool mIsConnected;
		private ImapResponse mLastResponse;
		private bool mLogCredentialInformation;
		private string mPassword;
		private int mPort;
		private Encoding m_ResponseEncoding;
		private Encoding m_RequestEncoding;
		private int m_Socketbuffersize;
		private ISynchronizeInvoke mSynchronizingObject;
		private string mServer;
		private int mTimeOut;
		private string mUsername;
		/// <summary>
		/// Determines if the object has already released its managed resources
		/// </summary>
		private bool mDisposed;
		private bool mConnectionCanceled;
		private ImapSocket mSocket;
		private object mSslSocket;
		#endregion

		#region Constructors
		/// <summary>
		/// Creates a new <see cref="aspNetIMAP.IMAP4"/> instance.
		/// </summary>
		public IMAP4()
		{
			try
			{
				//Setting the properties to their default values:
				this.mAuthenticationType=AuthenticationType.ClearText;
				this.mIsAuthenticated=false;
				this.mIsConnected=false;
				this.mLastResponse=new ImapResponse(null,null,null,string.Empty);
				this.mPort=143;
				//This is the encoding for the request, response buffer read objects:
				this.m_ResponseEncoding=new UTF8Encoding(false,false);
				this.m_RequestEncoding=new UTF8Encoding(false,false);
				this.m_Socketbuffersize=ProtocolConstants.BufferSize;
				this.mTimeOut=20000;
				this.m_FolderNameEncoding=ImapHelper.GetUtf16BigEndian();
				this.mDisposed=false;
				this.mLogCredentialInformation=false;
				this.mIMAP4rev1=false;
				this.mConnectionCanceled=false;
				mBlackListChecker=new BlackListChecker();
				mLogger=new IMAPLog();
			}
			catch(Exception er)
			{
				throw new Exception("Failed to create a new aspNetIMAP.IMAP4 object: "+er.Message);
			}
			// The license check runs outside the try so its message is not wrapped. A missing
			// license makes construction fail.
			CheckLicense();
			
		}

		#region Shortcut Constructors
		/// <summary>
		/// Creates a new <see cref="aspNetIMAP.IMAP4"/> instance.
		/// </summary>
		/// <param name="loadFromConfig">True if aspNetIMAP should try to read its connection properties from the .config file.</param>
		/// <param name="login">True if aspNetIMAP should login to the server.</param>
		public IMAP4(bool loadFromConfig,bool login)
			: this()
		{
			if(loadFromConfig)
			{
				this.LoadFromConfig();
				// Login is honoured only together with loadFromConfig. Login connects by itself
				// when not yet connected.
				if(login)
				{
					this.Login();
				}
			}
		}

		/// <summary>
		/// Creates a new <see cref="aspNetIMAP.IMAP4"/> instance.
		/// </summary>
		/// <param name="loadFromConfig">True if aspNetIMAP should try to read its connection properties from the .config file.</param>
		/// <param name="login">True if aspNetIMAP should login to the server.</param>
		/// <param name="keyPrefix">The string to prefix all parameter search key names.</param>
		public IMAP4(bool loadFromConfig,bool login, string keyPrefix)
			: this()
		{
			if(loadFromConfig)
			{
				this.LoadFromConfig(keyPrefix);
				if(login)
				{
					this.Login();
				}
			}
		}

		/// <summary>
		/// Creates a new <see cref="aspNetIMAP.IMAP4"/> instance.
		/// </summary>
		/// <param name="server"><see cref="Server"/></param>
		public IMAP4(string server)
			: this()
		{
			this.mServer=server;
		}

		/// <summary>
		/// Creates a new <see cref="aspNetIMAP.IMAP4"/> instance.
		/// </summary>
		/// <param name="server"><see cref="Server"/></param>
		/// <param name="username"><see cref="Username"/></param>
		/// <param name="password"><see cref="Password"/></param>
		public IMAP4(string server,string username,string password)
			: this()
		{
			this.mServer=server;
			this.mUsername=username;
			this.mPassword=password;
		}

		/// <summary>
		/// Creates a new <see cref="aspNetIMAP.IMAP4"/> instance.
		/// </summary>
		/// <param name="server"><see cref="Server"/></param>
		/// <param name="username"><see cref="Username"/></param>
		/// <param name="password"><see cref="Password"/></param>
		/// <param name="login">True if aspNetIMAP should login to the IMAP server.</param>
		public IMAP4(string server,string username,string password,bool login)
			: this()
		{
			this.mServer=server;
			this.mUsername=username;
			this.mPassword=password;
			if(login)
			{
				this.Connect();
				this.Login();
			}
		}
		#endregion

		#endregion

		#region Destructors
		~IMAP4()
		{
			this.Dispose();
		}

		/// <summary>
		/// Disposes the component and all of its managed resources used by it.
		/// </summary>
		public virtual void Dispose()
		{
			// Dispose sends no LOGOUT and closes the socket directly. Every error is swallowed
			// because it can run from the finalizer.
			if(!mDisposed)
			{
				try
				{
					//We can't allow any non administrative error here at all...
					try
					{
						if(mSocket!=null)
						{
							mSocket.Shutdown(SocketShutdown.Both);
							mSocket.Close();
							mSocket=null;
						}
					}
					catch{}
					try
					{
						if(mLogger!=null)
						{
							mLogger.Dispose();
						}
					}
					catch{}
				}
				catch{}
				finally
				{
					mDisposed=true;
					// This is set in finally, so a second Dispose call or a later finalizer does
					// nothing.
					System.GC.SuppressFinalize(this);
				}
			}
		}
		#endregion

		#region PUBLIC-METHODS

		/// <summary>
		/// Cancels any open transaction with the server and closes the underlying connection.
		/// </summary>
		public void Cancel()
		{
			// The flag is set before the socket is closed, so a command blocked on it reports the
			// cancellation; it stays true until the next successful OpenConnection.
			this.mConnectionCanceled=true;
			this.CloseSocket();
		}

		/// <summary>
		/// Checks the capabilities the IMAP server tells the object.
		/// </summary>
		/// <returns>The server capability response.</returns>
		public string CheckCapabilities()
		{
			string sTag=ImapHelper.NextRandomDigits();
			Command cmd = new Command((int)CommandCode.CAPABILITY,MessageSetSelector.Empty(),sTag);
			ImapResponse r = this.SendCommand(sTag,cmd);
			ImapHelper.ThrowOnCompletion(sTag,r,"Could not read the server capabilities because of server error:");
			string output = r.ToString();
			output=ImapHelper.ExtractValue(sTag,cmd.GetName(),output);

			mCapabilities=output;
			// The match ignores case. This method only ever sets IMAP4rev1 to true and never
			// clears it.
			if(output!=null && output.ToLower().IndexOf("imap4rev1")>-1)
			{
				mIMAP4rev1=true;
			}
			return output;
		}

		/// <summary>
		/// Attempts to connect to the server set with the <see cref="Server"/> property. <see cref="aspNetIMAP.IMAP4"/> will attempt to read the necessary properties from the .config file if you initialize it with one of the <see cref="aspNetIMAP.IMAP4(bool,bool)"/> or <see cref="aspNetIMAP.IMAP4(bool,bool,string)"/> constructors.
		/// </summary>
		public bool Connect()
		{
			return this.Connect(this.mServer);
		}

		/// <summary>
		/// Attempts to connect to the specified server.
		/// </summary>
		/// <param name="server"></param>
		public bool Connect(string server)
		{
			return Connect(server,mPort);
		}

		/// <summary>
		/// Attempts to connect to the specified server using the specified port and reads the server capabilities.
		/// </summary>
		/// <param name="server">Hostname of the remote IMAP server.</param>
		/// <param name="port">The IMAP port. Normally 143.</param>
		public bool Connect(string server, int port)
		{
			ImapHelper.RequireNonBlank("server",server);
			// Server and port are stored before connecting, so Connect() and Reconnect() reuse
			// them even if this attempt fails.
			this.mServer=server;
			this.mPort=port;
			
			if(mSocket!=null)
			{
				this.CloseSocket();
			}

			//Really connect
			try
			{
				this.OpenConnection(mServer,mPort);
			}
			catch (Exception er)
			{
				this.LogText(er.ToString(), true);
				throw;
			}
			// Capabilities are read right after connecting, so Login's AUTH=LOGIN check normally
			// has data without an extra round trip.
			this.CheckCapabilities();
			return true;
		}

		/// <summary>
		/// Creates a <see cref="aspNetIMAP.MailFolder"/> with the specified folder name. Before you can use this IMAP command you need to call Login() or make sure that the server is in an authenticated state.
		/// </summary>
		/// <param name="folderName">Full path, all folders should be separated by the complete folder path delimiter character.</param>
		public MailFolder CreateFolder(string folderName)
		{
			return CreateFolder(folderName,false);
		}

		/// <summary>
		/// Creates a <see cref="aspNetIMAP.MailFolder"/> with the specified folder name and selects or opens it in read-only mode. Before you can use this IMAP command you need to call Login() or make sure that the server is in an authenticated state.
		/// </summary>
		/// <param name="folderName">Full path, all folders should be separated by the complete folder path delimiter character.</param>
		/// <param name="selectFolder">If true the created folder becomes the current folder represented by this object.</param>
		public MailFolder CreateFolder(string folderName,bool selectFolder)
		{
			bool subscribeAfterMailFolderCreated=false;
			bool encodeFolderName=true;
			return this.CreateFolder(folderName,selectFolder,subscribeAfterMailFolderCreated,encodeFolderName);
		}

		/// <summary>
		/// Creates a <see cref="aspNetIMAP.MailFolder"/> with the specified folder name and selects or opens it in read-only mode. Before you can use this IMAP command you need to call Login() or make sure that the server is in an authenticated state.
		/// </summary>
		/// <param name="folderName">Full path, all folders should be separated by the complete folder path delimiter character.</param>
		/// <param name="selectFolder">If true the created folder becomes the current folder represented by this object.</param>
		/// <param name="subscribe">If true the created folder gets subscribed.</param>
		/// <param name="encodeFolderName">True if the folder name should be encoded with the <see cref="FolderNameEncoding"/>.</param>
		public MailFolder CreateFolder(string folderName,bool selectFolder, bool subscribe, bool encodeFolderName)
		{
			if(folderName==null)
				throw new ArgumentNullException("folderName","Empty values are not allowed for the folderName parameter in the MailFolderCreate method.");
			// The unencoded name is kept because Subscribe and OpenFolder encode it themselves
			// when encodeFolderName is true. Passing them the encoded name would encode it twice.
			string unencodedName=folderName;
			if(encodeFolderName)
			{
				folderName=ImapHelper.EncodeMailboxName(folderName,m_FolderNameEncoding);
			}
			this.SendTaggedCommand(CommandCode.Create,ImapHelper.NextRandomDigits(),ImapHelper.QuoteIfNeeded(folderName));

			if(subscribe)
			{
				this.Subscribe(unencodedName,encodeFolderName);
			}
			if(!selectFolder)
			{
				// Null is returned when the folder is not selected.
				return null;
			}
			return this.OpenFolder(unencodedName,false,encodeFolderName);
		}

		/// <summary>
		/// Deletes a specified folder. Before you can use this IMAP command you need to call Login() or make sure that the server is in an authenticated state.
		/// </summary>
		/// <param name="path">Full path, all folders should be separated by the complete folder path delimiter character.</param>
		public bool DeleteFolder(string path)
		{
			ImapHelper.RequireNonBlank("path",path);
			string sTag=ImapHelper.NextRandomDigits();
			// The name is always encoded here, unlike the methods that take an encodeFolderName
			// flag.
			path=ImapHelper.EncodeMailboxName(path,this.m_FolderNameEncoding);
			ImapResponse r = this.SendCommand(sTag,new Command((int)CommandCode.Delete,MessageSetSelector.Empty(),sTag,ImapHelper.QuoteIfNeeded(path)));
			if(ImapHelper.HasFinalStatus(sTag,r))
			{
				throw new IMAPProtocolException(
					string.Format(
						ProtocolConstants.ErrorMessageFormat,
						string.Concat("Couldn't delete folder ",path,""),
						r.ToString()
					));
			}
			return true;
		}

		/// <summary>
		/// Closes the underlying socket if opened and disconnects from the remote server. Might be used if the object is not to be used any more.
		/// </summary>
		public bool Disconnect()
		{
			try
			{
				if(mSocket!=null)
				{
					// LOGOUT is sent only while a socket exists. The socket is closed afterwards
					// in every case, also when LOGOUT throws; otherwise the method returns true.
					this.Logout();
				}
			}
			finally
			{
				this.CloseSocket();
			}
			return true;
		}

		/// <remarks>
		/// 6.3.10.   EXAMINE Command
		/// Arguments:  mailbox name
		/// Responses:  REQUIRED untagged responses: FLAGS, EXISTS, RECENT
		///             REQUIRED OK untagged responses:  UNSEEN,
		///             PERMANENTFLAGS, UIDNEXT, UIDVALIDITY
		/// Result:     OK - examine completed, now in selected state
		///             NO - examine failure, now in authenticated state: no
		///                  such mailbox, can't access mailbox
		///             BAD - command unknown or arguments invalid
		/// 
		/// The EXAMINE command is identical to SELECT and returns the same
		/// output; however, the selected mailbox is identified as read-only.
		/// No changes to the permanent state of the mailbox, including
		/// per-user state, are permitted; in particular, EXAMINE MUST NOT
		/// cause messages to lose the \Recent flag.
		/// </remarks>
		public MailFolder ExamineFolder(string path)
		{
			return this.OpenFolder(path,true);
		}

		/// <summary>
		/// The EXPUNGE command permanently removes all messages that have the \Deleted flag set from the currently selected mailbox.
		/// </summary>
		public bool Expunge()
		{
			return MessageClient.Expunge(this);
		}

		/// <summary>
		/// Executes a commnd that was not wrapped up in a method within aspNetIMAP.
		/// </summary>
		/// <param name="tag">A tag like a01 or L_1 or L_2 etc.</param>
		/// <param name="command">The command you want aspNetIMAP to execute including any parameters like userids or folder names.</param>
		public string ExecuteCommand(string tag,string command)
		{
			// The tag argument must equal the tag at the start of the command text. The reply
			// counts as complete only when those bytes appear, so a mismatch reads until the
			// server closes or a read fails.
			if(!command.EndsWith("\r\n"))
			{
				command+="\r\n";
			}
			Command sc = new Command((int)CommandCode.CUSTOM);
			sc.SetRequestText(command);
			string output = this.SendCommand(tag,sc).ToString();
			return output;
		}

		/// <summary>
		/// Gets the license expiration date.
		/// </summary>
		public string ExpirationDate()
		{
			CheckLicense();
			return aspNetMmieInternal.LicenseManager.GetExpirationDate(license);
		}

		public string FolderDelimiter()
		{
			string folder=string.Empty;
			string sTag=ImapHelper.NextRandomDigits();
			// Empty reference and empty pattern ask the server for its hierarchy delimiter instead
			// of a folder list.
			ImapResponse r = this.SendCommand(sTag,new Command((int)CommandCode.List,MessageSetSelector.Empty(),sTag,ImapHelper.QuoteIfNeeded(string.Empty),ImapHelper.QuoteIfNeeded(folder)));
			if(ImapHelper.HasFinalStatus(sTag,r))
			{
				throw new IMAPProtocolException(string.Format(ProtocolConstants.ErrorMessageFormat,"An error occurred while trying to determine server folder delimiter character. This parameter is crucial for HTTPIMAP to work. Please make sure your IMAP server is configured correctly",r.ToString()));
			}
			string response=r.ToString();
			string separator=string.Empty;
			int begin=-1;
			int end=-1;
			int subend=-1;
			int length=-1;
			if(response.Length>0)
			{
				subend=response.IndexOf(")");
				if(subend>-1)
				{
					begin=response.IndexOf("\"",subend);
					if(begin>-1)
					{
						end=response.IndexOf("\"",begin+1);
						if(end>-1)
						{
							length=(end-begin)-1;
							// An empty string between the quotes is treated as not found and
							// raises the exception below.
							if(length>0)
							{
								separator=response.Substring(begin+1,length);
							}
						}
					}
				}
			}
			if(separator.Length==0)
			{
				throw new IMAPException("aspNetIMAP could not determine the character the IMAP server uses to seperate different mail folders. This character is crucial for aspNetIMAP to operate. Please make sure that your IMAP server is configured correctly and lists mail folders properly. If your IMAP server lists nested folders using a dot(.) character, please update your IMAP server software configuration to use the standard seperator '/' instead of any illegal characters.");
			}
			return separator;
		}

		public bool FolderExists(string path)
		{
			string sTag = ImapHelper.NextRandomDigits();
			string encodedpath=ImapHelper.EncodeMailboxName(path,this.FolderNameEncoding);
			// This sends SELECT, so a successful check leaves that folder selected on the server
			// and replaces any folder selected before.
			ImapResponse r=this.SendCommand(sTag,new Command((int)CommandCode.Select,MessageSetSelector.Empty(),sTag,ImapHelper.QuoteIfNeeded(encodedpath)));
			if(ImapHelper.HasFinalStatus(sTag,r))
			{
				return false;
			}
			else
			{
				return true;
			}
		}

		public FolderInformation FolderStatistics(string path)
		{
			ImapHelper.RequireNonBlank("path",path);
			string sTag=ImapHelper.NextRandomDigits();
			// The path is sent unencoded, unlike the other folder methods. A name with non-ASCII
			// characters must be passed already encoded.
			Command cmd = new Command((int)CommandCode.Status,MessageSetSelector.Empty(),sTag,ImapHelper.QuoteIfNeeded(path));
			ImapResponse r = this.SendCommand(sTag,cmd);
			ImapHelper.ThrowOnCompletion(sTag,r,"Couldn't determine the server status because of server error:");
			string response=r.ToString();
			string statistics = ImapHelper.ExtractValue(sTag,cmd.GetName(),response);
			return FolderInformation.FromResponse(statistics,path);
		}

		public MailFolderCollection FolderList()
		{
			return FolderList(string.Empty,ProtocolConstants.ListWildcard);
		}

		public MailFolderCollection FolderList(string folderName)
		{
			return FolderList(folderName,ProtocolConstants.ListWildcard);
		}

		public MailFolderCollection FolderList(string folderName,string wildcard)
		{
			if(folderName==null)
				folderName=string.Empty;
			if(wildcard==null)
				wildcard=ProtocolConstants.ListWildcard;
			string sTag=ImapHelper.NextRandomDigits();
			string encodedFolderName=ImapHelper.EncodeMailboxName(folderName,this.m_FolderNameEncoding);
			ImapResponse r = this.SendCommand(sTag,new Command((int)CommandCode.List,MessageSetSelector.Empty(),sTag,ImapHelper.QuoteIfNeeded(encodedFolderName),ImapHelper.QuoteIfNeeded(wildcard)));
			// The response text is read before the status check so the exception can include it.
			string response=r.ToString();
			if(ImapHelper.HasFinalStatus(sTag,r))
			{
				throw new IMAPProtocolException(string.Format(ProtocolConstants.ErrorMessageFormat,"Couldn't get the mail folders because of server error:",response));
			}
			return MailFolderCollection.Parse(response,this,m_FolderNameEncoding);
		}

		/// <summary>
		/// Attempts to retrieve the quota information for the current folder set with the <see cref="ExamineFolder"/> or <see cref="SelectFolder(string)"/> method.
		/// </summary>
		public Quota GetQuota()
		{
			string sTag=ImapHelper.NextRandomDigits();
			ImapResponse r=this.SendCommand(sTag,new Command((int)CommandCode.GetQuota,MessageSetSelector.Empty(),sTag));
			Quota q = new Quota();
			// Server errors and parse errors both give a default Quota, so failure cannot be told
			// apart from an empty quota. Connection errors from SendCommand still propagate.
			try
			{
				ImapHelper.ThrowOnContinuation(sTag,r,"Couldn't determine the quota information because of server error:");
				q=Quota.ParseQuota(r.ToString());
			}
			catch{}
			return q;
		}

		/// <summary>
		/// Attempts to get the quotaroot for a specific <see cref="MailFolder"/>. The <see cref="Quota"/> object will report the available memory for the quota root. So all sub folders of the quota root will share their quota!
		/// </summary>
		/// <param name="mailFolder">Full name of the folder you want to know the quota characteristics for.</param>
		public Quota GetQuotaRoot(string mailFolder)
		{
			Quota q = new Quota();
			// Null returns a default Quota without contacting the server.
			if(mailFolder==null)
			{
				return q;
			}
			mailFolder=mailFolder.Trim();
			// CR and LF are removed so the name cannot end the command line early.
			mailFolder=mailFolder.Replace("\r",string.Empty).Replace("\n",string.Empty);
			// Quotes are added only when the name contains a space, so My Folder is sent as "My
			// Folder". The name is not encoded.
			if(mailFolder.IndexOf(" ")>-1)
			{
				if(!mailFolder.StartsWith("\""))
				{
					mailFolder="\""+mailFolder;
				}
				if(!mailFolder.EndsWith("\""))
				{
					mailFolder+="\"";
				}
			}
			string sTag=ImapHelper.NextRandomDigits();
			ImapResponse r=this.SendCommand(sTag,new Command((int)CommandCode.GetQuotaRoot,MessageSetSelector.Empty(),sTag,mailFolder));
			try
			{
				ImapHelper.ThrowOnContinuation(sTag,r,"Couldn't determine the quotaroot because of server error:");
				q=Quota.ParseQuota(r.ToString());
			}
			catch{}
			return q;
		}

		/// <summary>
		/// Attempts to read the <see cref="aspNetIMAP.IMAP4"/> configuration from the .config file of the calling application. Configuration parameters are read from appSettings and will overwrite any values previously set to the <see cref="aspNetIMAP"/> object.
		/// </summary>
		public void LoadFromConfig()
		{
			LoadFromConfig(null);
		}

		/// <summary>
		/// Attempts to read the <see cref="aspNetIMAP.IMAP4"/> configuration from the .config file of the calling application. Configuration parameters are read from appSettings and will overwrite any values previously set to the <see cref="aspNetIMAP"/> object. This method should be used if you want to create multiple <see cref="IMAP4"/> objects and give them different configuration parameters from the .config file.
		/// </summary>
		/// <param name="keyPrefix">The string to prefix all parameter search key names.</param>
		public void LoadFromConfig(string keyPrefix)
		{

			// Keys are compared lower-case and trimmed, so the prefix is lowered to match.
			if(keyPrefix!=null)
			{
				keyPrefix = keyPrefix.Trim().ToLower();
			}
			// Pass 0 reads the unprefixed keys and pass 1 the prefixed ones, so prefixed values
			// override. With prefix "box1." the server key is box1.aspnetimap.server.
			for(int iP=0;iP<2;iP++)
			{
				string prefix = m_PARAMPREFIX+"{0}";

				if(iP==1)
				{
					if(keyPrefix==null){return;}
					// The prefix is concatenated as is, so it has to carry its own separator.
					prefix = keyPrefix+m_PARAMPREFIX+"{0}";
				}
				string KEY_AUTHENTICATIONTYPE=string.Format(prefix,"authenticationtype");
				string KEY_LOGENABLED=string.Format(prefix,"log.enabled");
				string KEY_LOGINMEMORY=string.Format(prefix,"log.inmemory");
				string KEY_LOGOVERWRITE=string.Format(prefix,"log.overwrite");
				string KEY_LOGPATHTOLOGFILE=string.Format(prefix,"log.pathtologfile");
				string KEY_PASSWORD=string.Format(prefix,"password");
				string KEY_PORT=string.Format(prefix,"port");
				string KEY_LOGTODEBUGTRACE=string.Format(prefix,"log.sendtoaspnettrace");
				string KEY_SERVER=string.Format(prefix,"server");
				string KEY_SOCKETBUFFERSIZE=string.Format(prefix,"socketbuffersize");
				string KEY_TIMEOUT=string.Format(prefix,"timeout");
				string KEY_USERNAME=string.Format(prefix,"username");
				string KEY_USEIMAP4REV1=string.Format(prefix,"useimap4rev1");
				foreach(string setting in System.Configuration.ConfigurationSettings.AppSettings.AllKeys)
				{
					string key=setting.ToLower().Trim();
					string val=System.Configuration.ConfigurationSettings.AppSettings[setting]; 
					if(key==KEY_AUTHENTICATIONTYPE)
					{
						// A malformed value throws from Parse and stops loading. Keys already
						// processed stay applied.
						this.AuthenticationType=(AuthenticationType)Enum.Parse(typeof(AuthenticationType),val,true);
					}	
					else if(key==KEY_LOGENABLED)
					{
						// The logger is created on demand because the Logger property accepts
						// null.
						if(mLogger==null){mLogger=new IMAPLog();}
						mLogger.Enabled=bool.Parse(val);
					}
					else if(key==KEY_LOGINMEMORY)
					{
						if(mLogger==null){mLogger=new IMAPLog();}
						mLogger.InMemory=bool.Parse(val);
					}
					else if(key==KEY_LOGOVERWRITE)
					{
						if(mLogger==null){mLogger=new IMAPLog();}
						mLogger.Overwrite=bool.Parse(val);
					}
					else if(key==KEY_LOGPATHTOLOGFILE)
					{
						if(mLogger==null){mLogger=new IMAPLog();}
						mLogger.Path=val;
					}
					else if(key==KEY_PASSWORD)
					{
						this.Password=val;
					}
					else if(key==KEY_PORT)
					{
						this.Port=int.Parse(val);
					}
					else if(key==KEY_SERVER)
					{
						this.Server=val;
					}
					else if(key==KEY_SOCKETBUFFERSIZE)
					{
						this.SocketBufferSize=int.Parse(val);
					}
					else if(key==KEY_TIMEOUT)
					{
						this.TimeOut=int.Parse(val);
					}
					else if(key==KEY_USERNAME)
					{
						this.Username=val;
					}
					else if(key==KEY_LOGTODEBUGTRACE)
					{
						if(mLogger==null){mLogger=new IMAPLog();}
						mLogger.SendToASPNETTrace=bool.Parse(val);
					}
					else if(key==KEY_USEIMAP4REV1)
					{
						this.mIMAP4rev1=bool.Parse(val);
					}
				}
			}
		}
		/// <summary>
		/// If the remote IMAP server only allows SSL connections this method lets you load the SslSocket object to use. Passing null switches SSL off.
		/// </summary>
		public void LoadSslSocket(object sslSocket)
		{
			// Null switches SSL off. Any other object switches it on for the next connection only.
			if(sslSocket==null)
			{
				this.mSslSocket=null;
				mUseSsl=false;
				return;
			}
			mSslSocket=sslSocket;
			mUseSsl=true;
		}

		/// <summary>
		/// Sends the LOGIN command to the IMAP server. Allows you to login to the IMAP server to gain access to its folders and commands. You need to login to be able to use most of the commands.
		/// </summary> 
		public bool Login()
		{
			return Login(mUsername,mPassword,mAuthenticationType,true);
		}

		/// <summary>
		/// Sends the LOGIN command to the IMAP server. Allows you to login to the IMAP server to gain access to its folders and commands. You need to login to be able to use most of the commands.
		/// </summary> 
		/// <param name="authenticationType"><see cref="AuthenticationType"/></param>
		public bool Login(AuthenticationType authenticationType)
		{
			return Login(mUsername,mPassword,authenticationType,true);
		}

		/// <summary>
		/// Sends the LOGIN command to the IMAP server. Allows you to login to the IMAP server to gain access to its folders and commands. You need to login to be able to use most of the commands.
		/// </summary> 
		/// <param name="username"><see cref="Username"/></param>
		/// <param name="password"><see cref="Password"/></param>
		public bool Login(string username,string password)
		{
			return this.Login(username,password,mAuthenticationType,true);
		}

		/// <summary>
		/// Sends the LOGIN command to the IMAP server. Allows you to login to the IMAP server to gain access to its folders and commands. You need to login to be able to use most of the commands.
		/// </summary> 
		/// <param name="username"><see cref="Username"/></param>
		/// <param name="password"><see cref="Password"/></param>
		/// <param name="authenticationType"><see cref="AuthenticationType"/></param>
		public bool Login(string username,string password,AuthenticationType authenticationType)
		{
			return Login(username,password,authenticationType,true);
		}

		/// <summary>
		/// Sends the LOGIN command to the IMAP server. Allows you to login to the IMAP server to gain access to its folders and commands. You need to login to be able to use most of the commands.
		/// </summary> 
		/// <param name="username"><see cref="Username"/></param>
		/// <param name="password"><see cref="Password"/></param>
		/// <param name="authenticationType"><see cref="AuthenticationType"/></param>
		/// <param name="throwLoginException">True if an exception should be thrown if the login process failed. Exception contains error message by the server if any or an aspNetIMAP message if the error occured within aspNetIMAP code.</param>
		public bool Login(string username,string password,AuthenticationType authenticationType,bool throwLoginException)
		{
			//Save the logging information for the case they are not passed in as parameters
			mUsername=username;
			// The credentials are stored before connecting so the parameterless overloads reuse
			// them later.
			mPassword=password;
			if(mPassword==null)
			{
				mPassword=string.Empty;
				password=mPassword;
			}
			mAuthenticationType=authenticationType;
			if(!mIsConnected)
			{
				this.Connect();
			}

			//Determine if we need to check the IMAP capabilities and refill the property Capabilities
			if(mCapabilities==null)
			{
				this.CheckCapabilities();
			}
			string sTag=ImapHelper.NextRandomDigits();
			ImapResponse r = new ImapResponse(null,null,null,sTag);
			switch(authenticationType)
			{
				case AuthenticationType.ClearText:
					// Both are sent as quoted strings, so spaces and quotes stay part of them.
					Command sendcmd=new Command((int)CommandCode.Login,MessageSetSelector.Empty(),sTag,ImapHelper.QuoteString(username),ImapHelper.QuoteString(password));
					// Every occurrence of the quoted username and password in the log text is
					// masked, and the bytes sent stay unchanged.
					if(!mLogCredentialInformation)
					{
						if(username.Length>0)
						{
							sendcmd.SetLogText(sendcmd.GetLogText().Replace(ImapHelper.QuoteString(username),"**********"));
						}
						if(password.Length>0)
						{
							sendcmd.SetLogText(sendcmd.GetLogText().Replace(ImapHelper.QuoteString(password),"**********"));
						}
					}
					r=SendCommand(sTag,sendcmd);
					if(ImapHelper.HasFinalStatus(sTag,r))
					{
						if(throwLoginException)
						{
							throw new IMAPLoginException("Problem occurred during Login process: "+r.ToString()+".");
						}
						return false;
					}
					mIsAuthenticated=true;
					break;
				case AuthenticationType.LoginAuthentication:
					// AUTH=LOGIN is matched ignoring case. Without capabilities the login fails
					// before anything is sent.
					if(mCapabilities==null || mCapabilities.ToUpper().IndexOf("AUTH=LOGIN")==-1)
					{
						throw new IMAPProtocolException("The IMAP server that aspNetIMAP tries to log user on does not support login authentication. Please check the server capabilities with the CheckCapabilities() method manually or let it be checked automatically.");
					}
					// All three steps reuse the same tag. The server's continuation prompts end
					// each wait because this command expects a continuation.
					r=SendCommand(sTag,new Command((int)CommandCode.AuthLogin,MessageSetSelector.Empty(),sTag));
					if(ImapHelper.HasFinalStatus(sTag,r))
					{
						if(throwLoginException)
						{
							throw new IMAPLoginException("Problem occurred during Login process. Command: "+r.ToString()+".");
						}
						mIsAuthenticated=false;
						return false;
					}
					sendcmd=new Command((int)CommandCode.CUSTOM);
					// Credentials are sent as base64 of their ResponseEncoding bytes, so "ab"
					// becomes "YWI=".
					string credential=Convert.ToBase64String(this.m_ResponseEncoding.GetBytes(username));
					sendcmd.SetArgument(credential);
					sendcmd.SetRequestText(credential+ProtocolConstants.LineEnd);
					sendcmd.SetLogText(sendcmd.GetLogText().Replace(credential,"**********"));
					r=SendCommand(sTag,sendcmd);
					credential=Convert.ToBase64String(this.m_ResponseEncoding.GetBytes(password));
					sendcmd.SetArgument(credential);
					sendcmd.SetLogText(sendcmd.GetLogText().Replace(credential,"**********"));
					sendcmd.SetRequestText(credential+ProtocolConstants.LineEnd);
					
					// Only the reply after the password decides success. The reply to the username
					// step is not inspected.
					try{r=SendCommand(sTag,sendcmd);}
					catch(Exception lie)
					{
						if(throwLoginException)
						{
							throw new IMAPLoginException("Problem occurred during Login process: "+lie.Message+".");
						}
						return false;
					}
					
					if(ImapHelper.HasFinalStatus(sTag,r))
					{
						if(throwLoginException)
						{
							throw new IMAPLoginException("Problem occurred during Login process: "+r+".");
						}
						return false;
					}
					mIsAuthenticated=true;
					break;
			}
			return true;
		}

		/// <summary>
		/// NOOP command is used as a periodic poll for new messages or message status updates during a period of inactivity. NOOP can also be used to reset any inactivity autologout timer on the server.
		/// </summary>
		public bool Noop()
		{
			string sTag=ImapHelper.NextRandomDigits();
			ImapResponse r = this.SendCommand(sTag,new Command((int)CommandCode.NoOp,MessageSetSelector.Empty(),sTag));
			if(ImapHelper.HasFinalStatus(sTag,r))
			{
				return false;
			}
			return true;
		}

		public MailFolder OpenFolder(string path)
		{
			MailFolder openFolder = new MailFolder(this,path);
			openFolder.Open();
			return openFolder;
		}

		public MailFolder OpenFolder(string path,bool readOnly)
		{
			// Folder names are encoded by default.
			return this.OpenFolder(path,readOnly,true);
		}

		public MailFolder OpenFolder(string path, bool readOnly,bool encodeFolderName)
		{
			MailFolder openFolder = new MailFolder(this,path);
			openFolder.Open(readOnly,encodeFolderName);
			return openFolder;
		}

		public bool Reconnect()
		{
			// Closing clears IsAuthenticated, so the caller has to log in again after Reconnect.
			this.CloseSocket();
			return Connect(mServer,mPort);
		}

		public bool RenameFolder(string oldFolderName,string newFolderName)
		{
			return this.RenameFolder(oldFolderName,true,newFolderName,true);
		}

		public bool RenameFolder(string oldFolderName,bool encodeOldFolderName,string newFolderName,bool encodeNewFolderName)
		{
			// The blank checks run on the names as passed, before encoding. The error message
			// shows the encoded names.
			if(oldFolderName==null||oldFolderName.Trim().Length==0)
				throw new ArgumentNullException("oldFolderName","string.Empty,null or zero length strings are not allowed for the oldFolder parameter in the RenameFolder method. Pass in an existing folder name or eventually try to use the Expunge() method instead of trying to rename a none existing folder.");
			if(newFolderName==null||newFolderName.Trim().Length==0)
				throw new ArgumentNullException("newFolderName","string.Empty,null or zero length strings are not allowed for the newFolderName parameter in the RenameFolder method. Pass in an existing folder name or eventually try to use the Expunge() method instead of trying to rename a none existing folder.");

			if(encodeOldFolderName)
			{
				oldFolderName=ImapHelper.EncodeMailboxName(oldFolderName,m_FolderNameEncoding);
			}
			if(encodeNewFolderName)
			{
				newFolderName=ImapHelper.EncodeMailboxName(newFolderName,m_FolderNameEncoding);
			}
			string sTag=ImapHelper.NextRandomDigits();
			ImapResponse r = this.SendCommand(sTag,new Command((int)CommandCode.Rename,MessageSetSelector.Empty(),sTag,ImapHelper.QuoteIfNeeded(oldFolderName),ImapHelper.QuoteIfNeeded(newFolderName)));
			if(ImapHelper.HasFinalStatus(sTag,r))
			{
				throw new IMAPProtocolException(
					string.Format(
						ProtocolConstants.ErrorMessageFormat,
						"Couldn't rename folder "+oldFolderName+" to "+newFolderName+"",
						r.ToString()
					));
			}
			return true;
		}
		/// <summary>
		/// Required Command supported by every IMAP server. Selects the IMAP default inbox (named "INBOX"). Be aware that INBOX could be handled in a case sensitive manner.
		/// </summary>
		public MailFolder SelectInbox()
		{
			return SelectFolder("INBOX");
		}
		/// <summary>
		/// Selects a mailbox so that messages in the mailbox can be accessed. 
		/// </summary>
		/// <remarks>
		///The SELECT command selects a mailbox so that messages in the mailbox can be accessed. Once a mailbox is selected, it is the current mailbox. Before returning an OK to the client, the server MUST finish execution of any implicit CLOSE operation and release the permanent lock (if appropriate) on the mailbox.
		/// </remarks>
		/// <param name="path">The full folder path like "/INBOX/mysubfolder"</param>
		public MailFolder SelectFolder(string path)
		{
			return OpenFolder(path);
		}

		public MailFolder SelectFolder(string path, bool encodeFolderName)
		{
			return OpenFolder(path,false,encodeFolderName);
		}

		public void Serialize(string path)
		{
			Stream file=File.Create(path);
			this.Serialize(file);
			file.Close();
		}

		/// <summary>
		/// Serializes this instance of the <see cref="aspNetIMAP.IMAP4"/> object to an XmlSerializer.
		/// </summary>
		/// <param name="stream"></param>
		public void Serialize(Stream stream)
		{
			// The XML includes public read-write properties such as Password. XmlIgnore properties
			// and read-only state such as IsConnected are left out.
			XmlSerializer xmls = new XmlSerializer(typeof(IMAP4));
			xmls.Serialize(stream,this);
		}

		/// <summary>
		/// Serializes this instance of the <see cref="aspNetIMAP.IMAP4"/> object to a File Serializer using an IFormatter (Binary or Soap).
		/// </summary>
		/// <param name="path"></param>
		/// <param name="formatter"></param>
		public void Serialize(string path,IFormatter formatter)
		{
			Stream file=File.Create(path);
			this.Serialize(file,formatter);
			file.Close();
		}

		/// <summary>
		/// Serializes this instance of the <see cref="aspNetIMAP.IMAP4"/> object to a Stream Serializer using an IFormatter (Binary or Soap).
		/// </summary>
		/// <param name="stream"></param>
		/// <param name="formatter"></param>
		public void Serialize(Stream stream,IFormatter formatter)
		{
			formatter.Serialize(stream,this);
		}

		public bool Subscribe(string folderName)
		{
			return Subscribe(folderName,true);
		}

		public bool Subscribe(string folderName,bool encodeFolderName)
		{
			ImapHelper.RequireNonBlank("folderName",folderName);
			string sTag=ImapHelper.NextRandomDigits();
			if(encodeFolderName)
			{
				folderName=ImapHelper.EncodeMailboxName(folderName,this.m_FolderNameEncoding);
			}
			ImapResponse r = this.SendCommand(sTag,new Command((int)CommandCode.Subscribe,MessageSetSelector.Empty(),sTag,ImapHelper.QuoteIfNeeded(folderName)));
			ImapHelper.ThrowOnCompletion(sTag,r,"Couldn't subscribe to folder because of server error:");
			return true;
		}

		public MailFolderCollection SubscribedFolders(string folderName,string wildcard)
		{
			if(folderName==null)
				folderName=string.Empty;
			if(wildcard==null)
				wildcard=ProtocolConstants.ListWildcard;
			string sTag=ImapHelper.NextRandomDigits();
			ImapResponse r = this.SendCommand(sTag,new Command((int)CommandCode.Lsub,MessageSetSelector.Empty(),sTag,ImapHelper.QuoteIfNeeded(folderName),ImapHelper.QuoteIfNeeded(wildcard)));
			ImapHelper.ThrowOnCompletion(sTag,r,"Couldn't get the subscribed folders because of server error:");
			MemoryStream ms = new MemoryStream(r.GetRawData());
			StreamReader sr = new StreamReader(ms);
			MailFolderCollection folders = new MailFolderCollection(this);
			string currentLine;
			while((currentLine=sr.ReadLine())!=null)
			{
				if(currentLine.ToLower().StartsWith(ProtocolConstants.LsubPrefix))
				{
					MailFolder folder = MailFolder.ParseListResponse(currentLine,this.m_FolderNameEncoding);
					folder.IMAP4=this;
					folders.Add(folder);
				}
			}
			return folders;
		}

		public  bool Unsubscribe(string folderName)
		{
			return Unsubscribe(folderName,true);
		}

		public bool Unsubscribe(string folderName,bool encodeFolderName)
		{
			ImapHelper.RequireNonBlank("folderName",folderName);
			if(encodeFolderName)
			{
				folderName=ImapHelper.EncodeMailboxName(folderName,this.m_FolderNameEncoding);
			}
			string sTag=ImapHelper.NextRandomDigits();
			ImapResponse r = this.SendCommand(sTag,new Command((int)CommandCode.Unsubscribe,MessageSetSelector.Empty(),sTag,ImapHelper.QuoteIfNeeded(folderName)));
			ImapHelper.ThrowOnCompletion(sTag,r,"Couldn't unsubscribe to folder because of server error:");
			return true;
		}

		/// <summary>
		/// Returns aspNetIMAP ASSEMBLY VERSION.
		/// </summary>
		public string VersionNumber()
		{
			return ImapHelper.GetAssemblyVersion();
		}
		#endregion

		#region PUBLIC - and static
		public static IMAP4 DeSerialize(string path)
		{
			FileStream file =new FileStream(path,FileMode.Open,FileAccess.Read);
			try
			{
				return DeSerialize(file);
			}
			finally
			{
				file.Close();
			}
		}

		public static IMAP4 DeSerialize(Stream stream)
		{
			// XmlSerializer runs the public constructor, so the license check and the defaults
			// apply before properties are set. The result is never connected.
			XmlSerializer xmls=new XmlSerializer(typeof(IMAP4));
			IMAP4 x=(IMAP4)(xmls.Deserialize(stream));
			return x;
		}

		public static IMAP4 DeSerialize(string path,IFormatter formatter)
		{
			FileStream file =new FileStream(path,FileMode.Open,FileAccess.Read);
			try
			{
				return DeSerialize(file,formatter);
			}
			finally
			{
				file.Close();
			}
		}

		public static IMAP4 DeSerialize(Stream stream,IFormatter formatter)
		{
			// The formatter does not run a constructor, so no license check happens and no event
			// handlers are attached.
			IMAP4 x=(IMAP4)(formatter.Deserialize(stream));
			return x;
		}
		
		public static void LoadLicenseFile(string path)
		{
			// The license is static and shared by every instance. A failure to load the MIME
			// license from the same path is ignored.
			license=aspNetMmieInternal.LicenseManager.LoadFile(path);
			//Set the License For MAILMESSAGE Here For simplicity for user.
			try
			{
				aspNetMime.MimeMessage.LoadLicenseFile(path);
			}
			catch
			{
			}
		}

		public static void LoadLicenseString(string xmlString)
		{
			// A string license is not forwarded to MimeMessage here. CheckLicense does that once,
			// if it is still pending.
			license=aspNetMmieInternal.LicenseManager.LoadString(xmlString,null);
		}

		public static void LoadLicenseResource()
		{
			LoadLicenseResource(null);
		}

		public static void LoadLicenseResource(string resourceName)
		{
			// A blank name uses the default resource name. Other names are lowered because
			// resource names are compared lower-case.
			if(resourceName==null || resourceName.Trim().Length==0)
			{
				resourceName=ProxyMessages.ProxyText10;
			}
			else
			{
				resourceName=resourceName.Trim().ToLower();
			}
			Assembly[] asses = AppDomain.CurrentDomain.GetAssemblies();
			bool pass=false;
			// Every loaded assembly is searched, and the first resource whose name contains the
			// text wins. Assemblies that cannot list resources are skipped, and no match leaves
			// the license unchanged.
			for(int i=0;i<asses.Length;i++)
			{
				Assembly ass = asses[i];
				string[] set=new string[]{};
				try
				{
					set = ass.GetManifestResourceNames();
				}
				catch
				{
					continue;
				}
				foreach(string rs in set)
				{
					if(rs.ToLower().IndexOf(resourceName)>-1)
					{
						Stream s = ass.GetManifestResourceStream(rs);
						try
						{
							LoadLicenseStream(s);
						}
						catch(Exception er)
						{
							throw new Exception("Can't load the license file by stream: "+er.ToString()+".",er);
						}
						s.Close();
						pass=true;
					}
					if(pass)
					{
						break;
					}
				}
				if(pass)
				{
					return;
				}
			}
		}

		public static void LoadLicenseStream(Stream stream)
		{
			// The byte order mark decides the encoding, with UTF-8 as the fallback.
			StreamReader sr = new StreamReader(stream,true);
			string str = sr.ReadToEnd();
			LoadLicenseString(str);
		}

		/// <summary>
		/// Gets or sets the length of the command tags. Values below 4 are raised to 4.
		/// </summary>
		public static int TagLength
		{
			get
			{
				// The field is internal and can be set below 4 directly, so the getter raises it
				// as well.
				if(tagLength<4)
				{
					tagLength=4;
				}
				return tagLength;
			}
			set
			{
				// Values below 4 become 4, so a length of 2 is stored as 4.
				if(value<4)
				{
					tagLength=4;
					return;
				}
				tagLength=value;
			}
		}
		#endregion
	}

}
