using System;
using System.IO;
using System.Web;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Text;
using System.Globalization;

using aspNetMime;
using aspNetMmieInternal;

namespace aspNetIMAP {
	/// <summary>
	/// IMAP protocol log.
	/// </summary>
	[Serializable()]
	[System.CLSCompliant(true)]
	public class IMAPLog : IDisposable {
		#region fields
		private bool enabled;
		private System.Text.Encoding encoding;
		private bool inMemory;
		private bool overwrite;
		private string path;
		private string lastEntry;
		private bool sendToASPNETTrace;
		private ISynchronizeInvoke synchronizingObject;
		private bool maskUsernamePassword;
		private System.IO.StreamWriter writer;
		private StringBuilder memoryLog;
		private bool disposed;
		private bool headerWritten;
		#endregion
		#region events
		/// <summary>
		/// Write to log event
		/// </summary>
		[NonSerialized] 
		WriteLogEntryEventHandler WriteLogEntryEvent = null;

		/// <summary>
		/// Add event handler
		/// </summary>
		public event WriteLogEntryEventHandler WriteLogEntry {
			add { WriteLogEntryEvent += value; }
			remove { WriteLogEntryEvent -= value; }
		}

		/// <summary>
		/// Fire WriteLogEntry *event*
		/// </summary>
		/// <param name="e">Event parameter</param>
		protected virtual void OnWriteLogEntry(WriteLogEntryEventArgs e) {
			if (WriteLogEntryEvent != null) {
				if (this.synchronizingObject != null) {
					// BeginInvoke is asynchronous, so handlers run later on the synchronizing
					// object's thread, and their exceptions do not reach this caller.
					this.synchronizingObject.BeginInvoke(WriteLogEntryEvent, new object[] {this, e});
				} else {
					WriteLogEntryEvent(this, e);
				}
			}
		}
		#endregion
		#region properties

		private bool fileReset = false;

		/// <summary>
		/// Enabled
		/// </summary>
		public bool Enabled { 
			get { 
				return this.enabled;
			} 
			set { 
				this.enabled = value; 
			}
		}

		/// <summary>
		/// Message Encoding
		/// </summary>
		[XmlIgnore] 
		public System.Text.Encoding Encoding {
			get {
				return this.encoding;
			}
			set {
				this.encoding = value;
			}
		}

		/// <summary>
		/// In-Memory
		/// </summary>
		public bool InMemory {
			get {
				return this.inMemory;
			}
			set {
				// The buffer is created on first enable and kept when InMemory is turned off, so
				// earlier text stays readable through ToString.
				if (value == true && this.memoryLog == null) {
					this.memoryLog = new StringBuilder();
				}

				this.inMemory = value;
			}
		}

		/// <summary>
		/// Overwrite
		/// </summary>
		public bool Overwrite {
			get {
				return this.overwrite;
			}
			set {
				this.overwrite = value;
			}
		}

		/// <summary>
		/// Path
		/// </summary>
		public string Path {
			get {
				return this.path;
			}
			set {
				this.path = value;
			}
		}

		/// <summary>
		/// Last Log Entry
		/// </summary>
		public string LastEntry {
			get {
				return this.lastEntry;
			}
			set {
				this.lastEntry = value;
			}
		}

		/// <summary>
		/// Send to ASPNet Trace
		/// </summary>
		public bool SendToASPNETTrace {
			get {
				return this.sendToASPNETTrace;
			}
			set {
				this.sendToASPNETTrace = value;
			}
		}

		/// <summary>
		/// SynchronizingObject
		/// </summary>
		[XmlIgnore]
		public ISynchronizeInvoke SynchronizingObject {
			get {
				return this.synchronizingObject;
			}
			set {
				this.synchronizingObject = value;
			}
		}

		/// <summary>
		/// MaskUsernamePassword
		/// </summary>
		public bool MaskUsernamePassword {
			get {
				return this.maskUsernamePassword;
			}
			set {
				this.maskUsernamePassword = value;
			}
		}

		/// <summary>
		/// Writer
		/// </summary>
		[XmlIgnore] 
		public System.IO.StreamWriter Writer {
			get {
				return this.writer;
			}
			set {
				this.writer = value;
			}
		}
		#endregion
		#region ctor/dtor
		/// <summary>
		/// Constructor
		/// </summary>
		public IMAPLog() : base() {
			this.enabled = true;
			// The field is still null at this point, so this sets the UTF-8 default.
			this.encoding = this.GetEncoding(this.encoding);
			this.inMemory = false;
			this.overwrite = false;
			this.path = null;
			this.lastEntry = string.Empty;
			this.writer = null;
			this.sendToASPNETTrace = false;
			this.maskUsernamePassword = true;
			this.disposed = false;
			this.headerWritten = false;
		}

