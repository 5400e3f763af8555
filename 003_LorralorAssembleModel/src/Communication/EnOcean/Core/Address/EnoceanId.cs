namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Address
{
	/// <summary>
	/// The 32-bit ID of an EnOcean sender.
	/// </summary>
	public struct EnoceanId
	{
		public uint Value;

		public static EnoceanId FromUint(uint value)
		{
			return new EnoceanId { Value = value };
		}
	}
}
