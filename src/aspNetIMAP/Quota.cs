namespace aspNetIMAP {
	using System;
	using System.Text.RegularExpressions;
	using aspNetMmieInternal;

	/// <summary>
	/// Keeps track of resource usage for a message queue.
	/// </summary>
	[Serializable()]
	[CLSCompliant(true)]
	public class Quota {
		private string root = null;
		/// <summary>
		/// Absolute path to quota root.
		/// </summary>
		public string Root {
			get {
				return this.root;
			}
			set {
				this.root = value;
			}
		}

		/// <summary>
		/// -1 means the server reported no value for this resource.
		/// </summary>
		private int messageUsed = -1;
		/// <summary>
		/// Integer value of the number of messages in the queue.
		/// </summary>
		public int MessageUsed {
			get {
				return this.messageUsed;
			}
			set {
				this.messageUsed = value;
			}
		}

		private int messageTotal = -1;
		/// <summary>
		/// Integer value of the maximum number of messages allowed in the queue.
		/// </summary>
		public int MessageTotal {
			get {
				return this.messageTotal;
			}
			set {
				this.messageTotal = value;
			}
		}

		private int storageUsed = -1;
		/// <summary>
		/// Integer value of the size (in kilobytes) of the queue.
		/// </summary>
		public int StorageUsed {
			get {
				return this.storageUsed;
			}
			set {
				this.storageUsed = value;
			}
		}

		private int storageTotal = -1;
		/// <summary>
		/// Integer value of the maximum size (in kilobytes) of the queue.
		/// </summary>
		public int StorageTotal {
			get {
				return this.storageTotal;
			}
			set {
				this.storageTotal = value;
			}
		}

		/// <summary>
		/// String representation of the Quota object.
		/// </summary>
		public override string ToString() {
			string s = ResourceStrings.Get(ResourceStrings.Key.StringRepresentation);
			object[] parms = new object[4];
			parms[0] = this.storageUsed;
			parms[1] = this.storageTotal;
			parms[2] = this.messageUsed;
			parms[3] = this.messageTotal;
			s = string.Format(s, parms);
			return s;
		}
		

		/// <summary>
		/// Reads the quota root name and the storage and message usage and limits; limits that are
		/// missing or cannot be parsed stay -1.
		/// </summary>
		internal static Quota ParseQuota(string response) {
			Quota retval = new Quota();
			if (response == null || response.Trim().Length == 0) {
				return retval;
			}
			response = response.Trim();
			string token;
			foreach (string line in ImapHelper.SplitArguments(response)) {
				token = line.Trim();
				// The root is the fourth token on the line that holds the quota-root keyword;
				// later such lines overwrite earlier ones.
				if (token.ToLower().IndexOf(ResourceStrings.Get(ResourceStrings.Key.Quotaroot)) > -1) {
					string t = string.Empty;
					int i = 0,
							j = token.Length,
							k = 0;
					while (i < j) {
						ImapHelper.ParseNextToken(ref t, ref token, ref i);
						k++;
						if (k == 4) {
							retval.Root = ImapHelper.TrimQuotes(t);
							break;
						}
					}
				}
			}
			// With no quota data matched, only Root is set and all counts stay -1.
			string quotaResponse = PatternCache.QuotaPattern.Match(response).Value.Trim();
			if (quotaResponse.Length == 0) {
				return retval;
			}
			MatchCollection mc = PatternCache.QuotaResourcePattern.Matches(quotaResponse);
			string type;
			foreach (Match m in mc) {
				// Resource names are compared in lowercase, so the keys they are checked against
				// must be lowercase.
				type = m.Groups["resource"].Value.ToLower();
				if (type == ResourceStrings.Get(ResourceStrings.Key.Storage)) {
					// A value that is not an integer, or overflows Int32, is skipped and the field
					// keeps -1.
					try {
						retval.StorageUsed = int.Parse(m.Groups["usage"].Value.Trim());
					} catch { }
					try {
						retval.StorageTotal = int.Parse(m.Groups["limit"].Value.Trim());
					} catch { }
				} else if (type == ResourceStrings.Get(ResourceStrings.Key.Message)) {
					try {
						retval.MessageUsed = int.Parse(m.Groups["usage"].Value.Trim());
					} catch { }
					try {
						retval.MessageTotal = int.Parse(m.Groups["limit"].Value.Trim());
					} catch { }
				}
			}
			return retval;
		}

	}
}
