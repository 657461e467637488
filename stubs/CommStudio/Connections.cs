/*
 * Stand-in for the CommStudio serial library: only the part of CommStudio.Connections that SelneTor
 * calls, written from its callers and handing the real work on to System.IO.Ports.SerialPort.
 * Mono never raises SerialPort.DataReceived, so a background thread watches BytesToRead instead.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace CommStudio.Connections
{
	#region Line setup

	/// <summary>
	/// Parity of the line; the value matches System.IO.Ports.Parity.
	/// </summary>
	public enum Parity
	{
		None = 0
	}

	/// <summary>
	/// Stop bits of the line; the value matches System.IO.Ports.StopBits.
	/// </summary>
	public enum CommStopBits
	{
		One = 1
	}

	/// <summary>
	/// The port and line setup that SerialConnection.Open uses.
	/// </summary>
	public class SerialOptions
	{
		public SerialOptions()
		{
		}

		/// <summary>
		/// The first four flags are the flow controls. The last two are taken and not applied.
		/// </summary>
		public SerialOptions(string portName, int baudRate, Parity parity, int dataBits, CommStopBits stopBits, bool flowControlCtsRts, bool flowControlDsrDtr, bool flowControlRs485, bool flowControlXonXoff, bool unusedFlag1, bool unusedFlag2)
		{
			PortName = portName;
			BaudRate = baudRate;
			Parity = parity;
			DataBits = dataBits;
			StopBits = stopBits;
			FlowControlCtsRts = flowControlCtsRts;
			FlowControlDsrDtr = flowControlDsrDtr;
			FlowControlRs485 = flowControlRs485;
			FlowControlXonXoff = flowControlXonXoff;
		}

		public string PortName { get; set; }
		public int BaudRate { get; set; }
		public Parity Parity { get; set; }
		public int DataBits { get; set; }
		public CommStopBits StopBits { get; set; }
		public bool FlowControlCtsRts { get; set; }
		public bool FlowControlDsrDtr { get; set; }
		public bool FlowControlRs485 { get; set; }
		public bool FlowControlXonXoff { get; set; }
	}
	#endregion

	#region Connections

	/// <summary>
	/// Holds the delegates and event arguments shared by connections.
	/// </summary>
	public abstract class Connection
	{
		public delegate void DeviceErrorEventHandler(object sender, CommErrorEventArgs e);
		public delegate void DataAvailableEventHandler(object sender, EventArgs e);

		/// <summary>
		/// Tells what failed on the port.
		/// </summary>
		public class CommErrorEventArgs : EventArgs
		{
			public CommErrorEventArgs(string message)
			{
				Message = message;
			}

			public string Message { get; private set; }
		}
	}

	/// <summary>
	/// A serial port that raises an event when received text waits, and reports write failures as
	/// DeviceError instead of throwing.
	/// </summary>
	public class SerialConnection : Connection, IDisposable
	{
		public delegate void WriteCompleteEventHandler(object sender, EventArgs e);

		public event EventHandler Opened;
		public event EventHandler Closed;
		public event WriteCompleteEventHandler WriteComplete;
		public event DeviceErrorEventHandler DeviceError;
		public event DataAvailableEventHandler DataAvailable;

		private SerialPort port;

		public bool Break { get; set; }
		public int DataAvailableThreshold { get; set; }
		public SerialOptions Options { get; set; }
		public bool IsOpen { get { return port != null && port.IsOpen; } }
		public int Available { get { return port.BytesToRead; } }

		/// <summary>
		/// Opens the port with Options and starts watching it for received text. Throws when the
		/// port cannot be opened.
		/// </summary>
		public void Open()
		{
			port = new SerialPort(Options.PortName, Options.BaudRate, (System.IO.Ports.Parity)Options.Parity, Options.DataBits, (StopBits)Options.StopBits);
			port.Encoding = Encoding.ASCII;
			if (Options.FlowControlCtsRts)
				port.Handshake = Options.FlowControlXonXoff ? Handshake.RequestToSendXOnXOff : Handshake.RequestToSend;
			else if (Options.FlowControlXonXoff)
				port.Handshake = Handshake.XOnXOff;
			port.Open();
			port.BreakState = Break;
			Thread watcher = new Thread(Watch);
			watcher.IsBackground = true;
			watcher.Start(port);
			if (Opened != null) Opened(this, EventArgs.Empty);
		}

		/// <summary>
		/// Closes the port, which ends its watcher, and raises Closed.
		/// </summary>
		public void Close()
		{
			port.Close();
			if (Closed != null) Closed(this, EventArgs.Empty);
		}

		/// <summary>
		/// Sends the text and raises WriteComplete, or DeviceError when the port fails.
		/// </summary>
		public void Write(string text)
		{
			try
			{
				port.Write(text);
			}
			catch (Exception error)
			{
				OnDeviceError(error);
				return;
			}
			if (WriteComplete != null) WriteComplete(this, EventArgs.Empty);
		}

		/// <summary>
		/// Returns up to count received bytes as ASCII text.
		/// </summary>
		public string Read(int count)
		{
			byte[] buffer = new byte[count];
			return Encoding.ASCII.GetString(buffer, 0, port.Read(buffer, 0, count));
		}

		public void Dispose()
		{
			if (IsOpen) Close();
			if (port != null) port.Dispose();
			port = null;
		}

		// Raises DataAvailable while at least DataAvailableThreshold bytes wait on the given port,
		// until that port is closed.
		private void Watch(object watched)
		{
			SerialPort serialPort = (SerialPort)watched;
			try
			{
				while (serialPort.IsOpen)
				{
					int waiting = serialPort.BytesToRead;
					if (waiting > 0 && waiting >= DataAvailableThreshold && DataAvailable != null)
						DataAvailable(this, EventArgs.Empty);
					else
						Thread.Sleep(10);
				}
			}
			catch (Exception error)
			{
				// A port closed under the watcher only ends it.
				if (serialPort.IsOpen) OnDeviceError(error);
			}
		}

		private void OnDeviceError(Exception error)
		{
			if (DeviceError != null) DeviceError(this, new CommErrorEventArgs(error.Message));
		}
	}
	#endregion
}
