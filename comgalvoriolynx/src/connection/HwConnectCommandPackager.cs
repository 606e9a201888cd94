using com.galvorio.lynx.service.common;
using com.galvorio.lynx.util;

namespace com.galvorio.lynx.connection
{
	/// <summary>
	/// Connect service (100), the handshake once the Bluetooth link is up: the PC sends op 1 (header only), the
	/// device answers op 2 with its result code in tag 127 (100000 = accepted, any other code = refused).
	/// </summary>
	public class HwConnectCommandPackager : AbstractCommandPackager
	{
		public const int ACCEPTED = 100000;

		protected internal override int ServiceType
		{
			get
			{
				return 100;
			}
		}

		public virtual byte[] packConnect()
		{
			return HEXUtils.hexToBytes(buildOperationTitle(1).ToString());
		}

		/// <summary>
		/// The device side's answer to packConnect.
		/// </summary>
		public virtual byte[] packConnectRespond(int code)
		{
			return HEXUtils.hexToBytes(buildOperationTitle(2).Append(buildTlv(127, HEXUtils.int2Uint32Hex(code))).ToString());
		}

		/// <returns> the device's result code, or -1 when buffer is not a connect answer. </returns>
		public virtual int unpackConnectRespond(byte[] buffer)
		{
			if (getOperationType(buffer) != 2)
			{
				return -1;
			}
			return resultCode(unpackValues(buffer), -1);
		}
	}
}
