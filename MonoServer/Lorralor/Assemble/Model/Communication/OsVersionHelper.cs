using System;

namespace Lorralor.Assemble.Model.Communication
{
	/// <summary>
	/// Names the type and static method that GlobalsMfc calls to learn the OS version.
	/// </summary>
	public static class OsVersionHelper
	{
		public const string OsVersionInfoType = "Lorralor.Assemble.Model.Communication.OsVersionHelper";

		public const string OsVersionInfoMethod = "GetOsVersion";

		private static string GetOsVersion()
		{
			return Environment.OSVersion.Version.ToString();
		}
	}
}
