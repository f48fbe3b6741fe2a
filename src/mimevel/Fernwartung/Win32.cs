using System;
using System.Runtime.InteropServices;

namespace mimevel.Fernwartung
{
	class Win32
	{
		/// <summary>
		/// Returns IntPtr.Zero on failure; with SetLastError, Marshal.GetLastWin32Error gives the
		/// cause.
		/// </summary>
		[DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
		internal static extern IntPtr LoadLibrary([MarshalAs(UnmanagedType.LPWStr)] string lpFileName);
	}
}
