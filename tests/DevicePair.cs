using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace SelneTor.Tests
{
	/// <summary>
	/// A socat pseudo-terminal pair: SelneTor opens Host, and the test plays the device on the
	/// other end.
	/// </summary>
	public sealed class DevicePair : IDisposable
	{
		private readonly Process socat;
		private readonly SerialPort device;

		public DevicePair()
		{
			string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			Host = Path.Combine(folder, "host");
			string devicePath = Path.Combine(folder, "device");
			socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + Host + " pty,raw,echo=0,link=" + devicePath) { UseShellExecute = false });
			Events.WaitFor(() => File.Exists(Host) && File.Exists(devicePath));
			device = new SerialPort(devicePath);
			device.ReadTimeout = 5000;
			device.Open();
		}

		public string Host { get; private set; }

		public void Send(string text)
		{
			device.Write(text);
		}

		/// <summary>
		/// Reads what the device end receives until length characters have come.
		/// </summary>
		public string Receive(int length)
		{
			string received = string.Empty;
			while (received.Length < length)
				received += (char)device.ReadChar();
			return received;
		}

		/// <summary>
		/// Ends socat, so the device end is gone, and removes the pair's folder.
		/// </summary>
		public void End()
		{
			device.Close();
			if (socat.HasExited)
				return;
			socat.Kill();
			socat.WaitForExit();
			Directory.Delete(Path.GetDirectoryName(Host), true);
		}

		public void Dispose()
		{
			End();
		}
	}

	/// <summary>
	/// The events a test has seen, in order, from any thread.
	/// </summary>
	public class Events : List<string>
	{
		public void Record(string kind, string text)
		{
			lock (this)
				Add(kind + " " + text);
		}

		/// <summary>
		/// Waits up to five seconds for the condition, and returns it.
		/// </summary>
		public static bool WaitFor(Func<bool> condition)
		{
			for (int i = 0; i < 500 && !condition(); i++)
				Thread.Sleep(10);
			return condition();
		}
	}
}
