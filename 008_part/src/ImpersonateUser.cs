/*
 * Holds credentials until Impersonate logs them on and makes the calling thread act under the
 * resulting token. Dispose then reverts the thread and closes the token, and it also cleans up
 * after a failed Impersonate.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ServiceController
{
	/// Runs the calling thread under other credentials (LogonUser + ImpersonateLoggedOnUser) until disposed.
	internal class ImpersonateUser : IDisposable
	{
		/// <summary>
		/// A new-credentials logon keeps the caller's local identity and uses the given account
		/// only for outbound network access. It requires the WINNT50 provider below.
		/// </summary>
		private const int LOGON32_LOGON_NEW_CREDENTIALS = 9;
		private const int LOGON32_PROVIDER_WINNT50 = 3;

		[DllImport("advapi32.dll", EntryPoint = "LogonUserW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword,
			int dwLogonType, int dwLogonProvider, out IntPtr phToken);

		[DllImport("advapi32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		private static extern bool ImpersonateLoggedOnUser(IntPtr hToken);

		[DllImport("advapi32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		private static extern bool RevertToSelf();

		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		private static extern bool CloseHandle(IntPtr hObject);

		private readonly string domain;
		private readonly string userName;
		private readonly string password;
		private IntPtr token = IntPtr.Zero;
		private bool impersonating;

		public ImpersonateUser(string domain, string userName, string password)
		{
			this.domain = domain;
			this.userName = userName;
			this.password = password;
		}

		public void Impersonate()
		{
			// SetLastError on the import makes GetLastWin32Error return the failing call's code,
			// which Win32Exception turns into a message.
			if (!LogonUser(userName, domain, password, LOGON32_LOGON_NEW_CREDENTIALS, LOGON32_PROVIDER_WINNT50, out token))
			{
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}
			// If this step throws, token is already set, so Dispose still closes it.
			if (!ImpersonateLoggedOnUser(token))
			{
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}
			impersonating = true;
		}

		public void Dispose()
		{
			// Both flags are reset after use, so a second Dispose does nothing.
			if (impersonating)
			{
				RevertToSelf();
				impersonating = false;
			}
			if (token != IntPtr.Zero)
			{
				CloseHandle(token);
				token = IntPtr.Zero;
			}
		}
	}
}
