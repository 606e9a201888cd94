using System.Collections.Generic;
using System.Text;
using com.galvorio.lynx.util;

namespace com.galvorio.lynx.service.common
{
	/// <summary>
	/// Every lynx message starts with a two-byte operation header, [service type][operation], followed by the
	/// TLV body.
	/// </summary>
	public abstract class AbstractCommandPackager
	{
		protected internal abstract int ServiceType { get; }

		/// <summary>
		/// The header as hex text.
		/// </summary>
		protected StringBuilder buildOperationTitle(int operation)
		{
			return new StringBuilder(HEXUtils.intToHex(ServiceType) + HEXUtils.intToHex(operation));
		}

		/// <summary>
		/// The operation of a message of this packager's service, or -1 for a message of another service, so
		/// that clients registered on the one router see only their own replies.
		/// </summary>
		public int getOperationType(byte[] buffer)
		{
			if (buffer == null || buffer.Length < 2 || buffer[0] != ServiceType)
			{
				return -1;
			}
			return buffer[1];
		}

		/// <summary>
		/// The TLV body of a message given as hex text, or "" when it has none.
		/// </summary>
		protected string getValue(string hex)
		{
			return hex.Length > 4 ? hex.Substring(4) : "";
		}

		/// <summary>
		/// The values of a message's TLV body by tag, as hex text.
		/// </summary>
		protected Dictionary<int, string> unpackValues(byte[] buffer)
		{
			Dictionary<int, string> values = new Dictionary<int, string>();
			foreach (TLV tlv in new TlvUtils().builderTlvList(getValue(HEXUtils.byteToHex(buffer))).tlvs)
			{
				values[HEXUtils.hexToInt(tlv.Tag)] = tlv.Value;
			}
			return values;
		}

		/// <summary>
		/// The result code of a reply (tag 127), or missing when it has none.
		/// </summary>
		protected static int resultCode(Dictionary<int, string> values, int missing)
		{
			return values.ContainsKey(127) ? HEXUtils.hexToInt(values[127]) : missing;
		}

		/// <summary>
		/// One TLV entry as hex text; valueHex holds the value bytes as hex.
		/// </summary>
		protected static string buildTlv(int tag, string valueHex)
		{
			return HEXUtils.intToHex(tag) + TlvUtils.getTLVFormatLenght(valueHex.Length / 2) + valueHex;
		}
	}
}
