/*
 * Talks to a device's serial bootloader over an FTDI D2XX link chosen by serial number. Open
 * applies the inherited BaudRate, opens the link and runs a fixed handshake of '?', 'Synchronized'
 * and CrystalFrequency, checking each echo and each 'OK'. The other methods expect an opened link,
 * read line replies and rethrow I/O failures with the command or step added to the message.
 */
using System;
using System.Linq;

namespace DeviceSupport
{
	internal class LPCBootLoaderD2XX : LPCBootloader
	{
		private RgbDriverKit.FtdiInterface ftdi;

		public LPCBootLoaderD2XX(string FTDISerialNo)
		{
			ftdi = new RgbDriverKit.FtdiInterface(FTDISerialNo);
		}


		public override void Open()
		{
			ftdi.BaudRate = BaudRate;
			ftdi.Open();

			// Any unexpected reply throws without closing the link, so a caller that catches it
			// must still call Close.
			ftdi.WriteLine("?");
			string reply;
			reply = ftdi.ReadLine();
			if (reply != "Synchronized")
				throw new Exception("Wrong reply to '?': '" + reply + "'");

			ftdi.WriteLine("Synchronized");
			reply = ftdi.ReadLine();
			if (reply != "Synchronized")
				throw new Exception("Wrong echo to 'Synchronized': '" + reply + "'");
			reply = ftdi.ReadLine();
			if (reply != "OK")
				throw new Exception("Wrong reply to 'Synchronized': '" + reply + "'");

			ftdi.WriteLine(CrystalFrequency.ToString());
			reply = ftdi.ReadLine();
			if (reply != CrystalFrequency.ToString())
				throw new Exception("Wrong echo to crystal frequency: '" + reply + "'");
			reply = ftdi.ReadLine();
			if (reply != "OK")
				throw new Exception("Wrong reply to crystal frequency: '" + reply + "'");
		}

		public override void WriteStringBootloader(string Command)
		{
			try { ftdi.WriteLine(Command); }
			catch (Exception ex) { throw new Exception(ex.Message + " while sending command '" + Command + "'"); }

			string reply;
			try { reply = ftdi.ReadLine(); }
			catch (Exception ex) { throw new Exception(ex.Message + " while reading reply to command '" + Command + "'"); }
			// The device may echo the command first; that echo is skipped and the next line is
			// taken as the result code, where only '0' returns.
			if (reply == Command)
				reply = ftdi.ReadLine();
			if(reply == "0")
				return;
			throw new Exception("ISP bootloader error '" + reply + "' when sending command '" + Command + "'");
		}

		public override void WriteStringBootloaderWithoutReply(string Command)
		{
			try { ftdi.WriteLine(Command); }
			catch (Exception ex) { throw new Exception(ex.Message + " while sending command '" + Command + "'"); }
		}

		public override void SendDataBootloader(byte[] outbytes, int checksum)
		{
			// Each attempt sends the whole block and then the checksum as a decimal line; 'OK'
			// returns, 'RESEND' repeats the block, and any other reply throws at once, so three
			// RESENDs in a row end in InvalidOperationException.
			for (int i = 0; i < 3; i++)
			{
				try { ftdi.Write(outbytes, outbytes.Length); }
				catch (Exception ex) { throw new Exception(ex.Message + " while sending data"); }

				try { ftdi.WriteLine(checksum.ToString()); }
				catch (Exception ex) { throw new Exception(ex.Message + " while sending data checksum"); }

				string reply;
				try { reply = ftdi.ReadLine(); }
				catch (Exception ex) { throw new Exception(ex.Message + " while reading reply to data checksum"); }
				if (reply == "OK")
					return;
				else if (reply == "RESEND")
					continue;
				throw new Exception("Unexpected reply from device '" + reply + "' to data checksum");
			}
			throw new InvalidOperationException("Data checksum failed three times");
		}

		public override void Close()
		{
			ftdi.Close();
		}

		public override bool IsOpen
		{
			get { return ftdi.IsOpen; }
		}
	}
}
