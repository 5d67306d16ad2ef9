// Stand-in for the PC_FAN device: the fan as HidSharp shows it, with 64-byte reports plus the report ID.
namespace HidSharp
{
	public class HidDevice
	{
		public int GetMaxInputReportLength()
		{
			return 65;
		}

		public int GetMaxOutputReportLength()
		{
			return 65;
		}

		/// <summary>
		/// Each open talks to the bootloader afresh, as after the fan restarts.
		/// </summary>
		public bool TryOpen(out HidStream stream)
		{
			stream = new HidStream();
			return true;
		}
	}
}
