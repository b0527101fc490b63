/*
 * A Modbus RTU master over a serial port with 9600 baud, 8 data bits, no parity and one stop bit.
 * It reads holding registers with function 3 and writes multiple registers with function 16. Each
 * request frame is built in one shared buffer with a CRC-16 appended low byte first. The reply is
 * then polled from BytesToRead in stages, each stage with a 500 ms limit, and its address,
 * function, counts and CRC are checked. Every use of the buffer runs under one lock, so concurrent
 * calls are serialized. The float helpers map an IEEE single to two registers, high word first,
 * and make up to three attempts.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace ScienceKit
{
    /// <summary>
    /// Communication to Modbus devices using a virtual COM port via USB
    /// All communication functions are thread safe and can be used concurrently
    /// </summary>
    public class ModbusPort : SerialPort
    {
        /// <summary>
        /// Guards OutInBytes and the whole request/reply exchange, so two threads never interleave
        /// frames on the line.
        /// </summary>
        private Object theLock = new object();
        /// <summary>
        /// Shared transmit/receive buffer, guarded by theLock, sized for a write frame of
        /// ModbusMaxWords words.
        /// </summary>
        byte[] OutInBytes = new byte[9 + 2 * ModbusMaxWords];

        /// <summary>
        /// With 127 words the buffer holds 263 bytes. That fits the largest write frame of 9 + 254
        /// bytes and the largest read reply of 5 + 254 bytes.
        /// </summary>
        const int ModbusMaxWords = 127; //Maximum number of words in  one Modbus message

        public ModbusPort()
        {
            BaudRate = 9600;
            DataBits = 8;
            Parity = Parity.None;
            StopBits = StopBits.One;
        }

        /// <summary>
        /// Low-level read function. Use devaddr=0 for broadcast to all devices.
        /// </summary>
        public ushort[] ModbusReadWords(byte devaddr, ushort memaddr, ushort count)
        {
            lock (theLock)
            {
                ushort[] Words = new ushort[count];
                OutInBytes[0] = devaddr;
                OutInBytes[1] = 0x03;       // Function 3: read
                // The register address and count are sent high byte first. Example: memaddr 0x1234
                // becomes 0x12, 0x34. Only the CRC is sent low byte first.
                OutInBytes[2] = (byte)(memaddr / 256);
                OutInBytes[3] = (byte)(memaddr % 256);
                OutInBytes[4] = (byte)(count / 256);
                OutInBytes[5] = (byte)(count % 256);
                ushort CRC = CalcCRC(OutInBytes, 6);
                OutInBytes[6] = (byte)(CRC % 256);    // First the low byte   
                OutInBytes[7] = (byte)(CRC / 256);    // then the high byte
                Write(OutInBytes, 0, 8);

                DateTime Started = DateTime.Now;
                // Five bytes are enough to decide the reply type. They hold the address, the
                // function and the byte count (or exception code), plus the first two data bytes,
                // or for an exception reply its two CRC bytes.
                while (BytesToRead < 5)
                {
                    if (DateTime.Now - Started > TimeSpan.FromMilliseconds(500))
                    {
                        // No bytes at all is reported as a missing device. A partial reply gives a
                        // plain timeout.
                        if (BytesToRead == 0) throw new RgbDriverKit.DeviceNotFoundException("Modbus: no reply reading from device " + devaddr);
                        throw new Exception("Modbus: read timeout, only " + BytesToRead + " bytes read (dev:" + devaddr + ")");
                    }
                    Thread.Sleep(1);
                }
                Read(OutInBytes, 0, 5);
                if (OutInBytes[0] != devaddr) throw new Exception("Modbus: invalid device address in reply (dev:" + devaddr + ")");
                // A function code with the high bit set marks an exception reply. It is 5 bytes
                // long, with its CRC over the first three.
                if (OutInBytes[1] > 0x7F) // Error message
                {
                    if (OutInBytes[3] + 256 * OutInBytes[4] != CalcCRC(OutInBytes, 3)) throw new Exception("Modbus: wrong CRC in reply (dev: " + devaddr + ")");
                    switch (OutInBytes[2])
                    {
                        case 0x02: throw new Exception("Modbus: illegal data address");
                        case 0x03: throw new Exception("Modbus: illegal data value");
                        default: throw new Exception("Modbus: unknown errror");
                    }
                }
                if (OutInBytes[1] != 0x03) // Function 3: Read holding register
                {
                    throw new Exception("Modbus: invalid function code in reply");
                }
                // Each register takes two bytes, so reading 2 words expects a byte count of 4.
                if (OutInBytes[2] != count * 2) throw new Exception("Modbus: invalid count in reply");

                Started = DateTime.Now;
                // The 5 bytes already read hold 3 header bytes and 2 data bytes. So 2*count more
                // bytes complete the reply: data plus the two CRC bytes.
                while (BytesToRead < count * 2)
                {
                    if (DateTime.Now - Started > TimeSpan.FromMilliseconds(500)) throw new Exception("Modbus: read timeout, only " + BytesToRead + " bytes read (dev:" + devaddr + ")");
                    Thread.Sleep(1);
                }
                Read(OutInBytes, 5, count * 2);
                // The CRC covers the 3 header bytes and the 2*count data bytes, and sits right
                // after them, low byte first.
                if (OutInBytes[3 + count * 2] + 256 * OutInBytes[4 + count * 2] != CalcCRC(OutInBytes, 3 + count * 2)) throw new Exception("Modbus: wrong CRC in reply (dev: " + devaddr + ")");
                for (int i = 0; i < count; i++)
                {
                    // Register values arrive high byte first.
                    Words[i] = (ushort)(OutInBytes[3 + i * 2] * 256 + OutInBytes[4 + i * 2]);
                }
                // A short pause while still holding the lock keeps a gap on the line before the
                // next frame can be sent.
                Thread.Sleep(3);
                return Words;
            }
        }

        /// <summary>
        /// Low-level write function. Use devaddr=0 for broadcast to all devices.
        /// </summary>
        public void ModbusWriteWords(byte devaddr, ushort memaddr, ushort[] OutWords, int count)
        {
            lock (theLock)
            {
                OutInBytes[0] = devaddr;
                OutInBytes[1] = 0x10;       // Function 16: write
                OutInBytes[2] = (byte)(memaddr / 256);
                OutInBytes[3] = (byte)(memaddr % 256);
                OutInBytes[4] = (byte)(count / 256);
                OutInBytes[5] = (byte)(count % 256);
                // The byte count of the data that follows is included. With count 2 the whole
                // frame is 13 bytes: 7 header, 4 data and 2 CRC.
                OutInBytes[6] = (byte)(count * 2);
                for (int i = 0; i < count; i++)
                {
                    OutInBytes[7 + i * 2] = (byte)(OutWords[i] / 256);
                    OutInBytes[8 + i * 2] = (byte)(OutWords[i] % 256);
                }

                ushort CRC = CalcCRC(OutInBytes, count * 2 + 7);
                OutInBytes[7 + count * 2] = (byte)(CRC % 256);    // First the low byte   
                OutInBytes[8 + count * 2] = (byte)(CRC / 256);    // then the high byte
                Write(OutInBytes, 0, 9 + count * 2);

                DateTime Started = DateTime.Now;
                // A normal write reply is 8 bytes: address, function, echoed register address,
                // echoed count and CRC. Its first 5 bytes are read here so an exception reply can
                // be recognised.
                while (BytesToRead < 5)
                {
                    if (DateTime.Now - Started > TimeSpan.FromMilliseconds(500))
                    {
                        if (BytesToRead == 0) throw new RgbDriverKit.DeviceNotFoundException("Modbus: no reply writing to device " + devaddr);
                        throw new Exception("Modbus: read timeout, only " + BytesToRead + " bytes read (dev:" + devaddr + ")");
                    }
                    Thread.Sleep(1);
                }
                Read(OutInBytes, 0, 5);
                if (OutInBytes[0] != devaddr) throw new Exception("Modbus: invalid device address in reply (dev:" + devaddr + ")");
                if (OutInBytes[1] > 0x7F) // Error message
                {
                    if (OutInBytes[3] + 256 * OutInBytes[4] != CalcCRC(OutInBytes, 3)) throw new Exception("Modbus: wrong CRC in reply (dev: " + devaddr + ")");
                    switch (OutInBytes[2])
                    {
                        case 0x02: throw new Exception("Modbus: illegal data address");
                        case 0x03: throw new Exception("Modbus: illegal data value");
                        default: throw new Exception("Modbus: unknown errror");
                    }
                }
                if (OutInBytes[1] != 0x10) // Function 10: write
                {
                    throw new Exception("Modbus: invalid function code in reply");
                }
                Started = DateTime.Now;
                while (BytesToRead < 3)
                {
                    if (DateTime.Now - Started > TimeSpan.FromMilliseconds(500)) throw new Exception("Modbus: read timeout, only " + BytesToRead + " bytes read (dev:" + devaddr + ")");
                    Thread.Sleep(1);
                }
                // The last 3 bytes are placed after the first 5, so the buffer holds the full
                // 8-byte reply for the checks below.
                Read(OutInBytes, 5, 3);
                if (OutInBytes[2] * 256 + OutInBytes[3] != memaddr) throw new Exception(" Modbus: invalid memory address in reply (dev:" + devaddr + ")");
                if (OutInBytes[4] * 256 + OutInBytes[5] != count) throw new Exception(" Modbus: invalid count in reply (dev:" + devaddr + ")");
                // The CRC here covers the 6 bytes before it.
                if (OutInBytes[6] + 256 * OutInBytes[7] != CalcCRC(OutInBytes, 6)) throw new Exception("Modbus: wrong CRC " + (OutInBytes[6] + 256 * OutInBytes[7]).ToString("X4") + " instead of " + CalcCRC(OutInBytes, 6).ToString("X4") + " in reply (dev: " + devaddr + ")");
                Thread.Sleep(3);
            }
        }

        /// <summary>
        /// Read two 16-bit words and return them converted to Float
        /// </summary>
        public float ModbusReadFloat(byte devaddr, ushort memaddr)
        {
            ushort[] n;
            // A failure from any cause triggers a retry after 100 ms, up to three attempts in
            // total. An exception from the third attempt reaches the caller.
            try
            {
                n = ModbusReadWords(devaddr, memaddr, 2);
            }
            catch
            {
                try
                {
                    Thread.Sleep(100);
                    n = ModbusReadWords(devaddr, memaddr, 2);
                }
                catch
                {
                    Thread.Sleep(100);
                    n = ModbusReadWords(devaddr, memaddr, 2);
                }
            }
            byte[] Bytes = new byte[] { 0, 0, 0, 0 };
            // The first register is the high word. The bytes are laid out low byte first for
            // BitConverter. Example: 1.0f arrives as n[0]=0x3F80 and n[1]=0x0000.
            Bytes[3] = (byte)(n[0] / 256);
            Bytes[2] = (byte)(n[0] % 256);
            Bytes[1] = (byte)(n[1] / 256);
            Bytes[0] = (byte)(n[1] % 256);
            return BitConverter.ToSingle(Bytes, 0);
        }

        public void ModbusWriteFloat(byte devaddr, ushort memaddr, float Value)
        {
            byte[] bytes = BitConverter.GetBytes(Value); // little endian
            ushort[] words = new ushort[2];
            // This is the reverse of ModbusReadFloat: bytes 3 and 2 form the first register and
            // bytes 1 and 0 the second.
            words[0] = (ushort)(bytes[2] + 256 * bytes[3]); // high word
            words[1] = (ushort)(bytes[0] + 256 * bytes[1]); // low word
            try
            {
                ModbusWriteWords(devaddr, memaddr, words, 2);
            }
            catch
            {
                try
                {
                    Thread.Sleep(100);
                    ModbusWriteWords(devaddr, memaddr, words, 2);
                }
                catch
                {
                    Thread.Sleep(100);
                    ModbusWriteWords(devaddr, memaddr, words, 2);
                }
            }
        }

        private ushort CalcCRC(byte[] Bytes, int Length)
        {
            // Standard Modbus CRC-16: the start value is 0xFFFF, bits are processed least
            // significant first, and the reflected polynomial 0xA001 is XORed in after each shift
            // that drops a 1 bit.
            int CRC = 0xFFFF;
            for (int i = 0; i < Length; i++)
            {
                CRC ^= Bytes[i];
                for (int n = 0; n < 8; n++)
                {
                    if ((CRC % 2) == 1)
                    {
                        CRC /= 2;
                        CRC ^= 0xA001;
                    }
                    else
                    {
                        CRC /= 2;
                    }
                }
            }
            return ((ushort)CRC);
        }
    }
}
