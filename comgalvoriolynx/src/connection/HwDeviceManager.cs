namespace com.galvorio.lynx.connection
{
	/// <summary>
	/// Created by the PC's control channel; the devices and their channels are kept by HwLynxStack and CommandRouter.
	/// </summary>
	public class HwDeviceManager
	{
	}
}
