/*
 * Registers a window or service handle with Windows so it receives WM_DEVICECHANGE messages for
 * one device interface class, or for every class when the GUID is empty, and unregisters it in
 * Dispose. The handle's owner gets those messages itself and passes each Message to the static
 * helpers, which read the DEV_BROADCAST_DEVICEINTERFACE at LParam to return the interface class
 * GUID, the device path or a readable description. The helpers keep no state and do not need a
 * registered instance. Only the constructor and Dispose touch the stored notification handle.
 */
using System;
using System.Security;

using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ScienceKit
{
/// <summary>
/// Help class what provides device notification interface and filters.
/// </summary>
public class DeviceNotification : IDisposable
{
	#region Fields
	/// <summary>
	/// The layout must match the native DEV_BROADCAST_DEVICEINTERFACE, and dbcc_size must be set
	/// from this struct for the OS to accept the filter.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
	private struct DEV_BROADCAST_DEVICEINTERFACE
	{
		public int dbcc_size;
		public int dbcc_devicetype;
		public int dbcc_reserved;
		public Guid dbcc_classguid;
		/// <summary>
		/// The name is marshalled as a fixed inline buffer of 255 characters, so the struct size
		/// that goes into dbcc_size includes it.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
		public string dbcc_name;
	}

	/// <summary>
	/// These three codes are public so callers can compare m.Msg and m.WParam against them before
	/// calling the helpers.
	/// </summary>
	public const int WM_DEVICECHANGE = 0x0219;
	const int DEVICE_NOTIFY_WINDOW_HANDLE = 0x0000;
	const int DEVICE_NOTIFY_SERVICE_HANDLE = 0x0001;

	const int DEVICE_NOTIFY_ALL_INTERFACE_CLASSES = 0x0004;

	public const int DBT_DEVICEARRIVAL = 0x8000;
	const int DBT_DEVICEQUERYREMOVE = 0x8001;
	const int DBT_DEVICEQUERYREMOVEFAILED = 0x8002;
	const int DBT_DEVICEREMOVEPENDING = 0x8003;
	public const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
	const int DBT_DEVICETYPESPECIFIC = 0x8005;
	const int DBT_DEVNODES_CHANGED = 7;
	const int DBT_DEVTYP_OEM = 0x0000;
	const int DBT_DEVTYP_DEVNODE = 0x0001;
	const int DBT_DEVTYP_VOLUME = 0x0002;
	const int DBT_DEVTYP_PORT = 0x0003;
	const int DBT_DEVTYP_NET = 0x0004;
	const int DBT_DEVTYP_DEVICEINTERFACE = 0x0005;
	const int DBT_DEVTYP_HANDLE = 0x0006;

	/// <summary>
	/// Handle returned by RegisterDeviceNotification, kept only for the unregister call in Dispose.
	/// </summary>
	IntPtr deviceNotificationHandle;

	#endregion //Fields

	#region API declarations

	/// <summary>
	/// SetLastError = true is what lets the constructor report Marshal.GetLastWin32Error after a
	/// failed registration.
	/// </summary>
	[DllImport("user32.dll", SetLastError = true)]
	static extern IntPtr RegisterDeviceNotification(
		IntPtr hRecipient,
		IntPtr NotificationFilter,
		UInt32 Flags);

	[DllImport("user32.dll", SetLastError = true)]
	static extern bool UnregisterDeviceNotification(IntPtr Handle);

	#endregion // API declarations

	#region Constructor

	public DeviceNotification (IntPtr Handle, Guid InterfaceClass, bool HandleIsWindow)
	{
		DEV_BROADCAST_DEVICEINTERFACE deviceInterface = new DEV_BROADCAST_DEVICEINTERFACE();
		deviceInterface.dbcc_size = Marshal.SizeOf(typeof(DEV_BROADCAST_DEVICEINTERFACE));
		deviceInterface.dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE;
		deviceInterface.dbcc_classguid = InterfaceClass;

		// The native call needs the filter in unmanaged memory, so a marshalled copy of the struct
		// is written into a buffer of the same size.
		IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf(deviceInterface));
		Marshal.StructureToPtr(deviceInterface, buffer, false);

		// The flag word combines the handle type and the class scope: a window handle with an
		// empty GUID gives 0 | 4 = 4, and a service handle with a specific GUID gives 1 | 0 = 1.
		deviceNotificationHandle = RegisterDeviceNotification (Handle, buffer,
				(uint)((HandleIsWindow ? DEVICE_NOTIFY_WINDOW_HANDLE : DEVICE_NOTIFY_SERVICE_HANDLE) | 
					   (InterfaceClass == Guid.Empty ? DEVICE_NOTIFY_ALL_INTERFACE_CLASSES : 0)));

		// The filter buffer is freed right after registration. It is not used again here.
		Marshal.FreeHGlobal(buffer);

		// A zero handle means registration failed, and throwing here means no instance ever holds
		// an unregistered handle.
		if (deviceNotificationHandle == IntPtr.Zero)
			throw new Exception ("Cannot register device notification (error code " + Marshal.GetLastWin32Error () + ")");
	}

	#endregion // Constructor

	#region Static GetDeviceNotification-help methods
	public static Guid GetInterfaceClassGuid(Message m)
	{
		// Only the event codes from DBT_DEVICEARRIVAL through DBT_DEVICEREMOVECOMPLETE carry a
		// broadcast header in LParam. Other codes are not dereferenced.
		if ((int)m.WParam >= DBT_DEVICEARRIVAL && (int)m.WParam <= DBT_DEVICEREMOVECOMPLETE + 2)
		{
			// The struct is copied out of LParam first, and only its dbcc_devicetype decides
			// whether the GUID is meaningful.
			DEV_BROADCAST_DEVICEINTERFACE deviceInterface = (DEV_BROADCAST_DEVICEINTERFACE)
				Marshal.PtrToStructure(m.LParam, typeof(DEV_BROADCAST_DEVICEINTERFACE));

			if (deviceInterface.dbcc_devicetype == DBT_DEVTYP_DEVICEINTERFACE)
				return deviceInterface.dbcc_classguid;
		}
		
		// An empty GUID means the event was not a device-interface event.
		return new Guid ();
	}

	
	public static string GetDevicePath(Message m)
	{
		// Same WParam range check as GetInterfaceClassGuid, covering codes 0x8000 to 0x8006.
		if ((int)m.WParam >= DBT_DEVICEARRIVAL && (int)m.WParam <= DBT_DEVICEREMOVECOMPLETE + 2)
		{
			DEV_BROADCAST_DEVICEINTERFACE deviceInterface = (DEV_BROADCAST_DEVICEINTERFACE)
				Marshal.PtrToStructure(m.LParam, typeof(DEV_BROADCAST_DEVICEINTERFACE));

			if (deviceInterface.dbcc_devicetype == DBT_DEVTYP_DEVICEINTERFACE)
				return deviceInterface.dbcc_name;
		}
		// Null means the event was not a device-interface event.
		return null;
	}
	
	public static string DebugString (Message m)
	{
		string desc;
		// Named codes get their short name, and any other code is shown as its decimal number, so
		// 0x8007 reads as "Device-change event 32775".
		switch ((int)m.WParam) {
		case DBT_DEVICEARRIVAL:
			desc = "DEVICEARRIVAL";
			break;
		case DBT_DEVICEQUERYREMOVE:
			desc = "DEVICEQUERYREMOVE";
			break;
		case DBT_DEVICEQUERYREMOVEFAILED:
			desc = "DEVICEQUERYREMOVEFAILED";
			break;
		case DBT_DEVICEREMOVEPENDING:
			desc = "DEVICEREMOVEPENDING";
			break;
		case DBT_DEVICEREMOVECOMPLETE:
			desc = "DEVICEREMOVECOMPLETE";
			break;
		case DBT_DEVICETYPESPECIFIC:
			desc = "DEVICETYPESPECIFIC";
			break;
		case DBT_DEVNODES_CHANGED:
			desc = "DEVNODES_CHANGED";
			break;
		default:
			desc = "Device-change event " + (int)m.WParam;
			break;
		}
		
		// For codes in the broadcast range the device type is appended, and for interface events
		// also the class GUID and device path.
		if ((int)m.WParam >= DBT_DEVICEARRIVAL && (int)m.WParam <= DBT_DEVICEREMOVECOMPLETE + 2) {		
			DEV_BROADCAST_DEVICEINTERFACE DevBroadcastDeviceInterface = (DEV_BROADCAST_DEVICEINTERFACE)
				Marshal.PtrToStructure(m.LParam, typeof(DEV_BROADCAST_DEVICEINTERFACE));
			
			switch (DevBroadcastDeviceInterface.dbcc_devicetype) {
			case DBT_DEVTYP_OEM:
				desc += " DEVTYP_OEM";
				break;
			case DBT_DEVTYP_DEVNODE:
				desc += " DEVTYP_DEVNODE";
				break;
			case DBT_DEVTYP_VOLUME:
				desc += " DEVTYP_VOLUME";
				break;
			case DBT_DEVTYP_PORT:
				desc += " DEVTYP_PORT";
				break;
			case DBT_DEVTYP_NET:
				desc += " DEVTYP_NET";
				break;
			case DBT_DEVTYP_DEVICEINTERFACE:
				desc += " DEVTYP_DEVICEINTERFACE InterfaceClass=" + DevBroadcastDeviceInterface.dbcc_classguid.ToString () +
					" Name=" + DevBroadcastDeviceInterface.dbcc_name;
				break;
			case DBT_DEVTYP_HANDLE:
				desc += " DEVTYP_HANDLE";
				break;
			default:
				desc += " Unknown DEVTYP " + DevBroadcastDeviceInterface.dbcc_devicetype.ToString ();
				break;
			}
		}
		return desc;
	}
	#endregion //Static Match functions

	#region IDisposable Members

	/// <summary>
	/// Dispose does not reset the handle to zero.
	/// </summary>
	public void Dispose()
	{
		// The result of UnregisterDeviceNotification is ignored, so Dispose never throws.
		if (deviceNotificationHandle != IntPtr.Zero)
			UnregisterDeviceNotification(deviceNotificationHandle);
	}

	#endregion
}

}//namespace
