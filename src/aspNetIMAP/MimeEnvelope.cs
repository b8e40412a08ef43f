/*
 * Holds what an IMAP client learns about one message from a FETCH response: size, UID, internal
 * date, flags and body structure, plus subject, addresses, date, priority and attachment names
 * taken from the headers. The static Parse path splits a raw response into untagged items and
 * builds one envelope per item. Each field is filled by its own pattern or parser, and a failure
 * is swallowed and replaced by a fallback value. ExtractHeaders is a separate later step: it
 * parses HeaderString into Headers and copies fields out of it, so HeaderString must be set before
 * it runs. The getters for names, addresses, flags, headers, sender and subject replace a null
 * field with an empty value.
 */
namespace aspNetIMAP {
  using System;
  using System.IO;
  using System.Text;
  using System.Collections;
  using System.Collections.Specialized;
  using System.Web;
  using System.Web.Caching;
  using System.Net.Sockets;
  using System.Text.RegularExpressions;
  using System.Globalization;
  using aspNetMime;
  using aspNetMmieInternal;

  /// <summary>
  /// Represents a MIME message envelope
  /// </summary>
  [Serializable()]
  [CLSCompliant(true)]
  public class MimeEnvelope {

    /// <summary>
    /// Initializes a new instance of the MimeEnvelope class.
    /// </summary>
    public MimeEnvelope() {
    }

    /// <summary>
    /// Initializes a new instance of the MimeEnvelope class.
    /// </summary>
    /// <param name="uniqueId">Unique identifier for the message</param>
    public MimeEnvelope(int uniqueId) {
      // Only the UID is set; every other field keeps its initializer default. CreateFromIds builds
      // envelopes this way.
      this.UniqueId = uniqueId;
    }

    #region Properties

    /// <summary>
    /// Starts as an empty array, not null, so Summary can read Length without a null check. The
    /// getter also restores an empty array if null was assigned.
    /// </summary>
    private string[] names = new string[0];
    /// <summary>
    /// Array of filenames for attached files.
    /// </summary>
    public string[] AttachmentNames {
      get {
        if (this.names == null) {
          this.names = new string[0];
        }
        return this.names;
      }
      set {
        this.names = value;
      }
    }

    private BodyStructure structure = null;
    /// <summary>
    /// Represents the body structure.
    /// </summary>
    public BodyStructure BodyStructure {
      get {
        return this.structure;
      }
      set {
        this.structure = value;
      }
    }

    private NameValueCollection cc = new NameValueCollection();
    /// <summary>
    /// Represents address in the CC header.
    /// </summary>
    public NameValueCollection CarbonCopies {
      get {
        if (cc == null) {
          cc = new NameValueCollection();
        }
        return cc;
      }
      set {
        cc = value;
      }
    }

    /// <summary>
    /// DateTime.MinValue marks an unknown date. ExtractHeaders also stores it when the Date header
    /// cannot be parsed.
    /// </summary>
    private DateTime date = DateTime.MinValue;
    /// <summary>
    /// Specifies the date of the message.
    /// </summary>
    public DateTime Date {
      get {
        return this.date;
      }
      set {
        this.date = value;
      }
    }

    /// <summary>
    /// Created lazily by the getter, so FlagTest and Summary always get a collection, even when
    /// nothing was parsed.
    /// </summary>
    private FlagCollection flags = null;
    /// <summary>
    /// Gets/Sets a collection of message flags.
    /// </summary>
    public FlagCollection Flags {
      get {
        if (flags == null) {
          flags = new FlagCollection();
        }
        return flags;
      }
      set {
        flags = value;
      }
    }

    private string from = string.Empty;
    /// <summary>
    /// Represents the address that the message is from.
    /// </summary>
    public string FromAddress {
      get {
        if (this.from == null) {
          this.from = string.Empty;
        }
        return this.from;
      }
      set {
        this.from = value;
      }
    }

    private string fromName = string.Empty;
    /// <summary>
    /// Represents the address' name that the message is from.
    /// </summary>
    public string FromName {
      get {
        if (this.fromName == null) {
          this.fromName = string.Empty;
        }
        return this.fromName;
      }
      set {
        this.fromName = value;
      }
    }

