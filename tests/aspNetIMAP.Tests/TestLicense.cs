using System.Reflection;
using aspNetIMAP;
using aspNetMmieInternal;
using Xunit;

// The licence is static: tests that change it must not run beside others.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace aspNetIMAP.Tests
{
	/// <summary>
	/// Begins the tests behind the licence check: places a licence in IMAP4's private static field,
	/// as no project code does.
	/// </summary>
	internal static class TestLicense
	{
		private static readonly FieldInfo field = typeof(IMAP4).GetField("license", BindingFlags.NonPublic | BindingFlags.Static);

		internal static void Install()
		{
			ImapMessage license = new ImapMessage();
			license.Folder = typeof(IMAP4).Assembly.GetName().Version.Major.ToString();
			license.Body = "test";
			field.SetValue(null, license);
		}

		internal static void Remove()
		{
			field.SetValue(null, null);
		}

		internal static IMAP4 NewClient()
		{
			Install();
			return new IMAP4();
		}
	}
}
