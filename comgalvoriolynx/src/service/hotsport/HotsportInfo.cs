namespace com.galvorio.lynx.service.hotsport
{
	/// <summary>
	/// 热点信息实体类
	/// </summary>
	public class HotsportInfo
	{
        /// <summary>
        /// 热点名称
        /// </summary>
		public string mSSID
		{
			// Filled from TLV tag 1 when a response is unpacked, and sent as tag 1 when one is
			// packed.
			get;set;
		}
		/// <summary>
        /// 热点密码
		/// </summary>
        public string mPassword
        {
			// Carried in TLV tag 2, as the raw bytes of the string in hex.
			get;set;
		}
		/// <summary>
		/// 热点ip
		/// </summary>
		public string mHotspotIp
		{
			// Carried in TLV tag 8 as text, not as a 4-byte address.
			get;set;
		}
		/// <summary>
        /// 热点移动数据状态
		/// </summary>
        public int mMoblieDataState
        {
			// Carried in TLV tag 7 as a 4-byte big-endian value.
			get;set;
		}

		/// <summary>
		/// 热点信息构造函数
		/// </summary>
		public HotsportInfo()
		{
		}

		/// <summary>
		/// 热点信息构造函数
		/// </summary>
		/// <param name="ssid"></param>
		/// <param name="password"></param>
		/// <param name="moblieDataState"></param>
		/// <param name="ip"></param>
		public HotsportInfo(string ssid, string password, int moblieDataState, string ip)
		{
			this.mSSID = ssid;
			this.mPassword = password;
			this.mMoblieDataState = moblieDataState;
			this.mHotspotIp = ip;
		}
	}
}
