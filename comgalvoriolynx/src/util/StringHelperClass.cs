using System;
using System.Text;

namespace com.galvorio.lynx.util
{
	/// <summary>
	/// Java string helpers that HEXUtils calls; text is UTF-8 on both ends, as on the phone.
	/// </summary>
	internal static class StringHelperClass
	{
		internal static string SubstringSpecial(string s, int start, int end)
		{
			return s.Substring(start, end - start);
		}

		internal static string NewString(sbyte[] bytes)
		{
			return Encoding.UTF8.GetString((byte[])(Array)bytes);
		}

		internal static sbyte[] GetBytes(string s)
		{
			return (sbyte[])(Array)Encoding.UTF8.GetBytes(s);
		}
	}
}
