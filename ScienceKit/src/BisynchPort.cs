/*
 * Drives addressed devices over a serial line with a Bisynch-style framed protocol. A read sends
 * EOT, the two address digits each sent twice, the command and ENQ. It then expects STX, a
 * two-character command echo, the value up to ETX and a block check character, and answers with
 * ACK. A write sends EOT, the doubled address, STX, command plus value plus ETX and the check
 * character, then expects a single ACK or NAK. The typed read and write overloads only convert
 * values to or from the string forms the two core methods exchange.
 */
using System;
using System.Security;

using System.IO.Ports;

using System.Globalization;

using System.Windows.Forms;

using RgbDriverKit;

namespace ScienceKit
{
	//------------------------------------------------------------------
	public class BisynchPort : SerialPort
	{
		// Bisynch control characters
		const char STX = (char)0x02;
		const char ETX = (char)0x03;
		const char EOT = (char)0x04;
		const char ENQ = (char)0x05;
		const char ACK = (char)0x06;
		const char NAK = (char)0x15;

		/// <summary>
		/// Held for a whole request and reply, so that exchanges from different threads cannot
		/// interleave their bytes on the line.
		/// </summary>
		object theLock = new object ();
		
		/// <summary>
		/// The defaults are 9600 baud, 7 data bits, even parity and one stop bit, with 500 ms
		/// timeouts; callers can change them before opening the port.
		/// </summary>
		public BisynchPort() : base()
		{
		// Select default communication parameters
			BaudRate = 9600;
			DataBits = 7;
			Parity = Parity.Even;
			StopBits = StopBits.One;
		// Select default timeouts
			ReadTimeout = 500;
			WriteTimeout = 500;
		}
		
		//----------------------------------------------------------------
	   	public string BisynchReadString(int DeviceAddr, string command)
		{
			lock (theLock) {
				char readChar;
				string deviceAddrStr;
				string sendString;
				string response;
				string responseEcho;
	
				// The address is formatted with two digits, so address 7 is sent as "0077".
				deviceAddrStr = DeviceAddr.ToString ("00");
				sendString =	EOT.ToString () + deviceAddrStr[0] + deviceAddrStr[0] + deviceAddrStr[1] + deviceAddrStr[1]
					+ 	command + ENQ;
				Write (sendString);

				try {
					// Only this first read turns a failure, such as a timeout, into
					// DeviceNotFoundException; later read failures propagate unchanged.
					readChar = (char) ReadByte ();
				} catch {
					throw new DeviceNotFoundException ("Bisynch: no reply");
				}
				if (readChar != STX)
					throw new Exception ("Bisynch: reply does not start with STX");
				
				// Check if the command has been echoed correctly
				responseEcho = ((char)ReadByte ()) + ((char)ReadByte ()).ToString ();
				if (String.Compare (responseEcho, command, true) != 0)
					throw new Exception ("Bisynch: wrong command echo");

				readChar = (char) ReadByte ();
				// EOT directly after the echo is the device's way of rejecting the command.
				if (readChar == EOT)
					throw new Exception ("Bisynch: unknown command");

				// The value runs up to ETX and may be empty.
				response = "";
				while (readChar != ETX) {
					response += readChar.ToString ();
					readChar = (char) ReadByte ();
				}
				readChar = (char) ReadByte ();
				// The check character covers the echo, the value and ETX, but not STX.
				if (BlockCheckCharacter (responseEcho + response + ETX.ToString ()) != readChar)
					throw new Exception ("Bisynch: wrong checksum");

				Write (ACK.ToString ());

                return response;
            }
		}

		//----------------------------------------------------------------
		public void BisynchWrite(int DeviceAddr,string command, string value)
		{
			lock (theLock) {
				// Only command, value and ETX enter the check character; EOT, address and STX are
				// excluded.
				string sendString = command + value + ETX;
				string deviceAddrStr = DeviceAddr.ToString ("00");
				
				Write (EOT.ToString () + deviceAddrStr[0]
				       + deviceAddrStr[0] + deviceAddrStr[1] 
				       + deviceAddrStr[1] + STX 
				       + sendString + (BlockCheckCharacter (sendString)));
				
				char readChar = (char) ReadByte ();
				if (readChar == NAK)
					throw new Exception ("Bisynch: negative acknowledge");
				if (readChar != ACK)
					throw new RgbDriverKit.DeviceNotFoundException ("Bisynch: no reply");
			}
		}
		
		//--*--**--*--**--*--**--*--**--*--**--*--**--*--**--*--**--*--**--*--
		public int BisynchReadInteger(int DeviceAddr, string command)
		{
			string ret=BisynchReadString(DeviceAddr,command);
			
			if (ret=="")
				throw new Exception("Bisynch: empty reply");
			// A leading '>' marks a hexadecimal value, so ">1A" yields 26.
			if (ret[0]=='>')
				return Convert.ToInt32(ret.Substring(1),16);
			else
				return Int32.Parse(ret);
		}
		
		//----------------------------------------------------------------
		public float BisynchReadFloat(int DeviceAddr, string command)
		{
			string ret=BisynchReadString(DeviceAddr,command);
			
			if (ret=="")
				throw new Exception("Bisynch: empty reply");
			
			return Single.Parse(ret,NumberFormatInfo.InvariantInfo);
		}	
						
		//----------------------------------------------------------------
		public void BisynchWrite(int DeviceAddr, string command, int value)
		{		
			BisynchWrite(DeviceAddr,command, value.ToString());
		}

		//----------------------------------------------------------------
		public void BisynchWrite(int DeviceAddr, string command, float value)
		{		
			// Formatted with one decimal place and a '.' separator, so 2.36f is sent as "2.4".
			BisynchWrite(DeviceAddr,command,value.ToString("0.0",NumberFormatInfo.InvariantInfo));	
		}
		//----------------------------------------------------------------
		private char BlockCheckCharacter(string data)
		{
			// XOR of all character codes, each truncated to a byte; for "AB" this is 0x41 ^ 0x42 =
			// 0x03.
			int checksum = 0;
			for (int i = 0; i < data.Length; i++)
				checksum ^= (byte)data[i];
			return (char)checksum;
		}		
	}
}//Namespace
