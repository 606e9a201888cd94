/*
 * Sends file-share commands to a remote device and turns its replies into observer events. Each
 * send method gets a byte packet from HwFileShareCommandPackager, hands it to the shared
 * CommandRouter and returns the router's result. Replies come back through receive, which reads
 * the operation number, unpacks the matching reply and calls the observer with an event type and a
 * payload.
 */
using System;
using com.galvorio.lynx.connection;
using com.galvorio.lynx.service.common;
using Util.Log;

namespace com.galvorio.lynx.service.fileshare
{

	public class HwFileShareClient : IDataReceiver
	{

		private const string TAG = "LynxHwFileShareClient";

		private HwFileShareCommandPackager mCommandPackager;

		private CommandRouter mCommandRouter;

		private IHwNotifier mFileShareObserver;

		public HwFileShareClient(IHwNotifier observer)
		{
			mCommandPackager = new HwFileShareCommandPackager();
			mCommandRouter = CommandRouter.Instance;
			// Registering with the shared router is how this object is set up to get incoming
			// packets through receive.
			mCommandRouter.registerCommandReceiverObserver(this);
			mFileShareObserver = observer;
		}

		/// <param name="enabled"> fileshare state </param>
		/// <param name="remotDevice"> remote device which you want to send command to . </param>
		/// <returns> result of sending data , sucess or failed . </returns>
		public int setServerEnabled(bool enabled, HwDevice remotDevice , bool isEncrypt)
		{
			byte[] dataBuffer = mCommandPackager.packSetServerEnable(enabled,isEncrypt);
			Log.d(TAG, "package over ,setServerEnabled() ,data" + dataBuffer);
			return mCommandRouter.send(remotDevice, dataBuffer);
		}

		public int pingWifi(HwDevice remotDevice)
		{
			Log.d(TAG, "pingWifi remotDevice = " + remotDevice.Name);
			byte[] dataBuffer = mCommandPackager.packPingWifi();
			Log.d(TAG, "package over ,pingWifi " + dataBuffer);
			return mCommandRouter.send(remotDevice, dataBuffer);
		}

		public void receive(HwDevice remotDevice, int length, byte[] buffer)
		{
			try
			{
                // The operation number picks the reply kind: 3 answers an enable request, 4 a
                // disable request and 6 a Wi-Fi ping. Any other number matches no case and is
                // ignored.
                int operation = mCommandPackager.getOperationType(buffer);
                switch (operation)
                {
                    case 3:
                    {
				HwFileShareCommandPackager.SetServerEnableRespond respond = mCommandPackager.unpackSetServerStateRespond(buffer);
                        Log.i(TAG, "OPERATION_SET_SERVER_ENABLE_RESPOND " + respond.mFileShareInfo.mIP + respond.mFileShareInfo.mPort);
                // On success the observer gets the FileShareInfo parsed from the reply, and on
                // failure only the integer result code, so observers must check the event type
                // before casting the payload.
                if (respond.mResult)
                {
                    mFileShareObserver.onNotify(remotDevice, HwFileShareEventType.EVENT_TYPE_FILESHARE_ENABLE_SUCCESSFULL, respond.mFileShareInfo);
                }
                else
                {
                    mFileShareObserver.onNotify(remotDevice, HwFileShareEventType.EVENT_TYPE_FILESHARE_ENABLE_FAILED, respond.mCode);
                }
                        break;
                    }
                    case 4:
                    {
				HwFileShareCommandPackager.SetServerEnableRespond respond = mCommandPackager.unpackSetServerStateRespond(buffer);
                // Disable replies carry no share details, so both outcomes pass only the result
                // code.
                mFileShareObserver.onNotify(remotDevice, respond.mResult ? HwFileShareEventType.EVENT_TYPE_FILESHARE_DISABLE_SUCCESSFULL : HwFileShareEventType.EVENT_TYPE_FILESHARE_DISABLE_FAILED, respond.mCode);
                        break;
                    }
                    case 6:
                    {
				HwFileShareCommandPackager.PingWifiRespond respond = mCommandPackager.unpackPingWifiRespond(buffer);
                // As with enabling, success passes the parsed ping details and failure passes the
                // result code.
                if (respond.mResult)
                {
                    mFileShareObserver.onNotify(remotDevice, HwFileShareEventType.EVENT_TYPE_WIFI_PING_SUCCESSFULL, respond.mPingInfo);
                }
                else
                {
                    mFileShareObserver.onNotify(remotDevice, HwFileShareEventType.EVENT_TYPE_WIFI_PING_FAILED, respond.mCode);
                }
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
