namespace PcFanIapUsb
{
	/// <summary>
	/// One entry of the device table, one block of PcFanIapUsb.ini.
	/// </summary>
	public class DeviceConfig
	{
		public string name;
		public ushort vid;
		public ushort pid;
		public int appFileBaseAddr;
		public int appFileSizeMax;
	}
}
