/*
 * Builds and parses hotspot packets. Every packet starts with the header from buildOperationTitle
 * for one operation number, optionally followed by TLV items written as hex text, and the whole
 * hex string is turned into bytes with HEXUtils.hexToBytes. Parsing reverses this: bytes become
 * uppercase hex, getValue yields the body, TlvUtils splits it into items, and a switch on each tag
 * fills the result. Tag 127 carries a four-byte result code, and tags 1, 2, 7 and 8 carry the
 * SSID, password, mobile data state and hotspot IP.
 */
using com.galvorio.lynx.service.common;
using System;
using System.Text;
using com.galvorio.lynx.util;


namespace com.galvorio.lynx.service.hotsport
{

	public class HwHotsportCommandPackager : AbstractCommandPackager
	{

		private const string TAG = "LynxHwHotsportCommandPackager";

		protected internal override int ServiceType
		{
			get
			{
				return 101;
			}
		}

		/// <summary>
		/// set hotspot state
		/// </summary>
		/// <param name="enable"> hotspot state </param>
		/// <returns> data packaged </returns>
		public virtual byte[] packSetServerState(bool enable)
		{
			// common part
			string dataHexString = buildOperationTitle(enable ? 1 : 2).ToString();
			// Builds a packet with only a header: operation 1 when enabling, 2 when disabling.
			byte[] dataBuffer = HEXUtils.hexToBytes(dataHexString);
			return dataBuffer;
		}

		/// <summary>
		/// set hotspot   moblie    data   sharing  state
		/// </summary>
		/// <param name="enable">  hotspot   moblie  data  state </param>
		/// <returns></returns>
		public virtual byte[] packSetHotDataState(bool enable)
		{
			// common part
			string dataHexString = buildOperationTitle(enable ? 8 : 9).ToString();
			byte[] dataBuffer = HEXUtils.hexToBytes(dataHexString);
			return dataBuffer;
		}

		/// <summary>
		/// send hotspot auto connect state
		/// </summary>
		/// <param name="isopened"> hotspot auto connect state </param>
		/// <returns></returns>
		public virtual byte[] packSendHotDataState(bool isopened)
		{
			// common part
			string dataHexString = buildOperationTitle(isopened ? 11 : 12).ToString();
			byte[] dataBuffer = HEXUtils.hexToBytes(dataHexString);
			return dataBuffer;
		}

		/// <summary>
		/// set hotspot respond 
		/// </summary>
		/// <param name="enable"> hotspot state </param>
		/// <param name="code"> resultcode </param>
		/// <param name="hotsportInfo"> hotspot respond data </param>
		/// <returns></returns>
		public virtual byte[] packSetServerStateRespond(bool enable, int code, HotsportInfo hotsportInfo)
		{
			// part 1 , common
			StringBuilder dataBuilder = new StringBuilder("");
			// Operation 3 answers an enable request and 4 a disable request; success or failure is
			// carried only by the code.
			dataBuilder.Append(buildOperationTitle(enable ? 3 : 4));

			// part 2 , respond param
			dataBuilder.Append(HEXUtils.intToHex(127) + HEXUtils.intToHex(4) + HEXUtils.int2Uint32Hex(code));

			// The result item before this check is always written as tag 7f, length 04 and the
			// code in eight big-endian digits, so code 100000 gives 7f04000186a0. Hotspot details
			// follow only when hotsportInfo is non-null.
			if (hotsportInfo != null)
			{
				// part 3 , ssid
				string ssidString = HEXUtils.stringToHex(hotsportInfo.mSSID);
				// Each length is the hex text length halved, which is the byte count. intToHex
				// writes it as one byte, which matches the single-byte TLV length form for 0 to
				// 127 bytes.
				dataBuilder.Append(HEXUtils.intToHex(1) + HEXUtils.intToHex(ssidString.Length / 2) + ssidString);

				// part 4 , password
				string passwordString = HEXUtils.stringToHex(hotsportInfo.mPassword);
				dataBuilder.Append(HEXUtils.intToHex(2) + HEXUtils.intToHex(passwordString.Length / 2) + passwordString);

				// The mobile data state goes out as a four-byte big-endian integer, so its length
				// byte is always 04.
				string dataStateString = HEXUtils.int2Uint32Hex(hotsportInfo.mMoblieDataState);
				dataBuilder.Append(HEXUtils.intToHex(7) + HEXUtils.intToHex(dataStateString.Length / 2) + dataStateString);

				string hotspotIp = HEXUtils.stringToHex(hotsportInfo.mHotspotIp);
				dataBuilder.Append(HEXUtils.intToHex(8) + HEXUtils.intToHex(hotspotIp.Length / 2) + hotspotIp);
			}

			string dataHexString = dataBuilder.ToString();
			byte[] dataBuffer = HEXUtils.hexToBytes(dataHexString);
			return dataBuffer;
		}

