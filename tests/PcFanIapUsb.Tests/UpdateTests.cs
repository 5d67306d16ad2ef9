/*
 * Runs updates on MainForm against the HidSharp fan in stubs and checks the log, progress, result
 * flags and saved choices. Several tests reach private fields and methods by reflection. The
 * window's steps advance only while waitUntil pumps messages.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PcFanIapUsb.Tests
{
	/// <summary>
	/// The update, its start from the command line, and the buttons and choices around it,
	/// against the stand-in fan (built with FanStandIn=true).
	/// </summary>
	public class UpdateTests
	{
		/// <summary>
		/// The link opens on the form's own timer, so this waits for thisHidComOpened before any
		/// update starts.
		/// </summary>
		private static void loadAndWaitForLink(FormHarness harness, int dataLen)
		{
			Assert.True((bool)harness.call("loadAppFile", harness.writeFile("app.hex", FormHarness.appHex(dataLen))));
			Assert.True(harness.waitUntil(() => harness.field<bool>("thisHidComOpened"), 2000));
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void updateButtonFlashesTheFan(bool restore)
		{
			using(FormHarness harness = new FormHarness())
			{
				harness.show();
				harness.field<CheckBox>("restoreCheckBox").Checked = restore;
				loadAndWaitForLink(harness, 300);

				harness.field<Button>("updateAppProgramButton").PerformClick();
				Assert.True(harness.waitUntil(() => harness.log.Contains("\r\nIAP成功\r\n"), 15000), harness.log);

				// 300 bytes pad to 512 = 0x200, so the end step reports 08005000 + 0x200 =
				// 08005200.
				Assert.Contains("测试通讯成功\r\n开始启动IAP 08005000\r\n启动IAP成功\r\n开始发送IAP数据\r\nIAP数据发送完成\r\n开始结束IAP 08005200\r\n结束IAP成功\r\n", harness.log);
				// The restore and reset lines appear only when restoreCheckBox is checked.
				Assert.Equal(restore, harness.log.Contains("恢复出厂值成功\r\n复位\r\n复位成功\r\n"));
				Assert.Equal(100, harness.field<ProgressBar>("proBar").Value);
				Assert.True(harness.field<bool>("ProcResult"));
			}
		}

		[Fact]
		public void unansweredResetIsSentAgainWithoutEndingTheRun()
		{
			using(FormHarness harness = new FormHarness())
			{
				// A PID that no device has, so nothing answers.
				File.WriteAllLines(harness.iniPath, StartTests.defaultIni.Select(line => line == "D001" ? "D002" : line), Encoding.Default);
				harness.show();
				// Sets iapExeStep to 502 directly. With no device answering, the form is expected
				// to log 重新复位 and to stay at that step without closing.
				typeof(MainForm).GetField("iapExeStep", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(harness.form, 502);

				Assert.True(harness.waitUntil(() => harness.log.Contains("重新复位"), 3000));
				// The condition is always false, so this only pumps messages for 200 ms.
				harness.waitUntil(() => false, 200);
				Assert.False(harness.form.IsDisposed);
				Assert.Equal(502, harness.field<int>("iapExeStep"));
			}
		}

		/// <summary>
		/// Runs body on an STA thread of its own, as in a process of its own, and tells whether it ended
		/// in time, so a start that never ends fails the test instead of hanging it. What the closed
		/// windows leave in the thread's message queue ends with it and reaches no later window.
		/// </summary>
		private static bool runOnOwnThread(ThreadStart body)
		{
			// WinForms needs an STA thread. IsBackground keeps a hung start from holding the
			// process open, and Join reports whether the thread ended within 30 s.
			Thread thread = new Thread(body);
			thread.IsBackground = true;
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			return thread.Join(30000);
		}

		[Fact]
		public void unattendedStartFlashesTheFanAndExitsWithItsResult()
		{
			// These are set inside the threads; a value left at -1 shows that the body never
			// reached its assignment.
			int flashedExit = -1, badFileExit = -1, flashedMessageBoxes = -1, badFileMessageBoxes = -1;
			// The second run starts only if the first ended in time, because && short-circuits.
			Assert.True(runOnOwnThread(() =>
			{
				using(FormHarness harness = new FormHarness())
				{
					flashedExit = Program.Main(new[] { "silence", "reset", harness.writeFile("app.hex", FormHarness.appHex(300)) });
					flashedMessageBoxes = harness.closedMessageBoxes;
				}
			}) && runOnOwnThread(() =>
			{
				using(FormHarness harness = new FormHarness())
				{
					// A file that fails to load should make Main return 1, after showing its
					// message box.
					badFileExit = Program.Main(new[] { "silence", "reset", harness.writeFile("bad.hex", "garbage") });
					badFileMessageBoxes = harness.closedMessageBoxes;
				}
			}), "the unattended start did not end");
			Assert.Equal(0, flashedExit);
			Assert.Equal(0, flashedMessageBoxes);
			Assert.Equal(1, badFileExit);
			Assert.NotEqual(0, badFileMessageBoxes);	//the file's error

			// An empty image, or a fan that isn't found, is reported, and then the window closes itself.
			string leftOpen = "";
			Assert.True(runOnOwnThread(() =>
			{
				foreach(string pid in new[] { "D001", "D002" })
				{
					using(FormHarness harness = new FormHarness())
					{
						File.WriteAllLines(harness.iniPath, StartTests.defaultIni.Select(line => line == "D001" ? pid : line), Encoding.Default);
						// D001 with appHex(0) gives an empty image, and D002 finds no fan. Each
						// must close the form and set ProcEnd within 3 s; otherwise its PID goes
						// into leftOpen, so the failure names it.
						harness.show("silence", "reset", harness.writeFile("app.hex", FormHarness.appHex(pid == "D001" ? 0 : 300)));
						if(!harness.waitUntil(() => harness.form.IsDisposed && harness.field<bool>("ProcEnd"), 3000))
						{
							leftOpen += pid;
						}
					}
				}
			}));
			Assert.Equal("", leftOpen);
		}

		[Fact]
		public void cancelStopsTheUpdateAndClearEmptiesLogAndProgress()
		{
			using(FormHarness harness = new FormHarness())
			{
				harness.show();
				// 4096 bytes keep the update running long enough to cancel it once progress has
				// started.
				loadAndWaitForLink(harness, 4096);
				harness.field<Button>("updateAppProgramButton").PerformClick();
				Assert.True(harness.waitUntil(() => harness.field<ProgressBar>("proBar").Value > 0, 5000));

				harness.field<Button>("cancelButton").PerformClick();
				// Pumps messages for 1.5 s, then expects step 0 and no success line.
				harness.waitUntil(() => false, 1500);
				Assert.Equal(0, harness.field<int>("iapExeStep"));
				Assert.DoesNotContain("\r\nIAP成功", harness.log);
				Assert.False(harness.form.IsDisposed);

				harness.field<Button>("buttonClearData").PerformClick();
				Assert.Equal("", harness.log);
				Assert.Equal(0, harness.field<ProgressBar>("proBar").Value);
			}
		}

		[Fact]
		public void choosingDeviceShowsItClosesTheLinkAndIsSavedWithTheOptionOnClose()
		{
			using(FormHarness harness = new FormHarness())
			{
				string[] twoDevices = StartTests.defaultIni.Take(12)
					.Concat(new[] { "FAN_B", "1234", "ABCD", "08004000", "00010000", "" })
					.Concat(StartTests.defaultIni.Skip(12)).ToArray();
				twoDevices[3] = "2";
				File.WriteAllLines(harness.iniPath, twoDevices, Encoding.Default);
				harness.show();
				Assert.True(harness.waitUntil(() => harness.field<bool>("thisHidComOpened"), 2000));

				// Choosing a device updates the labels and closes the link at once, but the file
				// is only written when the form closes.
				harness.field<ComboBox>("deviceComboBox").SelectedIndex = 1;
				Assert.Equal("1234", harness.field<ToolStripStatusLabel>("curDeviceVidStatusLabel").Text);
				Assert.Equal("ABCD", harness.field<ToolStripStatusLabel>("curDevicePidStatusLabel").Text);
				Assert.Equal("设备已关闭", harness.field<ToolStripStatusLabel>("usbDeviceStatusLabel").Text);
				Assert.Equal(twoDevices, File.ReadAllLines(harness.iniPath, Encoding.Default));

				harness.field<CheckBox>("restoreCheckBox").Checked = true;
				harness.form.Close();
				string[] saved = File.ReadAllLines(harness.iniPath, Encoding.Default);
				Assert.Equal(new[] { "2", "1" }, saved.Skip(3).Take(2));
				Assert.Equal("True", saved[21]);
			}
		}
	}
}
