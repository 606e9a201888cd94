namespace com.galvorio.lynx.connection
{
	/// <summary>
	/// Receives one whole lynx message (buffer) from a remote device.
	/// </summary>
	public interface IDataReceiver
	{
		void receive(HwDevice remotDevice, int length, byte[] buffer);
	}
}
