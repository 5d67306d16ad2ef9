/*
 * Drives HidCom directly and through the window against the HidSharp device list in stubs. There,
 * only VID 2C25 with PID D001 is found, and a reset answer makes the stream fail.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using HID_COM;
using Xunit;

namespace PcFanIapUsb.Tests
{
	/// <summary>
	/// HidCom and the window's link, against the stand-in fan (built with FanStandIn=true).
	/// </summary>
	public class LinkTests
	{
		/// <summary>
		/// The check byte is the XOR of all the bytes before it: AA^01^AB^00 = 00, and AA^01^AB^7B
		/// = 7B.
		/// </summary>
		private static readonly byte[] linkTestFrame = { 0xAA, 0x01, 0xAB, 0x00, 0x00, 0x55 };
		private static readonly byte[] resetFrame = { 0xAA, 0x01, 0xAB, 0x7B, 0x7B, 0x55 };

		/// <summary>
		/// HidCom.Read returns 0 at once when nothing is queued, so this polls for up to 2 s. It
		/// expects the first nonzero read to fill all count bytes.
		/// </summary>
		private static byte[] read(HidCom hidCom, int count)
		{
			byte[] buffer = new byte[count];
			Stopwatch watch = Stopwatch.StartNew();
			int readLen = 0;
			while(readLen == 0 && watch.ElapsedMilliseconds < 2000)
			{
				readLen = hidCom.Read(buffer, 0, count);
				Thread.Sleep(5);
			}
			Assert.Equal(count, readLen);
			return buffer;
		}

		[Fact]
		public void hidComOpensTheFanAndPassesAnswersOnInOrder()
		{
			HidCom hidCom = new HidCom();
			Assert.False(hidCom.OpenDevice(0x2C25, 0xD002, null));
			Assert.True(hidCom.OpenDevice(0x2C25, 0xD001, null));
			try
			{
				hidCom.Write(linkTestFrame, 0, linkTestFrame.Length);
				Assert.Equal(new byte[] { 0xAA, 0x01, 0xAB, 0x80 }, read(hidCom, 4));
				byte[] rest = read(hidCom, 60);
				// Each answer arrives as 64 bytes without the report ID: the check byte
				// AA^01^AB^80 = 80, then 0x55, then zeros to the end.
				Assert.Equal(new byte[] { 0x80, 0x55, 0x00 }, new[] { rest[0], rest[1], rest[59] });
				Assert.Equal(0, hidCom.Read(rest, 0, 1));

				hidCom.Write(resetFrame, 0, resetFrame.Length);
				Assert.Equal(new byte[] { 0xAA, 0x02, 0xAC, 0xFB, 0x01, 0xFE, 0x55 }, read(hidCom, 7));
				// Once the reset answer has been read, the stream throws, and receiveWork clears
				// deviceOpened.
				Assert.True(SpinWait.SpinUntil(() => !hidCom.deviceOpened, 2000));

				hidCom.CloseDevice();
				Assert.True(hidCom.OpenDevice(0x2C25, 0xD001, null));
				Assert.True(hidCom.deviceOpened);
			}
			finally
			{
				hidCom.CloseDevice();
			}
		}

		[Fact]
		public void windowOpensTheLinkAndReopensItAfterTheFanRestarts()
		{
			using(FormHarness harness = new FormHarness())
			{
				harness.show();
				Assert.True(harness.waitUntil(() => harness.log.Contains("设备已打开"), 2000));
				Assert.Equal("设备已打开", harness.field<ToolStripStatusLabel>("usbDeviceStatusLabel").Text);

				// Sends a reset through the form's own HidCom. The log is expected to show the
				// link closing and then opening again.
				harness.field<HidCom>("thisHidCom").Write(resetFrame, 0, resetFrame.Length);
				Assert.True(harness.waitUntil(() => Regex.Matches(harness.log, "设备已打开").Count == 2, 4000));
				Assert.Contains("设备已打开\r\n设备已关闭\r\n设备已打开", harness.log);
			}
		}
	}
}
