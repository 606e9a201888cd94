/*
 * Holds the details a file-share peer needs to reach a share: two ports, a transfer port, an IP,
 * an identifier and a key, all as strings. The two-argument constructor fills only port and IP.
 */
namespace com.galvorio.lynx.service.fileshare
{
	public class FileShareInfo
	{
		public string mPort
		{
			get;set;
		}
		public string mPort1
		{
			get;set;
		}
		public string mFileTransPort
		{
			get;set;
		}
		public string mIP 
		{
			get;set;
		}
		/// <summary>
		/// 唯一标识的标识符
		/// </summary>
		public string mUUID
		{
			get;set;
		}
		public string mKey
		{
			get;set;
		}
		public FileShareInfo(string port, string ip)
		{
			this.mPort = port;
			this.mIP = ip;
		}

		public FileShareInfo(string port, string ip,string UUID,string key)
		{
			this.mPort = port;
			this.mIP = ip;
			this.mUUID = UUID;
			this.mKey = key;
		}

		public FileShareInfo()
		{
		}

	}
}
