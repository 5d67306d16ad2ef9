using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PcFanIapUsb.Tests
{
	/// <summary>
	/// Runs the real MainForm on the test's thread in a new temporary working directory, so
	/// PcFanIapUsb.ini lands there, and closes every other form (message boxes) that opens.
	/// </summary>
	internal sealed class FormHarness : IDisposable
	{
		public readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		public MainForm form;
		public int closedMessageBoxes;
		private readonly string oldDir = Environment.CurrentDirectory;
		private readonly System.Windows.Forms.Timer messageBoxCloser = new System.Windows.Forms.Timer();

		public FormHarness()
		{
			Directory.CreateDirectory(dir);
			Environment.CurrentDirectory = dir;
			messageBoxCloser.Interval = 100;
			messageBoxCloser.Tick += (sender, e) =>
			{
				foreach(Form other in Application.OpenForms.Cast<Form>().Where(f => !(f is MainForm)).ToArray())
				{
					other.Close();
					closedMessageBoxes++;
				}
			};
			messageBoxCloser.Start();
		}

		public string iniPath { get { return Path.Combine(dir, "PcFanIapUsb.ini"); } }

		/// <summary>
		/// Writes a text file (a HEX file, or one that fails to load) into the working directory and returns its path.
		/// </summary>
		public string writeFile(string name, params string[] lines)
		{
			string path = Path.Combine(dir, name);
			File.WriteAllLines(path, lines);
			return path;
		}

		public static string hexRecord(int type, int addr, params byte[] data)
		{
			byte[] bytes = new byte[] { (byte)data.Length, (byte)(addr >> 8), (byte)addr, (byte)type }.Concat(data).ToArray();
			return ":" + BitConverter.ToString(bytes).Replace("-", "") + ((byte)-bytes.Sum(b => b)).ToString("X2");
		}

		/// <summary>
		/// An application of dataLen bytes (0, 1, 2, ...) from 0x08005000, in 16-byte records.
		/// </summary>
		public static string[] appHex(int dataLen)
		{
			var lines = new System.Collections.Generic.List<string> { hexRecord(0x04, 0, 0x08, 0x00) };
			for(int posi = 0; posi < dataLen; posi += 16)
			{
				lines.Add(hexRecord(0x00, 0x5000 + posi, Enumerable.Range(posi, Math.Min(16, dataLen - posi)).Select(i => (byte)i).ToArray()));
			}
			lines.Add(hexRecord(0x01, 0));
			return lines.ToArray();
		}

		public string log { get { return field<TextBox>("logTextBox").Text; } }

		public MainForm show(params string[] args)
		{
			form = new MainForm(args);
			form.Show();
			return form;
		}

		public T field<T>(string name)
		{
			return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(form);
		}

		public object call(string name, params object[] args)
		{
			return typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
		}

		/// <summary>
		/// Pumps the message loop, so the form's timer runs, until done or the time is up.
		/// </summary>
		public bool waitUntil(Func<bool> done, int timeoutMs = 10000)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while(!done())
			{
				if(watch.ElapsedMilliseconds > timeoutMs)
				{
					return false;
				}
				Application.DoEvents();
				Thread.Sleep(10);
			}
			return true;
		}

		public void Dispose()
		{
			if(form != null && !form.IsDisposed)
			{
				form.Close();
			}
			messageBoxCloser.Dispose();
			Environment.CurrentDirectory = oldDir;
			Directory.Delete(dir, true);
		}
	}
}
