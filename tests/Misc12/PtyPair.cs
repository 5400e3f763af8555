using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace Tests.Misc12
{
	/// <summary>
	/// A serial line for the tests: socat joins two ptys. The runtime's end is the link
	/// COM-{name} in the working directory (the COM setting {name}); the device stand-in opens
	/// the other end.
	/// </summary>
	internal sealed class PtyPair : IDisposable
	{
		private readonly Process _socat;
		private readonly string _runtimeEnd;
		private readonly string _deviceEnd;
		public readonly string Name = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
		public readonly SerialPort Device;

		public PtyPair()
		{
			string runtimeEnd = _runtimeEnd = Path.Combine(Directory.GetCurrentDirectory(), "COM-" + Name);
			string deviceEnd = _deviceEnd = Path.Combine(Path.GetTempPath(), "dev-" + Name);
			_socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + runtimeEnd + " pty,raw,echo=0,link=" + deviceEnd) { UseShellExecute = false });
			for (int i = 0; i < 100 && !(File.Exists(runtimeEnd) && File.Exists(deviceEnd)); i++)
			{
				Thread.Sleep(20);
			}
			Device = new SerialPort(deviceEnd, 57600) { ReadTimeout = 3000 };
			Device.Open();
		}

		public void Dispose()
		{
			Device.Dispose();
			_socat.Kill();
			_socat.WaitForExit(2000);
			_socat.Dispose();
			File.Delete(_runtimeEnd);
			File.Delete(_deviceEnd);
		}
	}
}
