using System.Collections.Generic;
using System.Text;
using com.galvorio.lynx.service.common;
using com.galvorio.lynx.util;

namespace com.galvorio.lynx.service.fileshare
{
	/// <summary>
	/// File-share service (102). Requests: 1/2 file share on/off with the encryption flag in tag 1, 5 Wi-Fi
	/// ping. Replies: 3/4 on/off and 6 ping, result code in tag 127 (100000 = success), then the info as text:
	/// file share 1 IP, 2 port, 3 port1, 4 file transfer port, 5 session id, 6 key; ping 1 IP, 2 test port,
	/// 3 version, 4 hotspot flag (one byte).
	/// </summary>
	public class HwFileShareCommandPackager : AbstractCommandPackager
	{
		private const int SUCCESS = 100000;

		protected internal override int ServiceType
		{
			get
			{
				return 102;
			}
		}

		public virtual byte[] packSetServerEnable(bool enabled, bool isEncrypt)
		{
			return HEXUtils.hexToBytes(buildOperationTitle(enabled ? 1 : 2).Append(buildTlv(1, isEncrypt ? "01" : "00")).ToString());
		}

		public virtual byte[] packPingWifi()
		{
			return HEXUtils.hexToBytes(buildOperationTitle(5).ToString());
		}

		/// <summary>
		/// The device side's reply to packSetServerEnable; info is sent only when it is not null.
		/// </summary>
		public virtual byte[] packSetServerEnableRespond(bool enabled, int code, FileShareInfo info)
		{
			StringBuilder dataBuilder = buildOperationTitle(enabled ? 3 : 4).Append(buildTlv(127, HEXUtils.int2Uint32Hex(code)));
			if (info != null)
			{
				string[] values = { info.mIP, info.mPort, info.mPort1, info.mFileTransPort, info.mUUID, info.mKey };
				for (int i = 0; i < values.Length; i++)
				{
					dataBuilder.Append(buildTlv(i + 1, HEXUtils.stringToHex(values[i] ?? "")));
				}
			}
			return HEXUtils.hexToBytes(dataBuilder.ToString());
		}

		/// <summary>
		/// The device side's reply to packPingWifi; info is sent only when it is not null.
		/// </summary>
		public virtual byte[] packPingWifiRespond(int code, PingInfo info)
		{
			StringBuilder dataBuilder = buildOperationTitle(6).Append(buildTlv(127, HEXUtils.int2Uint32Hex(code)));
			if (info != null)
			{
				dataBuilder.Append(buildTlv(1, HEXUtils.stringToHex(info.mIP ?? ""))).Append(buildTlv(2, HEXUtils.stringToHex(info.mPort ?? "")));
				dataBuilder.Append(buildTlv(3, HEXUtils.stringToHex(info.mVersion ?? ""))).Append(buildTlv(4, info.mIsHotSpot ? "01" : "00"));
			}
			return HEXUtils.hexToBytes(dataBuilder.ToString());
		}

		public virtual SetServerEnableRespond unpackSetServerStateRespond(byte[] buffer)
		{
			Dictionary<int, string> values = unpackValues(buffer);
			// Always non-null, so that a failure reply still reaches the observer with its code.
			FileShareInfo info = new FileShareInfo(text(values, 2), text(values, 1), text(values, 5), text(values, 6)) { mPort1 = text(values, 3), mFileTransPort = text(values, 4) };
			int code = resultCode(values, 0);
			return new SetServerEnableRespond { mCode = code, mResult = code == SUCCESS, mFileShareInfo = info };
		}

		public virtual PingWifiRespond unpackPingWifiRespond(byte[] buffer)
		{
			Dictionary<int, string> values = unpackValues(buffer);
			PingInfo info = new PingInfo { mIP = text(values, 1), mPort = text(values, 2), mVersion = text(values, 3), mIsHotSpot = values.ContainsKey(4) && HEXUtils.hexToInt(values[4]) != 0 };
			int code = resultCode(values, 0);
			return new PingWifiRespond { mCode = code, mResult = code == SUCCESS, mPingInfo = info };
		}

		private static string text(Dictionary<int, string> values, int tag)
		{
			return values.ContainsKey(tag) ? HEXUtils.hexToString(values[tag]) : null;
		}

		/// <summary>
		/// set file share state respond </summary>
		public class SetServerEnableRespond
		{
			public bool mResult;
			public int mCode;
			public FileShareInfo mFileShareInfo;
		}

		/// <summary>
		/// wifi ping respond </summary>
		public class PingWifiRespond
		{
			public bool mResult;
			public int mCode;
			public PingInfo mPingInfo;
		}
	}
}
