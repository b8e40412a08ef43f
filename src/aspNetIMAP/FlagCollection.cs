using System;
using System.Collections;
using System.Text;

namespace aspNetIMAP
{
	/// <summary>
	/// The flags of a message or folder.
	/// </summary>
	[Serializable]
	[CLSCompliant(true)]
	public class FlagCollection : CollectionBase
	{
		private int uniqueId = -1;

		public FlagCollection()
		{
		}

		/// <summary>
		/// flags is a flag list such as "\Seen \Answered" or "(\Seen $Label1)".
		/// </summary>
		public FlagCollection(string flags) : this(flags, -1)
		{
		}

		public FlagCollection(string flags, int uid)
		{
			uniqueId = uid;
			if(flags == null)
			{
				return;
			}
			foreach(string flag in flags.Split(' ', '(', ')', '\t', '\r', '\n'))
			{
				if(flag.Length > 0)
				{
					List.Add(new Flag(flag));
				}
			}
		}

		/// <summary>
		/// The message the flags belong to; -1 when it is not known.
		/// </summary>
		public int UniqueId
		{
			get { return uniqueId; }
		}

		public Flag this[int index]
		{
			get { return (Flag)List[index]; }
		}

		/// <summary>
		/// Flags are compared by their text, ignoring case as IMAP does.
		/// </summary>
		public bool Contains(string flag)
		{
			foreach(Flag f in List)
			{
				if(string.Compare(f.ToString(), flag, true) == 0)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// The flags' texts separated by spaces.
		/// </summary>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			foreach(Flag f in List)
			{
				if(sb.Length > 0)
				{
					sb.Append(' ');
				}
				sb.Append(f.ToString());
			}
			return sb.ToString();
		}
	}
}
