/*
 * Declares the ANSI Win32 profile functions in kernel32 that read and write INI files, keyed by
 * section name, key name and file path. Every string parameter is marshalled as LPStr, so text
 * passes through the system ANSI code page.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace INIReader
{
    static class NativeMethods
    {
        /// <summary>
        /// Returns the key's value parsed as an integer, or nDefault when the key is absent;
        /// SetLastError is off, so no error code can be read afterwards.
        /// </summary>
        [DllImport("KERNEL32.DLL", EntryPoint = "GetPrivateProfileIntA", SetLastError = false, CharSet = CharSet.Ansi, ExactSpelling = false, CallingConvention = CallingConvention.StdCall)]
        internal static extern Int32 GetPrivateProfileInt(
            [MarshalAs(UnmanagedType.LPStr)] string lpApplicationName,
            [MarshalAs(UnmanagedType.LPStr)] string lpKeyName,
            Int32 nDefault,
            [MarshalAs(UnmanagedType.LPStr)] string lpFileName);

        /// <summary>
        /// Returns nonzero on success; with SetLastError on, a zero result's cause is available
        /// through Marshal.GetLastWin32Error. A null key removes the whole section and a null
        /// lpString removes the key.
        /// </summary>
        [DllImport("KERNEL32.DLL", EntryPoint = "WritePrivateProfileStringA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = false, CallingConvention = CallingConvention.StdCall)]
        internal static extern Int32 WritePrivateProfileString(
            [MarshalAs(UnmanagedType.LPStr)] string lpApplicationName,
            [MarshalAs(UnmanagedType.LPStr)] string lpKeyName,
            [MarshalAs(UnmanagedType.LPStr)] string lpString,
            [MarshalAs(UnmanagedType.LPStr)] string lpFileName);

        /// <summary>
        /// lpReturnedString needs capacity of at least nSize; the result is the count of characters
        /// copied, excluding the terminator.
        /// </summary>
        [DllImport("KERNEL32.DLL", EntryPoint = "GetPrivateProfileStringA", SetLastError = false, CharSet = CharSet.Ansi, ExactSpelling = false, CallingConvention = CallingConvention.StdCall)]
        internal static extern Int32 GetPrivateProfileString(
            [MarshalAs(UnmanagedType.LPStr)] string lpApplicationName,
            [MarshalAs(UnmanagedType.LPStr)] string lpKeyName,
            [MarshalAs(UnmanagedType.LPStr)] string lpDefault,
            [MarshalAs(UnmanagedType.LPStr)] StringBuilder lpReturnedString,
            Int32 nSize,
            [MarshalAs(UnmanagedType.LPStr)] string lpFileName);

        /// <summary>
        /// Fills the byte buffer with null-terminated section names ending in an extra null,
        /// leaving ANSI decoding and splitting to the caller.
        /// </summary>
        [DllImport("KERNEL32.DLL", EntryPoint = "GetPrivateProfileSectionNamesA", SetLastError = false, CharSet = CharSet.Ansi, ExactSpelling = false, CallingConvention = CallingConvention.StdCall)]
        internal static extern Int32 GetPrivateProfileSectionNames(
            Byte[] lpszReturnBuffer,
            Int32 nSize,
            [MarshalAs(UnmanagedType.LPStr)] string lpFileName);

        /// <summary>
        /// Replaces the section's entire contents with lpString, which holds null-separated
        /// key=value lines.
        /// </summary>
        [DllImport("KERNEL32.DLL", EntryPoint = "WritePrivateProfileSectionA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = false, CallingConvention = CallingConvention.StdCall)]
        internal static extern Int32 WritePrivateProfileSection(
            [MarshalAs(UnmanagedType.LPStr)] string lpAppName,
            [MarshalAs(UnmanagedType.LPStr)] string lpString,
            [MarshalAs(UnmanagedType.LPStr)] string lpFileName);
    }
}
