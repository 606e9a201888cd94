using com.galvorio.lynx.connection;

namespace com.galvorio.lynx.security
{
	/// <summary>
	/// Asked whether to accept a device the phone has accepted; true keeps the link.
	/// </summary>
	public interface IHwSecurityListener
	{
		bool onConnecting(HwDevice device, int authType, int channelType);
	}
}
