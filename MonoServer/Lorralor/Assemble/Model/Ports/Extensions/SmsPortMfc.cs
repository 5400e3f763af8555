using System;
using Lorralor.Assemble.Model.Connect;

namespace Lorralor.Assemble.Model.Ports.Extensions
{
	/// <summary>
	/// SMS through the GSM modem of a custom-protocol interface. A text on the Text connector is
	/// sent to each number of PhoneNumber (separated by ';'). A received SMS from one of those
	/// numbers holds commands "NAME=VALUE"; a command with the port's name puts its value on
	/// Current.
	/// </summary>
	public class SmsPortMfc : BasicPortBaseMfc
	{
		public static char[] SplitCommandChars = new char[] { ';', '\r', '\n' };
		public static char[] SplitValueChars = new char[] { '=', ':' };

		public PortConnector Text;
		public PortConnector PhoneNumber;
		public string SmsOutput = string.Empty;
		public long LastMessageReceivedTicks;
		public long SetValueOkTicks;

		public SmsPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
			: base(fb, iFBAddress, PortTypes.Sms)
		{
			Current = new PortConnector(this, 1, false, true, PortConnectorValueTypes.Number);
			Text = new PortConnector(this, 3, true, false, PortConnectorValueTypes.String);
			PhoneNumber = new PortConnector(this, 4, false, false, PortConnectorValueTypes.String);
			ConnectorList.Add(Current);
			ConnectorList.Add(Text);
			ConnectorList.Add(PhoneNumber);
		}

		public string[] PhoneNumbers
		{
			get
			{
				return PhoneNumber.Value.IsString ? PhoneNumber.Value.ToString().Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) : new string[0];
			}
		}

		public void ReceiveData(string name, double value, long ticks)
		{
			if (string.Equals(name.Trim(), Name, StringComparison.OrdinalIgnoreCase))
			{
				Current.ChangeValue(value, ticks);
			}
		}

		public override void ConnectorValueChanged(PortConnector connector)
		{
			base.ConnectorValueChanged(connector);
			if (connector == Text && Text.Value.IsString && FreigabeEuI && FunctionBlock != null && FunctionBlock.Schema != null && FunctionBlock.Schema.IsRunning)
			{
				SmsOutput = Text.Value.ToString();
				SetPortValue();
			}
		}
	}
}