    private HeaderCollection headers = null;
    /// <summary>
    /// Represents the message header string
    /// </summary>
    public HeaderCollection Headers {
      get {
        if (headers == null) {
          headers = new HeaderCollection();
        }
        return headers;
      }
      set {
        headers = value;
      }
    }

    /// <summary>
    /// Raw header text. It is parsed into Headers only when it is non-empty, so an empty string
    /// leaves any existing Headers untouched. Unlike the other string properties, this getter does
    /// not replace null.
    /// </summary>
    private string headerString = string.Empty;
    /// <summary>
    /// Represents the string form of the message header
    /// </summary>
    public string HeaderString {
      get {
        return this.headerString;
      }
      set {
        this.headerString = value;
      }
    }

    private DateTime internaldate = DateTime.MinValue;
    /// <summary>
    /// Represents the date/time associated with the message.
    /// </summary>
    public DateTime InternalDate {
      get {
        return this.internaldate;
      }
      set {
        this.internaldate = value;
      }
    }

    /// <summary>
    /// ExtractHeaders only ever moves this to Highest or Lowest. Unrecognised priority values leave
    /// it as Normal, or as whatever it held before.
    /// </summary>
    private MimePriority priority = MimePriority.Normal;
    /// <summary>
    /// Specifies the level of priority for the message
    /// </summary>
    public MimePriority Priority {
      get {
        return this.priority;
      }
      set {
        this.priority = value;
      }
    }

    /// <summary>
    /// Parse stores -1 here when no SIZE value can be extracted, so both 0 and -1 can mean the size
    /// is unknown.
    /// </summary>
    private int size = 0;
    /// <summary>
    /// Represents the size of the message.  
    /// </summary>
    public int Size {
      get {
        return this.size;
      }
      set {
        this.size = value;
      }
    }

    private string subject = string.Empty;
    /// <summary>
    /// Specifies the subject of the message
    /// </summary>
    public string Subject {
      get {
        if (this.subject == null) {
          this.subject = string.Empty;
        }
        return this.subject;
      }
      set {
        this.subject = value;
      }
    }

    private NameValueCollection to = new NameValueCollection();
    /// <summary>
    /// Represents address(es) of those in the To header.
    /// </summary>
    public NameValueCollection To {
      get {
        if (to == null) {
          to = new NameValueCollection();
        }
        return to;
      }
      set {
        to = value;
      }
    }

    /// <summary>
    /// Parse stores -1 when no UID can be extracted. GetFlags then receives that -1.
    /// </summary>
    private int uniqueId = 0;
    /// <summary>
    /// Unique identifier for the message
    /// </summary>
    public int UniqueId {
      get {
        return this.uniqueId;
      }
      set {
        this.uniqueId = value;
      }
    }

    #endregion

    #region Methods

    /// <summary>
    /// Indicates whether the message has been replied to.
    /// </summary>
    public bool IsAnswered() {
      // Each Is... method maps a FlagTypes value to its flag text through FlagTest. The method
      // returns true only if Flags contains that text.
      return this.FlagTest(FlagTypes.Answered);
    }

    /// <summary>
    /// Indicates whether the message is a draft.
    /// </summary>
    public bool IsDrafted() {
      return this.FlagTest(FlagTypes.Draft);
    }

    /// <summary>
    /// Indicates whether the message has been marked as flagged for attention.
    /// </summary>
    public bool IsFlagged() {
      return this.FlagTest(FlagTypes.Flagged);
    }

    /// <summary>
    /// Indicates whether the message has been viewed.
    /// </summary>
    public bool IsRead() {
      return this.FlagTest(FlagTypes.Seen);
    }

    /// <summary>
    /// Indicates whether the message is recent.
    /// </summary>
    public bool IsRecent() {
      return this.FlagTest(FlagTypes.Recent);
    }

