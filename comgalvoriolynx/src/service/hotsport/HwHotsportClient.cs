/*
 * Drives a remote hotspot from the requesting side. Each of the three send methods builds a packet
 * that holds only a header through HwHotsportCommandPackager, passes it to the shared
 * CommandRouter and returns the router's result. Replies and notifications come back through
 * receive, which switches on the operation number and reports one HwHotsportEventType to the
 * observer, with a HotsportInfo, an integer code or null as payload. The instance registers with
 * the router in its constructor.
 */
using com.galvorio.lynx.connection;
using com.galvorio.lynx.service.common;
using Util.Log;

namespace com.galvorio.lynx.service.hotsport
{

	public class HwHotsportClient : IDataReceiver
	{

		private const string TAG = "LynxHwHotsportClient";

		private HwHotsportCommandPackager mCommandPackager;

		private CommandRouter mCommandRouter;

		private IHwNotifier mObserver;

		public HwHotsportClient(IHwNotifier observer)
		{
			mCommandPackager = new HwHotsportCommandPackager();
			mCommandRouter = CommandRouter.Instance;
			mCommandRouter.registerCommandReceiverObserver(this);
			mObserver = observer;
		}

		/// <param name="enabled"> hotsport state </param>
		/// <param name="remotDevice"> remote device which you want to send command to . </param>
		/// <returns> result of sending data , sucess or failed . </returns>
		public virtual int setServerEnabled(bool enabled, HwDevice remotDevice)
		{
			Log.d(TAG, "setServerEnabled enabled = " + enabled);
			// Sends operation 1 to enable and 2 to disable; HwHotsportService.receive maps these
			// to its holder's setEnabled.
			byte[] dataBuffer = mCommandPackager.packSetServerState(enabled);
			Log.d(TAG, "package over ,setServerEnabled() ,data" + dataBuffer);

			return mCommandRouter.send(remotDevice, dataBuffer);
		}

		public virtual int setHotDataEnabled(bool enabled, HwDevice remotDevice)
		{
			Log.d(TAG, "setHotDataEnabled enabled = " + enabled);
			// Sends operation 8 for true and 9 for false.
			byte[] dataBuffer = mCommandPackager.packSetHotDataState(enabled);
			Log.d(TAG, "package over ,setHotDataEnabled() ,data" + dataBuffer);

			return mCommandRouter.send(remotDevice, dataBuffer);
		}

		/// <summary>
        /// 发送自动建立连接状态：是否开启自动建立连接，单边开启移动数据的建立连接 (WLAN断开状态) 一边移动数据开启，另一边移动数据未开启 
		/// </summary>
		/// <param name="Isopen"></param>
		/// <param name="remotDevice"></param>
		/// <returns></returns>
		public virtual int sendHotDataState(bool Isopen, HwDevice remotDevice)
		{
			Log.d(TAG, "sendHotDataState enabled = " + Isopen);
			// Sends operation 11 for true and 12 for false; receive treats an incoming 12 as
			// EVENT_TYPE_HOTDATA_CLOSE.
			byte[] dataBuffer = mCommandPackager.packSendHotDataState(Isopen);
			Log.d(TAG, "package over ,sendHotDataState() ,data" + dataBuffer);

			return mCommandRouter.send(remotDevice, dataBuffer);
		}

		public void receive(HwDevice remotDevice, int length, byte[] buffer)
		{
			Log.d(TAG, "HwHotsportClient receive remotDeviceName = " + remotDevice.Name);
			try
			{
				int operation = mCommandPackager.getOperationType(buffer);
				switch (operation)
				{
					case 3:
					{
						HwHotsportCommandPackager.SetServerStateRespond result = mCommandPackager.unpackSetServerStateRespond(buffer);
						// mResult is true only when the reply's tag 127 code is 100000. Example:
						// HwHotsportService answers a successful enable with operation 3 and code
						// 100000, which lands here as EVENT_TYPE_HOTSPORT_ENABLE_SUCCESSFULL with
						// the hotspot details.
						if (result.mResult)
						{
							mObserver.onNotify(remotDevice, HwHotsportEventType.EVENT_TYPE_HOTSPORT_ENABLE_SUCCESSFULL, result.mHotsportInfo);
						}
						else
						{
							mObserver.onNotify(remotDevice, HwHotsportEventType.EVENT_TYPE_HOTSPORT_ENABLE_FAILED, result.mCode);
						}
						break;
					}
					case 4:
					{
						HwHotsportCommandPackager.SetServerStateRespond result = mCommandPackager.unpackSetServerStateRespond(buffer);
						// Disable replies are reported with the code as payload whatever the
						// outcome.
						mObserver.onNotify(remotDevice, result.mResult ? HwHotsportEventType.EVENT_TYPE_HOTSPORT_DISABLE_SUCCESSFULL : HwHotsportEventType.EVENT_TYPE_HOTSPORT_DISABLE_FAILED, result.mCode);
						break;
					}
					case 7:
					{
						// The code comes from tag 127 of the notification and is 0 when that tag
						// is absent.
						int code = mCommandPackager.unpackNotifyServerStateChanged(buffer);
						mObserver.onNotify(remotDevice, HwHotsportEventType.EVENT_TYPE_HOTSPORT_STATE_CHANGED, code);
						break;
					}
					case 8:
					{
						// Operations 8, 9, 12 and 10 have no body read here, so the payload is
						// null.
						mObserver.onNotify(remotDevice, HwHotsportEventType.EVENT_TYPE_HOTDATA_ENABLED, null);
						break;
					}
					case 9:
					{
						mObserver.onNotify(remotDevice, HwHotsportEventType.EVENT_TYPE_HOTDATA_DISABLED, null);
						break;
					}
					case 12:
					{
						mObserver.onNotify(remotDevice, HwHotsportEventType.EVENT_TYPE_HOTDATA_CLOSE, null);
						break;
					}
					case 10:
					{
						mObserver.onNotify(remotDevice, HwHotsportEventType.CANCEL_CONNECT, null);
						break;
					}

				}
			}
			catch (System.Exception)
			{
				Log.e(TAG, "receive invalid buffer " + buffer);
			}
		}

	}
}
