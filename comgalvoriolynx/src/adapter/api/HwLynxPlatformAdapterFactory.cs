namespace com.galvorio.lynx.adapter.api
{
	/// <summary>
	/// The platform's adapters for the lynx stack. The connector is global: the last one set is used.
	/// </summary>
	public sealed class HwLynxPlatformAdapterFactory
	{
		private static readonly HwLynxPlatformAdapterFactory sInstance = new HwLynxPlatformAdapterFactory();

		private volatile IBluetoothConnector mConnector;

		public static HwLynxPlatformAdapterFactory getInstance()
		{
			return sInstance;
		}

		public void setBluetoothConnector(IBluetoothConnector connector)
		{
			mConnector = connector;
		}

		public IBluetoothConnector getBluetoothConnector()
		{
			return mConnector;
		}
	}
}
