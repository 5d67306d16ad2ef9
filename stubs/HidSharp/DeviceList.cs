// Stand-in for the PC_FAN device: HidSharp's device list, holding one fan and nothing else.
namespace HidSharp
{
	public class DeviceList
	{
		private static readonly DeviceList local = new DeviceList();
		private readonly HidDevice pcFan = new HidDevice();

		public static DeviceList Local { get { return local; } }

		/// <summary>
		/// Finds the fan (VID 2C25, PID D001, no serial number); any other device is not found.
		/// </summary>
		public HidDevice GetHidDeviceOrNull(int? vendorID = null, int? productID = null, int? releaseNumberBcd = null, string serialNumber = null)
		{
			if((vendorID ?? 0x2C25) == 0x2C25 && (productID ?? 0xD001) == 0xD001 && serialNumber == null)
			{
				return pcFan;
			}
			return null;
		}
	}
}
