namespace PcFanIapUsb
{
	/// <summary>
	/// One Intel HEX record as getHexLineData reads it. A record holds at most 32 data bytes.
	/// </summary>
	public class HexLineData
	{
		public byte paraNum;
		public ushort addr;
		public byte type;
		public byte[] para = new byte[32];
	}
}
