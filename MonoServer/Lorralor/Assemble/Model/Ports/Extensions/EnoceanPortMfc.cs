using Lorralor.Assemble.Model.Communication.EnOcean.Core.Address;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets;
using Lorralor.Assemble.Model.Connect;

namespace Lorralor.Assemble.Model.Ports.Extensions
{
	/// <summary>
	/// Value of an EnOcean sensor (SenderID) read by the EnOcean interface. ConfigType is the
	/// sensor's profile: Rocker (F6-02: 0 released, 1..4 rocker AI, AO, BI, BO pressed),
	/// Contact (D5-00-01: 1 closed), Temperature (A5-02-05: 0..40 °C) and TemperatureSmack (the
	/// same, taught in through the gateway's smart acknowledge).
	/// </summary>
	public class EnoceanPortMfc : BasicPortBaseMfc
	{
		public const byte Rocker = 0;
		public const byte Contact = 1;
		public const byte Temperature = 2;
		public const byte TemperatureSmack = 3;

		public EnoceanId SenderID;

		public EnoceanPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
			: base(fb, iFBAddress, PortTypes.Enocean)
		{
			Current = new PortConnector(this, 1, false, true, PortConnectorValueTypes.Number);
			ConnectorList.Add(Current);
		}

		public static bool IsSMACK(byte configType)
		{
			return configType == TemperatureSmack;
		}

		public static bool IsTEACHIN(byte configType)
		{
			return configType <= Temperature;
		}

		/// <summary>
		/// The value a telegram of this port's profile carries; null when the telegram is of
		/// another type or a teach-in telegram.
		/// </summary>
		public double? Decode(RadioPacket telegram)
		{
			RadioPacketRPS_F6 rps = telegram as RadioPacketRPS_F6;
			if (ConfigType == Rocker && rps != null)
			{
				return (rps.Db0 & 0x10) != 0 ? (rps.Db0 >> 5) + 1 : 0;
			}
			RadioPacket1BS_D5 bs1 = telegram as RadioPacket1BS_D5;
			if (ConfigType == Contact && bs1 != null && bs1.IsData)
			{
				return bs1.Db0 & 0x01;
			}
			if ((ConfigType == Temperature || ConfigType == TemperatureSmack) && IsData4BS(telegram))
			{
				return (255 - telegram.UserData[2]) * 40.0 / 255;
			}
			return null;
		}

		/// <summary>
		/// A 4BS telegram with bit 3 of Db0 set; clear marks a teach-in telegram.
		/// </summary>
		public static bool IsData4BS(RadioPacket telegram)
		{
			return telegram.RadioType == EnoceanRadioTypes.RadioBS4_A5 && telegram.UserData.Length == 4 && (telegram.UserData[3] & 0x08) != 0;
		}
	}
}
