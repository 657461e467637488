/*
 * A short example of a user's program: opens SelneTor on the port it is given, prints each event
 * that SelneTor raises, and sends each line of standard input as one paced command.
 */
using System;

namespace SelneTor.Example
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length != 1)
			{
				Console.Error.WriteLine("usage: mono Example.exe PORT   (PORT: the serial port, or the HOST end of a socat pair)");
				return 2;
			}

			SelneTor tor = new SelneTor(args[0], null);
			tor.DataOrLogReceived += text => Console.WriteLine("data/log: " + text);
			tor.QuestionReceived += text => Console.WriteLine("question: " + text);
			tor.AnswerReceived += text => Console.WriteLine("answer: " + text);
			tor.OtherDataReceived += text => Console.WriteLine("other: " + text);
			tor.SerialConnectionOpened += (sender, e) => Console.WriteLine("opened: " + args[0]);
			tor.SerialConnectionClosed += (sender, e) => Console.WriteLine("closed: " + args[0]);
			tor.SerialConnectionDeviceError += (sender, e) => Console.WriteLine("device error: " + e.Message);
			try
			{
				tor.OpenSerialConnection(true);
			}
			catch (Exception error)
			{
				Console.Error.WriteLine("cannot open " + args[0] + ": " + error.Message);
				tor.Dispose();
				return 1;
			}

			string line;
			while ((line = Console.ReadLine()) != null)
				tor.WriteAllInOneCommandToSerialConnection(line + "\r\n");
			tor.Dispose();
			return 0;
		}
	}
}