		/// <summary>
		/// constructor
		/// </summary>
		/// <param name="path">log path</param>
		public IMAPLog(string path) : this(path, false) {
		}

		/// <summary>
		/// constructor
		/// </summary>
		/// <param name="path">log path</param>
		/// <param name="open">Open log file</param>
		public IMAPLog(string path, bool open) : this() {
			// A null or blank path is rejected here. The open flag is not consulted.
			ImapHelper.RequireNonBlank("path", path);

			if (System.IO.Directory.Exists(path)) {
				// A directory path gets a file named from the current time to hundredths of a
				// second: "aspNetIMAP_" followed by 16 digits.
				string file = "aspNetIMAP_" + DateTime.Now.ToString("yyyyMMddHHmmssff");
				path = System.IO.Path.Combine(path, file);
			}

			this.path = path;
		}

		/// <summary>
		/// Destructor
		/// </summary>
		~IMAPLog() {
			this.Dispose();
		}

		/// <summary>
		/// Dispose
		/// </summary>
		public virtual void Dispose() {
			if (this.disposed == false) {
				try {
					this.CloseLogStream();
					this.writer = null;
				} catch {
					/* ignore */
				} finally {
					this.disposed = true;
					// This runs in finally, so the finalizer is suppressed even when closing the
					// writer throws.
					GC.SuppressFinalize(this);
				}
			}
		}
		#endregion
		#region open/close
		/// <summary>
		/// Close Stream Writer
		/// </summary>
		public void CloseLogStream() {
			if (this.writer != null) {
				this.writer.Flush();
				this.writer.Close();
				this.writer = null;
				// Closing the writer also turns logging off for every sink until Enabled is set
				// true again.
				this.enabled = false;
			}
		}

		/// <summary>
		/// Open a new log
		/// </summary>
		/// <param name="path">Log file path</param>
		public void OpenLog(string path) {
			// A null or blank path is ignored, and the previous path is kept.
			if (path != null && path.Trim().Length > 0) {
				this.path = path;
			}
		}
		#endregion
		#region write
		/// <summary>
		/// Write a line of text to the IMAP log
		/// </summary>
		/// <param name="line">line to write</param>
		public void WriteLineToLog(string line) {
			this.AppendEntry(line + ProtocolConstants.LineEnd, true);
		}

		/// <summary>
		/// Write an line of text to the IMAP log
		/// </summary>
		/// <param name="text">text to write</param>
		public void WriteToLog(string text) {
			this.AppendEntry(text, true);
		}
		#endregion

		/// <summary>
		/// Return the log as a string
		/// </summary>
		/// <returns>Message Text</returns>
		public override string ToString() {
			return this.ToString(false);
		}

		/// <summary>
		/// Return the log as a string
		/// </summary>
		/// <param name="reset">empty writer</param>
		/// <returns>Message Text</returns>
		public string ToString(bool reset) {
			if (this.memoryLog != null) {
				string text = this.memoryLog.ToString();

				if (reset) {
					// The text captured above is returned, and later entries start in a fresh
					// buffer.
					this.memoryLog = new StringBuilder();
				}

				return text;
			}
			// Returned only when in-memory logging was never enabled on this instance.
			return "{USE ALOGLEVEL=DEBUG IN memory Logging is on}";
		}

		/// <summary>
		/// return logging status
		/// </summary>
		internal bool IsLoggingActive() {
			if (this.enabled == false) {
				return false;
			}

			// The same sink check is repeated in WriteBytes and WriteEntry. Change all three
			// together.
			if (this.inMemory 
				|| this.writer != null 
				|| (this.path != null && this.path.Length > 0) 
				|| (this.WriteLogEntryEvent != null) 
				|| (this.sendToASPNETTrace)
				) {

				return true;
			}

			return false;
		}

		/// <summary>
		/// Write an exception message to the log file
		/// </summary>
		/// <param name="e">Exception to write</param>
		private void WriteException(Exception e) {
			if (e != null && e.Message != null) {
				this.AppendEntry(e.Message, true);
			}
		}

