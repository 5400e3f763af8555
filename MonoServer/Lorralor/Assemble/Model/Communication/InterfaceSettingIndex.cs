namespace Lorralor.Assemble.Model.Communication
{
	/// <summary>
	/// Keys of a communication interface's settings, stored as bytes.
	/// </summary>
	public enum InterfaceSettingIndex : byte
	{
		COM = 0,
		IP = 1,
		Port = 2,
		BaudRate = 3,
		Parity = 4,
		DataBits = 5,
		ID = 6,
		StopBits = 7,
		SendTimeout = 8,
		ReceiveTimeout = 9,
		SleepTime = 10,
		Custom1 = 11,
		Custom2 = 12,
		Custom3 = 13,
		ReadOnlyInfo1 = 14,
		StartConnect = 15,
		TestConnection = 16,
		IDFromFileSystem = 17,
		IDFromFileSystemID = 18
	}
}
