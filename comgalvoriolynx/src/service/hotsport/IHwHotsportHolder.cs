using com.galvorio.lynx.connection;

namespace com.galvorio.lynx.service.hotsport
{
	/// <summary>
	/// The device side that owns the hotspot: HwHotsportService asks it to switch the hotspot and reads its info.
	/// </summary>
	public interface IHwHotsportHolder
	{
		void setEnabled(HwDevice remotDevice, bool enabled);

		HotsportInfo Info { get; }
	}
}
