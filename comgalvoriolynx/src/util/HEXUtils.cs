/*
 * Converts between integers, strings, hex text and byte arrays for building and reading packets.
 * The packagers write hex text with intToHex, int2Uint32Hex and stringToHex, turn it into bytes
 * with hexToBytes, and read packets back with byteToHex, hexToInt and hexToString. intToHex and
 * int2Uint32Hex emit lowercase digits, while stringToHex and byteToHex emit uppercase. hexToString
 * recognises only uppercase, so decoding starts from byteToHex output. The methods keep no state.
 */
using System;
using System.Text;
using Util.Log;

namespace com.galvorio.lynx.util
{
    /// <summary>
    /// 各种工具进制工具
    /// </summary>
    public class HEXUtils
    {

        /// <summary>
        /// Integer类型转为16进制
        /// @param num  整数
        /// @return 16进制字符串
        /// </summary>
        public static string intToHex(int num)
        {
            string catStr = "";
            // Pads 0 to 15 to two digits, so 10 gives 0a. Values from 16 to 255 already have two
            // digits (127 gives 7f), and 256 and above give three or more, so callers pass values
            // that fit in a byte.
            if (num >= 0)
            {
                if (16 <= num)
                {
                    // 2个16进制字符
                    catStr = num.ToString("x");
                }
                else
                {
                    // 1个16进制字符
                    catStr = "0" + num.ToString("x");
                }
            }
            else
            {
                // A negative int formats as eight two's-complement digits, for example -1 as
                // ffffffff, and SubstringSpecial is given the span covering the final two
                // characters.
                catStr = num.ToString("x");
                catStr = StringHelperClass.SubstringSpecial(catStr, catStr.Length - 2, catStr.Length);
            }
            return catStr;
        }

        /// <summary>
        /// int to big-endian 网络字节顺序（大端）
        /// @param num
        /// @return
        /// </summary>
        public static string int2Uint32Hex(long num)
        {
            // Splits the low 32 bits into four bytes, high byte first. Each byte is 0 to 255, so
            // the result is always eight digits. Example: 100000 is 0x000186A0 and gives 000186a0.
            long int1 = (num >> 24) & 0xFF;
            long int2 = (num >> 16) & 0xFF;
            long int3 = (num >> 8) & 0xFF;
            long int4 = num & 0xFF;
            return intToHex((int)int1) + intToHex((int)int2) + intToHex((int)int3) + intToHex((int)int4);
        }

        /// <summary>
        /// Big endian 端口号
        /// @param num
        /// @return
        /// </summary>
        public static string int2Uint16Hex(int num)
        {
            // Example: 8080 is 0x1F90 and gives 1f90; bits above the low 16 do not appear.
            int int1 = (num >> 8) & 0xFF;
            int int2 = num & 0xFF;
            return intToHex(int1) + intToHex(int2);
        }

        /// <summary>
        /// 中文字符串转Unicode
        /// @param str
        /// @return
        /// </summary>
        public static string stringToUnicode(string str)
        {
            if (str == null)
            {
                return null;
            }
            StringBuilder unicode = new StringBuilder();
            for (int i = 0; i < str.Length; i++)
            {
                // Each char becomes one UTF-16 code unit in four hex digits. Chars up to 128 get a
                // "00" prefix, so a char such as 'A' gives "0041"; the others are padded to four.
                int chr = str[i];
                string hexStr = chr.ToString("x2");
                if (chr > 128)
                {
                    unicode.Append(hexStr.PadLeft(4, '0'));
                }
                else
                {
                    unicode.Append("00" + hexStr);
                }
            }
            return unicode.ToString();
        }

        /// <summary>
        /// Unicode转中文字符串 以4个16进制数字为分割，逐个字符进行字符转换
        /// @param unicode
        /// @return
        /// </summary>
        public static string unicodeToString(string unicode)
        {
            if (unicode == null)
            {
                return null;
            }
            StringBuilder builder = new StringBuilder();
            // Reads four digits per character; a trailing group shorter than four is ignored.
            int hexNum = unicode.Length / 4;
            string rightStr = "";
            for (int i = 0; i < hexNum; i++)
            {
                string temp = unicode.Substring(i * 4, (i + 1) * 4 - i * 4);
                rightStr = temp.Substring(2);
                // The first two digits are scaled by 256 through the appended 00 and added to the
                // last two, so 0041 gives 0x0000 + 0x41, the character A.
                builder.Append(Convert.ToChar(Convert.ToInt32(temp.Substring(0, 2) + "00", 16) + Convert.ToInt32(rightStr, 16)).ToString());
            }
            return builder.ToString();
        }

