using System.Collections.Generic;
using System.Linq;
using System.Threading;
using com.galvorio.lynx.adapter.api;
using com.galvorio.lynx.security;
using Util.Log;

namespace com.galvorio.lynx.connection
{
	/// <summary>
	/// The PC end of the lynx link over Bluetooth. Handshake: once the connector has the link, the PC sends the
	/// connect request (service 100, op 1) and the phone answers op 2 with tag 127 = 100000 to accept or another code
	/// to refuse (HwConnectCommandPackager); no answer within 10 s, or a link that ends first, is a failure. A reader
	/// thread per link hands each message to the CommandRouter's receivers until the link closes; whoever ends a
	/// reported link (disconnectBluetooth or the reader) reports the remaining devices to the listener.
	/// </summary>
	public class HwLynxStack : IDataReceiver
	{
		private const string TAG = "LynxHwLynxStack";

		private const int HANDSHAKE_TIMEOUT_MS = 10000;

		private sealed class Link
		{
			internal HwDevice device;
			internal ICommandChannel channel;
			internal bool reported;
			internal int code = -1;
			internal readonly ManualResetEventSlim answered = new ManualResetEventSlim(false);
		}

		private readonly IHwDeviceListener mListener;

		private readonly HwConnectCommandPackager mPackager = new HwConnectCommandPackager();

		private readonly List<Link> mLinks = new List<Link>();

		public HwLynxStack(IHwDeviceListener listener)
		{
			mListener = listener;
			CommandRouter.Instance.registerCommandReceiverObserver(this);
		}

		/// <returns> 0 when linked, 1 when the phone (or this side's security listener) refuses, -1 when it fails.
		/// The listener is told the new device list on the calling thread before this returns. </returns>
		public int connectBluetooth(string mac)
		{
			IBluetoothConnector connector = HwLynxPlatformAdapterFactory.getInstance().getBluetoothConnector();
			ICommandChannel channel = connector == null ? null : connector.connect(mac);
			if (channel == null)
			{
				return -1;
			}
			Link link = new Link { device = new HwDevice(channel.getName(), channel.getMacString()), channel = channel };
			lock (mLinks)
			{
				mLinks.Add(link);
			}
			CommandRouter.Instance.attach(link.device, channel);
			new Thread(() => read(link)) { IsBackground = true, Name = TAG }.Start();

			bool answered = CommandRouter.Instance.send(link.device, mPackager.packConnect()) == 0 && link.answered.Wait(HANDSHAKE_TIMEOUT_MS);
			IHwSecurityListener security = mListener as IHwSecurityListener;
			int ret = !answered || link.code == -1 ? -1
				: link.code == HwConnectCommandPackager.ACCEPTED && (security == null || security.onConnecting(link.device, 0, channel.getType())) ? 0 : 1;
			List<HwDevice> devices = null;
			lock (mLinks)
			{
				if (ret == 0 && mLinks.Contains(link))
				{
					link.reported = true;
					devices = reportedDevices();
				}
			}
			if (devices == null)
			{
				Log.i(TAG, "connectBluetooth " + mac + " not linked, code " + link.code);
				channel.close();
				return ret == 0 ? -1 : ret;
			}
			mListener.onDeviceListChanged(devices);
			return 0;
		}

		public void disconnectBluetooth(HwDevice device)
		{
			Link link;
			lock (mLinks)
			{
				link = mLinks.FirstOrDefault(l => l.device == device);
			}
			if (link != null)
			{
				end(link);
			}
		}

		/// <summary>
		/// The phone's answer to the connect request.
		/// </summary>
		public void receive(HwDevice remotDevice, int length, byte[] buffer)
		{
			int code = mPackager.unpackConnectRespond(buffer);
			Link link;
			lock (mLinks)
			{
				link = mLinks.FirstOrDefault(l => l.device == remotDevice);
			}
			if (code != -1 && link != null)
			{
				link.code = code;
				link.answered.Set();
			}
		}

		private void read(Link link)
		{
			CommandRouter.Instance.pump(link.device, link.channel);
			Log.i(TAG, "link to " + link.device.BtMacAddr + " ended");
			end(link);
			link.answered.Set();
		}

		private void end(Link link)
		{
			List<HwDevice> devices = null;
			lock (mLinks)
			{
				if (mLinks.Remove(link) && link.reported)
				{
					devices = reportedDevices();
				}
			}
			CommandRouter.Instance.detach(link.device);
			link.channel.close();
			if (devices != null)
			{
				mListener.onDeviceListChanged(devices);
			}
		}

		private List<HwDevice> reportedDevices()
		{
			return mLinks.Where(l => l.reported).Select(l => l.device).ToList();
		}
	}
}
