/*
 * Each test builds a socat DevicePair and a SelneTor on its Host end, records SelneTor's events
 * through Record, then plays the device and asserts on the recorded order or on what the device
 * end received. Events raised from other threads are awaited with Events.WaitFor, which gives up
 * after about five seconds. The inner using disposes SelneTor before its DevicePair ends.
 */
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SelneTor.Tests
{
	/// <summary>
	/// Drives the public SelneTor class as a user's program would, against a device played on the
	/// far end of a socat pair.
	/// </summary>
	public class SelneTorTests
	{
		/// <summary>
		/// Events without text record "kind " with a trailing space, so expected entries read
		/// "opened " and "closed ". Returning tor lets the call sit inside a using.
		/// </summary>
		private static SelneTor Record(SelneTor tor, Events events)
		{
			tor.DataOrLogReceived += text => events.Record("data", text);
			tor.AnswerReceived += text => events.Record("answer", text);
			tor.QuestionReceived += text => events.Record("question", text);
			tor.OtherDataReceived += text => events.Record("other", text);
			tor.SerialConnectionOpened += (sender, e) => events.Record("opened", "");
			tor.SerialConnectionClosed += (sender, e) => events.Record("closed", "");
			tor.SerialConnectionWriteComplete += (sender, e) => events.Record("written", "");
			tor.SerialConnectionDeviceError += (sender, e) => events.Record("error", e.Message);
			return tor;
		}

		[Fact]
		public void OpenAndCloseRaiseTheirEventsAndIsOpenFollows()
		{
			Events events = new Events();
			using (DevicePair pair = new DevicePair())
			using (SelneTor tor = Record(new SelneTor(pair.Host, null), events))
			{
				tor.OpenSerialConnection(true);
				Assert.True(tor.IsOpen);
				tor.CloseSerialConnection(true);
				Assert.False(tor.IsOpen);
				// Unlike the true form, the bare open and close are treated as finishing later, so
				// their results are awaited rather than asserted at once.
				tor.OpenSerialConnection();
				Assert.True(Events.WaitFor(() => tor.IsOpen));
				tor.CloseSerialConnection();
				// Waiting for IsOpen alone is not enough, since the second closed event may be
				// recorded after IsOpen already reads false.
				Assert.True(Events.WaitFor(() => !tor.IsOpen && events.Count == 4));
				Assert.Equal(new[] { "opened ", "closed ", "opened ", "closed " }, events);
			}
		}

		[Fact]
		public void WriteSendsExactlyTheTextAndNothingWhileClosed()
		{
			Events events = new Events();
			using (DevicePair pair = new DevicePair())
			using (SelneTor tor = Record(new SelneTor(pair.Host, null), events))
			{
				// Sent while closed: the expected list has no written or error entry for it, and
				// the device reads only the later text.
				tor.WriteToSerialConnection("lost\r\n");
				tor.OpenSerialConnection(true);
				tor.WriteToSerialConnection("level\r\n");
				// Receive blocks until exactly seven characters arrive, the length of "level\r\n",
				// with a five-second read timeout per character.
				Assert.Equal("level\r\n", pair.Receive(7));
				Assert.Equal(new[] { "opened ", "written " }, events);
			}
		}

		[Fact]
		public void WriteAllInOneCommandSendsEveryCharacterInOrder()
		{
			using (DevicePair pair = new DevicePair())
			using (SelneTor tor = new SelneTor(pair.Host, null))
			{
				tor.OpenSerialConnection(true);
				tor.WriteAllInOneCommandToSerialConnection("gain0\r\n");
				Assert.Equal("gain0\r\n", pair.Receive(7));
			}
		}

		[Fact]
		public void ReceivedTextIsSortedIntoItsEvents()
		{
			Events events = new Events();
			using (DevicePair pair = new DevicePair())
			using (SelneTor tor = Record(new SelneTor(pair.Host, null), events))
			{
				tor.OpenSerialConnection(true);
				// The trailing question has no line end, yet is expected as "Continue" with its "?
				// :" removed.
				pair.Send("Data :19+1\r\nLog :start\r\nlevel =3\r\nMEM stop\r\nContinue? :");
				Assert.True(Events.WaitFor(() => events.Count == 6));
				Assert.Equal(new[] { "opened ", "data Data :19+1", "data Log :start", "answer level =3", "other MEM stop", "question Continue" }, events);
			}
		}

		[Fact]
		public void ALineSplitAcrossTwoReadsIsRaisedOnceWhole()
		{
			Events events = new Events();
			using (DevicePair pair = new DevicePair())
			using (SelneTor tor = Record(new SelneTor(pair.Host, null), events))
			{
				tor.OpenSerialConnection(true);
				// The 300 ms pause lets SelneTor read "Lev" on its own; the test expects one
				// answer for the joined "Level =3" rather than two fragments.
				pair.Send("Data :19+1\r\nLev");
				Thread.Sleep(300);
				pair.Send("el =3\r\n");
				Assert.True(Events.WaitFor(() => events.Count == 3));
				Assert.Equal(new[] { "opened ", "data Data :19+1", "answer Level =3" }, events);
			}
		}

		[Fact]
		public void ReceivedDataIsRaisedOnTheThreadOfTheUIControl()
		{
			Control control = null;
			ManualResetEvent created = new ManualResetEvent(false);
			Thread ui = new Thread(() =>
			{
				// CreateControl gives the control a handle so it can marshal calls;
				// Application.Run then pumps the messages those calls arrive as.
				control = new Control();
				control.CreateControl();
				created.Set();
				Application.Run();
			});
			ui.Start();
			created.WaitOne();
			using (DevicePair pair = new DevicePair())
			using (SelneTor tor = new SelneTor(pair.Host, control))
			{
				int raisedOn = 0;
				tor.DataOrLogReceived += text => raisedOn = Thread.CurrentThread.ManagedThreadId;
				tor.OpenSerialConnection(true);
				pair.Send("Data :19+1\r\n");
				Assert.True(Events.WaitFor(() => raisedOn != 0));
				Assert.Equal(ui.ManagedThreadId, raisedOn);
			}
			// ExitThread ends the message loop of the thread it runs on, so it is invoked on the
			// UI thread before joining it.
			control.Invoke(new MethodInvoker(Application.ExitThread));
			ui.Join();
		}

		[Fact]
		public void WriteToAGoneDeviceRaisesDeviceErrorAndThrowsNothing()
		{
			Events events = new Events();
			using (DevicePair pair = new DevicePair())
			using (SelneTor tor = new SelneTor(pair.Host, null))
			{
				tor.OpenSerialConnection(true);
				pair.End();
				// Lets the receive side report the gone device first, so only the write is heard.
				Thread.Sleep(200);
				// Subscribing only now keeps any error from the receive side out of events.
				tor.SerialConnectionDeviceError += (sender, e) => events.Record("error", e.Message);
				tor.WriteToSerialConnection("level\r\n");
				Assert.NotEmpty(events);
			}
		}

		[Fact]
		public void COMportSetBeforeOpeningMovesTheConnectionToThatPort()
		{
			Events events = new Events();
			using (DevicePair first = new DevicePair())
			using (DevicePair second = new DevicePair())
			using (SelneTor tor = Record(new SelneTor(first.Host, null), events))
			{
				// COMport is changed before the connection opens, so the open, the write and the
				// answer all use the second pair.
				tor.COMport = second.Host;
				tor.OpenSerialConnection(true);
				Assert.Equal(second.Host, tor.COMport);
				tor.WriteToSerialConnection("level\r\n");
				Assert.Equal("level\r\n", second.Receive(7));
				second.Send("level =3\r\n");
				Assert.True(Events.WaitFor(() => events.Contains("answer level =3")));
			}
		}

		[Fact]
		public void DisposeClosesAnOpenConnection()
		{
			Events events = new Events();
			using (DevicePair pair = new DevicePair())
			{
				SelneTor tor = Record(new SelneTor(pair.Host, null), events);
				tor.OpenSerialConnection(true);
				// Dispose without a prior close is expected to raise closed.
				tor.Dispose();
				Assert.Equal(new[] { "opened ", "closed " }, events);
			}
		}
	}
}