    /// <summary>
    /// A string representation of the message envelope.
    /// </summary>
    public string Summary() {
      StringBuilder sb = new StringBuilder();
      // n is a format string from the resources. Each AppendFormat call fills it with a label and
      // a value, producing one line of the summary.
      string n = ResourceStrings.Get(ResourceStrings.Key.Line);
      sb.AppendFormat(n, ResourceStrings.Get(ResourceStrings.Key.UniqueId), this.UniqueId);
      sb.AppendFormat(n, ResourceStrings.Get(ResourceStrings.Key.Size), Size);
      sb.AppendFormat(n, ResourceStrings.Get(ResourceStrings.Key.Flags), this.Flags);
      // The "d" short-date pattern uses the invariant culture, so the output does not vary with
      // the server culture. Unset dates print the date of DateTime.MinValue.
      sb.AppendFormat(n, ResourceStrings.Get(ResourceStrings.Key.InternalDate), InternalDate.ToString("d", DateTimeFormatInfo.InvariantInfo));
      sb.AppendFormat(n, ResourceStrings.Get(ResourceStrings.Key.Date), Date.ToString("d", DateTimeFormatInfo.InvariantInfo));
      sb.AppendFormat(n, ResourceStrings.Get(ResourceStrings.Key.FromAddress), this.FromAddress);
      sb.AppendFormat(n, ResourceStrings.Get(ResourceStrings.Key.FromName), this.FromName);
      sb.AppendFormat(n, ResourceStrings.Get(ResourceStrings.Key.NumberOfTo), this.To.Count);
      // Enumerating a NameValueCollection yields its keys, which are email addresses, and the
      // indexer gives the display name. So each line shows the name first and the address second.
      if (this.to != null && this.to.Count > 0) {
        foreach (string k in this.to) {
          sb.AppendFormat(n, this.to[k], k);
        }
      }
      sb.AppendFormat(n, ResourceStrings.Get(ResourceStrings.Key.NumberOfCc), this.CarbonCopies.Count);
      if (this.cc != null && this.cc.Count > 0) {
        foreach (string k in this.cc) {
          sb.AppendFormat(n, this.cc[k], k);
        }
      }
      sb.AppendFormat(n, ResourceStrings.Get(ResourceStrings.Key.Subject), this.Subject);
      sb.AppendFormat(n, ResourceStrings.Get(ResourceStrings.Key.Priority), this.Priority.ToString());
      // Attachment names are appended raw, one per line, without the label format used for other
      // lines.
      sb.AppendFormat(n, ResourceStrings.Get(ResourceStrings.Key.NumberOfAttachments), this.AttachmentNames.Length);
      if (this.AttachmentNames != null && this.AttachmentNames.Length > 0) {
        foreach (string name in this.AttachmentNames) {
          sb.Append(name + ResourceStrings.Get(ResourceStrings.Key.Newline));
        }
      }
      sb.AppendFormat(n, ResourceStrings.Get(ResourceStrings.Key.IsAnswered), this.IsAnswered());
      sb.AppendFormat(n, ResourceStrings.Get(ResourceStrings.Key.IsDrafted), this.IsDrafted());
      sb.AppendFormat(n, ResourceStrings.Get(ResourceStrings.Key.IsFlagged), this.IsFlagged());
      sb.AppendFormat(n, ResourceStrings.Get(ResourceStrings.Key.IsRead), this.IsRead());
      sb.AppendFormat(n, ResourceStrings.Get(ResourceStrings.Key.IsRecent), this.IsRecent());
      // The header text and the body structure follow their labels verbatim. The BodyStructure
      // label is still written when there is no structure to print.
      sb.Append(ResourceStrings.Get(ResourceStrings.Key.HeaderString));
      sb.Append(ResourceStrings.Get(ResourceStrings.Key.Newline));
      sb.Append(this.HeaderString);
      sb.Append(ResourceStrings.Get(ResourceStrings.Key.NewlineNewline));
      sb.Append(ResourceStrings.Get(ResourceStrings.Key.BodyStructure));
      sb.Append(ResourceStrings.Get(ResourceStrings.Key.Newline));
      if (this.BodyStructure != null) {
        sb.Append(this.BodyStructure.ToString());
      }
      return sb.ToString();
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Every step below reads Headers, so the header text is parsed first. A parse failure is
    /// swallowed, and Headers then keeps its earlier contents or stays an empty lazy collection.
    /// </summary>
    internal void ExtractHeaders() {
      try {
        ParseHeaderToHeaders();
      } catch { }
      Header h;
      if (this.Headers.Count > 0) {
        h = this.Headers["Subject"];
        if (h != null && h.Value != null) {
          this.Subject = h.Value;
        }
      }
      // To and Cc are replaced with new collections on every call. A missing header leaves them
      // empty and drops any earlier values.
      this.to = ToAddresses("To");
      this.cc = ToAddresses("Cc");
      // The first entry's key, its email address, becomes the sender address, and its value
      // becomes the sender name. With no From header, the previous sender fields are kept.
      NameValueCollection f = ToAddresses("From");
      if (f.Count > 0) {
        this.from = f.Keys[0];
        this.fromName = f[0];
      }
      if (this.Headers.Count > 0) {
        h = this.Headers["Date"];
        if (h != null && h.Value != null) {
          try {
            // A Date value that cannot be parsed resets Date to MinValue. A missing Date header
            // leaves the existing value.
            this.Date = IMAPUtility.FromRFC822Date(h.Value);
          } catch {
            this.Date = DateTime.MinValue;
          }
        }
      }
      // Priority headers are tried in this order: Priority, Importance, x-msmail-priority,
      // X-Priority. Each value is lower-cased and trimmed, and the first recognised value wins.
      // Example: "Importance: High " becomes "high" and gives Highest, while "X-Priority: 3"
      // matches neither "1" nor "5" and changes nothing.
      bool found = false;
      string sp = string.Empty;
      h = this.Headers["Priority"];
      if (h != null && h.Value != null) {
        sp = h.Value.ToLower().Trim();
        if (sp == ResourceStrings.Get(ResourceStrings.Key.PriorityHighValue)) {
          this.Priority = MimePriority.Highest;
          found = true;
        } else if (sp == ResourceStrings.Get(ResourceStrings.Key.PriorityLowValue)) {
          this.Priority = MimePriority.Lowest;
          found = true;
        }
      }
      if (!found) {
        h = this.Headers["Importance"];
        if (h != null && h.Value != null) {
          sp = h.Value.ToLower().Trim();
          if (sp == "high") {
            this.Priority = MimePriority.Highest;
            found = true;
          } else if (sp == "low") {
            this.Priority = MimePriority.Lowest;
            found = true;
          }
        }
      }
      if (!found) {
        h = this.Headers["x-msmail-priority"];
        if (h != null && h.Value != null) {
          sp = h.Value.ToLower().Trim();
          if (sp == "high") {
            this.Priority = MimePriority.Highest;
            found = true;
          } else if (sp == "low") {
            this.Priority = MimePriority.Lowest;
            found = true;
          }
        }
      }
      if (!found) {
        h = this.Headers["X-Priority"];
        if (h != null && h.Value != null) {
          sp = h.Value.ToLower().Trim();
          // Only the exact trimmed values "1" and "5" count here. "1 (Highest)" becomes "1
          // (highest)" after lower-casing and is ignored.
          if (sp == "1") {
            this.Priority = MimePriority.Highest;
            found = true;
          } else if (sp == "5") {
            this.Priority = MimePriority.Lowest;
            found = true;
          }
        }
      }
      // Attachment names are rebuilt only when the body structure reports attachments; otherwise
      // earlier names stay. Unlike SetAttachmentNames, a null DecodedName is copied as is.
      if (this.BodyStructure != null) {
        BodyStructureAttachment[] attach = this.BodyStructure.Attachments();
        if (attach != null && attach.Length > 0) {
          this.AttachmentNames = new string[attach.Length];
          for (int i = 0; i < attach.Length; i++) {
            BodyStructureAttachment ba = attach[i];
            this.AttachmentNames[i] = ba.DecodedName();
          }
        }
      }
    }
    /// <summary>
    /// Builds a collection keyed by email address with the display name as the value, using empty
    /// text for a missing name. A repeated address is assigned twice, and the later name replaces
    /// the earlier one. A missing header yields an empty collection.
    /// </summary>
    private NameValueCollection ToAddresses(string headerName) {
      NameValueCollection retval = new NameValueCollection();
      if (this.Headers[headerName] != null) {
        Header h = this.Headers[headerName];
        if (h.Addresses != null && h.Addresses.Count > 0) {
          string n;
          foreach (Address address in h.Addresses) {
            n = address.Name;
            if (n == null) {
              n = string.Empty;
            }
            retval[address.EmailAddress] = n;
          }
        }
      }
      return retval;
    }

    /// <summary>
    /// Headers is replaced only when there is header text to parse. Exceptions from ParseString
    /// reach the caller, and ExtractHeaders catches them.
    /// </summary>
    private void ParseHeaderToHeaders() {
      if (this.HeaderString != null && this.HeaderString.Length > 0) {
        this.Headers = aspNetMime.HeaderCollection.ParseString(this.HeaderString);
      }
    }

    /// <summary>
    /// The Flags getter creates an empty collection on demand, so this check passes and an envelope
    /// without parsed flags reports false for every flag.
    /// </summary>
    private bool FlagTest(FlagTypes flag) {
      bool retval = false;
      if (this.Flags != null) {
        retval = this.Flags.Contains(Flag.FlagTypeToText(flag));
      }
      return retval;
    }

    #endregion

    #region Parsing Methods

    /// <summary>
    /// Parses a fetch response into message envelopes.
    /// </summary>
    /// <param name="response">Connection.ResponseString</param>
    /// <param name="tag">The tag of the command that was sent</param>
    public static MimeEnvelope[] Parse(string response, string tag) {
      // The public overload always extracts the body structure and attachment names.
      return Parse(response, tag, true);
    }
    /// <summary>
    /// Every untagged item becomes an envelope, and each field is extracted in its own try block. A
    /// failure sets Size and UniqueId to -1, InternalDate to MinValue and Flags to an empty
    /// collection, and leaves BodyStructure null. The UID is read before the flags because GetFlags
    /// needs it. withHeaderString controls only the body-structure and attachment steps;
    /// HeaderString is never set here.
    /// </summary>
    private static MimeEnvelope[] Parse(string response, string tag, bool withHeaderString) {
      StringCollection data = GetFetchResponse(response, tag);
      MimeEnvelope[] retval = new MimeEnvelope[0];
      ArrayList list = new ArrayList();
      MimeEnvelope me;
      foreach (string item in data) {
        me = new MimeEnvelope();
        try {
          me.Size = GetSize(item);
        } catch {
          me.Size = -1;
        }
        try {
          me.UniqueId = GetUid(item);
        } catch {
          me.UniqueId = -1;
        }
        try {
          me.InternalDate = GetInternalDateTime(item);
        } catch {
          me.InternalDate = DateTime.MinValue;
        }
        try {
          me.Flags = GetFlags(item, me.UniqueId);
        } catch {
          me.Flags = new FlagCollection();
        }
        if (withHeaderString) {
          try {
            me.BodyStructure = GetBodyStructure(item);
          } catch { }
          try {
            SetAttachmentNames(me);
          } catch { }
        }
        list.Add(me);
      }
      // A response with no untagged items returns a zero-length array, not null.
      if (list.Count > 0) {
        retval = (MimeEnvelope[])list.ToArray(typeof(MimeEnvelope));
      }
      return retval;
    }
    /// <summary>
    /// Lines starting with "* " start a new item. Other lines are appended, with a newline, to the
    /// latest item, until a line starting with the command tag appears. Example: "* 1 FETCH (UID 7
    /// ...", then "Subject: x", then "A1 OK" gives one item of two lines. Lines before the first
    /// untagged line are dropped, and reading also stops at the first empty line.
    /// </summary>
    private static StringCollection GetFetchResponse(string response, string tag) {
      StringCollection retval = new StringCollection();
      if (response != null && response.Length > 0) {
        StringReader sr = new StringReader(response);
        string line = sr.ReadLine();
        while (line != null && line.Length > 0) {
          if (line.StartsWith("* ")) {	// untagged response
            retval.Add(line);
          } else {
            if (line.StartsWith(tag)) {
              break;
            } else if (retval.Count > 0) {
              int index = retval.Count - 1;
              retval[index] = retval[index] + ResourceStrings.Get(ResourceStrings.Key.Newline) + line;
            }
          }
          line = sr.ReadLine();
        }
        sr.Close();
      }
      return retval;
    }
    private static int GetSize(string response) {
      // Reads the named group "SIZE" through PatternCache. Parse catches any failure and stores
      // -1.
      int retval = PatternCache.ExtractGroupInt(response, PatternCache.SizePattern, "SIZE");
      return retval;
    }
    private static int GetUid(string response) {
      int retval = PatternCache.ExtractGroupInt(response, PatternCache.UidPattern, "UID");
      return retval;
    }
    private static DateTime GetInternalDateTime(string response) {
      DateTime retval = DateTime.MinValue;
      // Regex.Match never returns null. When the pattern fails, the named group's Value is empty,
      // so MinValue is returned without calling the date parser.
      Match m = PatternCache.InternalDatePattern.Match(response);
      if (m != null) {
        Group g = m.Groups["internaldate"];
        if (g != null && g.Value != null && g.Value.Length > 0) {
          retval = IMAPUtility.FromInternalIMAPDate(g.Value);
        }
      }
      return retval;
    }
    private static FlagCollection GetFlags(string response, int uid) {
      FlagCollection retval = new FlagCollection();
      Match m = PatternCache.FlagsPattern.Match(response);
      if (m != null) {
        Group flagsGroup = m.Groups["flags"];
        if (flagsGroup != null && flagsGroup.Value != null && flagsGroup.Value.Length > 0) {
          // The raw text inside the flags group and the UID are both passed to FlagCollection.
          // With no match, an empty collection is returned.
          retval = new FlagCollection(flagsGroup.Value, uid);
        }
      }
      return retval;
    }
    private static BodyStructure GetBodyStructure(string response) {
      if (response == null) { return null; }
      // The keyword is searched for in a lower-cased copy so that any casing matches. The Bracket
      // resource is then prefixed to everything from that index on, and the result goes to the
      // BodyStructure parser. With no keyword, null is returned.
      int start = response.ToLower().IndexOf(ResourceStrings.Get(ResourceStrings.Key.bodystructure)); 	// find where the text is, case-insensitive
      if (start < 0) {
        return null;
      }
      string bs = ResourceStrings.Get(ResourceStrings.Key.Bracket) + response.Substring(start);
      BodyStructure retval = new BodyStructure(bs);
      return retval;
    }
    /// <summary>
    /// Always replaces the names array with one sized to the attachment count. Slots whose
    /// DecodedName is null stay null.
    /// </summary>
    internal static void SetAttachmentNames(MimeEnvelope envelope) {
      if (envelope == null) { return; }
      if (envelope.BodyStructure == null) { return; }
      BodyStructureAttachment[] attach = envelope.BodyStructure.Attachments();
      envelope.AttachmentNames = new string[attach.Length];
      for (int i = 0; i < attach.Length; i++) {
        BodyStructureAttachment ba = attach[i];
        if (ba.DecodedName() != null) {
          envelope.AttachmentNames[i] = ba.DecodedName();
        }
      }
    }
    /// <summary>
    /// Returns one envelope per UID, in the same order, with only UniqueId set. Null or empty input
    /// gives an empty array.
    /// </summary>
    internal static MimeEnvelope[] CreateFromIds(int[] uniqueIds) {
      MimeEnvelope[] retval = new MimeEnvelope[0];
      if (uniqueIds != null && uniqueIds.Length > 0) {
        retval = new MimeEnvelope[uniqueIds.Length];
        for (int i = 0; i < uniqueIds.Length; i++) {
          retval[i] = new MimeEnvelope(uniqueIds[i]);
        }
      }
      return retval;
    }

    #endregion

  }
}
