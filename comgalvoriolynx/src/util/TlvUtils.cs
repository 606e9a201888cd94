/*
 * Parses TLV items held as hex text, two characters per byte, and encodes TLV lengths.
 * builderTlvList walks the text as a one-byte tag, a length decoded by getLengthAndPosition, and a
 * value of that many bytes. It recurses into values whose tag has the high bit set.
 * getTLVFormatLenght produces the one- or two-byte length form, and the LENGTH constants set the
 * range boundaries both sides use.
 */
using System;
using System.Text;

namespace com.galvorio.lynx.util
{
	/// <summary>
	/// TLV工具类
	/// </summary>
	public class TlvUtils
	{
		public static int LENGTH_HIGH_MAX = 2097151;
		public static int LENGTH_HIGH_MIN = 16384;
		public static int LENGTH_MIDDLE_MAX = 16383;
		public static int LENGTH_MIDDLE_MIN = 128;
		public static int LENGTH_LOW_MAX = 127;
		public static int LENGTH_LOW_MIN = 0;
		/// <summary>
        /// 树形完整数据TLV格式的字符串转换为对象
		/// </summary>
		/// <param name="hexString"> </param>
		/// <returns> </returns>
		public virtual TLVFather builderTlvList(string hexString)
		{
			int currentPositon = 0;
			TLVFather tlvs = new TLVFather();
			// Positions count hex characters, not bytes; an empty string gives an empty TLVFather.
			while (currentPositon != hexString.Length)
			{
				string T = hexString.Substring(currentPositon, 2);
				currentPositon += T.Length;
				// A tag that ends the text with no length after it is dropped.
				if (currentPositon < hexString.Length)
				{
					// 尚存L和V
					LPositon lp = getLengthAndPosition(hexString, currentPositon);
					int L = lp.get_vL();
					currentPositon = lp.get_position();
					string V = "";
					// 尚存V
					if (L != 0)
					{
						// A value running past the end of the text aborts the whole parse.
						if (currentPositon + (L * 2) > hexString.Length)
						{
							throw new Exception();
						}
						V = hexString.Substring(currentPositon, L * 2);
						currentPositon += V.Length;
						// Example: tag 7F has its high bit clear, so the result-code item
						// 7F04000186A0 becomes TLV(7F, 4, 000186A0). A tag such as 81 would have
						// its value parsed as a nested list.
						if ((Convert.ToInt32(T,16) >> 7) == 1)
						{
							// T的最高位是1，说明 是个树，递归
							tlvs.tlvfathers.Add(builderTlvList(V));
						}
						else
						{
							tlvs.tlvs.Add(new TLV(T, L, V));
						}
					}
					else
					{
						// A zero length still yields an item, with an empty value.
						tlvs.tlvs.Add(new TLV(T, L, V));
					}
				}
			}
			return tlvs;
		}

        /// <summary>
        /// 获取TLV对象中length部分字节的长度
        /// </summary>
        /// <param name="hexString">TLV字符串</param>
        /// <param name="position">length部分在TLV字符串中的起始位置</param>
        /// <returns>变量L</returns>
		private LPositon getLengthAndPosition(string hexString, int position)
		{
			int L = Convert.ToInt32(hexString.Substring(position, 2), 16); // length字段第一字节
			int vL = 0;
			int k = 0; // 高位
			int m = 0; // 低位
			int count = 0;
			// Each length byte with its top bit set contributes its low seven bits and means
			// another byte follows. Position ends just past the final length byte.
			while ((L >> 7 & 0x1) == 1) // 判断最高位bit是否为1
			{
				if (count < 4)
				{
					position += 2;
					L = L & 0x7f;
					switch (count)
					{
					case 0:
						k = L;
						break;
					case 1:
						m = L;
						break;
					}
					L = Convert.ToInt32(hexString.Substring(position, 2),16);
					count++;
				}
				else
				{
					throw new Exception();
				}
			}
			if (2 == count)
			{
				vL = k * LENGTH_HIGH_MIN + m * LENGTH_MIDDLE_MIN + L;
			}
			else if (1 == count)
			{
				// Example: length bytes 81 05 give k = 1 and a last byte of 5, so the length is 1
				// * 128 + 5 = 133.
				vL = k * LENGTH_MIDDLE_MIN + L;
			}
			else
			{
				vL = vL + L;
			}
			position += 2;
			return new LPositon(vL, position);
		}

        /// <summary>
        /// 获取TLV对象中vaule的字节长度，并使用特定的编码方式进行编码，返回
        /// 编码后的字符串
        /// </summary>
        /// <param name="len">长度</param>
        /// <returns>String </returns>
		public static string getTLVFormatLenght(int len)
		{
			// Only lengths from 0 to 16383 can be encoded; anything else throws.
			if (len < 0 || len > LENGTH_MIDDLE_MAX)
			{
				throw new Exception();
			}
			if (len <= LENGTH_LOW_MAX)
			{
				return HEXUtils.intToHex(len);
			}
			else if (len <= LENGTH_MIDDLE_MAX)
			{
				StringBuilder builder = new StringBuilder("");
				// The first byte carries the high bit plus len / 128, and the second carries len %
				// 128. Example: 133 gives 81 then 05, which getLengthAndPosition decodes back to
				// 133.
				int k = LENGTH_MIDDLE_MIN + len / LENGTH_MIDDLE_MIN;
				int m = len % LENGTH_MIDDLE_MIN;
				builder.Append(HEXUtils.intToHex(k)).Append(HEXUtils.intToHex(m));
				return builder.ToString();
			}

			return "";
		}

		/// <summary>
		/// TLV长度部分的封装类
		/// </summary>
		internal class LPositon
		{
			/// <summary>
			/// Pairs the decoded value length with the position just after the length field.
			/// </summary>
			internal int _vL;
			internal int _position;
			public LPositon(int _vL, int position)
			{
				this._vL = _vL;
				this._position = position;
			}

			public virtual int get_vL()
			{
				return _vL;
			}

			public virtual void set_vL(int _vL)
			{
				this._vL = _vL;
			}

			public virtual int get_position()
			{
				return _position;
			}

			public virtual void set_position(int _position)
			{
				this._position = _position;
			}
		}


	}
}
