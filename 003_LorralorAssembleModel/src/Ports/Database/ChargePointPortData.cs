namespace Lorralor.Assemble.Model.Ports.Database
{
	/// <summary>
	/// Data of a charge point port sent to the server; only what the database port base reads.
	/// </summary>
	public class ChargePointPortData
	{
		public string Name;

		public byte DataType;
	}
}