		public virtual byte[] packNotifyServerStateChanged(int code)
		{
			// part 1 , common
			StringBuilder dataBuilder = new StringBuilder("");
			// Operation 7 carries only the result item and is read back by
			// unpackNotifyServerStateChanged.
			dataBuilder.Append(buildOperationTitle(7));

			// part 2 , respond param
			dataBuilder.Append(HEXUtils.intToHex(127) + HEXUtils.intToHex(4) + HEXUtils.int2Uint32Hex(code));

			string dataHexString = dataBuilder.ToString();
			byte[] dataBuffer = HEXUtils.hexToBytes(dataHexString);
			return dataBuffer;
		}

		public virtual int unpackNotifyServerStateChanged(byte[] buffer)
		{
			// byteToHex yields uppercase hex, which hexToString needs when tag values are decoded.
			String pinBuffer = HEXUtils.byteToHex(buffer);
			String value = getValue(pinBuffer);
			TLVFather tlvFather = tlvUtil.builderTlvList(value);
			// Stays 0 when no tag 127 item is present; if several are present, the last one wins.
			int resultCode = 0;
			foreach (TLV tlv in tlvFather.tlvs)
			{
				int tag = HEXUtils.hexToInt(tlv.Tag);
				switch (tag)
				{
					case 127:
						resultCode = HEXUtils.hexToInt(tlv.Value);
						break;
				}
			}
			return resultCode;
		}

		public virtual SetServerStateRespond unpackSetServerStateRespond(byte[] buffer)
		{
			SetServerStateRespond respond = new SetServerStateRespond();
			String pinBuffer = HEXUtils.byteToHex(buffer);
			String value = getValue(pinBuffer);
			TLVFather tlvFather = tlvUtil.builderTlvList(value);

			// Created before the loop, so callers always get a non-null mHotsportInfo whose fields
			// keep their defaults when their tags are absent.
			respond.mHotsportInfo = new HotsportInfo();

			// Only the flat items are read. Items whose tag has its high bit set go into
			// tlvFather.tlvfathers and are skipped, as are unknown tags.
			foreach (TLV tlv in tlvFather.tlvs)
			{
				int tag = HEXUtils.hexToInt(tlv.Tag);
				switch (tag)
				{
					case 127:
						// hexToInt reads all eight digits as a signed int, so a negative code
						// written by int2Uint32Hex comes back unchanged.
						respond.mCode = HEXUtils.hexToInt(tlv.Value);
						respond.mResult = respond.mCode == 100000;
						break;
					case 1:
						respond.mHotsportInfo.mSSID = HEXUtils.hexToString(tlv.Value);
						break;
					case 2:
						respond.mHotsportInfo.mPassword = HEXUtils.hexToString(tlv.Value);
						break;
					case 7:
						respond.mHotsportInfo.mMoblieDataState = Convert.ToInt32(tlv.Value, 16);
						break;
					case 8:
						respond.mHotsportInfo.mHotspotIp = HEXUtils.hexToString(tlv.Value);
						break;
				}
			}
			return respond;
		}

		/// <summary>
		/// Field initializers run before any constructor body, so this is ready for the unpack
		/// methods regardless of where it is declared.
		/// </summary>
		private TlvUtils tlvUtil = new TlvUtils();

		/// <summary>
		/// set hotspot state respond </summary>
		public class SetServerStateRespond
		{
			public bool mResult;
			public int mCode;
			public HotsportInfo mHotsportInfo;
		}
	}

}
