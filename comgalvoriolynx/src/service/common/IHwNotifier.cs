/*
 * A callback interface that reports one event for a device, given as an integer event type plus an
 * untyped payload.
 */
using com.galvorio.lynx.connection;

namespace com.galvorio.lynx.service.common
{
	public interface IHwNotifier
	{
		void onNotify(HwDevice device, int eventType, object obj);
	}
}
