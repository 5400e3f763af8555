namespace Lorralor.Assemble.Model.Ports.Logic
{
	/// <summary>
	/// Date port: the longest history in days that a port keeps (one year).
	/// </summary>
	public partial class DatePortMfc
	{
		public const int _maxDays = 366;
	}
}
