using System.Collections.Generic;
namespace com.galvorio.lynx.util
{

	/// <summary>
	/// 多个TLV对象表示的树结构
	/// </summary>
	public class TLVFather
	{
		/// <summary>
		/// Leaf entries and nested subtrees are kept in separate lists, so their relative order is
		/// lost.
		/// </summary>
		public IList<TLV> tlvs;
		public IList<TLVFather> tlvfathers;
		/// <summary>
		/// 构造方法
		/// </summary>
		/// <param name="tlvs"> </param>
		/// <param name="tlvfathers"> </param>
		public TLVFather(IList<TLV> tlvs, IList<TLVFather> tlvfathers)
		{
			// Stores the given lists as they are, and they may be null. The default constructor
			// always creates empty lists instead.
			this.tlvs = tlvs;
			this.tlvfathers = tlvfathers;
		}

		public TLVFather()
		{
			tlvs = new List<TLV>();
			tlvfathers = new List<TLVFather>();
		}

	}

}
