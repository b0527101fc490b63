/*
 * Windows-only drive utilities built on Win32 calls and an external format tool. The eject and ID
 * methods open the volume by drive letter as a path of the form \\.\X:, work on that handle and
 * close it before returning, reporting native failures as false rather than as exceptions.
 * Formatting instead checks its arguments and throws on bad input, then runs format.com as a
 * hidden child process and hands back its console text.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using RgbDriverKit;
using System.Diagnostics;


namespace DeviceSupport
{
    public class DriveTools
    {
        public static bool EjectDrive(char DriveLetter)
        {
            IntPtr Drive = Win32.CreateFile("\\\\.\\" + DriveLetter.ToString() + ":", Win32.GENERIC_READ | Win32.GENERIC_WRITE, Win32.FILE_SHARE_WRITE,
                IntPtr.Zero, Win32.OPEN_EXISTING, 0u, IntPtr.Zero);
            // CreateFile returns INVALID_HANDLE_VALUE (-1) when the volume can't be opened, for
            // example when the drive does not exist or access is denied.
            if ((int)Drive == -1)
                return false;

            // The three control requests run in order on the same handle and none passes a buffer;
            // the first that fails closes the handle and returns false, so the later ones are
            // never sent.
            uint BytesReturned = 0u;
            if (!Win32.DeviceIoControl(Drive, 0x90018u, IntPtr.Zero, 0u, IntPtr.Zero, 0u, ref BytesReturned, IntPtr.Zero))
            {
                Win32.CloseHandle(Drive);
                return false;
            }
            if (!Win32.DeviceIoControl(Drive, 0x90020u, IntPtr.Zero, 0u, IntPtr.Zero, 0u, ref BytesReturned, IntPtr.Zero))
            {
                Win32.CloseHandle(Drive);
                return false;
            }
            if (!Win32.DeviceIoControl(Drive, 0x2D4808u, IntPtr.Zero, 0u, IntPtr.Zero, 0u, ref BytesReturned, IntPtr.Zero))
            {
                Win32.CloseHandle(Drive);
                return false;
            }

            Win32.CloseHandle(Drive);
            return true;
        }
        public static bool GetScsiDeviceIDs(char DriveLetter, out string VendorID, out string ProductID, out string SerialNo)
        {
            VendorID = ""; ProductID = ""; SerialNo = "";
            // No access rights are requested because only a property query is made, and both read
            // and write sharing are allowed so other open handles on the volume don't block the
            // open.
            IntPtr Drive = Win32.CreateFile("\\\\.\\" + DriveLetter.ToString() + ":", 0u, Win32.FILE_SHARE_READ | Win32.FILE_SHARE_WRITE,
                IntPtr.Zero, Win32.OPEN_EXISTING, 0u, IntPtr.Zero);
            if ((int)Drive == -1)
                return false;
            uint BytesReturned = 0u;
            // The query asks for the standard storage device property, and it is copied into
            // unmanaged memory because DeviceIoControl takes raw pointers.
            Win32.STORAGE_PROPERTY_QUERY Query = new Win32.STORAGE_PROPERTY_QUERY();
            Query.PropertyId = Win32.StorageDeviceProperty;
            Query.QueryType = Win32.PropertyStandardQuery;
            IntPtr QueryBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(Query));
            Marshal.StructureToPtr(Query, QueryBuffer, false);

            Win32.STORAGE_DEVICE_DESCRIPTOR Descriptor = new Win32.STORAGE_DEVICE_DESCRIPTOR();
            // The buffer holds the fixed descriptor and the vendor, product and serial strings
            // that follow it.
            const int OutBufferSize = 1024;
            IntPtr OutBuffer = Marshal.AllocHGlobal(OutBufferSize);
            try
            {
                // On failure the finally block still frees both buffers and closes the handle, and
                // the three out strings stay empty.
                if (!Win32.DeviceIoControl(Drive, Win32.IOCTL_STORAGE_QUERY_PROPERTY, QueryBuffer, (uint)Marshal.SizeOf(Query),
                    OutBuffer, OutBufferSize, ref BytesReturned, IntPtr.Zero))
                    return false;
                Descriptor = (Win32.STORAGE_DEVICE_DESCRIPTOR)Marshal.PtrToStructure(OutBuffer, typeof(Win32.STORAGE_DEVICE_DESCRIPTOR));
                // Each offset is relative to the start of the returned buffer; the strings are
                // read as null-terminated ANSI. A zero offset means the device has no such string.
                IntPtr OutBufferOs = new IntPtr(OutBuffer.ToInt64() + Descriptor.VendorIdOffset);
                if (Descriptor.VendorIdOffset != 0) VendorID = Marshal.PtrToStringAnsi(OutBufferOs);
                OutBufferOs = new IntPtr(OutBuffer.ToInt64() + Descriptor.ProductIdOffset);
                if (Descriptor.ProductIdOffset != 0) ProductID = Marshal.PtrToStringAnsi(OutBufferOs);
                OutBufferOs = new IntPtr(OutBuffer.ToInt64() + Descriptor.SerialNumberOffset);
                if (Descriptor.SerialNumberOffset != 0) SerialNo = Marshal.PtrToStringAnsi(OutBufferOs);
            }
            finally
            {
                Marshal.FreeHGlobal(OutBuffer);
                Marshal.FreeHGlobal(QueryBuffer);
                Win32.CloseHandle(Drive);
            }
            return true;
        }

        public static void FormatDriveFat(char driveLetter, bool quickFormat, string label, out string output)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                throw new Exception("Formatting is only supported for Windows NT and later.");
            if (driveLetter == 'C' || driveLetter == 'c')
                throw new Exception("Formatting drive C is not allowed.");
            if (!char.IsLetter(driveLetter))
                throw new Exception("Drive letter '" + driveLetter + "' is invalid.");
            // DriveInfo throws an exception when the drive letter is invalid
            System.IO.DriveInfo di = new System.IO.DriveInfo("" + driveLetter);

            // The label keeps only letters, digits, underscores and hyphens, so it can't add
            // spaces or extra switches to the command line; for example "My Disk/1" becomes
            // "MyDisk1", and a null label becomes empty.
            string safeLabel = label == null ? "" : new string(label.Where(c => char.IsLetterOrDigit(c) || c == '_' || c == '-').ToArray());

            ProcessStartInfo si = new ProcessStartInfo();
            si.FileName = "format.com";
            si.WorkingDirectory = Environment.SystemDirectory;
            // For example, drive 'E' with quickFormat true and label "DATA" gives "E: /FS:FAT
            // /V:DATA /Q".
            si.Arguments = driveLetter + ": /FS:FAT /V:" + safeLabel + (quickFormat ? " /Q" : "");
            si.UseShellExecute = false;
            si.CreateNoWindow = true;
            si.RedirectStandardOutput = true;
            si.RedirectStandardInput = true;
            Process p = Process.Start(si);
            p.StandardInput.WriteLine();  // Handle format's request to insert a drive...
            // All output is read before waiting for exit, so a full output pipe can't stall the
            // child while this thread waits on it.
            output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            p.Dispose();
        }              

    }
}
