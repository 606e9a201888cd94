using System.Collections.Generic;
namespace com.galvorio.lynx.util
{

	/// <summary>
	/// TLV对象格式
	/// </summary>
	public class TLV
	{
        /// <summary>
		/// TLV对象的标识，也叫数据类型
		/// 1、数据类型，域控制着另一个域的解析，如length和value都需要根据数据类型才可以解析出来
		/// 2、数据类型可以是空
		/// 3、数据类型的内容
		///  0x30,0x31,0x32,0x33,0x34,0x35,0x36,0x37,0x38,0x39,0xFF,0xFE,0xFD 可用
        ///  0x41,0x42,0x43,0x44,0x45,0x46,0x47,0x48,0x49,0x4A,0x4B,0x4C,0x4D,0x4E,0x4F,0x50,0x51,0x52,0x53,0x54,0x55,0x56,0x57,0x58,0x59,0x5A (A-Z ) 可用
        /// </summary>
		private string tag; //1个字节
		/// <summary>
		/// TLV对象包含的数据字节长度，因为长度可以动态变化，所以长度 域会按下面的规则变化
		/// 1、0 <= L <= 127
		/// 用1个字节表示
		/// 2、128 <= L <= 16383
		/// 用2个字节表示，其中第1个字节首位为1，且第1个字节的去掉首位计算得到M， 第2个字符转为10进制得到N，则L=M*128+N
		/// 3、16384 <= L <= 2097151
		/// 用3个字节表示，前2个字节首位为1，去掉首位后依次得到K、M，第3个字节得到N，则L=K*16384+M*128+N
		/// </summary>
		private int length;
		/// <summary>
		/// Value holds hex text, two characters per byte, so Length counts bytes, which is half of
		/// Value.Length.
		/// </summary>
		private string value;

		/// <summary>
		/// The three-argument and default constructors leave Child null.
		/// </summary>
		private IList<TLV> child; // 子节点
		/// <summary>
		/// 构造函数
		/// </summary>
		/// <param name="tag"> </param>
		/// <param name="length"> </param>
		/// <param name="value"> </param>
		/// <param name="child"> </param>
		public TLV(string tag, int length, string value, IList<TLV> child)
		{
			this.tag = tag;
			this.length = length;
			this.value = value;
			this.child = child;
		}

		/// <summary>
		/// Used by the parser for leaf entries, so Child is null on every parsed TLV.
		/// </summary>
		public TLV(string tag, int length, string value)
		{
			this.tag = tag;
			this.length = length;
			this.value = value;
		}

		public TLV()
		{
		}


		public virtual string Tag
		{
			get
			{
				return tag;
			}
			set
			{
				this.tag = value;
			}
		}


		public virtual int Length
		{
			get
			{
				return length;
			}
			set
			{
				this.length = value;
			}
		}


		public virtual string Value
		{
			get
			{
				return value;
			}
			set
			{
				this.value = value;
			}
		}


		public virtual IList<TLV> Child
		{
			get
			{
				return child;
			}
			set
			{
				this.child = value;
			}
		}

	}

}
