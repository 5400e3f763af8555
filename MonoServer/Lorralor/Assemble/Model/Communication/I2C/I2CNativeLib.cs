/*
 * P/Invoke bindings to libnativei2c: open a bus by its device file name to get an integer handle,
 * read or write byte buffers at a device address through that handle, then close it.
 */
using System.Runtime.InteropServices;

namespace Lorralor.Assemble.Model.Communication.I2C
{
    internal static class I2CNativeLib
	{		
		#region Methods

		[DllImport("libnativei2c", EntryPoint = "openBus", SetLastError = true)]
		public static extern int OpenBus(string busFileName);

		[DllImport("libnativei2c", EntryPoint = "closeBus", SetLastError = true)]
		public static extern int CloseBus(int busHandle);

		/// <summary>
		/// buf must point to at least len bytes that stay fixed in memory for the whole call.
		/// </summary>
		[DllImport("libnativei2c", EntryPoint = "readBytes", SetLastError = true)]
		public static extern unsafe int ReadBytes(int busHandle, int addr, byte* buf, int len);

		[DllImport("libnativei2c", EntryPoint = "writeBytes", SetLastError = true)]
		public static extern unsafe int WriteBytes(int busHandle, int addr, byte* buf, int len);
		#endregion
	}
}
