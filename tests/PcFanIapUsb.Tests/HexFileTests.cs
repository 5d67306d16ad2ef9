/*
 * Checks loadAppFile on a shown MainForm, called by reflection through FormHarness: the image it
 * builds from a HEX file, what it shows, and which files it refuses. Each refusal is counted by
 * the message box the harness closes.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace PcFanIapUsb.Tests
{
	/// <summary>
	/// loadAppFile is the step behind the load button's file dialog.
	/// </summary>
	public class HexFileTests
	{
		[Fact]
		public void loadsRecordsFromTheBaseIntoAnImagePaddedTo256()
		{
			using(FormHarness harness = new FormHarness())
			{
				harness.show();
				string path = harness.writeFile("app.hex", FormHarness.appHex(300));

				// appHex(300) holds bytes 0..255 then 0..43 from 0x08005000. The length is
				// expected rounded up to the next multiple of 256, so 300 becomes 512, and bytes
				// 300..511 (212 of them) are filled with 0xFF.
				Assert.True((bool)harness.call("loadAppFile", path));
				Assert.Equal(512, harness.field<int>("appDataLen"));
				byte[] image = harness.field<byte[]>("appDataPool");
				Assert.Equal(Enumerable.Range(0, 300).Select(i => (byte)i), image.Take(300));
				Assert.All(image.Skip(300).Take(212), b => Assert.Equal(0xFF, b));
				// Each 256-byte block gives one line: its address and its first 16 bytes. The
				// block at 0x08005100 starts with byte 256, which wraps to 0x00.
				Assert.Equal("08005000: 000102030405060708090A0B0C0D0E0F......\r\n"
					+ "08005100: 000102030405060708090A0B0C0D0E0F......\r\n", harness.field<TextBox>("fileTextBox").Text);
				Assert.Equal(path, harness.field<ToolStripStatusLabel>("loadFileNameStatusLabel").Text);
			}
		}

		[Fact]
		public void refusesBadCharactersLengthsGapsAddressesAndRecordTypes()
		{
			using(FormHarness harness = new FormHarness())
			{
				// PC_FAN with room for 4096 bytes, so a record past appFileSizeMax is easy to write.
				File.WriteAllLines(harness.iniPath, StartTests.defaultIni.Select(line => line == "00040000" ? "00001000" : line), Encoding.Default);
				harness.show();
				string extAddr = FormHarness.hexRecord(0x04, 0, 0x08, 0x00);
				string data5000 = FormHarness.hexRecord(0x00, 0x5000, new byte[16]);
				// appHex(4096) gives an address record, 256 data records and an end record.
				// Take(257) drops the end record, and the file is still expected to load.
				string[] full = FormHarness.appHex(4096).Take(257).ToArray();
				// In order: a non-hex character, a line one character too long, a gap at 0x5010,
				// an address below the base, a record at offset 4096 past appFileSizeMax, and a
				// type 02 record.
				string[][] refused =
				{
					new[] { extAddr, data5000.Replace('0', 'G') },
					new[] { extAddr, data5000 + "0" },
					new[] { extAddr, data5000, FormHarness.hexRecord(0x00, 0x5020, new byte[16]) },
					new[] { extAddr, FormHarness.hexRecord(0x00, 0x4FF0, new byte[16]) },
					full.Concat(new[] { FormHarness.hexRecord(0x00, 0x6000, new byte[16]) }).ToArray(),
					new[] { extAddr, data5000, FormHarness.hexRecord(0x02, 0, 0x10, 0x00) },
				};

				Assert.True((bool)harness.call("loadAppFile", harness.writeFile("full.hex", full)));
				for(int i = 0; i < refused.Length; i++)
				{
					Assert.False((bool)harness.call("loadAppFile", harness.writeFile("refused.hex", refused[i])), "case " + i);
					Assert.Equal(i + 1, harness.closedMessageBoxes);
				}
			}
		}
	}
}
