using System;
using System.Collections.Generic;
using System.Threading;

using HidSharp;

namespace HID_COM
{
	/// <summary>
	/// USB HID link to one device through HidSharp. A background thread receives the input
	/// reports into a queue, so Read never waits.
	/// </summary>
	public class HidCom
	{
		//打开成功后为true,关闭或设备被拔出(读写失败)后为false
		public bool deviceOpened;

		private volatile HidStream hidStream;
		private int outputReportLength;
		private Queue<HidComPack> receivePackQueue = new Queue<HidComPack>();
		private HidComPack curReceivePack;	//正在被Read取出的包
		private int curReceivePackPosi;

		/// <summary>
		/// Opens the first HID device with this VID and PID (and serial number when not null) and
		/// starts receiving. Returns false when none is found or it can't be opened.
		/// </summary>
		public bool OpenDevice(ushort vid, ushort pid, string serialNumber)
		{
			HidDevice device = DeviceList.Local.GetHidDeviceOrNull(vid, pid, null, serialNumber);
			HidStream stream;
			if(device == null || device.TryOpen(out stream) == false)
			{
				return false;
			}
			outputReportLength = device.GetMaxOutputReportLength();
			int inputReportLength = device.GetMaxInputReportLength();
			lock(receivePackQueue)
			{
				receivePackQueue.Clear();
				curReceivePack = null;
			}
			hidStream = stream;
			deviceOpened = true;

			Thread receiveThread = new Thread(() => receiveWork(stream, inputReportLength));
			receiveThread.IsBackground = true;
			receiveThread.Start();
			return true;
		}

		public void CloseDevice()
		{
			HidStream stream = hidStream;
			hidStream = null;
			deviceOpened = false;
			if(stream != null)
			{
				stream.Close();
			}
		}

		/// <summary>
		/// Queues each input report without its report ID byte, in an array of its own, until the
		/// stream is closed or fails.
		/// </summary>
		private void receiveWork(HidStream stream, int inputReportLength)
		{
			byte[] report = new byte[inputReportLength];
			while(stream == hidStream)
			{
				try
				{
					int len = stream.Read(report, 0, report.Length);
					if(len > 1)
					{
						byte[] packBuf = new byte[len - 1];
						Array.Copy(report, 1, packBuf, 0, len - 1);
						lock(receivePackQueue)
						{
							receivePackQueue.Enqueue(new HidComPack(packBuf));
						}
					}
				}
				catch(TimeoutException)
				{
				}
				catch
				{
					if(stream == hidStream)
					{
						deviceOpened = false;	//设备被拔出或重启
					}
					return;
				}
			}
		}

		/// <summary>
		/// Copies up to count received bytes in the order they came and returns how many, 0 when
		/// there are none. Bytes not taken stay for the next call.
		/// </summary>
		public int Read(byte[] buffer, int offset, int count)
		{
			int readLen = 0;
			lock(receivePackQueue)
			{
				while(readLen < count)
				{
					if(curReceivePack == null)
					{
						if(receivePackQueue.Count == 0)
						{
							break;
						}
						curReceivePack = receivePackQueue.Dequeue();
						curReceivePackPosi = 0;
					}
					int len = Math.Min(count - readLen, curReceivePack.buf.Length - curReceivePackPosi);
					Array.Copy(curReceivePack.buf, curReceivePackPosi, buffer, offset + readLen, len);
					readLen += len;
					curReceivePackPosi += len;
					if(curReceivePackPosi == curReceivePack.buf.Length)
					{
						curReceivePack = null;
					}
				}
			}
			return readLen;
		}

		/// <summary>
		/// Sends the bytes in output reports: report ID 0, then the next bytes, the last report
		/// padded with zeros. A failed write clears deviceOpened.
		/// </summary>
		public void Write(byte[] buffer, int offset, int count)
		{
			try
			{
				HidStream stream = hidStream;
				for(int posi = 0; posi < count; posi += outputReportLength - 1)
				{
					byte[] report = new byte[outputReportLength];
					Array.Copy(buffer, offset + posi, report, 1, Math.Min(outputReportLength - 1, count - posi));
					stream.Write(report, 0, report.Length);
				}
			}
			catch
			{
				deviceOpened = false;
			}
		}
	}
} // end namespace HID_COM
