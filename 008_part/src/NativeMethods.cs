/*
 * P/Invoke declarations for reading and changing a service's configuration through the Service
 * Control Manager. The Win32 sequence is OpenSCManager, then OpenService with the needed access
 * rights, then the query or change calls on that service handle. CloseServiceHandle is then called
 * on both the service handle and the manager handle. Each call reports failure through its return
 * value, with the reason in Marshal.GetLastWin32Error.
 */
using System;
using System.Runtime.InteropServices;

namespace ServiceController
{
	/// advapi32 Service Control Manager declarations used by WindowsServiceApi.
	internal static class NativeMethods
	{
		/// <summary>
		/// Access rights for OpenService: querying needs SERVICE_QUERY_CONFIG, and
		/// ChangeServiceConfig calls need SERVICE_CHANGE_CONFIG.
		/// </summary>
		internal const uint SERVICE_QUERY_CONFIG = 0x0001;
		internal const uint SERVICE_CHANGE_CONFIG = 0x0002;

		internal const uint SERVICE_WIN32_OWN_PROCESS = 0x00000010;
		internal const uint SERVICE_INTERACTIVE_PROCESS = 0x00000100;
		/// <summary>
		/// Pass this to ChangeServiceConfig as the service type, start type or error control to
		/// keep that value unchanged. Null strings keep string settings the same way.
		/// </summary>
		internal const uint SERVICE_NO_CHANGE = 0xFFFFFFFF;

		/// <summary>
		/// Values of dwStartType; boot and system start are used by drivers.
		/// </summary>
		internal const uint SERVICE_BOOT_START = 0x00000000;
		internal const uint SERVICE_SYSTEM_START = 0x00000001;
		internal const uint SERVICE_AUTO_START = 0x00000002;
		internal const uint SERVICE_DEMAND_START = 0x00000003;
		internal const uint SERVICE_DISABLED = 0x00000004;

		/// <summary>
		/// Info level for QueryServiceConfig2 and ChangeServiceConfig2 that reads or writes
		/// SERVICE_DELAYED_AUTO_START_INFO, and the flag only has effect on automatic-start
		/// services.
		/// </summary>
		internal const uint SERVICE_CONFIG_DELAYED_AUTO_START_INFO = 3;

		/// <summary>
		/// Field order and types follow the native QUERY_SERVICE_CONFIGW. The strings are pointers
		/// into the same buffer, so Marshal.PtrToStructure must run before that buffer is freed.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		internal struct QUERY_SERVICE_CONFIG
		{
			public UInt32 dwServiceType;
			public UInt32 dwStartType;
			public UInt32 dwErrorControl;
			public string lpBinaryPathName;
			public string lpLoadOrderGroup;
			public UInt32 dwTagId;
			public string lpDependencies;
			public string lpServiceStartName;
			public string lpDisplayName;
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct SERVICE_DELAYED_AUTO_START_INFO
		{
			[MarshalAs(UnmanagedType.Bool)]
			public bool fDelayedAutostart;
		}

		[DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
		internal static extern IntPtr OpenSCManager(string machineName, string databaseName, uint dwAccess);

		[DllImport("advapi32.dll", EntryPoint = "OpenServiceW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
		internal static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, uint dwDesiredAccess);

		/// <summary>
		/// Called first with a zero-size buffer, it fails with ERROR_INSUFFICIENT_BUFFER and sets
		/// pcbBytesNeeded to the size to allocate for the second call.
		/// </summary>
		[DllImport("advapi32.dll", EntryPoint = "QueryServiceConfigW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		internal static extern bool QueryServiceConfig(IntPtr hService, IntPtr intPtrQueryConfig, UInt32 cbBufSize, out UInt32 pcbBytesNeeded);

		[DllImport("advapi32.dll", EntryPoint = "QueryServiceConfig2W", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		internal static extern bool QueryServiceConfig2(IntPtr hService, UInt32 dwInfoLevel, IntPtr buffer, UInt32 cbBufSize, out UInt32 pcbBytesNeeded);

		[DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfigW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		internal static extern bool ChangeServiceConfig(IntPtr hService, UInt32 nServiceType, UInt32 nStartType, UInt32 nErrorControl,
			string lpBinaryPathName, string lpLoadOrderGroup, IntPtr lpdwTagId, string lpDependencies,
			string lpServiceStartName, string lpPassword, string lpDisplayName);

		[DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2W", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		internal static extern bool ChangeServiceConfig2(IntPtr hService, UInt32 dwInfoLevel, IntPtr lpInfo);

		[DllImport("advapi32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		internal static extern bool CloseServiceHandle(IntPtr hSCObject);
	}
}
