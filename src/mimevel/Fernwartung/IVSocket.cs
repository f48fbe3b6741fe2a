using System;
using System.Runtime.InteropServices;

namespace mimevel.Fernwartung
{
	/// <summary>
	/// Member order is the COM vtable layout; SizeParamIndex = 1 makes bufflen the array length.
	/// </summary>
	[ComImport]
	[Guid("518C2C14-18F6-4576-9F87-0FFEE3166787")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	interface IVSocket
	{
		int Read([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1), Out] byte[] buff, int bufflen);
		void Write([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1), In] byte[] buff, int bufflen);
		void Close();
	}
}
