using System.Diagnostics;

namespace Util.Log
{
	/// <summary>
	/// The lynx library's log: writes tagged lines to Trace.
	/// </summary>
	public static class Log
	{
		public static void d(string tag, string msg)
		{
			Trace.WriteLine(msg, "D/" + tag);
		}

		public static void i(string tag, string msg)
		{
			Trace.WriteLine(msg, "I/" + tag);
		}

		public static void e(string tag, string msg)
		{
			Trace.WriteLine(msg, "E/" + tag);
		}
	}
}
