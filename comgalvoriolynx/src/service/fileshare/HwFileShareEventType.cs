/*
 * Six integer codes, odd for a success and even for a failure, for switching file sharing on,
 * switching it off, and the Wi-Fi ping.
 */
namespace com.galvorio.lynx.service.fileshare
{
	/// <summary>
	/// Events HwFileShareClient raises to its observer.
	/// </summary>
	public class HwFileShareEventType
	{
		public const int EVENT_TYPE_FILESHARE_ENABLE_SUCCESSFULL = 1;
		public const int EVENT_TYPE_FILESHARE_ENABLE_FAILED = 2;
		public const int EVENT_TYPE_FILESHARE_DISABLE_SUCCESSFULL = 3;
		public const int EVENT_TYPE_FILESHARE_DISABLE_FAILED = 4;
		public const int EVENT_TYPE_WIFI_PING_SUCCESSFULL = 5;
		public const int EVENT_TYPE_WIFI_PING_FAILED = 6;
	}
}
