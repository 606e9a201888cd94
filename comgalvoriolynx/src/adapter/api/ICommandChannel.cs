namespace com.galvorio.lynx.adapter.api
{
	/// <summary>
	/// A byte stream to one remote device. receive returns the bytes read, 0 when the remote closed and -1 on
	/// error; send returns 0 when written and -1 on error. getType is 1 for Bluetooth.
	/// </summary>
	public interface ICommandChannel
	{
		string getMacString();

		string getName();

		int getType();

		void close();

		int receive(byte[] buffer);

		int send(byte[] buffer);
	}
}
