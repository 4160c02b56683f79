/*
 * Reads and changes one Windows service's configuration by calling the Service Control Manager API
 * directly through the declarations in NativeMethods. Every method follows the same sequence: it
 * opens the manager on the stored machine, opens the stored service with only the access it needs,
 * and then either reads or changes the configuration. Reads call QueryServiceConfig twice: the
 * first call passes no buffer to learn the required size, and the second fills an HGlobal buffer
 * of that size, which is then marshalled into QUERY_SERVICE_CONFIG. Each method closes its handles
 * and frees its buffer in a finally block, and reports any API failure as an Exception that
 * carries the Win32 error code and the system message for it. Only GetLogOnUserName uses the
 * stored credentials, and it wraps its calls in an ImpersonateUser.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;


namespace ServiceController
{
	/// directly access Windows service api to workaround the bugs in .net framework serviceprocess.Controller class. 
	public class WindowsServiceApi
	{
		/// <summary>
		/// This is the expected failure of each sizing call made with a zero-length buffer; any
		/// other error code from that call is treated as a real failure.
		/// </summary>
		private const int ERROR_INSUFFICIENT_BUFFER = 122;
		/// <summary>
		/// Connect-only access to the manager, which is enough to open a service by name; most
		/// methods use this.
		/// </summary>
		private const uint SC_MANAGER_CONNECT = 0x0001;
		/// <summary>
		/// Broader read access to the manager, used only by GetLogOnUserName.
		/// </summary>
		private const uint SC_MANAGER_GENERIC_READ = 0x20014;

		/// <summary>
		/// Each of these fields is set once in the constructor. machineName is passed to every
		/// OpenSCManager call, and serviceName to every OpenService call.
		/// </summary>
		readonly private string machineName;
		readonly private string serviceName;
		readonly private string domain;
		readonly private string username;
		readonly private string password;
		/// <summary>
		/// No argument is validated. A null userName makes GetLogOnUserName run without
		/// impersonation, and domain and password are read only when userName is not null.
		/// </summary>
		internal WindowsServiceApi(string machineName, string serviceName, string domain, string userName, string password)
		{
			this.machineName = machineName;
			this.serviceName = serviceName;
			this.domain = domain;
			username = userName;
			this.password = password;
		}

		/// <summary>Get binary path name with backslash character escaped.</summary>
		internal string GetBinaryPathName()
		{
			IntPtr config = IntPtr.Zero;
			IntPtr manager = IntPtr.Zero;
			IntPtr service = IntPtr.Zero;
			try
			{
				// Passing a null database name opens the default, active services database on
				// machineName.
				manager = NativeMethods.OpenSCManager(machineName, null, SC_MANAGER_CONNECT);
				bool ok;
				if (manager == IntPtr.Zero)
				{
					int error = Marshal.GetLastWin32Error();
					string errorString = new Win32Exception(error).Message;
					throw new Exception("OpenSCManager failed with error " + error.ToString() + " : " + errorString);
				}
				service = NativeMethods.OpenService(manager, serviceName, NativeMethods.SERVICE_QUERY_CONFIG);
				if (service == IntPtr.Zero)
				{
					int error = Marshal.GetLastWin32Error();
					string errorString = new Win32Exception(error).Message;
					throw new Exception("OpenService failed with error " + error.ToString() + " : " + errorString);
				}
				UInt32 bytesNeeded;
				// This sizing call normally fails with ERROR_INSUFFICIENT_BUFFER and writes the
				// required byte count into bytesNeeded.
				ok = NativeMethods.QueryServiceConfig(service, IntPtr.Zero, 0, out bytesNeeded);
				if (!ok && Marshal.GetLastWin32Error() != ERROR_INSUFFICIENT_BUFFER)
				{
					int error = Marshal.GetLastWin32Error();
					string errorString = new Win32Exception(error).Message;
					throw new Exception("QueryServiceConfig failed with error: " + error.ToString() + " : " + errorString);
				}
				// Convert.ToInt32 throws OverflowException if bytesNeeded is larger than
				// int.MaxValue. The buffer is recorded in config so that the finally block frees
				// it.
				config = Marshal.AllocHGlobal(Convert.ToInt32(bytesNeeded));
				ok = NativeMethods.QueryServiceConfig(service, config, bytesNeeded, out bytesNeeded);
				if (!ok)
				{
					int error = Marshal.GetLastWin32Error();
					string errorString = new Win32Exception(error).Message;
					throw new Exception("QueryServiceConfig failed with error: " + error.ToString() + " : " + errorString);
				}
				// The string fields are copied into managed strings here, so they remain valid
				// after the finally block frees the native buffer.
				NativeMethods.QUERY_SERVICE_CONFIG qsc =
					(NativeMethods.QUERY_SERVICE_CONFIG)
					Marshal.PtrToStructure(config, typeof(NativeMethods.QUERY_SERVICE_CONFIG));
				// Only leading and trailing double quotes are removed. For example,
				// "C:\svc\app.exe" becomes C:\svc\app.exe, but a quote in the middle of the
				// string, such as one before arguments, is kept.
				return qsc.lpBinaryPathName.Trim(new[] { '"' });
			}
			finally
			{
				// The finally block runs on every exit from the try, including the exceptions
				// thrown above, so the handles are released on failure paths as well.
				NativeMethods.CloseServiceHandle(manager);
				NativeMethods.CloseServiceHandle(service);
				// config is still IntPtr.Zero if the method failed before the buffer was
				// allocated, so nothing is freed in that case.
				if (config != IntPtr.Zero)
					Marshal.FreeHGlobal(config);
			}
		}

		/// <summary>Returns the service LogOn username</summary>
		internal string GetLogOnUserName()
		{
			IntPtr config = IntPtr.Zero;
			IntPtr manager = IntPtr.Zero;
			IntPtr service = IntPtr.Zero;
			// Impersonation starts before the try block, so every SCM call below runs under the
			// given account. The finally block disposes the ImpersonateUser only after the handles
			// have been closed.
			ImpersonateUser impersonated = null;
			if (username != null)
			{
				impersonated = new ImpersonateUser(domain, username, password);
				impersonated.Impersonate();
			}
			try
			{
				// This manager is opened with generic read access rather than the connect-only
				// access that the other methods use.
				manager = NativeMethods.OpenSCManager(machineName, null, SC_MANAGER_GENERIC_READ);
				bool ok;
				if (manager == IntPtr.Zero)
				{
					int error = Marshal.GetLastWin32Error();
					string errorString = new Win32Exception(error).Message;
					throw new Exception("OpenSCManager failed: " + error.ToString() + " : " + errorString);
				}
				service = NativeMethods.OpenService(manager, serviceName, NativeMethods.SERVICE_QUERY_CONFIG);
				if (service == IntPtr.Zero)
				{
					int error = Marshal.GetLastWin32Error();
					string errorString = new Win32Exception(error).Message;
					throw new Exception("OpenService failed: " + error.ToString() + " : " + errorString);
				}
				UInt32 bytesNeeded;
				ok = NativeMethods.QueryServiceConfig(service, IntPtr.Zero, 0, out bytesNeeded);
				if (!ok && Marshal.GetLastWin32Error() != ERROR_INSUFFICIENT_BUFFER)
				{
					int error = Marshal.GetLastWin32Error();
					string errorString = new Win32Exception(error).Message;
					throw new Exception("QueryServiceConfig failed: " + error.ToString() + " : " + errorString);
				}
				config = Marshal.AllocHGlobal(Convert.ToInt32(bytesNeeded));
				ok = NativeMethods.QueryServiceConfig(service, config, bytesNeeded, out bytesNeeded);
				if (!ok)
				{
					int error = Marshal.GetLastWin32Error();
					string errorString = new Win32Exception(error).Message;
					throw new Exception("QueryServiceConfig failed: " + error.ToString() + " : " + errorString);
				}
				NativeMethods.QUERY_SERVICE_CONFIG qsc =
					(NativeMethods.QUERY_SERVICE_CONFIG)
					Marshal.PtrToStructure(config, typeof(NativeMethods.QUERY_SERVICE_CONFIG));
				// This returns the account the service logs on as, which is the same field that
				// SetLogOn writes through ChangeServiceConfig.
				return qsc.lpServiceStartName;
			}
			finally
			{
				NativeMethods.CloseServiceHandle(manager);
				NativeMethods.CloseServiceHandle(service);
				if (config != IntPtr.Zero)
					Marshal.FreeHGlobal(config);
				// Disposal comes last, so the handles are closed while the account that opened
				// them is still in effect.
				if (impersonated != null)
					impersonated.Dispose();
			}
		}

		/// <summary>Change the service logon user and password.</summary>
		/// <param name="userName">username, can be [.\][domain\]username</param>
		internal void SetLogOn(string userName, string userPassword)
		{
			IntPtr config = IntPtr.Zero;
			IntPtr manager = IntPtr.Zero;
			IntPtr service = IntPtr.Zero;
			try
			{
				manager = NativeMethods.OpenSCManager(machineName, null, SC_MANAGER_CONNECT);
				if (manager == IntPtr.Zero)
				{
					int error = Marshal.GetLastWin32Error();
					string errorString = new Win32Exception(error).Message;
					throw new Exception("OpenSCManager failed with error " + error.ToString() + " : " + errorString);
				}

				// Query access is needed to read the current service type, and change access is
				// needed to write the new logon account.
				service = NativeMethods.OpenService(manager, serviceName, NativeMethods.SERVICE_QUERY_CONFIG |
					NativeMethods.SERVICE_CHANGE_CONFIG);
				if (service == IntPtr.Zero)
				{
					int error = Marshal.GetLastWin32Error();
					string errorString = new Win32Exception(error).Message;
					throw new Exception("OpenService failed with error " + error.ToString() + " : " + errorString);
				}

				UInt32 bytesNeeded;
				// This is the same two-call sizing pattern as in GetBinaryPathName, with the same
				// error handling.
				var ok = NativeMethods.QueryServiceConfig(service, IntPtr.Zero, 0, out bytesNeeded);
				if (ok == false)
				{
					int error = Marshal.GetLastWin32Error();
					if (error != ERROR_INSUFFICIENT_BUFFER)
					{
						string errorString = new Win32Exception(error).Message;
						throw new Exception("QueryServiceConfig failed with error: " + error.ToString() + " : " + errorString);
					}
				}
				config = Marshal.AllocHGlobal(Convert.ToInt32(bytesNeeded));
				ok = NativeMethods.QueryServiceConfig(service, config, bytesNeeded, out bytesNeeded);
				if (ok == false)
				{
					int error = Marshal.GetLastWin32Error();
					string errorString = new Win32Exception(error).Message;
					throw new Exception("QueryServiceConfig failed with error: " + error.ToString() + " : " + errorString);
				}
				int backslashIndex = userName.IndexOf('\\');
				string loginAccountName;
				if (backslashIndex < 0)
				{
					loginAccountName = ".\\" + userName;
				}
				else
				{
					loginAccountName = userName;
				}
				// The current configuration is read only so that the existing service type bits
				// can be carried into the change.
				NativeMethods.QUERY_SERVICE_CONFIG qsc = (NativeMethods.QUERY_SERVICE_CONFIG)Marshal.PtrToStructure(config, typeof(NativeMethods.QUERY_SERVICE_CONFIG));
				// keep the service's own or shared process type; only LocalSystem may interact with the desktop
				UInt32 processType = qsc.dwServiceType & ~NativeMethods.SERVICE_INTERACTIVE_PROCESS;
				UInt32 serviceType;
				// This comparison is exact and case-sensitive. "LocalSystem" and ".\LocalSystem"
				// both match after the normalization above, but "localsystem" does not.
				if (loginAccountName == ".\\LocalSystem")
				{
					serviceType = NativeMethods.SERVICE_INTERACTIVE_PROCESS | processType;
					// The password is replaced with an empty string for LocalSystem, whatever the
					// caller supplied.
					userPassword = string.Empty;
				}
				else
				{
					serviceType = processType;
				}
				// SERVICE_NO_CHANGE for the start type and the error control, together with null
				// or zero for the path, group, tag, dependencies and display name, leaves those
				// settings unchanged. Only the service type, the account and the password are
				// written.
				ok = NativeMethods.ChangeServiceConfig(
					service,
					serviceType,
					NativeMethods.SERVICE_NO_CHANGE,
					NativeMethods.SERVICE_NO_CHANGE,
					null,
					null,
					IntPtr.Zero,
					null,
					loginAccountName,
					userPassword,
					null);
				if (ok == false)
				{
					int error = Marshal.GetLastWin32Error();
					string errorString = new Win32Exception(error).Message;
					throw new Exception("ChangeServiceConfig failed with error " + error.ToString() + " : " + errorString);
				}
			}
			finally
			{
				NativeMethods.CloseServiceHandle(manager);
				NativeMethods.CloseServiceHandle(service);
				if (config != IntPtr.Zero)
					Marshal.FreeHGlobal(config);
			}
		}

		/// <summary>
		/// Get the startup type of the service including WindowsServiceStartupTypes.AutoDelayedStart
		/// </summary>
		internal WindowsServiceStartupTypes GetStartupType()
		{
			IntPtr config = IntPtr.Zero;
			IntPtr mgr = IntPtr.Zero;
			IntPtr service = IntPtr.Zero;
			try
			{
				mgr = NativeMethods.OpenSCManager(machineName, null, SC_MANAGER_CONNECT);
				UInt32 bytesNeeded;
				bool ok;
				if (mgr == IntPtr.Zero)
				{
					int error = Marshal.GetLastWin32Error();
					string errorString = new Win32Exception(error).Message;
					throw new Exception("OpenSCManager failed with error " + error.ToString() + " : " + errorString);
				}

				service = NativeMethods.OpenService(mgr, serviceName, NativeMethods.SERVICE_QUERY_CONFIG);
				if (service == IntPtr.Zero)
				{
					int error = Marshal.GetLastWin32Error();
					string errorString = new Win32Exception(error).Message;
					throw new Exception("OpenService failed with error " + error.ToString() + " : " + errorString);
				}
				ok = NativeMethods.QueryServiceConfig(service, IntPtr.Zero, 0, out bytesNeeded);
				if (ok == false && Marshal.GetLastWin32Error() != ERROR_INSUFFICIENT_BUFFER)
				{
					int error = Marshal.GetLastWin32Error();
					string errorString = new Win32Exception(error).Message;
					throw new Exception("QueryServiceConfig failed with error: " + error.ToString() + " : " + errorString);
				}

				config = Marshal.AllocHGlobal(Convert.ToInt32(bytesNeeded));
				ok = NativeMethods.QueryServiceConfig(service, config, bytesNeeded, out bytesNeeded);
				if (ok == false)
				{
					int error = Marshal.GetLastWin32Error();
					string errorString = new Win32Exception(error).Message;
					throw new Exception("QueryServiceConfig failed with error: " + error.ToString() + " : " + errorString);
				}
				NativeMethods.QUERY_SERVICE_CONFIG qsc = (NativeMethods.QUERY_SERVICE_CONFIG)Marshal.PtrToStructure(config, typeof(NativeMethods.QUERY_SERVICE_CONFIG));
				// Each SCM start type is mapped to the matching WindowsServiceStartupTypes value.
				// Only auto-start needs a second query, because the delayed flag is stored
				// separately from the start type.
				switch (qsc.dwStartType)
				{
					case NativeMethods.SERVICE_AUTO_START:
						{
							var os = Environment.OSVersion;
							// The delayed auto-start setting is queried only on NT version 6 or
							// later. On older systems every auto-start service is reported as Auto
							// without a second query.
							if (os.Platform != PlatformID.Win32NT || os.Version.Major < 6)
								return WindowsServiceStartupTypes.Auto;
							// This sizing call for QueryServiceConfig2 works the same way as the
							// earlier sizing call for QueryServiceConfig.
							ok = NativeMethods.QueryServiceConfig2(service, NativeMethods.SERVICE_CONFIG_DELAYED_AUTO_START_INFO, IntPtr.Zero, 0, out bytesNeeded);
							if (ok == false && Marshal.GetLastWin32Error() != ERROR_INSUFFICIENT_BUFFER)
							{
								int error = Marshal.GetLastWin32Error();
								string errorString = new Win32Exception(error).Message;
								throw new Exception("QueryServiceConfig2 failed with error: " + error.ToString() + " : " + errorString);
							}
							// The first buffer is freed before it is replaced. Setting config to
							// IntPtr.Zero before the new allocation keeps the finally block from
							// freeing the old pointer a second time if AllocHGlobal throws.
							Marshal.FreeHGlobal(config);
							config = IntPtr.Zero;
							config = Marshal.AllocHGlobal(Convert.ToInt32(bytesNeeded));
							ok = NativeMethods.QueryServiceConfig2(service, NativeMethods.SERVICE_CONFIG_DELAYED_AUTO_START_INFO, config, bytesNeeded, out bytesNeeded);
							if (!ok)
							{
								int error = Marshal.GetLastWin32Error();
								string errorString = new Win32Exception(error).Message;
								throw new Exception("QueryServiceConfig2 failed with error: " + error.ToString() + " : " + errorString);
							}
							var info = (NativeMethods.SERVICE_DELAYED_AUTO_START_INFO)
									Marshal.PtrToStructure(config, typeof(NativeMethods.SERVICE_DELAYED_AUTO_START_INFO));
							// A true fDelayedAutostart gives AutoDelayedStart, and a false one
							// gives plain Auto.
							return info.fDelayedAutostart ? WindowsServiceStartupTypes.AutoDelayedStart : WindowsServiceStartupTypes.Auto;
						}
					case NativeMethods.SERVICE_BOOT_START:
						return WindowsServiceStartupTypes.Boot;
					case NativeMethods.SERVICE_DEMAND_START:
						return WindowsServiceStartupTypes.Manual;
					case NativeMethods.SERVICE_DISABLED:
						return WindowsServiceStartupTypes.Disabled;
					case NativeMethods.SERVICE_SYSTEM_START:
						return WindowsServiceStartupTypes.System;
					default:
						// Any start type value not listed above is reported with its raw number in
						// a NotSupportedException.
						throw new NotSupportedException(string.Format("Windows service startup type: {0}", qsc.dwStartType));
				}
			}
			finally
			{
				NativeMethods.CloseServiceHandle(mgr);
				NativeMethods.CloseServiceHandle(service);
				if (config != IntPtr.Zero)
					Marshal.FreeHGlobal(config);
			}
		}

		/// <summary>
		/// Set the startup type of the service including WindowsServiceStartupChangeTypes.AutomaticDelayedStart
		/// </summary>
		internal void SetStartupType(WindowsServiceStartupChangeTypes startupType)
		{
			IntPtr config = IntPtr.Zero;
			IntPtr mgr = IntPtr.Zero;
			IntPtr service = IntPtr.Zero;
			try
			{
				mgr = NativeMethods.OpenSCManager(machineName, null, SC_MANAGER_CONNECT);
				if (mgr == IntPtr.Zero)
				{
					int error = Marshal.GetLastWin32Error();
					string errorString = new Win32Exception(error).Message;
					throw new Exception("OpenSCManager failed with error " + error.ToString() + " : " + errorString);
				}

				// Only change access is requested, because this method writes the configuration
				// without reading it first.
				service = NativeMethods.OpenService(mgr, serviceName, NativeMethods.SERVICE_CHANGE_CONFIG);
				if (service == IntPtr.Zero)
				{
					int error = Marshal.GetLastWin32Error();
					string errorString = new Win32Exception(error).Message;
					throw new Exception("OpenService failed with error " + error.ToString() + " : " + errorString);
				}

				ServiceStartMode svcStartMode;
				// Both automatic variants map to the SCM's single auto-start value. The difference
				// between them is written afterwards through the delayed auto-start flag.
				switch (startupType)
				{
					case WindowsServiceStartupChangeTypes.Automatic:
					case WindowsServiceStartupChangeTypes.AutomaticDelayedStart:
						svcStartMode = ServiceStartMode.Automatic;
						break;
					case WindowsServiceStartupChangeTypes.Manual:
						svcStartMode = ServiceStartMode.Manual;
						break;
					case WindowsServiceStartupChangeTypes.Disabled:
						svcStartMode = ServiceStartMode.Disabled;
						break;
					default:
						throw new NotSupportedException(string.Format("Windows service startup change type: {0}", startupType));
				}
				var ok = NativeMethods.ChangeServiceConfig(
					service,
					NativeMethods.SERVICE_NO_CHANGE,
					(UInt32)svcStartMode,
					NativeMethods.SERVICE_NO_CHANGE,
					null,
					null,
					IntPtr.Zero,
					null,
					null,
					null,
					null);
				if (!ok)
				{
					int error = Marshal.GetLastWin32Error();
					string errorString = new Win32Exception(error).Message;
					throw new Exception("ChangeServiceConfig failed with error " + error.ToString() + " : " + errorString);
				}
				// For both automatic variants the flag is written explicitly, so changing a
				// service from AutomaticDelayedStart to Automatic clears the delay. Manual and
				// Disabled leave the flag as it is.
				if (startupType == WindowsServiceStartupChangeTypes.Automatic || startupType == WindowsServiceStartupChangeTypes.AutomaticDelayedStart)
				{
					// The flag is written after the start type has been changed, because the
					// delayed setting applies to auto-start services.
					var info = new NativeMethods.SERVICE_DELAYED_AUTO_START_INFO { fDelayedAutostart = startupType == WindowsServiceStartupChangeTypes.AutomaticDelayedStart };
					// allocate unmanaged memory, put the struct into it, and get the pointer
					IntPtr infoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeMethods.SERVICE_DELAYED_AUTO_START_INFO)));
					Marshal.StructureToPtr(info, infoPtr, true);
					if (!NativeMethods.ChangeServiceConfig2(service, NativeMethods.SERVICE_CONFIG_DELAYED_AUTO_START_INFO, infoPtr))
					{
						int error = Marshal.GetLastWin32Error();
						string errorString = new Win32Exception(error).Message;
						// infoPtr is not tracked by the finally block, so it is freed here before
						// the throw, and again after a successful call below.
						Marshal.FreeHGlobal(infoPtr);
						throw new Exception("ChangeServiceConfig2 failed with error " + error.ToString() + " : " + errorString);
					}
					Marshal.FreeHGlobal(infoPtr);
				}
			}
			finally
			{
				NativeMethods.CloseServiceHandle(mgr);
				NativeMethods.CloseServiceHandle(service);
				if (config != IntPtr.Zero)
					Marshal.FreeHGlobal(config);
			}
		}
	}
}
