/*
 * Wraps a serial connection to a device with a fixed line setup of 115200 baud, 8 data bits, no
 * parity and one stop bit. Events from the connection set the portOpened and portClosed flags,
 * which the open, close and dispose paths poll. Received text builds up in dataBuffer until a
 * terminator arrives. DataFromComm then splits it into lines and sorts each line into data/log,
 * question, answer or other output. Each kind is raised through its own On… method, which marshals
 * the call onto UIControl's thread when one is given.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using CommStudio.Connections;

namespace SelneTor
{
	/// <summary>
	/// Owns serialConnection from the constructor until Dispose, which closes it, detaches every
	/// handler and releases it.
	/// </summary>
	public class SelneTor : IDisposable
	{
		#region Members

		// Used for cross-thread communications invoked logging
		private readonly Control UIControl;

		//Used for communication
		public SerialConnection serialConnection;

		//Gets the data received on the serial port
		private string dataBuffer;

		//flag which indicate that the serial port was closed or it is possible to close the port
		private bool portClosed;

		//Flag which indicate that the serial port was opened or it is possible to open the port
		private bool portOpened;

        //Used to dispose communcation.
		private bool disposed;

        //Constant to help identify questions
        private const string QUESTION_PREFIX = "*!*!*!*";
		#endregion

		#region Construction

		/// <summary>
		/// Initialize the serial connection on the given port at 115200 baud, raising events on the thread of uiControl.
		/// </summary>
		/// <param name="comPortName">The name of the serial port</param>
		/// <param name="uiControl">The <see cref="Control"/> from which the control is used</param>
		public SelneTor(string comPortName,Control uiControl)
		{
			// May be null; the On… methods then raise their events directly on the thread that
			// received the data.
			UIControl=uiControl;

			serialConnection = new SerialConnection();
			serialConnection.Break=false;
			serialConnection.DataAvailableThreshold=1;

			// Fixes 115200 baud, no parity, 8 data bits and one stop bit. The trailing flags are
			// passed as given.
			serialConnection.Options = new SerialOptions(comPortName, 115200, Parity.None, 8, CommStopBits.One, false, false, false, false, true, true);
			// System.EventHandler is spelled out because the nested EventHandler delegate declared
			// below hides the framework type inside this class.
			serialConnection.Opened += new System.EventHandler(serialConnection_Opened);
			serialConnection.WriteComplete+=new SerialConnection.WriteCompleteEventHandler(serialConnection_WriteComplete);
			serialConnection.DeviceError+=new Connection.DeviceErrorEventHandler(serialConnection_DeviceError);
			serialConnection.Closed += new System.EventHandler(serialConnection_Closed);
			// DataAvailable is the only entry point for received text; it feeds DataFromComm.
			serialConnection.DataAvailable+=new Connection.DataAvailableEventHandler(serialConnection_DataAvailable);
		}

		#region IDisposable Members

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		

		/// <summary>
		/// Disposal runs once: the disposed flag makes later calls do nothing, and only an explicit
		/// Dispose call (disposing true) touches serialConnection.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if(!this.disposed)
			{
				if(disposing)
				{
					if(serialConnection !=null)
					{
						// The write, error and data handlers are removed before closing, so no
						// received text is parsed or forwarded while the port shuts down.
						serialConnection.WriteComplete-= new SerialConnection.WriteCompleteEventHandler(serialConnection_WriteComplete);
						serialConnection.DeviceError-=new Connection.DeviceErrorEventHandler(serialConnection_DeviceError);
						serialConnection.DataAvailable-=new Connection.DataAvailableEventHandler(serialConnection_DataAvailable);

						if (serialConnection.IsOpen)
						{
							// Cleared before Close so the loop below waits for this close's Closed
							// event, not an earlier one.
							portClosed=false;
							serialConnection.Close();
							const int waitCounter = 500;
							const int sleepTime = 10;
							// Polls every 10 ms for at most 500 rounds, about 5 seconds, then
							// carries on whether or not the Closed event has arrived.
							for (int i = 0; !portClosed && i < waitCounter; i++)
								Thread.Sleep(sleepTime);
						}
						
						// Opened and Closed are detached only after the wait, because
						// serialConnection_Closed must still run to set portClosed.
						serialConnection.Opened -= new System.EventHandler(serialConnection_Opened);
						serialConnection.Closed -= new System.EventHandler(serialConnection_Closed);

						serialConnection.Dispose();
						serialConnection = null;
					}
				}
				this.disposed=true;
			}
		}
		#endregion


		#endregion

		#region Events
		/// <summary>
		/// Occurs when there is a MEM data command event(obj+val) or a log event. (please see framework documentation)
		/// </summary>
		public event DataOrLogReceivedHandler DataOrLogReceived;

		/// <summary>
		/// Occurs when there is a bypass command event or a log event.(please see framework documentation)
		/// </summary>
		public event QuestionReceivedHandler QuestionReceived;

		/// <summary>
		/// Occurs when a command was received and the device is responding to that command.(please see framework documentation)
		/// </summary>
		public event AnswerReceivedHandler AnswerReceived;

		/// <summary>
		/// Occurs when there is data more than 2 character which are not obj+val or bypass or responding to some command
		/// for exmaple:
		///		when MEM is stop
		///		when an idle time is occurred
		///		etc
		/// </summary>
		public event OtherDataReceivedHandler OtherDataReceived;

		public event EventHandler SerialConnectionOpened;
		public event EventHandler SerialConnectionClosed;
		public event EventHandler SerialConnectionWriteComplete;
		public event DeviceErrorHandler SerialConnectionDeviceError;
		#endregion

		#region Communication Open\Close

		/// <summary>
		/// The com port of the storage.
		/// </summary>
		public string COMport { get { return serialConnection.Options.PortName; } set { SerialOptions options = new SerialOptions(); options.BaudRate=115200; options.DataBits=8; options.Parity=Parity.None; options.StopBits=CommStopBits.One; options.FlowControlCtsRts=false; options.FlowControlDsrDtr=false; options.FlowControlRs485=false; options.FlowControlXonXoff=false; options.PortName=value; serialConnection.Options = options;} }

		/// <summary>
		/// Check if the serial port is open
		/// </summary>
		public bool IsOpen { get { return serialConnection.IsOpen; } }

		/// <summary>
		/// Opens the serial port
		/// </summary>
		public void OpenSerialConnection()
		{
			// Starts the open without waiting for the Opened event.
			OpenSerialConnection(false);
		}

		public void OpenSerialConnection(bool waitForOpenConnection)
		{
			// Reset before opening so a true left over from an earlier open cannot end the wait
			// early. If the port is already open, the method returns at once without waiting.
			portOpened=false;
			if(!serialConnection.IsOpen)
			{
				serialConnection.Open();
				if (waitForOpenConnection)
				{
					const int waitCounter = 500;
					const int sleepTime = 10;
					// Waits up to 500 × 10 ms, about 5 seconds, for serialConnection_Opened to set
					// portOpened. It returns silently on timeout.
					for (int i = 0; !portOpened && i < waitCounter; i++)
						Thread.Sleep(sleepTime);
				}
			}
		}

		/// <summary>
		/// Closes the serial port
		/// </summary>
		public void CloseSerialConnection()
		{
			// Does not wait for the Closed event and does not touch portClosed.
			if(serialConnection.IsOpen)
			{
				serialConnection.Close();
			}
		}

		/// <summary>
		/// Closes the serial port with waiting 
		/// </summary>
		public void CloseSerialConnection(bool waitForClosedConnection)
		{
			// Any exception raised while closing or waiting is caught and discarded, so the caller
			// gets no error from this overload.
			try
			{
				portClosed=false;
				if(serialConnection.IsOpen)
				{
					serialConnection.Close();
					if (waitForClosedConnection)
					{
						const int waitCounter = 500;
						const int sleepTime = 10;
						// Same bounded wait as in Dispose: at most about 5 seconds for
						// serialConnection_Closed to set portClosed.
						for (int i = 0; !portClosed && i < waitCounter; i++)
							Thread.Sleep(sleepTime);
					}
				}
			}
			catch(Exception)
			{}
		}

		#endregion

		#region Communication Write

		/// <summary>
		/// Sends a command string over the serial port
		/// </summary>
		/// <param name="data">String of ascii letter\number in </param>
		public void WriteToSerialConnection(string data)
		{
			// When the port is closed the data is dropped without any error.
			if(serialConnection.IsOpen)
				serialConnection.Write(data);
		}

		/// <summary>
		///  Sends a bundled command string with wait time between all commands
		/// </summary>
		/// <example>
		///		"adt0count1gain0\r\n"
		/// </example>
		/// <param name="data"></param>
		public void WriteAllInOneCommandToSerialConnection(string data)
		{
			if(serialConnection.IsOpen)
			{
				// Starting this flag at true gives the first character the short pause.
				bool lastCharIsDigit=true;

				//I write each letter of the command seperately because its only way that the storage will respond for all the commands in the line
				foreach (char letter in data)
				{
					// A digit that follows a non-digit waits 1000 ms; every other character waits
					// 100 ms. For "gain0", g, a, i and n each wait 100 ms and 0 waits 1000 ms. The
					// call blocks its thread for the sum of all pauses.
					if( lastCharIsDigit==false && char.IsNumber(letter))
					{
						WaitTime(1000);
					}
					else
					{
						WaitTime();
					}
					serialConnection.Write(letter.ToString());
					lastCharIsDigit = char.IsNumber(letter) ;
				}

				//wait a little time at the end of the command
				WaitTime();
			}
		}
		#endregion

		#region  SerialConnection event handeling

		/// <summary>
		/// Occurs when the serial port was opened.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void serialConnection_Opened(object sender, EventArgs e)
		{
			// Read by the wait loop in OpenSerialConnection(bool) before any subscriber is called.
			portOpened = true;
			if (SerialConnectionOpened != null)
			{
				SerialConnectionOpened(sender, e);
			}
		}

		/// <summary>
		/// Occurs when the serial port was closed.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void serialConnection_Closed(object sender, EventArgs e)
		{
			// Read by the wait loops in CloseSerialConnection(bool) and Dispose.
			portClosed = true;
			if (SerialConnectionClosed != null)
			{
				SerialConnectionClosed(sender, e);
			}
		}

		/// <summary>
		/// Occurs when a character comes at the serial port.
		/// Gets the input character and pass it to DataFromComm.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void serialConnection_DataAvailable(object sender, EventArgs e)
		{
			// Reads every byte currently available in one call and hands the result to
			// DataFromComm for buffering and splitting.
			DataFromComm(serialConnection.Read(serialConnection.Available));
		}

		/// <summary>
		/// Occurs when there is a problem in the serial port.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void serialConnection_DeviceError(object sender, Connection.CommErrorEventArgs e)
		{
			if (SerialConnectionDeviceError != null)
			{
				SerialConnectionDeviceError(sender, e);
			}
		}

		/// <summary>
		/// Occurs when a write process end.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void serialConnection_WriteComplete(object sender, EventArgs e)
		{
			if (SerialConnectionWriteComplete != null)
			{
				SerialConnectionWriteComplete(sender, e);
			}
		}
		#endregion

		#region Communication Manager

		/// <summary>
		/// Analyze the text which came from the storage.
		/// </summary>
		/// <example>
		///		when the expected ending line is "Data:obj+val".
		///	possible input:
		///		"Data:19+1"
		///		"mem data:19+1"
		/// </example>
		/// <param name="data"></param>
		internal void DataFromComm(object data)
		{
			// Appends to text kept from earlier calls; data must not be null, since ToString is
			// called on it.
			dataBuffer += data.ToString();

			//wait until the terminator characters are present before processing
			if (dataBuffer.IndexOfAny(new char[] { '\r', '?' }) >= 0)
			{
				// The buffer is cleared before parsing, so only the trailing fragment kept below
				// survives into the next call.
				string dataCopy = dataBuffer;
				dataBuffer = string.Empty;

				// check if the terminator characters are at the end, if not copy the last characters of the string to dataBuffer.
				if (!dataCopy.EndsWith("\r\n") && !dataCopy.EndsWith("\n\r") && !dataCopy.Trim().EndsWith("? :"))
				{
					// When the text does not end with a line terminator or a question marker, the
					// part from the last CR or LF onward is kept for the next call and not parsed
					// now. If there is no CR or LF at all, the whole text is kept and nothing is
					// parsed yet.
					int indexLastTerminator = dataCopy.LastIndexOfAny(new char[] { '\r', '\n' });
					if (indexLastTerminator < 0)
					{
						dataBuffer = dataCopy;
					}
					else
					{
						dataBuffer = dataCopy.Substring(indexLastTerminator);
					}
					dataCopy = dataCopy.Substring(0, dataCopy.Length - dataBuffer.Length);
				}

				// Put the question prefix marker before each '? :'.
				dataCopy = dataCopy.Replace("? :", QUESTION_PREFIX + "? :");

				//Seperate the lines in the data and operate events of different types of data
				string[] dataLines = dataCopy.Split(new string[]{"\r\n", "\n\r", "? :"}, StringSplitOptions.RemoveEmptyEntries);
				foreach (string dataLine in dataLines)
				{
					string val = dataLine.Trim();
					if (val != string.Empty)
					{
						// Only lines holding " :" that also start with Data or Log count as
						// data/log. Any other line falls through to the question, answer and other
						// checks.
						if (val.Contains(" :"))
						{
							if (val.StartsWith("Data") || val.StartsWith("Log"))
							{
								OnDataOrLogReceived(val);
								continue;
							}
						}

                        if(val.Contains(QUESTION_PREFIX))
						{
                            // The marker is stripped, so "Continue" + QUESTION_PREFIX is delivered
                            // as "Continue".
                            OnQuestionReceived(val.Replace(QUESTION_PREFIX, string.Empty));
						}
						else if (val.Contains(" ="))
						{
							// A line with " =" and no question marker counts as an answer, such as
							// "level =3".
							OnAnswerReceived(val);
						}
						else
						{
							OnOtherReceived(val);
						}
					}
				}
			}
		}

		/// <summary>
		/// Calls DataOrLogReceived(string) with the invoke object if exist
		/// </summary>
		/// <param name="item"></param>
		private void OnDataOrLogReceived(string item)
		{
			// Check that an event handler has been attached.
			if (DataOrLogReceived != null)
			{
				//if UIControl exist and is not the current thread
				if (UIControl != null && UIControl.InvokeRequired)
				{
					//perform this function on UIControl for avoiding cross thread eror
					UIControl.Invoke(new DataOrLogReceivedHandler(this.OnDataOrLogReceived), new object[] { item });
					// Control.Invoke blocks the receiving thread until the UI thread has
					// re-entered this method. There InvokeRequired is false, so the event is
					// raised directly.
					return;
				}
				DataOrLogReceived(item);
			}
		}

		/// <summary>
		/// Calls AnswerReceived(string) with the invoke object if exist
		/// </summary>
		/// <param name="item"></param>
		private void OnAnswerReceived(string item)
		{
			// Check that an event handler has been attached.
			if (AnswerReceived != null)
			{
				//if UIControl exist and is not the current thread
				if (UIControl != null && UIControl.InvokeRequired)
				{
					//perform this function on UIControl for avoiding cross thread eror
					UIControl.Invoke(new AnswerReceivedHandler(AnswerReceived), new object[] { item });
					// The subscribers are invoked on the UI thread through a delegate built from
					// the event, blocking the receiving thread until they return.
					return;
				}
				AnswerReceived(item);
			}
		}

		/// <summary>
		/// Calls QuestionReceived(string) with the invoke object if exist
		/// </summary>
		/// <param name="item"></param>
		private void OnQuestionReceived(string item)
		{
			// Check that an event handler has been attached.
			if (QuestionReceived != null)
			{
				//if UIControl exist and is not the current thread
				if (UIControl != null && UIControl.InvokeRequired)
				{
					//perform this function on UIControl for avoiding cross thread eror
					UIControl.Invoke(new QuestionReceivedHandler(QuestionReceived), new object[] { item });
					// Subscribers get the same text as on the direct call below.
					return;
				}
				QuestionReceived(item);
			}
		}

		/// <summary>
		/// Calls OtherDataReceived(string) with the invoke object if exist
		/// </summary>
		/// <param name="item"></param>
		private void OnOtherReceived(string item)
		{
			// Check that an event handler has been attached.
			if (OtherDataReceived != null)
			{
				//if UIControl exist and is not the current thread
				if (UIControl != null && UIControl.InvokeRequired)
				{
					//perform this function on UIControl for avoiding cross thread eror
					UIControl.Invoke(new OtherDataReceivedHandler(OtherDataReceived), new object[] { item });
					// Same synchronous marshaling as the other On… methods: the caller waits until
					// the UI thread has run the subscribers.
					return;
				}
				OtherDataReceived(item);
			}
		}
		#endregion

		#region Misc functions

		// waits a specified amount of milliseconds
		private void WaitTime(int msec)
		{
			// Blocks the calling thread; used only to pace the character-by-character writes.
			Thread.Sleep(msec);
		}

		// waits for 100 milliseconds
		private void WaitTime()
		{
			// The 100 ms default is the short pause between characters and after the last one.
			WaitTime(100);
		}
		#endregion

		#region Delegates
		public delegate void DataOrLogReceivedHandler(string data);
		public delegate void AnswerReceivedHandler(string data);
		public delegate void QuestionReceivedHandler(string data);
		public delegate void OtherDataReceivedHandler(string data);
		/// <summary>
		/// This nested delegate hides System.EventHandler in this class. SerialConnectionOpened,
		/// SerialConnectionClosed and SerialConnectionWriteComplete use it, so subscribers need a
		/// matching (object, EventArgs) method.
		/// </summary>
		public delegate void EventHandler(object sender, EventArgs e);
		/// <summary>
		/// Carries the connection's CommErrorEventArgs unchanged from serialConnection_DeviceError
		/// to subscribers.
		/// </summary>
		public delegate void DeviceErrorHandler(object sender, Connection.CommErrorEventArgs e);
		#endregion
	}
}
