/*
 * Checks how MainForm starts from PcFanIapUsb.ini in the harness's working directory. It covers
 * the file written when none exists, a saved file read back, and a bad file replaced.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace PcFanIapUsb.Tests
{
	public class StartTests
	{
		/// <summary>
		/// As the tests read it: a title, then the device count and the selected index. Each device
		/// has a block of name, VID, PID, base address and size limit in hex, ending with a blank
		/// line. The restore option comes last.
		/// </summary>
		internal static readonly string[] defaultIni =
		{
			"PcFanIapUsb配置文件", "",
			"设备配置开始", "1", "0", "",
			"PC_FAN", "2C25", "D001", "08005000", "00040000", "",
			"设备配置结束", "",
			"选项配置开始", "False", "选项配置结束", "",
			"配置结束",
		};

		private static string statusBar(FormHarness harness)
		{
			return harness.field<ToolStripStatusLabel>("curDeviceNameStatusLabel").Text + " "
				+ harness.field<ToolStripStatusLabel>("curDeviceVidStatusLabel").Text + " "
				+ harness.field<ToolStripStatusLabel>("curDevicePidStatusLabel").Text;
		}

		[Fact]
		public void startWithoutIniWritesDefaultsAndShowsPcFanInLaidOutWindow()
		{
			using(FormHarness harness = new FormHarness())
			{
				MainForm form = harness.show();

				// Each top-level control's bounds must fit inside the client area, so none is cut
				// off.
				foreach(Control control in form.Controls)
				{
					Assert.True(form.ClientRectangle.Contains(control.Bounds), control.Name + " lies outside the window");
				}
				// With no file present, the defaults are written in Encoding.Default and no
				// message box opens.
				Assert.Equal(defaultIni, File.ReadAllLines(harness.iniPath, Encoding.Default));
				Assert.Equal("PC_FAN", harness.field<ComboBox>("deviceComboBox").Text);
				Assert.Equal("PC_FAN 2C25 D001", statusBar(harness));
				Assert.Equal(0, harness.closedMessageBoxes);
			}
		}

		[Fact]
		public void savedIniComesBackAndBadIniIsReplacedByDefaults()
		{
			using(FormHarness harness = new FormHarness())
			{
				File.WriteAllLines(harness.iniPath, new[]
				{
					"PcFanIapUsb配置文件", "",
					"设备配置开始", "2", "1", "",
					"PC_FAN", "2C25", "D001", "08005000", "00040000", "",
					"FAN_B", "1234", "ABCD", "08004000", "00010000", "",
					"设备配置结束", "",
					"选项配置开始", "True", "选项配置结束", "",
					"配置结束",
				}, Encoding.Default);
				harness.show();

				ComboBox deviceComboBox = harness.field<ComboBox>("deviceComboBox");
				Assert.Equal(new object[] { "PC_FAN", "FAN_B" }, deviceComboBox.Items.Cast<object>());
				// A count of 2 and an index of 1 select FAN_B, and True checks restoreCheckBox.
				Assert.Equal(1, deviceComboBox.SelectedIndex);
				Assert.Equal("FAN_B 1234 ABCD", statusBar(harness));
				Assert.True(harness.field<CheckBox>("restoreCheckBox").Checked);
			}
			using(FormHarness harness = new FormHarness())
			{
				File.WriteAllLines(harness.iniPath, new[] { "WrongTitle", "" }, Encoding.Default);
				harness.show();

				// A wrong title brings one message box, and the file is rewritten with the
				// defaults.
				Assert.Equal(1, harness.closedMessageBoxes);
				Assert.Equal(defaultIni, File.ReadAllLines(harness.iniPath, Encoding.Default));
				Assert.Equal("PC_FAN 2C25 D001", statusBar(harness));
			}
		}
	}
}
