namespace aspNetMmieInternal
{
	/// <summary>
	/// Texts of argument errors.
	/// </summary>
	internal sealed class Messages
	{
		internal static readonly string PropertyCanNotBeNullOrEmpty = "The property can not be null or empty.";
		internal static readonly string ValueMustBeGreaterThanZero = "The value must be greater than zero.";

		/// <summary>
		/// Private constructor: the class holds only static texts and has no instances.
		/// </summary>
		private Messages()
		{
		}
	}
}
