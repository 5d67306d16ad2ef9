// Stand-in for the PC_FAN device: an open stream to the fan's IAP bootloader. It finds the frames in
// the output reports it is written, acts on them and queues each answer as an input report.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace HidSharp
{
	public class HidStream : Stream
	{
		private const int reportLength = 65;	//report ID + 64 bytes

		private readonly Queue<byte[]> inputReports = new Queue<byte[]>();
		private readonly List<byte> received = new List<byte>();
		private MemoryStream image = new MemoryStream();
		private int imageBaseAddr;
		private bool restarted;
		private bool closed;

		public override int ReadTimeout { get; set; } = 3000;

		/// <summary>
		/// Waits up to ReadTimeout for an input report. After a reset, once its answer is taken,
		/// the stream fails as a restarting device's does.
		/// </summary>
		public override int Read(byte[] buffer, int offset, int count)
		{
			lock(inputReports)
			{
				DateTime timeout = DateTime.UtcNow.AddMilliseconds(ReadTimeout);
				while(inputReports.Count == 0)
				{
					checkOpen();
					int waitMs = (int)(timeout - DateTime.UtcNow).TotalMilliseconds;
					if(waitMs <= 0)
					{
						throw new TimeoutException();
					}
					Monitor.Wait(inputReports, waitMs);
				}
				byte[] report = inputReports.Dequeue();
				int len = Math.Min(count, report.Length);
				Array.Copy(report, 0, buffer, offset, len);
				return len;
			}
		}

		/// <summary>
		/// Takes one output report: the bytes after the report ID join those received before, and
		/// each whole frame among them is answered.
		/// </summary>
		public override void Write(byte[] buffer, int offset, int count)
		{
			lock(inputReports)
			{
				checkOpen();
				for(int i = 1; i < count; i++)
				{
					received.Add(buffer[offset + i]);
				}
				takeFrames();
			}
		}

		private void checkOpen()
		{
			if(closed)
			{
				throw new ObjectDisposedException("HidStream");
			}
			if(restarted)
			{
				throw new IOException("The device restarted.");
			}
		}

		/// <summary>
		/// A frame is 0xAA, data length (1..240), header sum, command, parameters, XOR of all the
		/// bytes before it, 0x55. A byte that starts no valid frame is skipped.
		/// </summary>
		private void takeFrames()
		{
			while(received.Count >= 3)
			{
				int dataLen = received[1];
				if(received[0] == 0xAA && dataLen >= 1 && dataLen <= 240 && received[2] == (byte)(0xAA + dataLen))
				{
					if(received.Count < dataLen + 5)
					{
						return;
					}
					byte check = 0;
					for(int i = 0; i < dataLen + 3; i++)
					{
						check ^= received[i];
					}
					if(check == received[dataLen + 3] && received[dataLen + 4] == 0x55)
					{
						answer(received[3], received.GetRange(4, dataLen - 1).ToArray());
						received.RemoveRange(0, dataLen + 5);
						continue;
					}
				}
				received.RemoveAt(0);
			}
		}

		/// <summary>
		/// Acts on one command. Addresses and the sum are 4 bytes, little-endian.
		/// </summary>
		private void answer(byte command, byte[] para)
		{
			int addr = para.Length >= 4 ? BitConverter.ToInt32(para, 0) : 0;
			switch(command)
			{
				case 0x00:	//link test
					sendFrame(0x80);
					break;
				case 0x71:	//begin: a new image at addr
					imageBaseAddr = addr;
					image = new MemoryStream();
					sendFrame(0xF1, 0x01);
					break;
				case 0x72:	//data: addr, bytes
					image.Position = addr - imageBaseAddr;
					image.Write(para, 4, para.Length - 4);
					sendFrame(0xF2, para[0], para[1], para[2], para[3], 0x01);
					break;
				case 0x73:	//end: addr, byte sum of the image up to addr
					byte[] stored = image.ToArray();
					int sum = 0;
					for(int i = 0; i < addr - imageBaseAddr && i < stored.Length; i++)
					{
						sum += stored[i];
					}
					sendFrame(0xF3, (byte)(para.Length == 8 && BitConverter.ToInt32(para, 4) == sum ? 0x01 : 0x00));
					break;
				case 0x7A:	//restore factory values
					sendFrame(0xFA, 0x01);
					break;
				case 0x7B:	//reset
					sendFrame(0xFB, 0x01);
					restarted = true;
					break;
			}
		}

		private void sendFrame(byte command, params byte[] para)
		{
			byte[] report = new byte[reportLength];	//report ID 0, padded with zeros
			int k = 1;
			report[k++] = 0xAA;
			report[k++] = (byte)(para.Length + 1);
			report[k++] = (byte)(0xAA + para.Length + 1);
			report[k++] = command;
			Array.Copy(para, 0, report, k, para.Length);
			k += para.Length;
			for(int i = 1; i < k; i++)
			{
				report[k] ^= report[i];
			}
			report[k + 1] = 0x55;
			inputReports.Enqueue(report);
			Monitor.PulseAll(inputReports);
		}

		protected override void Dispose(bool disposing)
		{
			lock(inputReports)
			{
				closed = true;
				Monitor.PulseAll(inputReports);
			}
			base.Dispose(disposing);
		}

		public override bool CanRead { get { return true; } }
		public override bool CanSeek { get { return false; } }
		public override bool CanWrite { get { return true; } }
		public override long Length { get { throw new NotSupportedException(); } }
		public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		public override void Flush() { }
		public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
		public override void SetLength(long value) { throw new NotSupportedException(); }
	}
}
