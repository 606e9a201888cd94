namespace com.galvorio.lynx.service.fileshare
{
	/// <summary>
	/// The phone's answer to a Wi-Fi ping: its IP, the heartbeat test port, its version ("maj.min[.x]") and
	/// whether it is a hotspot.
	/// </summary>
	public class PingInfo
	{
		public string mIP { get; set; }

		public string mPort { get; set; }

		public string mVersion { get; set; }

		public bool mIsHotSpot { get; set; }
	}
}
