// Stand-in: a plain replacement of the outside spam blacklist service client (namespace aspNetMime).
// The service cannot be reached from this machine, so it lists nothing: IsBlackListed is false.
using System;

namespace aspNetMime
{
	[Serializable]
	public class BlackListChecker
	{
		private string text = string.Empty;

		public BlackListChecker()
		{
		}

		/// <summary>
		/// Keeps the message text to check.
		/// </summary>
		public void LoadText(string messageText)
		{
			text = messageText;
		}

		/// <summary>
		/// No blacklist service is reachable, so no message is ever listed.
		/// </summary>
		public bool IsBlackListed()
		{
			return false;
		}
	}
}
