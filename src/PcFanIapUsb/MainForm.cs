/*
 * Loads an Intel HEX application image and writes it over a HID device connection as framed
 * commands, in 128-byte pieces. At startup the form reads its settings file, or writes a default
 * one, and saves it again on close if a setting changed. A 50 ms timer drives the work. On each
 * tick it checks the connection, appends received bytes to a poll buffer, and advances the update
 * state machine, which sends commands and pulls validated reply frames from that buffer. The HEX
 * loader fills the image pool that the sender reads from. With three command-line arguments the
 * form can start an update by itself and close, leaving the outcome in ProcResult.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace PcFanIapUsb
{
	public class MainForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Every timeout and elapsed-time figure below is counted in steps of this value, so it has
		/// to match the timer's Interval.
		/// </summary>
		private const int sysTickPeriod = 50;	//**定义SysTick周期

		//**程序数据
		private const string defaultConfigFileName = "PcFanIapUsb.ini";	//**默认的配置文件名

		/// <summary>
		/// Set when the user changes the selected device or the restore option; only then does
		/// closing rewrite the settings file.
		/// </summary>
		private bool configChanged;
		/// <summary>
		/// Guards against a tick starting while the previous tick's work is still running.
		/// </summary>
		private bool sysTickExe;							//**SysTick执行标志位
		private HID_COM.HidCom thisHidCom = new HID_COM.HidCom();
		private bool thisHidComOpened;
		/// <summary>
		/// Milliseconds counted toward the next connection check, which happens once per 1000 ms,
		/// that is every 20 ticks.
		/// </summary>
		private int ctrTimer;

		private const int appDataSizeMax = 1024*1024;		//最大1M字节
		private const int appDataPageSize = 256;		//一页256个字节
		private const int appDataPieceSize = 128;		//在IAP中数据块一次发送最大128字节
		/// <summary>
		/// Holds the image as offsets from appDataBaseAddr; bytes past appDataLen are stale from
		/// earlier loads.
		/// </summary>
		private byte[] appDataPool = new byte[appDataSizeMax];
		/// <summary>
		/// Image length in bytes after padding to a whole 256-byte page; 0 means no image is
		/// loaded, which blocks starting an update.
		/// </summary>
		private int appDataLen;
		private int appDataBaseAddr;
		/// <summary>
		/// Plain sum of every image byte, padding included, sent with the end command.
		/// </summary>
		private int appDataVerifySum;

		/// <summary>
		/// State of the update machine: 0 is idle, and the other values are the steps handled in
		/// iapExeWork.
		/// </summary>
		int iapExeStep;
		/// <summary>
		/// Milliseconds spent waiting for the current reply; it is reset on each send or state
		/// change.
		/// </summary>
		int iapExeTimerMs;
		int iapRetryCounter;
		/// <summary>
		/// Byte offset of the piece now being sent; it advances by 128 only after the device
		/// acknowledges that address.
		/// </summary>
		int iapDataSendCounter;
		int iapRunTimeMs;

		/// <summary>
		/// Frame layout: 0xAA, data length, head check (sum of the first two bytes), command,
		/// parameters, XOR of all earlier bytes, 0x55; the data length counts the command plus the
		/// parameters.
		/// </summary>
		private const int frameHeadLen = 3;
		private const int frameDataLenMin = 1;
		private const int frameDataLenMax = 240;
		private const int frameTailLen = 2;
		private const int framePlusLen = frameHeadLen + frameTailLen;
		private const int frameLenMin = framePlusLen;
		private const int frameLenMax = framePlusLen + frameDataLenMax;
		private const int frameParaLenMin = 0;
		private const int frameParaLenMax = 239;
		/// <summary>
		/// Index of the first parameter byte, right after the 3-byte head and the command byte.
		/// </summary>
		private const int frameParaPosi = 4;
		/// <summary>
		/// Raw received bytes that have not been parsed yet; valid bytes always start at index 0
		/// and run to uartPollFrameCounter.
		/// </summary>
		private byte[] uartPollFramePool = new byte[1024];	//主要接收通过轮询方式完成
		private int uartPollFrameCounter;
		/// <summary>
		/// True once a valid head sits at index 0 and uartPollFrameMarkLen holds its full frame
		/// length, so later ticks wait for the rest of the frame without scanning again.
		/// </summary>
		private bool uartPollFrameHeadOk;
		private int uartPollFrameMarkLen;
		/// <summary>
		/// One complete frame copied out by iapReadFrame; the largest frame is 245 bytes, so it
		/// fits.
		/// </summary>
		private byte[] uartReceFramePool = new byte[256];  //通过return返回
		private int uartReceFrameLen;

		/// <summary>
		/// Uses the current VID/PID; any exception counts as failure and leaves thisHidComOpened
		/// unchanged.
		/// </summary>
		private bool openHidCom()
		{
			try
			{
				if(thisHidCom.OpenDevice(curDeviceVid,curDevicePid,null)==true)
				{
					thisHidComOpened = true;
					usbDeviceStatusLabel.Text = "设备已打开";
					return true;
				}
			}
			catch
			{
			}
			return false;
		}

		/// <summary>
		/// The flag is cleared first, so the form treats the device as closed even if CloseDevice
		/// throws.
		/// </summary>
		private void closeHidCom()
		{
			try
			{
				thisHidComOpened = false;
				thisHidCom.CloseDevice();
				usbDeviceStatusLabel.Text = "设备已关闭";
			}
			catch
			{
			}
		}

		private void initComplexVar()
		{
		}

		private void initControls()
		{
		}

		//**应用配置数据
		private const int deviceNumMax = 16;				//最多设置数量
		private const int defaultDeviceNum = 1;				//默认设置数量
		private const int pcFanIndex = 0;

		private const string pcFanName = "PC_FAN";
		private const ushort pcFanVid = 0x2C25;
		private const ushort pcFanPid = 0xD001;
		private const int pcFanAppFileBaseAddr = 0x08005000;
		private const int pcFanAppFileSizeMax = 256*1024;

		/// <summary>
		/// Only the first deviceNum entries are filled, either by restoreConfig or by
		/// loadDeviceConfig.
		/// </summary>
		private DeviceConfig[] deviceConfigTab = new DeviceConfig[deviceNumMax];
		private int deviceNum;

		public MainForm(string[] args)
		{
			//
			// Required for Windows Form Designer support
			//
			this.args = args;
			InitializeComponent();
			initComplexVar();
			initControls();
		}

		/// <summary>
		/// Resets to the single built-in device entry and turns off restore-after-update; used when
		/// the settings file is missing or invalid.
		/// </summary>
		private void restoreConfig()
		{
			deviceConfigTab[pcFanIndex] = new DeviceConfig();
			deviceConfigTab[pcFanIndex].name = pcFanName;
			deviceConfigTab[pcFanIndex].vid = pcFanVid;
			deviceConfigTab[pcFanIndex].pid = pcFanPid;
			deviceConfigTab[pcFanIndex].appFileBaseAddr = pcFanAppFileBaseAddr;
			deviceConfigTab[pcFanIndex].appFileSizeMax = pcFanAppFileSizeMax;

			deviceNum = defaultDeviceNum;
			curDeviceIndex = pcFanIndex;

			iapEndRestore = false;
		}

		/// <summary>
		/// The line order here must match loadDeviceConfig exactly: count, current index, a blank
		/// line, then five lines and a blank line for each device; IDs are written as 4 hex digits
		/// and the address and size as 8.
		/// </summary>
		private void saveDeviceConfig(StreamWriter writer)
		{
			writer.WriteLine("设备配置开始");
			{
				writer.WriteLine(deviceNum.ToString());
				writer.WriteLine(curDeviceIndex.ToString());
				writer.WriteLine();  //之间添加行,以方便区分
				for(int d=0; d<deviceNum; d++)
				{
					writer.WriteLine(deviceConfigTab[d].name);
					writer.WriteLine(deviceConfigTab[d].vid.ToString("X4"));
					writer.WriteLine(deviceConfigTab[d].pid.ToString("X4"));
					writer.WriteLine(deviceConfigTab[d].appFileBaseAddr.ToString("X8"));
					writer.WriteLine(deviceConfigTab[d].appFileSizeMax.ToString("X8"));
					writer.WriteLine();  //之间添加行,以方便区分
				}
			}
			writer.WriteLine("设备配置结束");
			writer.WriteLine("");
		}

		private void saveOptionConfig(StreamWriter writer)
		{
			writer.WriteLine("选项配置开始");
			{
				writer.WriteLine(iapEndRestore.ToString());
			}
			writer.WriteLine("选项配置结束");
			writer.WriteLine("");		
		}

		/// <summary>
		/// Any write exception shows a message and returns false; the caller still closes the
		/// writer.
		/// </summary>
		private bool saveConfig(StreamWriter writer)
		{
			try
			{
				writer.WriteLine("PcFanIapUsb配置文件");
				writer.WriteLine("");
				saveDeviceConfig(writer);
				saveOptionConfig(writer);
				writer.WriteLine("配置结束");
			}
			catch
			{
				MessageBox.Show("保存配置文件失败!\r\n无法写入文件");
				return false;
			}
			return true;
		}

		/// <summary>
		/// OpenOrCreate keeps an existing file's length, so the length is set to the stream's
		/// current position before closing.
		/// </summary>
		private void saveConfigFile(string fileName)
		{
			  FileStream fstream = null;
			  StreamWriter sw = null;

			  try
			  {
					fstream = new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.Write);
          sw = new StreamWriter(fstream, Encoding.Default);
			  }
			  catch
			  {
			      MessageBox.Show("保存配置文件失败!\r\n无法打开文件");
				  return;
			  }

             saveConfig(sw);
			fstream.SetLength(fstream.Position);
			sw.Close();


		}

		/// <summary>
		/// Reads the layout written by saveDeviceConfig line by line; a bad marker, a value out of
		/// range or a parse exception shows a message and returns false. Fields assigned before the
		/// failure stay changed.
		/// </summary>
		private bool loadDeviceConfig(StreamReader reader)
		{
			try
			{
				string readLine;  //注意行未空不代表文件结束
				readLine = reader.ReadLine();
				if(readLine != "设备配置开始")
				{
					MessageBox.Show("读取配置文件失败!\r\n缺少设备配置");
					return false;
				}

				readLine = reader.ReadLine();
				int num = Int32.Parse(readLine);
				// The count must be 1..16 to fit deviceConfigTab.
				if(num <= 0 || num > deviceNumMax)
				{
					MessageBox.Show("读取配置文件失败!\r\n鼠标数量错误");
					return false;
				}
				deviceNum = num;

				readLine = reader.ReadLine();
				int id = Int32.Parse(readLine);
				if(id < 0 || id >= deviceNum)
				{
					MessageBox.Show("读取配置文件失败!\r\n当前鼠标下标错误");
					return false;
				}
				curDeviceIndex = id;
				// Consumes the blank line that follows the index.
				readLine = reader.ReadLine();

				for(int d=0; d<deviceNum; d++)
				{
					deviceConfigTab[d] = new DeviceConfig();
					readLine = reader.ReadLine();
					deviceConfigTab[d].name = readLine;

					readLine = reader.ReadLine();
					ushort vid = UInt16.Parse(readLine,System.Globalization.NumberStyles.HexNumber);
					if(vid == 0)
					{
						MessageBox.Show("读取配置文件失败!\r\n鼠标VID错误");
						return false;
					}
					deviceConfigTab[d].vid = vid;

					readLine = reader.ReadLine();
					ushort pid = UInt16.Parse(readLine,System.Globalization.NumberStyles.HexNumber);
					if(pid == 0)
					{
						MessageBox.Show("读取配置文件失败!\r\n鼠标PID错误");
						return false;
					}
					deviceConfigTab[d].pid = pid;

					readLine = reader.ReadLine();
					int appFileBaseAddr = Int32.Parse(readLine,System.Globalization.NumberStyles.HexNumber);
					if(appFileBaseAddr < 0)
					{
						MessageBox.Show("读取配置文件失败!\r\n鼠标APP文件基址错误");
						return false;
					}
					deviceConfigTab[d].appFileBaseAddr = appFileBaseAddr;

					readLine = reader.ReadLine();
					int appFileSizeMax = Int32.Parse(readLine,System.Globalization.NumberStyles.HexNumber);
					// The size must be between 4096 bytes and the 1 MB image pool, so a loaded
					// image can never run past appDataPool.
					if(appFileSizeMax < 4096 || appFileSizeMax > appDataSizeMax)
					{
						MessageBox.Show("读取配置文件失败!\r\n鼠标APP文件尺寸最大值错误");
						return false;
					}
					deviceConfigTab[d].appFileSizeMax = appFileSizeMax;
					// Consumes the blank separator after each device block.
					readLine = reader.ReadLine();
				}
				readLine = reader.ReadLine();
				if(readLine != "设备配置结束")
				{
					MessageBox.Show("读取配置文件失败!\r\n设备配置未正常结束");
					return false;
				}
				// Consumes the blank line after the section end marker, so loadOptionConfig starts
				// on its own marker.
				readLine = reader.ReadLine();
			}
			catch
			{
				MessageBox.Show("读取配置文件失败!\r\n设备配置出错");
				return false;
			}
			return true;
		}

		private bool loadOptionConfig(StreamReader reader)
		{
			try
			{
				string readLine;  //注意行未空不代表文件结束
				readLine = reader.ReadLine();
				if(readLine != "选项配置开始")
				{
					MessageBox.Show("读取配置文件失败!\r\n缺少选项配置");
					return false;
				}

				readLine = reader.ReadLine();
				// Boolean.Parse accepts the "True"/"False" text written by saveOptionConfig;
				// anything else throws and is caught below.
				iapEndRestore = Boolean.Parse(readLine);

				readLine = reader.ReadLine();
				if(readLine != "选项配置结束")
				{
					MessageBox.Show("读取配置文件失败!\r\n选项配置未正常结束");
					return false;
				}			
				readLine = reader.ReadLine();
			}
			catch
			{
				MessageBox.Show("读取配置文件失败!\r\n选项配置出错");
				return false;
			}
			return true;
		}

		private bool loadConfig(StreamReader reader)
		{
			try
			{
				string readLine;
				readLine = reader.ReadLine();
				if(readLine != "PcFanIapUsb配置文件")
				{
					MessageBox.Show("读取配置文件失败!\r\n文件标题错误");
					return false;
				}

				// Skips the blank line after the title.
				readLine = reader.ReadLine();
				if(loadDeviceConfig(reader)==false)
				{
					return false;
				}

				if(loadOptionConfig(reader)==false)
				{
					return false;
				}

				readLine = reader.ReadLine();
				if(readLine != "配置结束")
				{
					MessageBox.Show("读取配置文件失败!\r\n未正常结束配置文件");
					return false;
				}
			}
			catch
			{
				MessageBox.Show("读取配置文件失败!\r\n无法读取文件");
				return false;
			}
			return true;
		}

		/// <summary>
		/// A file that cannot be opened returns false without a message; MainForm_Load then writes
		/// defaults.
		/// </summary>
		private bool loadConfigFile(string fileName)
		{
			StreamReader sr = null;

			try
			{
				FileStream fstream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
				sr = new StreamReader(fstream, Encoding.Default);
			}
			catch
			{
				return false;
			}

			bool success = loadConfig(sr);
			sr.Close();
			return success;
		}

		/// <summary>
		/// Copies the selected table entry into the cur* fields, which openHidCom and the HEX
		/// loader use.
		/// </summary>
		private void updateCurDevicePara()
		{
			curDeviceName = deviceConfigTab[curDeviceIndex].name;
			curDeviceVid = deviceConfigTab[curDeviceIndex].vid;
			curDevicePid = deviceConfigTab[curDeviceIndex].pid;
			curDeviceAppFileBaseAddr = deviceConfigTab[curDeviceIndex].appFileBaseAddr;
			curDeviceAppFileSizeMax = deviceConfigTab[curDeviceIndex].appFileSizeMax;
		}

		private void updatePara()
		{
			updateCurDevicePara();
		}

		/// <summary>
		/// Setting SelectedIndex and Checked here raises the change handlers, which set
		/// configChanged; MainForm_Load clears it afterwards.
		/// </summary>
		private void setControls()
		{
			for(int d=0; d<deviceNum; d++)
			{
				deviceComboBox.Items.Add(deviceConfigTab[d].name);
			}
			deviceComboBox.SelectedIndex = curDeviceIndex;

			curDeviceNameStatusLabel.Text = curDeviceName;
			curDeviceVidStatusLabel.Text = curDeviceVid.ToString("X4");
			curDevicePidStatusLabel.Text = curDevicePid.ToString("X4");

			restoreCheckBox.Checked = iapEndRestore;
		}

		private int curDeviceIndex;
		private string curDeviceName;
		private ushort curDeviceVid;
		private ushort curDevicePid;
		private int curDeviceAppFileBaseAddr;
		private int curDeviceAppFileSizeMax;

		private bool iapEndRestore;

		private void MainForm_Load(object sender, System.EventArgs e)
		{
			// Under Mono, setting ShowInTaskbar below recreates the window and raises Load again.
			if(formLoaded == true)
			{
				return;
			}
			formLoaded = true;

			//获得当前执行项目及版本
			string exeFileName = Process.GetCurrentProcess().MainModule.FileName;

			//读取配置文件
			if(loadConfigFile(defaultConfigFileName)==false)
			{
				// Also undoes any fields a partly failed load had already changed, before the
				// defaults are written back.
				restoreConfig();
				saveConfigFile(defaultConfigFileName);
			}
			updatePara();

			setControls();
			// Cleared after setControls, because filling the controls fires the change handlers.
			configChanged = false;

			// Exactly three arguments start an unattended update: a window mode, a restore choice
			// ("reset" or anything else), and a HEX file path; an empty path only applies the
			// first two.
			if(args.Length == 3)
			{
				if(args[0] == "silence")
				{
					this.ShowInTaskbar = false;
					this.Opacity = 0;
				}
				if(args[1] == "reset")
				{
					iapEndRestore = true;
				}
				else
				{
					iapEndRestore = false;
				}
				if(args[2] != "")
				{
					proBar.Value = 0;
					logTextBox.Text = null;
					if(loadAppFile(args[2])==false)
					{
						appDataLen = 0;
						logTextBox.AppendText("加载应用程序文件失败\r\n");
						fileTextBox.Text = "未加载文件";
						loadFileNameStatusLabel.Text = "未加载文件";
						this.Close();
					}

					// Opened right away instead of waiting for the first one-second connection
					// check.
					openHidCom();
					if(appDataLen == 0)
					{
						MessageBox.Show("请先加载应用程序文件");
						ProcEnd = true;
						return;
					}
					if(thisHidComOpened ==false)
					{
						MessageBox.Show("设备未打开,可能是设备未连上");
						ProcEnd = true;
						return;
					}
					if(iapExeStep != 0)
					{
						MessageBox.Show("正在执行上一次更新");
						return;
					}
					iapExeStep = 1;
					proBar.Value = 0;
					logTextBox.Text = null;

					ProcEnd = false;
					ProcResult = false;
				}
			}

		}

		private string[] args;
		private bool formLoaded;
		/// <summary>
		/// Once set, the next timer tick closes the form.
		/// </summary>
		private bool ProcEnd;
		/// <summary>
		/// Outcome for a caller of the form: true once the image has been written and ended
		/// successfully, even if the later restore or reset step fails.
		/// </summary>
		public bool ProcResult;

		/// <summary>
		/// The order matters: the connection check runs first, then receive fills the buffer that
		/// the state machine parses in the same tick.
		/// </summary>
		private void sysTickTimer_Tick(object sender, System.EventArgs e)
		{
			if(ProcEnd == true)
			{
				this.Close();
			}
			if(sysTickExe==true)
			{//**若未执行完成再次SysTick,则此次SysTick无效
				return;
			}
			else
			{
				sysTickExe = true;
			}

			hidComCtrWork();
			hidComReceWork();
			iapExeWork();

			sysTickExe = false;
		}

		/// <summary>
		/// Runs once per second: when closed it retries opening; when open it closes if the HID
		/// wrapper reports the device is gone.
		/// </summary>
		private void hidComCtrWork()
		{
			ctrTimer+= sysTickPeriod;
			if(ctrTimer >= 1000)
			{
				ctrTimer = 0;
				if(thisHidComOpened == false)
				{
					openHidCom();
					if(thisHidComOpened == true)
					{
						logTextBox.AppendText("设备已打开\r\n");
					}
				}
				else
				{
					if(thisHidCom.deviceOpened == false)
					{
						closeHidCom();  //包括thisHidComOpened  =false
						logTextBox.AppendText("设备已关闭\r\n");
					}
				}
			}
		}

		/// <summary>
		/// Reads only into the free space after the unparsed bytes; once all 1024 bytes are used,
		/// nothing more is read until the parser consumes some.
		/// </summary>
		private void hidComReceWork()
		{
			int len = 1024 - uartPollFrameCounter;
			try
			{
				int readLen = thisHidCom.Read(uartPollFramePool,uartPollFrameCounter,len);
				if(readLen > 0)
				{
					uartPollFrameCounter += readLen;
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Builds and writes one frame. With no parameters, command 0x00 gives AA 01 AB 00 00 55,
		/// because AA+01=AB and AA^01^AB^00=00. A parameter count outside 0..239 sends nothing.
		/// </summary>
		private void tcpSendCommand(int command, byte[] para, int rel, int num)
		{//**发送数据
		//num为参数数量
			int j;
			if(num < frameParaLenMin || num > frameParaLenMax)
			{
				return;
			}

			// Data length counts the command byte, so num parameters give num+1 here and a frame
			// of num+6 bytes.
			byte frameDatLen = (byte)(num + 1);
			byte[] thatUartTransFramePool = new byte[frameDatLen+framePlusLen];
			int thatUartTransFrameLen;
			
			int k = 0;
			byte headCheck = 0;
			thatUartTransFramePool[k++] = 0xAA;
			thatUartTransFramePool[k++] = frameDatLen;
			headCheck = 0;
			for(j=0; j<k; j++)
			{
				// Byte addition wraps, so the check is the low 8 bits of 0xAA plus the length.
				headCheck += thatUartTransFramePool[j];
			}
			thatUartTransFramePool[k++] = headCheck;
			thatUartTransFramePool[k++] = (byte)command;
			if(num != 0)
			{
				Array.Copy(para,rel,thatUartTransFramePool,k,num);
				k += num;
			}
			byte dataCheck = 0;
			for(j=0; j<k; j++)
			{
				// XOR runs over the head, command and parameters, but not over the 0x55 tail.
				dataCheck ^= thatUartTransFramePool[j];
			}
			thatUartTransFramePool[k++] = dataCheck;
			thatUartTransFramePool[k++] = 0x55;
			thatUartTransFrameLen = k;

			thisHidCom.Write(thatUartTransFramePool,0,thatUartTransFrameLen);

		}

		private void tcpSendTestCommCommand()
		{
			tcpSendCommand(0x00,null,0,0);
		}	

		//APP方式:鼠标:目标地址 
		//256值
		private void tcpSendBeginCommand(int addr)
		{
			int num = frameParaLenMin + 4;
			byte[] para = new byte[frameParaLenMax+1];
			para[0] = (byte)addr;
			para[1] = (byte)(addr>>8);
			para[2] = (byte)(addr>>16);
			para[3] = (byte)(addr>>24);
			tcpSendCommand(0x71,para,0,num); 
		}

		//APP方式:鼠标:目标地址:块数据
		//128值
		private void tcpSendDataCommand(int addr,byte[] data,int rel,int num)
		{
			byte[] para = new byte[frameParaLenMax+1];
			para[0] = (byte)addr;
			para[1] = (byte)(addr>>8);
			para[2] = (byte)(addr>>16);
			para[3] = (byte)(addr>>24);	
			Array.Copy(data,rel,para,4,num);
			tcpSendCommand(0x72,para,0,num+4); 
		}

		//APP方式:鼠标:目标地址:校验值
		private void tcpSendEndCommand(int addr,int sum)
		{
			int num = frameParaLenMin + 8;
			byte[] para = new byte[frameParaLenMax+1];
			para[0] = (byte)addr;
			para[1] = (byte)(addr>>8);
			para[2] = (byte)(addr>>16);
			para[3] = (byte)(addr>>24);	
			para[4] = (byte)sum;
			para[5] = (byte)(sum>>8);
			para[6] = (byte)(sum>>16);
			para[7] = (byte)(sum>>24);
			tcpSendCommand(0x73,para,0,num); 
		}

		private void tcpSendRestoreCommand()
		{
			tcpSendCommand(0x7A,null,0,0); 
		}

		private void tcpSendResetCommand()
		{
			tcpSendCommand(0x7B,null,0,0); 
		}

		/// <summary>
		/// Drops the first num bytes of the poll buffer, capped at the amount held, and forgets any
		/// validated head; passing uartPollFrameCounter empties it.
		/// </summary>
		private void iapPollFrameClear(int num)
		{
			uartPollFrameHeadOk = false;
			if(num <= 0)
			{
				return;
			}
			if(num > uartPollFrameCounter)
			{
				num = uartPollFrameCounter;
			}
			uartPollFrameCounter -= num;
			if(uartReceFrameLen!=0)
			{
				Array.Copy(uartPollFramePool,num,uartPollFramePool,0,uartPollFrameCounter);
			}
		}

		/// <summary>
		/// Scans for a 0xAA whose length byte is 1..240 and whose third byte equals the byte sum of
		/// the first two. Skipped bytes are discarded and the head is moved to index 0. For AA 05
		/// AF the frame length becomes 5+5=10.
		/// </summary>
		private bool iapPollFrameHead()
		{
			if(uartPollFrameCounter < frameLenMin)
			{
				return false;
			}
			int curNum = uartPollFrameCounter;
			int curStart = 0;
			while(curNum >= frameHeadLen)
			{
				if(uartPollFramePool[curStart] != 0xAA)
				{
					curStart++;
					curNum--;
					continue;
				}
				byte frameDatLen = uartPollFramePool[curStart+1];
				if(frameDatLen < 1 || frameDatLen > frameDataLenMax)
				{
					curStart++;
					curNum--;
					continue;
				}
				
				byte headCheckSum = uartPollFramePool[curStart+0];
				headCheckSum += uartPollFramePool[curStart+1];
				if(headCheckSum == uartPollFramePool[curStart+2])
				{
					if(curNum != uartPollFrameCounter)
					{
						if(curNum!=0)
							Array.Copy(uartPollFramePool,curStart,uartPollFramePool,0,curNum);
					}
					uartPollFrameCounter = curNum;
					uartPollFrameHeadOk = true;
					uartPollFrameMarkLen = frameDatLen + framePlusLen;
					return true;
				}
				curStart++;		//**头部信息错误,向后偏移一字节
				curNum--;
			}
			//**Frame Head不存在时
			while(curNum!=0)
			{
				if(uartPollFramePool[curStart] == 0xAA)
				{
					break;
				}
				curStart++;
				curNum--;
			}
			if(curNum != uartPollFrameCounter)
			{
				if(curNum != 0)
				{
				Array.Copy(uartPollFramePool,curStart,uartPollFramePool,0,curNum);
				}
			}
			uartPollFrameCounter = curNum;
			return false;
		}

		/// <summary>
		/// Checks the XOR byte, which sits at markLen-frameTailLen. On mismatch only the first byte is
		/// dropped, so the scan restarts one byte later and a real frame hidden behind a false 0xAA
		/// is not lost.
		/// </summary>
		private bool iapPollFrameTail()
		{
			byte checkSumPosi;
			byte checkSum;
			int i;
			
			checkSumPosi = (byte)(uartPollFrameMarkLen - frameTailLen);
			checkSum = 0;
			for(i=0; i<checkSumPosi; i++)
			{
				checkSum ^= uartPollFramePool[i];
			}
			if(checkSum != uartPollFramePool[checkSumPosi])
			{
				//**尾部信息错误,去除当前头部向后偏移一字节
				uartPollFrameHeadOk = false;
				uartPollFrameCounter--;
				Array.Copy(uartPollFramePool,1,uartPollFramePool,0,uartPollFrameCounter);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Succeeds only when a validated head has all of its bytes buffered and the XOR check
		/// passes; a partial frame stays buffered for a later tick.
		/// </summary>
		private bool iapPollFrame()
		{
			if(uartPollFrameCounter >= frameLenMin)
			{
				if((uartPollFrameHeadOk==true)
				 ||(iapPollFrameHead()==true))
				{
					if(uartPollFrameCounter >= uartPollFrameMarkLen)
					{
						return iapPollFrameTail();
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Copies the checked frame out and shifts the remaining bytes to the front, so one call
		/// can be followed by another to reach a later frame received in the same read.
		/// </summary>
		private bool iapReadFrame()
		{
			if(iapPollFrame()==false)
			{
				return false;
			}

			//得到帧数据
			Array.Copy(uartPollFramePool,0,uartReceFramePool,0,uartPollFrameMarkLen);
			uartReceFrameLen = uartPollFrameMarkLen;
			
			//**去除得到的帧数据
			uartPollFrameCounter -= uartPollFrameMarkLen;
			if(uartPollFrameCounter != 0)
			{
				Array.Copy(uartPollFramePool,uartPollFrameMarkLen,uartPollFramePool,0,uartPollFrameCounter);
			}
			uartPollFrameHeadOk = false;
			uartPollFrameMarkLen = 0;

			return true;
		}

		/// <summary>
		/// Consumes frames until it finds command 0x80 with no parameters; any other frames read
		/// along the way are discarded.
		/// </summary>
		private bool iapReadTestCommAnswer()
		{
			while(iapReadFrame()==true)
			{
				byte cmd= uartReceFramePool[frameHeadLen];
				int num = uartReceFrameLen - framePlusLen;
				int datNum = num - 1; //去除command;

				if((cmd==0x80)
				&&(datNum==0))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Accepts only command 0xF1 with the single parameter 0x01.
		/// </summary>
		private bool iapReadBeginAnswer()
		{
			while(iapReadFrame()==true)
			{
				byte cmd= uartReceFramePool[frameHeadLen];
				byte dat = uartReceFramePool[frameParaPosi+0];
				int num = uartReceFrameLen - framePlusLen;
				int datNum = num - 1; //去除command;
		
				if((cmd==0xF1)  &&(dat==0x01)
				&&(datNum==1))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Accepts command 0xF2 with 5 parameters. Bytes 4..7 hold a little-endian address, built
		/// here from byte 7 down, and byte 8 must be 0x01. For example 00 50 00 08 gives
		/// 0x08005000. The address must equal the piece just sent, so an answer for an older piece
		/// is skipped.
		/// </summary>
		private bool iapReadDataAnswer()
		{
			while(iapReadFrame()==true)
			{
				byte cmd= uartReceFramePool[frameHeadLen];
				int num = uartReceFrameLen - framePlusLen;
				int datNum = num - 1; //去除command;

				if((cmd==0xF2)
				 &&(datNum==5))
				{
					int i;
					int addr;
					i = frameParaPosi + 3;
					addr = uartReceFramePool[i--];
					addr <<= 8;
					addr += uartReceFramePool[i--];
					addr <<= 8;
					addr += uartReceFramePool[i--];
					addr <<= 8;
					addr += uartReceFramePool[i--];
					if((addr==appDataBaseAddr + iapDataSendCounter) 
							&& (uartReceFramePool[frameParaPosi+4]==0x01))
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Accepts only command 0xF3 with the single parameter 0x01.
		/// </summary>
		private bool iapReadEndAnswer()
		{
			while(iapReadFrame()==true)
			{
				byte cmd= uartReceFramePool[frameHeadLen];
				byte dat = uartReceFramePool[frameParaPosi+0];
				int num = uartReceFrameLen - framePlusLen;
				int datNum = num - 1; //去除command;

				if((cmd==0xF3) && (dat==0x01)
				  &&(datNum==1))
				{
					return true;
				}				
			}
			return false;
		}

		/// <summary>
		/// Accepts only command 0xFA with the single parameter 0x01.
		/// </summary>
		private bool iapReadResumeFactoryAnswer()
		{
			while(iapReadFrame()==true)
			{
				byte cmd= uartReceFramePool[frameHeadLen];
				byte dat = uartReceFramePool[frameParaPosi+0];
				int num = uartReceFrameLen - framePlusLen;
				int datNum = num - 1; //去除command;
		
				if((cmd==0xFA)  &&(dat==0x01)
					&&(datNum==1))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Accepts only command 0xFB with the single parameter 0x01.
		/// </summary>
		private bool iapReadResetAnswer()
		{
			while(iapReadFrame()==true)
			{
				byte cmd= uartReceFramePool[frameHeadLen];
				byte dat = uartReceFramePool[frameParaPosi+0];
				int num = uartReceFrameLen - framePlusLen;
				int datNum = num - 1; //去除command;
		
				if((cmd==0xFB)  &&(dat==0x01)
					&&(datNum==1))
				{
					return true;
				}
			}
			return false;
		}

		

		/// <summary>
		/// Percent uses integer division, so 384 of 1024 bytes gives 37. The total estimate scales
		/// the elapsed time: 3000 ms at 37 percent gives 300000/37 = 8108 ms, shown as 8 s.
		/// Returning at 0 percent also keeps the estimate from dividing by zero.
		/// </summary>
		private void iapUpdateProBar()
		{
			int dataCounter = iapDataSendCounter;   //注意相关计算中未改变appDataLen,thatAppDataLen
			int dataLen = appDataLen;
			int percent =  (dataCounter*100)/dataLen;
			if(percent <= 0)
			{
				return;
			}
			if(percent > 100)
			{
				percent = 100;
			}
			{
				// The labels are left alone when the percentage has not changed.
				if(proBar.Value == percent)
				{
					return;
				}
				proBar.Value = percent;
				percentLabel.Text = percent.ToString()+"%";
				{
					int useTime = iapRunTimeMs/1000;
					int accountTime = (iapRunTimeMs*100/percent)/1000;
					timeLabel.Text = "已用" + useTime.ToString() + "秒" + ", 预计" +accountTime.ToString() + "秒";
				}
			}	

		}

		/// <summary>
		/// Always sends a full 128 bytes; because appDataLen is a multiple of 256, the last piece
		/// never reads past the padded image.
		/// </summary>
		private void iapSendFlashData()
		{
			tcpSendDataCommand(appDataBaseAddr+iapDataSendCounter,appDataPool,iapDataSendCounter,appDataPieceSize);
		}

		/// <summary>
		/// Runs once per tick. Each waiting step either gets the expected answer and moves on, or
		/// counts its timeout and resends. When the retries run out it stops with ProcEnd set.
		/// </summary>
		private void iapExeWork()
		{
			if(iapExeStep == 0)
			{
				iapRunTimeMs = 0;
				return;
			}
			
			
			iapRunTimeMs += sysTickPeriod;
			if(iapExeStep==1)	//**启动IAP
			{
				tcpSendTestCommCommand();
				iapExeStep = 10;
				iapExeTimerMs = 0;
				iapRetryCounter = 0;
				// Drops stale received bytes so old replies cannot answer the new test command.
				iapPollFrameClear(uartPollFrameCounter);
				logTextBox.AppendText("开始IAP\r\n");
				logTextBox.AppendText("开始测试通讯\r\n");
			}
			else if(iapExeStep==10)
			{
				if(iapReadTestCommAnswer()==true)
				{
					tcpSendBeginCommand(appDataBaseAddr);
					iapExeStep = 100;
					iapExeTimerMs = 0;
					iapRetryCounter = 0;
					logTextBox.AppendText("测试通讯成功\r\n");
					logTextBox.AppendText("开始启动IAP "
						+ appDataBaseAddr.ToString("X8")+"\r\n");
				}
				else
				{
					iapExeTimerMs += sysTickPeriod;
					// Waits 500 ms per try; the first send plus four resends means failure after
					// about 2.5 s.
					if(iapExeTimerMs >= 500)
					{
						iapRetryCounter++;
						if(iapRetryCounter<5)
						{
							tcpSendTestCommCommand();
							iapExeTimerMs = 0;
							logTextBox.AppendText("重新测试通讯\r\n");
						}
						else
						{
							iapExeStep = 0;
							logTextBox.AppendText("测试通讯失败,请检查设备是否插入\r\n");
							logTextBox.AppendText("IAP失败\r\n");
							ProcEnd = true;
						}
					}
				}
			}
			else if(iapExeStep==100)
			{
				if(iapReadBeginAnswer()==true)
				{
					iapDataSendCounter = 0;
					iapSendFlashData();
					iapExeStep = 200;
					iapExeTimerMs = 0;
					iapRetryCounter = 0;
					logTextBox.AppendText("启动IAP成功\r\n");
					logTextBox.AppendText("开始发送IAP数据\r\n");
				}
				else
				{
					iapExeTimerMs += sysTickPeriod;
					if(iapExeTimerMs >= 1000)
					{
						iapRetryCounter++;
						// Waits 1000 ms per try, with up to nine resends of the begin command.
						if(iapRetryCounter < 10)
						{
							tcpSendBeginCommand(appDataBaseAddr);
							iapExeTimerMs = 0;
							logTextBox.AppendText("重新启动IAP "
								+ appDataBaseAddr.ToString("X8") + "\r\n");
						}
						else
						{
							iapExeStep = 0;
							logTextBox.AppendText("启动IAP失败\r\n");
							logTextBox.AppendText("IAP失败\r\n");
							ProcEnd = true;
						}
					}
				}
			}
			else if(iapExeStep==200)
			{
				if(iapReadDataAnswer()==true)
				{
					// The counter advances only after the device acknowledges this exact address.
					// A 1024-byte image takes 8 pieces, and the end command follows the eighth
					// acknowledgement.
					iapDataSendCounter += appDataPieceSize;
					iapUpdateProBar();
					if(iapDataSendCounter >= appDataLen)
					{
						int addr = appDataBaseAddr+iapDataSendCounter;
						tcpSendEndCommand(addr,appDataVerifySum);
						iapExeStep = 300;
						iapExeTimerMs = 0;
						iapRetryCounter = 0;
						logTextBox.AppendText("IAP数据发送完成\r\n");
						logTextBox.AppendText("开始结束IAP " + addr.ToString("X8") + "\r\n");
					}
					else
					{
						iapSendFlashData();
						iapExeStep = 200;
						iapExeTimerMs = 0;
						iapRetryCounter = 0;
					}
				}
				else
				{
					iapExeTimerMs += sysTickPeriod;
					if(iapExeTimerMs >= 1000)
					{
						iapRetryCounter++;
						// On a timeout the same piece is sent again at the same address; the
						// counter does not move.
						if(iapRetryCounter < 10)
						{
							iapSendFlashData();
							iapExeStep = 200;
							iapExeTimerMs = 0;
							int addr = appDataBaseAddr+iapDataSendCounter;
							logTextBox.AppendText("重发IAP数据"
								+ addr.ToString("X8") + "\r\n");
						}
						else
						{
							iapExeStep = 0;
							int addr = appDataBaseAddr+iapDataSendCounter;
							logTextBox.AppendText("发送IAP数据"
								+ addr.ToString("X8") + "失败\r\n");
							logTextBox.AppendText("IAP失败\r\n");
							ProcEnd = true;
						}
					}
				}
			}
			else if(iapExeStep==300)
			{
				if(iapReadEndAnswer()==true)
				{
					// Without the restore option the update finishes here; with it, the restore
					// step and then the reset step follow.
					if(iapEndRestore == false)
					{
						iapExeStep = 0;
						logTextBox.AppendText("结束IAP成功\r\n");
						logTextBox.AppendText("IAP成功\r\n");
						ProcEnd = true;
						ProcResult = true;
					}
					else
					{
						iapExeStep = 400;
						logTextBox.AppendText("结束IAP成功\r\n");
					}
				}
				else
				{
					iapExeTimerMs += sysTickPeriod;
					if(iapExeTimerMs >= 1000)
					{
						iapRetryCounter++;
						// Up to 19 resends at 1 s each, a longer allowance than the data step
						// gets.
						if(iapRetryCounter < 20)
						{
							int flashAddr = appDataBaseAddr + iapDataSendCounter;
							tcpSendEndCommand(flashAddr,appDataVerifySum);
							iapExeTimerMs = 0;
							logTextBox.AppendText("重新结束IAP "
								+ flashAddr.ToString("X8")+"\r\n");
						}
						else
						{
							iapExeStep = 0;
							logTextBox.AppendText("结束IAP失败\r\n");
							logTextBox.AppendText("IAP失败\r\n");
							ProcEnd = true;
						}
					}
				}
			}
		//Restore
			else if(iapExeStep==400) 
			{
				logTextBox.AppendText("恢复出厂值\r\n");
				iapExeStep = 401;
				iapRetryCounter = 0;
				iapExeTimerMs = 0;
			}
			else if(iapExeStep==401)
			{
				tcpSendRestoreCommand();
				iapExeStep = 402;
			}
			else if(iapExeStep==402)
			{
				if(iapReadResumeFactoryAnswer()==true)
				{
					iapExeStep = 500;
					logTextBox.AppendText("恢复出厂值成功\r\n");
				}
				else
				{
					iapExeTimerMs += sysTickPeriod;
					// The restore answer gets 2000 ms per try, for up to 10 tries.
					if(iapExeTimerMs >= 2000)
					{
						iapExeTimerMs = 0;
						iapRetryCounter++;
						if(iapRetryCounter < 10)
						{
							iapExeStep = 401;
							logTextBox.AppendText("重新恢复出厂值\r\n");
						}
						else
						{
							iapExeStep = 0;
							logTextBox.AppendText("IAP成功,恢复出厂值失败,无响应\r\n");
							logTextBox.AppendText("IAP成功,恢复出厂值失败\r\n");
							ProcEnd = true;
							ProcResult = true;
						}
					}
				}
			}
		//Rest
			else if(iapExeStep==500) 
			{
				logTextBox.AppendText("复位\r\n");
				iapExeStep = 501;
				iapRetryCounter = 0;
				iapExeTimerMs = 0;
			}
			else if(iapExeStep==501)
			{
				tcpSendResetCommand();
				iapExeStep = 502;
			}
			else if(iapExeStep==502)
			{
				if(iapReadResetAnswer()==true)
				{
					iapExeStep = 0;
					logTextBox.AppendText("复位成功\r\n");
					logTextBox.AppendText("IAP成功\r\n");
					ProcResult = true;
					ProcEnd = true;
				}
				else
				{
					iapExeTimerMs += sysTickPeriod;
					if(iapExeTimerMs >= 1000)
					{
						iapExeTimerMs = 0;
						iapRetryCounter++;
						if(iapRetryCounter < 20)
						{
							iapExeStep = 501;
							logTextBox.AppendText("重新复位\r\n");
						}
						else
						{
							iapExeStep = 0;
							logTextBox.AppendText("IAP成功,复位失败,无响应\r\n");
							logTextBox.AppendText("IAP成功,复位失败\r\n");
							ProcEnd = true;
							ProcResult = true;

						}
					}
				}
			}
			else
			{
				iapExeStep = 0;
				ProcEnd = true;
			}
		}

		private void buttonClearData_Click(object sender, System.EventArgs e)
		{
			logTextBox.Text = null;
			proBar.Value = 0;
		}

		/// <summary>
		/// Switching device closes the connection; the one-second check then reopens it with the
		/// new VID/PID.
		/// </summary>
		private void deviceComboBox_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			configChanged = true;
			curDeviceIndex = deviceComboBox.SelectedIndex;
			updateCurDevicePara();

			curDeviceVidStatusLabel.Text = curDeviceVid.ToString("X4");
			curDevicePidStatusLabel.Text = curDevicePid.ToString("X4");
			closeHidCom();
		}

		/// <summary>
		/// Turns two hex digit characters (either case) into 0..255, or -1 if either one is not a
		/// hex digit; for example 'A','5' gives 0xA5.
		/// </summary>
		private int getByte(char c0,char c1)
		{
			int byteDat;
			if(c0 >='0' && c0 <= '9')
			{
				byteDat = (c0-'0') << 4;
			}
			else if(c0 >='A' && c0 <= 'F')
			{
				byteDat = (c0-'A'+10) <<4;
			}
			else if(c0 >='a' && c0 <= 'f')
			{
				byteDat = (c0-'a'+10) <<4;
			}
			else
			{
				return -1;
			}
			if(c1 >='0' && c1 <= '9')
			{
				byteDat |= (c1-'0');
			}
			else if(c1 >='A' && c1 <= 'F')
			{
				byteDat |= (c1-'A'+10);
			}
			else if(c1 >='a' && c1 <= 'f')
			{
				byteDat |= (c1-'a'+10);
			}
			else
			{
				return -1;
			}
			return byteDat;
		}

		/// <summary>
		/// Parses an Intel HEX record: ':' then byte count, 16-bit address, type, data and
		/// checksum, all as hex pairs. The length must be exactly 11 + 2*count, so ":10..." with
		/// count 16 must be 43 characters long. The count may not exceed 32.
		/// </summary>
		private bool getHexLineData(string lineString,HexLineData lineData)
		{
			int len = lineString.Length;
			if(len < 11)
			{
				return false;
			}
			if(lineString[0] != ':')
			{
				return false;
			}
			int num = getByte(lineString[1],lineString[2]);
			if(num == -1)
			{
				return false;
			}
			if(num > 32)
			{
				return false;
			}
			if(num*2+11 != lineString.Length)
			{
				return false;
			}
			lineData.paraNum =(byte) num;
			
			num = getByte(lineString[3],lineString[4]);
			if(num == -1)
			{
				return false;
			}
			lineData.addr =(ushort)(num<<8);
			num = getByte(lineString[5],lineString[6]);
			if(num == -1)
			{
				return false;
			}
			lineData.addr |= (ushort)num;
			num = getByte(lineString[7],lineString[8]);
			if(num == -1)
			{
				return false;
			}
			lineData.type = (byte)num;

			for(int i=0; i<lineData.paraNum; i++)
			{
				num = getByte(lineString[(9+2*i)],lineString[(10+2*i)]);
				if(num == -1)
				{
					return false;
				}
				lineData.para[i] = (byte)num;
			}
			// The trailing checksum pair must also be valid hex.
			num = getByte(lineString[(9+2*lineData.paraNum)],lineString[(10+2*lineData.paraNum)]);
			if(num == -1)
			{
				return false;
			}
			return true;
		}


		/// <summary>
		/// Accepts only data that starts exactly at the device base address and continues without
		/// gaps, inside appFileSizeMax. Type 04 sets the upper 16 address bits, type 01 ends the
		/// file, type 05 is ignored, and any other type fails.
		/// </summary>
		private bool loadAppProgramData(StreamReader reader)
		{//为了简化程序,要求文件中的应用程序是连续的,在一定程度上是合理的
		//当然不能表扩展型地址中存在部分数据地址大于基地址的情况
			string line=null;
			HexLineData hexLineData = new HexLineData();

			int nextAbsAddr =  curDeviceAppFileBaseAddr;   //要求应用程序(文件中数据)都应该大于应用地址
			int extAddrOffset = 0;
			appDataLen = 0;
			appDataBaseAddr = curDeviceAppFileBaseAddr;

			while(true)  //第一部数据,加载数据
			{
				try
				{
					line = reader.ReadLine();
					if(line == null)
					{
						break;
					}
				}
				catch
				{
					MessageBox.Show("加载应用程序文件失败\r\n无法读取文件");
					return false;
				}

				if(getHexLineData(line,hexLineData) == false)
				{
					MessageBox.Show("加载应用程序文件失败\r\n文件乱码");
					return false;
				}

				if(hexLineData.type == 0x00)
				{
					// For example, a type 04 record 0800 sets the offset to 0x08000000, and a data
					// record at 0x5000 then lands at 0x08005000, which is offset 0 from that base.
					int thisAbs = extAddrOffset + hexLineData.addr;
					if(thisAbs < curDeviceAppFileBaseAddr)
					{
						MessageBox.Show("加载应用程序文件失败\r\n地址不匹配");
						return false;
					}
					int off = thisAbs - curDeviceAppFileBaseAddr;
					int end = off + hexLineData.paraNum;
					if(off >= curDeviceAppFileSizeMax
						|| end > curDeviceAppFileSizeMax)
					{
						MessageBox.Show("加载应用程序文件失败\r\n地址不匹配");
						return false;
					}
					if(thisAbs != nextAbsAddr)
					{
						MessageBox.Show("加载应用程序文件失败\r\n地址不连续");
						return false;
					}
					nextAbsAddr += hexLineData.paraNum;
					Array.Copy(hexLineData.para,0,appDataPool,off,hexLineData.paraNum);
					appDataLen += hexLineData.paraNum;
				}
				else if(hexLineData.type == 0x01)
				{
					break;
				}
				else if(hexLineData.type ==0x04)
				{
					if(hexLineData.paraNum == 2)
					{
						extAddrOffset = hexLineData.para[0];
						extAddrOffset <<= 8;
						extAddrOffset += hexLineData.para[1];
						// The two bytes become the upper half of a 32-bit address; a first byte of
						// 0x80 or more makes it negative, so the base check below rejects it.
						extAddrOffset <<= 16;
					}
				}
				else if(hexLineData.type == 0x05)
				{
				}
				else
				{
					MessageBox.Show("加载应用程序文件失败\r\n无法识别的HEX记录类型");
					return false;
				}
			}
			//以256为整数
			if(appDataLen % appDataPageSize != 0)
			{
				int newLen = (appDataLen/appDataPageSize)*appDataPageSize;
				newLen += appDataPageSize;
				for(int i=appDataLen;i<newLen;i++)
				{
					appDataPool[i] = 0xFF;
				}
				appDataLen = newLen;
			}
			return true;
		}

		/// <summary>
		/// Even a full 1 MB of 0xFF bytes sums to about 267 million, well inside int range.
		/// </summary>
		private void accountAppVerifySum()
		{
			int i;
			appDataVerifySum = 0;
			for(i=0; i<appDataLen; i++)
			{
				appDataVerifySum += appDataPool[i];
			}
		}

		private bool loadAppFile(string fileName)
		{
			StreamReader sr = null;

			logTextBox.AppendText("开始加载应用程序文件\r\n");

			try
			{
				FileStream fstream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
				// Reads with the reader's default encoding, unlike the settings file, which uses
				// Encoding.Default.
				sr = new StreamReader(fstream);
			}
			catch
			{
				logTextBox.AppendText("加载应用程序文件失败\r\n");
				MessageBox.Show("加载应用程序文件失败\r\n无法打开文件");
				return false;
			}

			if(loadAppProgramData(sr)  == false)
			{
				sr.Close();
				return false;
			}
			sr.Close();

			accountAppVerifySum();  //计算校验和

			string text=null;
			// The preview shows one line per 256-byte page with its address and first 16 bytes;
			// padding guarantees those bytes exist.
			for(int i=0; i<appDataLen; i+=appDataPageSize)
			{
				text += (appDataBaseAddr+i).ToString("X8");
				text += ": ";
				for(int j=0; j<16; j++)
				{
					text += appDataPool[i+j].ToString("X2");
				}
				text += "......\r\n";
			}
			fileTextBox.Text = text;
			loadFileNameStatusLabel.Text = fileName;
			return true;
		}

		private void loadAppFileButton_Click(object sender, System.EventArgs e)
		{
			if(iapExeStep!=0)
			{
				MessageBox.Show("不能加载文件\r\n正在执行更新");
				return;
			}
			
			if(openAppFileDialog.ShowDialog() == DialogResult.OK) 
			{
				proBar.Value = 0;
				logTextBox.Text = null;
				if(loadAppFile(this.openAppFileDialog.FileName)==false)
				{
					appDataLen = 0;
					logTextBox.AppendText("加载应用程序文件失败\r\n");
					fileTextBox.Text = "未加载文件";
					loadFileNameStatusLabel.Text = "未加载文件";
				}
			}
		}

		/// <summary>
		/// An update needs a loaded image, an open device and an idle machine; setting step 1 lets
		/// the next tick begin it.
		/// </summary>
		private void updateAppProgramButton_Click(object sender, System.EventArgs e)
		{
			if(appDataLen == 0)
			{
				MessageBox.Show("请先加载应用程序文件");
				return;
			}
			if(thisHidComOpened ==false)
			{
				MessageBox.Show("设备未打开,可能是鼠标未连上");
				return;
			}
			if(iapExeStep != 0)
			{
				MessageBox.Show("正在执行上一次更新");
				return;
			}
			
			iapExeStep = 1;
			proBar.Value = 0;
			logTextBox.Text = null;
		}

		/// <summary>
		/// Stops at the next tick and drops unparsed bytes; the device gets no message.
		/// </summary>
		private void cancelButton_Click(object sender, System.EventArgs e)
		{
			iapExeStep = 0;
			iapPollFrameClear(uartPollFrameCounter);
		}

		private void restoreCheckBox_CheckedChanged(object sender, System.EventArgs e)
		{
			configChanged = true;
			iapEndRestore = restoreCheckBox.Checked;
		}

		/// <summary>
		/// Saves only when a setting changed; errors are reported by saveConfigFile.
		/// </summary>
		private void MainForm_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
		{
			if(configChanged == true) //在退出时存储参数
			{
				saveConfigFile(defaultConfigFileName);  //试保存
			}

			if(thisHidComOpened == true)
			{
				closeHidCom();
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.StatusStrip thisStatusStrip;
		private System.Windows.Forms.ToolStripStatusLabel curDeviceVidStatusLabel;
		private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel1;
		private System.Windows.Forms.ToolStripStatusLabel curDevicePidStatusLabel;
		private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel3;
		private System.Windows.Forms.ToolStripStatusLabel usbDeviceStatusLabel;
		/// <summary>
		/// Its Interval, set in InitializeComponent, must match sysTickPeriod.
		/// </summary>
		private System.Windows.Forms.Timer sysTickTimer;
		private System.Windows.Forms.TextBox fileTextBox;
		private System.Windows.Forms.TextBox logTextBox;
		private System.Windows.Forms.ToolStripStatusLabel loadFileNameStatusLabel;
		private System.Windows.Forms.Button loadAppFileButton;
		private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel4;
		private System.Windows.Forms.Button buttonClearData;
		private System.Windows.Forms.Button updateAppProgramButton;
		private System.Windows.Forms.OpenFileDialog openAppFileDialog;
		private System.Windows.Forms.ProgressBar proBar;
		private System.Windows.Forms.Button cancelButton;
		private System.Windows.Forms.Label percentLabel;
		private System.Windows.Forms.Label timeLabel;
		private System.Windows.Forms.ComboBox deviceComboBox;
		private System.Windows.Forms.CheckBox restoreCheckBox;
		private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel2;
		private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel5;
		private System.Windows.Forms.ToolStripStatusLabel curDeviceNameStatusLabel;
		private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel7;

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.thisStatusStrip = new System.Windows.Forms.StatusStrip();
			this.curDeviceNameStatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
			this.toolStripStatusLabel7 = new System.Windows.Forms.ToolStripStatusLabel();
			this.toolStripStatusLabel2 = new System.Windows.Forms.ToolStripStatusLabel();
			this.curDeviceVidStatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
			this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
			this.toolStripStatusLabel5 = new System.Windows.Forms.ToolStripStatusLabel();
			this.curDevicePidStatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
			this.toolStripStatusLabel3 = new System.Windows.Forms.ToolStripStatusLabel();
			this.usbDeviceStatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
			this.toolStripStatusLabel4 = new System.Windows.Forms.ToolStripStatusLabel();
			this.loadFileNameStatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
			this.sysTickTimer = new System.Windows.Forms.Timer(this.components);
			this.fileTextBox = new System.Windows.Forms.TextBox();
			this.logTextBox = new System.Windows.Forms.TextBox();
			this.loadAppFileButton = new System.Windows.Forms.Button();
			this.buttonClearData = new System.Windows.Forms.Button();
			this.updateAppProgramButton = new System.Windows.Forms.Button();
			this.openAppFileDialog = new System.Windows.Forms.OpenFileDialog();
			this.proBar = new System.Windows.Forms.ProgressBar();
			this.cancelButton = new System.Windows.Forms.Button();
			this.percentLabel = new System.Windows.Forms.Label();
			this.timeLabel = new System.Windows.Forms.Label();
			this.deviceComboBox = new System.Windows.Forms.ComboBox();
			this.restoreCheckBox = new System.Windows.Forms.CheckBox();
			this.thisStatusStrip.SuspendLayout();
			this.SuspendLayout();
			// 
			// thisStatusStrip
			// 
			this.thisStatusStrip.AutoSize = false;
			this.thisStatusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
																																										 this.curDeviceNameStatusLabel,
																																										 this.toolStripStatusLabel7,
																																										 this.toolStripStatusLabel2,
																																										 this.curDeviceVidStatusLabel,
																																										 this.toolStripStatusLabel1,
																																										 this.toolStripStatusLabel5,
																																										 this.curDevicePidStatusLabel,
																																										 this.toolStripStatusLabel3,
																																										 this.usbDeviceStatusLabel,
																																										 this.toolStripStatusLabel4,
																																										 this.loadFileNameStatusLabel});
			this.thisStatusStrip.Location = new System.Drawing.Point(0, 482);
			this.thisStatusStrip.Name = "thisStatusStrip";
			this.thisStatusStrip.Size = new System.Drawing.Size(972, 22);
			this.thisStatusStrip.TabIndex = 6;
			this.thisStatusStrip.Text = "statusStrip1";
			// 
			// curDeviceNameStatusLabel
			// 
			this.curDeviceNameStatusLabel.Name = "curDeviceNameStatusLabel";
			this.curDeviceNameStatusLabel.Size = new System.Drawing.Size(41, 17);
			this.curDeviceNameStatusLabel.Text = "PC_FAN";
			// 
			// toolStripStatusLabel7
			// 
			this.toolStripStatusLabel7.Name = "toolStripStatusLabel7";
			this.toolStripStatusLabel7.Size = new System.Drawing.Size(11, 17);
			this.toolStripStatusLabel7.Text = ",";
			// 
			// toolStripStatusLabel2
			// 
			this.toolStripStatusLabel2.Name = "toolStripStatusLabel2";
			this.toolStripStatusLabel2.Size = new System.Drawing.Size(29, 17);
			this.toolStripStatusLabel2.Text = "VID:";
			// 
			// curDeviceVidStatusLabel
			// 
			this.curDeviceVidStatusLabel.Name = "curDeviceVidStatusLabel";
			this.curDeviceVidStatusLabel.Size = new System.Drawing.Size(29, 17);
			this.curDeviceVidStatusLabel.Text = "2C25";
			// 
			// toolStripStatusLabel1
			// 
			this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
			this.toolStripStatusLabel1.Size = new System.Drawing.Size(11, 17);
			this.toolStripStatusLabel1.Text = ",";
			// 
			// toolStripStatusLabel5
			// 
			this.toolStripStatusLabel5.Name = "toolStripStatusLabel5";
			this.toolStripStatusLabel5.Size = new System.Drawing.Size(29, 17);
			this.toolStripStatusLabel5.Text = "PID:";
			// 
			// curDevicePidStatusLabel
			// 
			this.curDevicePidStatusLabel.Name = "curDevicePidStatusLabel";
			this.curDevicePidStatusLabel.Size = new System.Drawing.Size(29, 17);
			this.curDevicePidStatusLabel.Text = "A001";
			// 
			// toolStripStatusLabel3
			// 
			this.toolStripStatusLabel3.Name = "toolStripStatusLabel3";
			this.toolStripStatusLabel3.Size = new System.Drawing.Size(11, 17);
			this.toolStripStatusLabel3.Text = ",";
			// 
			// usbDeviceStatusLabel
			// 
			this.usbDeviceStatusLabel.Name = "usbDeviceStatusLabel";
			this.usbDeviceStatusLabel.Size = new System.Drawing.Size(65, 17);
			this.usbDeviceStatusLabel.Text = "设备已关闭";
			// 
			// toolStripStatusLabel4
			// 
			this.toolStripStatusLabel4.Name = "toolStripStatusLabel4";
			this.toolStripStatusLabel4.Size = new System.Drawing.Size(11, 17);
			this.toolStripStatusLabel4.Text = ",";
			// 
			// loadFileNameStatusLabel
			// 
			this.loadFileNameStatusLabel.Name = "loadFileNameStatusLabel";
			this.loadFileNameStatusLabel.Size = new System.Drawing.Size(65, 17);
			this.loadFileNameStatusLabel.Text = "未加载文件";
			this.loadFileNameStatusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// sysTickTimer
			// 
			this.sysTickTimer.Enabled = true;
			this.sysTickTimer.Interval = 50;
			this.sysTickTimer.Tick += new System.EventHandler(this.sysTickTimer_Tick);
			// 
			// fileTextBox
			// 
			this.fileTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left)));
			this.fileTextBox.Location = new System.Drawing.Point(0, 53);
			this.fileTextBox.Multiline = true;
			this.fileTextBox.Name = "fileTextBox";
			this.fileTextBox.ReadOnly = true;
			this.fileTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.fileTextBox.Size = new System.Drawing.Size(483, 394);
			this.fileTextBox.TabIndex = 4;
			this.fileTextBox.Text = "未加载文件";
			// 
			// logTextBox
			// 
			this.logTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left)));
			this.logTextBox.Location = new System.Drawing.Point(489, 53);
			this.logTextBox.Multiline = true;
			this.logTextBox.Name = "logTextBox";
			this.logTextBox.ReadOnly = true;
			this.logTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.logTextBox.Size = new System.Drawing.Size(483, 394);
			this.logTextBox.TabIndex = 5;
			// 
			// loadAppFileButton
			// 
			this.loadAppFileButton.Location = new System.Drawing.Point(146, 12);
			this.loadAppFileButton.Name = "loadAppFileButton";
			this.loadAppFileButton.Size = new System.Drawing.Size(116, 23);
			this.loadAppFileButton.TabIndex = 7;
			this.loadAppFileButton.Text = "加载应用程序文件";
			this.loadAppFileButton.UseVisualStyleBackColor = true;
			this.loadAppFileButton.Click += new System.EventHandler(this.loadAppFileButton_Click);
			// 
			// buttonClearData
			// 
			this.buttonClearData.Location = new System.Drawing.Point(870, 12);
			this.buttonClearData.Name = "buttonClearData";
			this.buttonClearData.Size = new System.Drawing.Size(75, 23);
			this.buttonClearData.TabIndex = 16;
			this.buttonClearData.Text = "清除数据";
			this.buttonClearData.UseVisualStyleBackColor = true;
			this.buttonClearData.Click += new System.EventHandler(this.buttonClearData_Click);
			// 
			// updateAppProgramButton
			// 
			this.updateAppProgramButton.Location = new System.Drawing.Point(283, 12);
			this.updateAppProgramButton.Name = "updateAppProgramButton";
			this.updateAppProgramButton.Size = new System.Drawing.Size(105, 23);
			this.updateAppProgramButton.TabIndex = 17;
			this.updateAppProgramButton.Text = "更新应用程序";
			this.updateAppProgramButton.UseVisualStyleBackColor = true;
			this.updateAppProgramButton.Click += new System.EventHandler(this.updateAppProgramButton_Click);
			// 
			// openAppFileDialog
			// 
			this.openAppFileDialog.Filter = "HEX文件|*.hex";
			// 
			// proBar
			// 
			this.proBar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.proBar.Location = new System.Drawing.Point(5, 453);
			this.proBar.Name = "proBar";
			this.proBar.Size = new System.Drawing.Size(779, 23);
			this.proBar.Step = 1;
			this.proBar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
			this.proBar.TabIndex = 18;
			// 
			// cancelButton
			// 
			this.cancelButton.Location = new System.Drawing.Point(405, 12);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(75, 23);
			this.cancelButton.TabIndex = 19;
			this.cancelButton.Text = "中止更新";
			this.cancelButton.UseVisualStyleBackColor = true;
			this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
			// 
			// percentLabel
			// 
			this.percentLabel.Location = new System.Drawing.Point(791, 453);
			this.percentLabel.Name = "percentLabel";
			this.percentLabel.Size = new System.Drawing.Size(35, 23);
			this.percentLabel.TabIndex = 20;
			this.percentLabel.Text = "0%";
			this.percentLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// timeLabel
			// 
			this.timeLabel.Location = new System.Drawing.Point(835, 453);
			this.timeLabel.Name = "timeLabel";
			this.timeLabel.Size = new System.Drawing.Size(135, 23);
			this.timeLabel.TabIndex = 21;
			this.timeLabel.Text = "已用0秒,预计0秒";
			this.timeLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// deviceComboBox
			// 
			this.deviceComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.deviceComboBox.FormattingEnabled = true;
			this.deviceComboBox.Location = new System.Drawing.Point(12, 12);
			this.deviceComboBox.Name = "deviceComboBox";
			this.deviceComboBox.Size = new System.Drawing.Size(103, 20);
			this.deviceComboBox.TabIndex = 22;
			this.deviceComboBox.SelectedIndexChanged += new System.EventHandler(this.deviceComboBox_SelectedIndexChanged);
			// 
			// restoreCheckBox
			// 
			this.restoreCheckBox.AutoSize = true;
			this.restoreCheckBox.Location = new System.Drawing.Point(498, 16);
			this.restoreCheckBox.Name = "restoreCheckBox";
			this.restoreCheckBox.Size = new System.Drawing.Size(120, 16);
			this.restoreCheckBox.TabIndex = 23;
			this.restoreCheckBox.Text = "升级后恢复出厂值";
			this.restoreCheckBox.UseVisualStyleBackColor = true;
			this.restoreCheckBox.CheckedChanged += new System.EventHandler(this.restoreCheckBox_CheckedChanged);
			// 
			// MainForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(972, 504);
			this.Controls.Add(this.restoreCheckBox);
			this.Controls.Add(this.deviceComboBox);
			this.Controls.Add(this.timeLabel);
			this.Controls.Add(this.percentLabel);
			this.Controls.Add(this.cancelButton);
			this.Controls.Add(this.proBar);
			this.Controls.Add(this.updateAppProgramButton);
			this.Controls.Add(this.buttonClearData);
			this.Controls.Add(this.loadAppFileButton);
			this.Controls.Add(this.logTextBox);
			this.Controls.Add(this.fileTextBox);
			this.Controls.Add(this.thisStatusStrip);
			this.Name = "MainForm";
			this.Text = "PcFan Iap 20160917";
			this.Load += new System.EventHandler(this.MainForm_Load);
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
			this.thisStatusStrip.ResumeLayout(false);
			this.thisStatusStrip.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion


	}
}
