/*
 * Talks to a device's serial bootloader through an FtdiWinUsbInterface opened by device path, with
 * the same handshake, command and data exchanges as the D2XX variant. Open sets BaudRate and turns
 * software flow control off before opening, then checks the '?', 'Synchronized' and crystal
 * frequency replies line by line. PurgeQuickly is called before each command write and before each
 * data attempt.
 */
using System;
using System.Linq;

namespace DeviceSupport
{
	internal class LPCBootloaderWinUSB : LPCBootloader
	{
		private RgbDriverKit.FtdiWinUsbInterface usb;

		public LPCBootloaderWinUSB(string DevicePath)
		{
			usb = new RgbDriverKit.FtdiWinUsbInterface(DevicePath);
		}

		public override void Open()
		{
			usb.BaudRate = BaudRate;
			// Both settings are applied before Open so the link opens with them.
			usb.SoftwareFlowControl = false;
			usb.Open();

			usb.WriteLine("?");
			string reply;
			reply = usb.ReadLine();
			if (reply != "Synchronized")
				throw new Exception("Wrong reply to '?': '" + reply + "'");

			usb.WriteLine("Synchronized");
			reply = usb.ReadLine();
			if (reply != "Synchronized")
				throw new Exception("Wrong echo to 'Synchronized': '" + reply + "'");
			reply = usb.ReadLine();
			if (reply != "OK")
				throw new Exception("Wrong reply to 'Synchronized': '" + reply + "'");

			usb.WriteLine(CrystalFrequency.ToString());
			reply = usb.ReadLine();
			if (reply != CrystalFrequency.ToString())
				throw new Exception("Wrong echo to crystal frequency: '" + reply + "'");
			reply = usb.ReadLine();
			if (reply != "OK")
				throw new Exception("Wrong reply to crystal frequency: '" + reply + "'");
		}

		public override void WriteStringBootloader(string Command)
		{
			try { usb.PurgeQuickly(); usb.WriteLine(Command); }
			catch (Exception ex) { throw new Exception(ex.Message + " while sending command '" + Command + "'"); }

			string reply;
			try { reply = usb.ReadLine(); }
			catch (Exception ex) { throw new Exception(ex.Message + " while reading reply to command '" + Command + "'"); }
			// An echoed command is skipped and the next line is read as the result; only '0' means
			// success.
			if (reply == Command)
				reply = usb.ReadLine();
			if (reply == "0")
				return;
			throw new Exception("ISP bootloader error '" + reply + "' when sending command '" + Command + "'");
		}

		public override void WriteStringBootloaderWithoutReply(string Command)
		{
			// Writes without PurgeQuickly and reads nothing back, leaving any answer to be handled
			// by the next exchange.
			try { usb.WriteLine(Command); }
			catch (Exception ex) { throw new Exception(ex.Message + " while sending command '" + Command + "'"); }
		}

		public override void SendDataBootloader(byte[] outbytes, int checksum)
		{
			for (int i = 0; i < 3; i++)
			{
				// PurgeQuickly and the full block are repeated on each of up to three attempts;
				// 'RESEND' loops, 'OK' returns, and anything else throws.
				try { usb.PurgeQuickly(); usb.Write(outbytes, outbytes.Length); }
				catch (Exception ex) { throw new Exception(ex.Message + " while sending data"); }

				try { usb.WriteLine(checksum.ToString()); }
				catch (Exception ex) { throw new Exception(ex.Message + " while sending data checksum"); }

				string reply;
				try { reply = usb.ReadLine(); }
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
			usb.Close();
		}

		public override bool IsOpen
		{
			get { return usb.IsOpen; }
		}
	}
}
