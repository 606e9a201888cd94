using System;

namespace com.galvorio.lynx.security
{
	/// <summary>
	/// Session keys. The file-share reply carries the AES key (FileShareInfo.mKey) as Base64 text over the paired
	/// Bluetooth link, so there is no session secret to set up in init.
	/// </summary>
	public static class HwSessionUtil
	{
		public static void init()
		{
		}

		public static byte[] getTransAesKey(string key)
		{
			return Convert.FromBase64String(key);
		}
	}
}
