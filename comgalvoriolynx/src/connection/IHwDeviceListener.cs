using System.Collections.Generic;

namespace com.galvorio.lynx.connection
{
	/// <summary>
	/// Told the devices linked through the stack each time the list changes; an empty list means the link is gone.
	/// </summary>
	public interface IHwDeviceListener
	{
		void onDeviceListChanged(List<HwDevice> devices);
	}
}
