using System.Runtime.InteropServices;

namespace mimevel.Fernwartung
{
	/// <summary>
	/// The native WinVNC library: embedded as Resources/winvnc.dll, written to %AppData%\mimevel\Fernwartung and loaded from there.
	/// It reads and writes the RFB stream through the IVSocket it is handed.
	/// </summary>
	static class WinVNC
	{
		const string NativeDllName = "winvnc.dll";

		[DllImport(NativeDllName, EntryPoint = "ConnectTransport")]
		static extern void NativeConnectTransport([MarshalAs(UnmanagedType.Interface)] IVSocket socket);

		internal static void ConnectTransport(IVSocket socket)
		{
			string dllPath = Tools.UpdateLocalAppDataAssemblyFromResource("mimevel.Fernwartung.Resources." + NativeDllName, NativeDllName);
			// once loaded from its full path, the DllImport of the same file name binds to it
			Win32.LoadLibrary(dllPath);
			NativeConnectTransport(socket);
		}
	}
}
