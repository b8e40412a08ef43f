/*
 * Holds a fixed set of shared text values as static read-only fields, each computed once when the
 * type is initialised by passing a fixed literal to ResourceStrings.ᐁ.
 */
using System.Net.Sockets;

namespace aspNetMmieInternal
{
	/// <summary>
	/// The class declares no instance members, only static fields that are read through the type
	/// name.
	/// </summary>
	sealed internal class ProxyMessages
	{
		/// <summary>
		/// Each field keeps the value returned for its literal, so the call runs once per field
		/// rather than on every read.
		/// </summary>
		internal static readonly string ProxyText01 = ResourceStrings.ᐁ("ᓠᓠᓠᒗᓊᓜᓙᒷᓎᓝᒲᒶᒪᒹᒗᓌᓘᓖ");
    	internal static readonly string ProxyText02 = ResourceStrings.ᐁ("ᓑᓝᓝᓙᒣᒘᒘᓠᓠᓠᒗᓊᓜᓙᒷᓎᓝᒲᒶᒪᒹᒗᓌᓘᓖᒘᓕᓒᓌᓎᓗᒗᓊᓜᓙᓡ");
		internal static readonly string ProxyText03 = ResourceStrings.ᐁ("ᓊᓜᓙᓗᓎᓝᓒᓖᓊᓙ");
		internal static readonly string ProxyText04 = ResourceStrings.ᐁ("ᓎᓟᓊᓕᓞᓊᓝᓒᓘᓗ");
		internal static readonly string ProxyText05 = ResourceStrings.ᐁ("ᓙᓛᓘᓍᓞᓌᓝ");
		internal static readonly string ProxyText06 = ResourceStrings.ᐁ("ᓗᓊᓖᓎ");
		internal static readonly string ProxyText07 = ResourceStrings.ᐁ("ᓟᓎᓛᓜᓒᓘᓗ");
		internal static readonly string ProxyText08 = ResourceStrings.ᐁ("ᓕᓒᓌᓎᓗᓜᓎᓝᓢᓙᓎ");
		internal static readonly string ProxyText09 = ResourceStrings.ᐁ("ᓎᓡᓙᓒᓛᓎᓜ");
		internal static readonly string ProxyText10 = ResourceStrings.ᐁ("ᓊᓜᓙᓗᓎᓝᓒᓖᓊᓙᒗᓡᓖᓕᒗᓕᓒᓌ");
		internal static readonly string ProxyText11 = ResourceStrings.ᐁ("ᒽᓑᓎᒉᓕᓒᓌᓎᓗᓜᓎᒉᓏᓒᓕᓎᒉᓌᓊᓗᒉᓕᓘᓊᓍᓎᓍᒉᓖᓊᓗᓞᓊᓕᓕᓢᒉᓋᓢᒉᓌᓊᓕᓕᓒᓗᓐᒉᒲᒶᒪᒹᒝᒗᒵᓘᓊᓍᒵᓒᓌᓎᓗᓜᓎᒯᓒᓕᓎᒑᒗᒗᒒᒉᓘᓛᒉᒲᒶᒪᒹᒝᒗᒵᓘᓊᓍᒵᓒᓌᓎᓗᓜᓎᒼᓝᓛᓒᓗᓐᒑᒗᒗᒗᒒᒗ");
		internal static readonly string ProxyText12 = ResourceStrings.ᐁ("ᒪᓗᒉᓘᓗᓕᓒᓗᓎᒉᓟᓎᓛᓜᓒᓘᓗᒉᓘᓏᒉᓝᓑᓎᒉᓑᓎᓕᓙᒉᓏᓒᓕᓎᒉᓌᓊᓗᒉᓋᓎᒉᓏᓘᓞᓗᓍᒉᓊᓝᒉᓑᓝᓝᓙᒣᒘᒘᓠᓠᓠᒗᓊᓜᓙᒷᓎᓝᒲᒶᒪᒹᒗᓌᓘᓖᒘᓑᓎᓕᓙᒘ");
	}
}
