using System;
using System.Linq;

namespace DeviceSupport
{
	/// <summary>
	/// The ISP bootloader of an NXP LPC microcontroller. The variants carry the text protocol over
	/// D2XX or WinUSB; this class runs the programming sequence through them.
	/// </summary>
	public abstract class LPCBootloader
	{
		/// <summary>
		/// RAM above the area the ISP bootloader itself uses.
		/// </summary>
		private const uint RamBufferAddress = 0x10000200;
		/// <summary>
		/// A size that the ISP copy command accepts.
		/// </summary>
		private const int BlockSize = 1024;

		public int BaudRate { get; set; }
		/// <summary>
		/// In kHz, as the handshake sends it.
		/// </summary>
		public int CrystalFrequency { get; set; }

		protected LPCBootloader()
		{
			BaudRate = 57600;
			CrystalFrequency = 12000;
		}

		public abstract void Open();
		public abstract void Close();
		public abstract bool IsOpen { get; }
		/// <summary>
		/// Sends a command and expects status "0" after its echo.
		/// </summary>
		public abstract void WriteStringBootloader(string Command);
		public abstract void WriteStringBootloaderWithoutReply(string Command);
		public abstract void SendDataBootloader(byte[] outbytes, int checksum);

		/// <summary>
		/// LPC17xx flash: sixteen 4 kB sectors, then 32 kB sectors.
		/// </summary>
		private static int SectorOf(int address)
		{
			return address < 0x10000 ? address / 0x1000 : 16 + (address - 0x10000) / 0x8000;
		}

		/// <summary>
		/// Writes the image to flash from address 0 and starts it. Progress gets the share done in
		/// percent after each block.
		/// </summary>
		public void ProgramFlash(byte[] image, Action<int> progress)
		{
			string sectors = "0 " + SectorOf(Math.Max(0, image.Length - 1));
			WriteStringBootloader("U 23130");
			WriteStringBootloader("P " + sectors);
			WriteStringBootloader("E " + sectors);
			for (int offset = 0; offset < image.Length; offset += BlockSize)
			{
				// The last block is padded with the value of erased flash.
				byte[] block = Enumerable.Repeat((byte)0xff, BlockSize).ToArray();
				Array.Copy(image, offset, block, 0, Math.Min(BlockSize, image.Length - offset));
				WriteStringBootloader("W " + RamBufferAddress + " " + BlockSize);
				SendDataBootloader(block, block.Sum(b => (int)b));
				WriteStringBootloader("P " + sectors);
				WriteStringBootloader("C " + offset + " " + RamBufferAddress + " " + BlockSize);
				if (progress != null) progress(Math.Min(100, (offset + BlockSize) * 100 / image.Length));
			}
			WriteStringBootloaderWithoutReply("G 0 T");
		}
	}
}
