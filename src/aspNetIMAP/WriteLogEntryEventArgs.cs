using System;
using System.Net.Sockets;
using System.Web;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using aspNetMime;

namespace aspNetIMAP
{
	/// <summary>
	/// Summary description for Occurs when logging IMAP conversation. can be used to log more or less everythnig
	/// </summary>
	[Serializable()]
	[CLSCompliant(true)]
	public class WriteLogEntryEventArgs : EventArgs
	{
		/// <summary>
		/// Holds null until a text is supplied, by the constructor taking a string or by the
		/// setter.
		/// </summary>
		private string logEntry;
		
		/// <summary>
		/// The parameterless constructor leaves the entry null, so handlers must allow for a
		/// missing text.
		/// </summary>
		public WriteLogEntryEventArgs()
		{
		}
		
		public WriteLogEntryEventArgs(string logEntry)
		{
			this.logEntry = logEntry;
		}
		
		/// <summary>
		/// Writed log entry when used IMAP4Client.WriteLog event.
		/// </summary>
		public string LogEntry {
			get {
				return this.logEntry;
			}
			// Writable, so a handler may replace the entry text before later handlers see it.
			set {
				this.logEntry = value;
			}
		}
	}
}
