using Lorralor.Assemble.Model.Connect;

namespace Lorralor.Assemble.Model.Ports
{
	/// <summary>
	/// Base of the logic ports: function blocks computed in software, without a device.
	/// </summary>
	public abstract class LogicPortBaseMfc : PortBaseMfc
	{
		/// <summary>
		/// fb may be null, for a port used on its own.
		/// </summary>
		protected LogicPortBaseMfc(FunctionBlockMfc fb, ushort iFBAddress, PortTypes portType)
			: base(fb, iFBAddress, portType)
		{
		}
	}

	/// <summary>
	/// A port whose value is read again every GetValueInterval seconds (TimedGetValue).
	/// </summary>
	public interface ITimedGetValue
	{
	}

	/// <summary>
	/// A port with an identifier given by an outside system.
	/// </summary>
	public interface IExternalID
	{
		string ExternalID { get; set; }
	}
}
