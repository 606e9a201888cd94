using System;
using System.Text;

namespace Util.Core
{
	/// <summary>
	/// Base64 of UTF-8 text, as stored in the device record file.
	/// </summary>
	public static class Base64
	{
		public static string EncodeBase64(string text)
		{
			return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
		}

		public static string DecodeBase64(string text)
		{
			return Encoding.UTF8.GetString(Convert.FromBase64String(text));
		}
	}
}
