namespace com.galvorio.lynx.connection
{
	/// <summary>
	/// The connected peer. BtMacAddr comes from ICommandChannel.getMacString(), so it has the format of
	/// BluetoothAddress.ToString().
	/// </summary>
	public class HwDevice
	{
		public string Name { get; set; }

		public string BtMacAddr { get; set; }

		public HwDevice(string name, string btMacAddr)
		{
			Name = name;
			BtMacAddr = btMacAddr;
		}
	}
}