        /// <summary>
        /// Hex字符串转byte
        /// @param str
        /// @return
        /// </summary>
        public static byte[] hexToBytes(string str)
        {
            if (str == null)
            {
                return null;
            }
            // Only spaces are removed; an odd final digit is dropped by the halving below.
            str = str.Replace(" ", ""); // 处理空格对问题
            int length = str.Length / 2;
            byte[] bytes = new byte[length];
            int endIndex = 0;
            int nextIndex = 0;
            string tempStr1 = "";
            string pasteStr2 = "";
            for (int bytesIndex = 0; bytesIndex < length; bytesIndex++)
            {
                endIndex = (2 * bytesIndex + 1);
                nextIndex = endIndex + 1;
                // tempStr1 and pasteStr2 are the two single digits of pair bytesIndex, at
                // positions 2*bytesIndex and 2*bytesIndex+1.
                tempStr1 = str.Substring(bytesIndex * 2, endIndex - 2 * bytesIndex);
                pasteStr2 = str.Substring(endIndex, nextIndex - endIndex);
                try
                {
                    // A pair that fails to parse leaves that byte at 0 and conversion goes on.
                    // Example: 7F04 gives 0x7F, 0x04.
                    bytes[bytesIndex] = (byte)Convert.ToInt16(tempStr1 + pasteStr2, 16);
                }
                catch (Exception)
                {
                }
            }
            return bytes;
        }

        /// <summary>
        /// byte字符串转16进制字符串
        /// @param s
        /// @return
        /// </summary>
        public static string byteToHex(byte[] bytes)
        {
            if (bytes == null)
            {
                return null;
            }
            string hex = "";
            StringBuilder builder = new StringBuilder("");
            for (int i = 0; i < bytes.Length; i++)
            {
                // Masking to 0 to 255 and padding gives exactly two digits per byte, so {0x0A,
                // 0xFF} becomes 0AFF after ToUpper.
                hex = (bytes[i] & 0xFF).ToString("x");
                if (hex.Length == 1)
                {
                    builder.Append("0" + hex);
                }
                else
                {
                    builder.Append(hex);
                }
            }
            return builder.ToString().ToUpper().Trim();
        }

        /// <summary>
        /// Hex字符串转String
        /// @param hex
        /// @return
        /// </summary>
        public static string hexToString(string hex)
        {
            if (hex == null)
            {
                return null;
            }
            char[] hexChars = hex.ToCharArray();
            sbyte[] bytes = new sbyte[hex.Length / 2];
            string str = "0123456789ABCDEF";
            for (int i = 0; i < bytes.Length; i++)
            {
                int pos;
                // Each digit's value is its index in the uppercase table, so lowercase digits are
                // not recognised. Each pair becomes one byte: 4 and 1 give 0x41.
                pos = str.IndexOf(hexChars[2 * i]) * 16;
                pos += str.IndexOf(hexChars[2 * i + 1]);
                bytes[i] = (sbyte)(pos & 0xFF);
            }
            // How the bytes become characters is left to StringHelperClass.NewString.
            return StringHelperClass.NewString(bytes);
        }

        /// <summary>
        /// 字符串转16进制字符串
        /// @param str
        /// @return
        /// </summary>
        public static string stringToHex(string str)
        {
            //如果要想转换为包含16进制前缀形式的字符串，还应当加上0，0x以及?之类的修饰字符串，或者直接修改表 HEX。
            char[] HEX = { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F' };
            StringBuilder builder = new StringBuilder("");
            sbyte[] bytes = StringHelperClass.GetBytes(str);
            int value;
            for (int i = 0; i < bytes.Length; i++)
            {
                // Each byte becomes two uppercase digits, high nibble first, and the masks keep
                // negative sbyte values in range, so -1 gives FF. The output has two characters
                // per byte, which the packager halves to get TLV lengths.
                value = (bytes[i] & 0xF0) >> 4;
                builder.Append(HEX[value]);
                value = bytes[i] & 0x0F;
                builder.Append(HEX[value]);
            }
            return builder.ToString().Trim();
        }

        /// <summary>
        /// Byte转Int
        /// </summary>
        /// <param name="data">输入byte</param>
        /// <returns>int值</returns>
        public static int byteToInt(sbyte data)
        {
            int value = -1;
            // Maps a signed byte to 0 to 255. Example: -1 (0xFF) gives 255.
            int tag = data & 0x80;
            value = data;
            if (tag > 0)
            {
                value = data & 0xFF;
                if (value < 0)
                {
                    value = value + 256;
                }
            }
            return value;
        }

        /// <summary>
        /// Hex转int
        /// </summary>
        /// <param name="data">Hex值</param>
        /// <returns>int值</returns>
        public static int hexToInt(string data)
        {
            // Accepts upper or lower case digits and throws on empty or non-hex text. Eight digits
            // with the top bit set give a negative int, so FFFFFFFF gives -1.
            return int.Parse(data, System.Globalization.NumberStyles.HexNumber);
        }
    }
}
