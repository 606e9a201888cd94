namespace com.galvorio.lynx.adapter.api
{
	/// <summary>
	/// Opens the Bluetooth link to a device, given its address as text; connect returns null when it fails.
	/// </summary>
	public interface IBluetoothConnector
	{
		ICommandChannel connect(string mac);

		void close();
	}
}
