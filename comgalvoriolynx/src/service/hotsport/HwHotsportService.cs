/*
 * Answers hotspot requests on the serving side. receive maps operation 1 to enabling and 2 to
 * disabling through the holder. notify later turns the holder's outcome into a reply packet sent
 * back over the shared CommandRouter. A successful enable reply carries the holder's current Info,
 * and every other reply carries only a result code, with 100000 for success. The instance
 * registers itself with the router when constructed.
 */
using com.galvorio.lynx.connection;
using Util.Log;

namespace com.galvorio.lynx.service.hotsport
{

	public class HwHotsportService : IDataReceiver
	{

		private const string TAG = "LynxHwHotsportServer";

        private HwHotsportCommandPackager mCommandPackager;

		private CommandRouter mCommandRouter;

		private IHwHotsportHolder mHolder;

		public HwHotsportService(IHwHotsportHolder holder)
		{
			mCommandPackager = new HwHotsportCommandPackager();
			mCommandRouter = CommandRouter.Instance;
			mCommandRouter.registerCommandReceiverObserver(this);
			mHolder = holder;
		}

		public void receive(HwDevice remotDevice, int length, byte[] buffer)
		{
			Log.d(TAG, "receive");
            try
            {
                int operation = mCommandPackager.getOperationType(buffer);
                // Only operations 1 and 2 are acted on; any other number is ignored.
                switch (operation)
                {
                    case 1:
                    {
                        mHolder.setEnabled(remotDevice, true);
                        break;
                    }
                    case 2:
                    {
                        mHolder.setEnabled(remotDevice, false);
                        break;
                    }
                }
            }
            catch (System.Exception)
            {
				Log.e(TAG, "receive invalid buffer " + buffer);
            }
		}

		public virtual void notify(HwDevice remotDevice, int eventType, int code)
		{
			Log.d(TAG, "notify");
			switch (eventType)
			{
				case HwHotsportEventType.EVENT_TYPE_HOTSPORT_ENABLE_SUCCESSFULL:
				{
					// Sends operation 3 with code 100000 and mHolder.Info, which HwHotsportClient
					// unpacks as an enable success with hotspot details.
					byte[] dataBuffer = mCommandPackager.packSetServerStateRespond(true, 100000, mHolder.Info);
					Log.d(TAG, "package over ,setServerEnabled() ,data" + dataBuffer);
					mCommandRouter.send(remotDevice, dataBuffer);
					break;
				}
				case HwHotsportEventType.EVENT_TYPE_HOTSPORT_ENABLE_FAILED:
				{
					// Still operation 3, because it answers an enable request; the client reports
					// failure because the code is not 100000.
					byte[] dataBuffer = mCommandPackager.packSetServerStateRespond(true,code, null);
					Log.d(TAG, "package over ,setServerEnabled() ,data" + dataBuffer);
					mCommandRouter.send(remotDevice, dataBuffer);
					break;
				}
				case HwHotsportEventType.EVENT_TYPE_HOTSPORT_DISABLE_SUCCESSFULL:
				{
					// A successful disable has no details to return, so hotsportInfo is null.
					byte[] dataBuffer = mCommandPackager.packSetServerStateRespond(false, 100000, null);
					Log.d(TAG, "package over ,setServerEnabled() ,data" + dataBuffer);
					mCommandRouter.send(remotDevice, dataBuffer);
					break;
				}
				case HwHotsportEventType.EVENT_TYPE_HOTSPORT_DISABLE_FAILED:
				{
					byte[] dataBuffer = mCommandPackager.packSetServerStateRespond(false,code, null);
					Log.d(TAG, "package over ,setServerEnabled() ,data" + dataBuffer);
					mCommandRouter.send(remotDevice, dataBuffer);
					break;
				}
				case HwHotsportEventType.EVENT_TYPE_HOTSPORT_STATE_CHANGED:
				{
					// Operation 7 is a state-change notice; the client raises
					// EVENT_TYPE_HOTSPORT_STATE_CHANGED with this code. Event types not listed
					// send nothing.
					byte[] dataBuffer = mCommandPackager.packNotifyServerStateChanged(code);
					Log.d(TAG, "package over ,setServerEnabled() ,data" + dataBuffer);
					mCommandRouter.send(remotDevice, dataBuffer);
					break;
				}
			}
		}
	}
}