		/// <summary>
		/// Write the buffer (byte array) to the IMAP log
		/// </summary>
		/// <param name="buffer">byte buffer to write</param>
		/// <param name="offset">byte offset</param>
		/// <param name="count">number of bytes to write</param>
		/// <param name="timestamp">prefix with timestamp</param>
		internal void WriteBytes(byte [] buffer, int offset, int count, bool timestamp) {
			if (this.enabled == false) {
				return;
			}
	
			if (this.inMemory 
				|| this.writer != null 
				|| (this.path != null && this.path.Length > 0) 
				|| (this.WriteLogEntryEvent != null) 
				|| (this.sendToASPNETTrace)
				) {

				// An empty or null buffer records a timestamp-only entry and nothing else.
				if (buffer == null || buffer.Length == 0) {
					this.AppendEntry(String.Empty, timestamp);
					return;
				}
				
				// Raw bytes go to the file untranslated. The decoded copy below is sent with
				// writeToFile false so the file does not get the text twice. If the first entry
				// arrives this way, the header reaches every sink except the file.
				if (this.path != null && this.path.Length > 0) {
					using (System.IO.FileStream fs = System.IO.File.Open(this.path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) {
						fs.Write(buffer, offset, count);

						fs.Flush();
					}
				}

				// Setting default to UTF8 for logging...
				string response = GetEncoding(this.encoding).GetString(buffer, offset, count);
				this.WriteEntry(response, timestamp, false);
			}
		}

		/// <summary>
		/// Write the text to the log
		/// </summary>
		/// <param name="text">Text to write</param>
		/// <param name="timestamp">Prefix with timestamp</param>
		internal void AppendEntry(string text, bool timestamp) {
			this.WriteEntry(text, timestamp, true);
		}

		/// <summary>
		/// Write text to the log internally
		/// </summary>
		/// <param name="text">text to write</param>
		/// <param name="timestamp">prefix with timestamp</param>
		/// <param name="writeToFile">write to the log file</param>
		internal void WriteEntry(string text, bool timestamp, bool writeToFile) {
			if (this.enabled == false) {
				return;
			}
	
			if (this.inMemory 
				|| this.writer != null 
				|| (this.path != null && this.path.Length > 0) 
				|| (this.WriteLogEntryEvent != null) 
				|| (this.sendToASPNETTrace)
				) {

				string start = String.Empty;

				if (timestamp) {
					DateTime now = DateTime.Now;
					start = "{" + now.ToString("O", DateTimeFormatInfo.InvariantInfo) + "." + now.Millisecond.ToString("000") + "}";
				}

				string init = String.Empty;

				// The start header goes only on the first entry of this instance, prepended to it.
				// If that entry has no timestamp, the header lines carry none either.
				if (!this.headerWritten) {
					if (start.StartsWith("~")) {
						start = start.Substring(2);
					}
					init = 
						start + Environment.NewLine + "aspNetIMAP Started" + Environment.NewLine
						+ ImapHelper.GetAssemblyVersion() + Environment.NewLine
						+ DateTime.Now.ToLongDateString() + Environment.NewLine;

					MimeMessage mm = new MimeMessage();
					init = init
						+ start + Environment.NewLine + "Assembly Version: "
						+ mm.VersionNumber() + Environment.NewLine + Environment.NewLine + Environment.NewLine;
					this.headerWritten = true;
				}

				text = init + start + text;

				this.lastEntry = text;

				// HttpContext.Current is null outside a request, so the trace is skipped there
				// without error.
				if (this.sendToASPNETTrace == true && HttpContext.Current != null) {
					HttpContext.Current.Trace.Write(text);
				}

				if (this.inMemory) {
					// memoryLog is non-null here because the InMemory setter creates it.
					this.memoryLog.Append(text);
				}

				if (writeToFile && this.path != null && this.path.Length > 0) {
					// With Overwrite set, the file is deleted once per instance, before its first
					// write. Later entries append.
					if (this.overwrite && fileReset == false) {
						System.IO.File.Delete(this.path);
						fileReset = true;
					}

					// The file is opened and closed for every entry, so no handle is held between
					// writes.
					System.IO.StreamWriter sw = GetStreamWriter(this.path);
					sw.Write(text);

					sw.Flush();
					sw.Close();
					sw = null;
				}

				if (this.writer != null) {
					this.writer.Write(text);
					this.writer.Flush();
				}

				if (this.WriteLogEntryEvent != null) {
					WriteLogEntryEventArgs e = new WriteLogEntryEventArgs(text);
					OnWriteLogEntry(e);
				}
			}
		}

		private System.IO.StreamWriter GetStreamWriter(string path) {
			return new System.IO.StreamWriter(path, true, this.encoding);
		}

		/// <summary>
		/// Utility to get an encoding with default (UTF8)
		/// </summary>
		/// <param name="e">Encoding</param>
		/// <returns>Encoding</returns>
		private System.Text.Encoding GetEncoding(System.Text.Encoding e) {
			if (e != null) {
				return e;
			}
			// UTF-8 without a byte order mark. Invalid bytes are replaced rather than throwing, so
			// decoding odd server data does not abort logging.
			return new UTF8Encoding(false, false);
		}
	}
}
