using System;

namespace aspNetIMAP
{
	/// <summary>
	/// Sorting of the messages of a folder.
	/// </summary>
	[Serializable]
	[CLSCompliant(true)]
	public class SortClient
	{
		private MailFolder folder;

		public SortClient(MailFolder folder)
		{
			this.folder = folder;
		}
	}
}
