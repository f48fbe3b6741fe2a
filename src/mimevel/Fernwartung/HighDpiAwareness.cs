using System;
using System.Configuration;
using System.Runtime.InteropServices;

namespace mimevel.Fernwartung
{
	/// <summary>
	/// Configures a Windows process to be high DPI aware.
	/// See: https://stackoverflow.com/questions/16584845/how-to-set-net-dpiaware-and-dpiawareoverride-in-app-config
	/// </summary>
	class HighDpiAwareness
	{
		/// <summary>
		/// Enables high DPI awareness for the process.
		/// </summary>
		internal static void Enable()
		{
			// Detect operating system version
			if (Environment.OSVersion.Version >= new Version(6, 2))
			{ // Windows 8 or newer
				// Reached for version 6.2 and up; without a compatibility manifest,
				// Environment.OSVersion reports 6.2 on Windows 8.1 and 10 as well. The V2 call is
				// tried first, and any exception, not only TypeLoadException, falls back to the
				// Shcore call. An exception from that fallback is not caught and leaves Enable.
				try
				{
					// ...for Windows 10
					// The Windows10Interop class contains MRT methods that are NOT available in Windows 7 or 8.
					// A TypeLoadException is thrown if any method is called on Windows 7 or 8.
					Windows10Interop.SetProcessDpiAwarenessContext(Windows10Interop.DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2);
				}
				catch
				{
					// ...or Windows 8.x
					Windows8Interop.SetProcessDpiAwareness(Windows8Interop.PROCESS_DPI_PER_MONITOR_DPI_AWARE);
				}
			}
			else
			{
				// Windows 7
				Windows7Interop.SetProcessDPIAware();
			}

			// "DpiAwareness" and "EnableWindowsFormsHighDpiAutoResizing" stand in App.config:
			// ConfigurationManager.AppSettings is read-only at run time, Set throws
		}

		/// <summary>
		/// Imported methods and constants for Windows 7.
		/// </summary>
		internal sealed class Windows7Interop
		{
			/// <summary>
			/// Imports the documented but unmanaged <c>SetProcessDPIAware</c> method from the <c>User32.dll</c> library.<br />
			/// Call this method in the process's entry point.<br />
			/// This is the only way to from Managed Code in Windows 7.
			/// </summary>
			/// <remarks><see href="https://docs.microsoft.com/en-us/windows/desktop/api/WinUser/nf-winuser-setprocessdpiaware" /></remarks>
			[DllImport("user32.dll")]
			internal static extern void SetProcessDPIAware();
		}

		/// <summary>
		/// Imported methods and constants for Windows 8 or newer.
		/// </summary>
		internal sealed class Windows8Interop
		{
			/// <summary>
			/// Constant for Per-Monitor DPI awareness
			/// (Windows 8.1 or newer). Value = <c>2</c>.<br />
			/// </summary>
			/// <remarks><see href="https://docs.microsoft.com/en-us/windows/win32/api/shellscalingapi/ne-shellscalingapi-process_dpi_awareness" /></remarks>
			internal const int PROCESS_DPI_PER_MONITOR_DPI_AWARE = 2;

			/// <summary>
			/// Imports the documented but unmanaged <c>SetProcessDpiAwareness</c> method
			/// from the <c>Shcore.dll</c> library.<br />
			/// Call this method in the process's entry point.
			/// </summary>
			/// <remarks>
			/// <see href="https://docs.microsoft.com/en-us/previous-versions/windows/desktop/disabledpiawarexml/setting-dpi-awareness" /><br />
			/// <see href="https://docs.microsoft.com/en-us/windows/win32/api/shellscalingapi/nf-shellscalingapi-setprocessdpiawareness" />
			/// </remarks>
			[DllImport("Shcore.dll")]
			internal static extern void SetProcessDpiAwareness(int value);
		}

		/// <summary>
		/// Imported methods and constants for Windows 10.
		/// Do not call these methods or compile application against these methods
		/// in Windows 7 or 8 or newer OS in which the library does no exist.
		/// </summary>
		internal sealed class Windows10Interop
		{
			/// <summary>
			/// Constant for Per-Monitor V2 DPI awareness
			/// (Windows 10 / version 1703 or newer). Value = -4.<br />
			/// </summary>
			/// <remarks><see href="https://docs.microsoft.com/en-us/windows/desktop/hidpi/dpi-awareness-context" /></remarks>
			internal static readonly IntPtr DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 = new IntPtr(-4);

			/// <summary>
			/// Imports the documented but unmanaged <c>SetProcessDpiAwarenessContext</c> method
			/// from the <c>User32.dll</c> library (Windows 10 / version 1703 or newer).<br />
			/// Call this method in the process's entry point.
			/// </summary>
			/// <remarks><see href="https://docs.microsoft.com/en-us/windows/desktop/hidpi/setting-the-default-dpi-awareness-for-a-process" /></remarks>
			[DllImport("User32.dll")]
			internal static extern IntPtr SetProcessDpiAwarenessContext(IntPtr value);
		}
	}
}
