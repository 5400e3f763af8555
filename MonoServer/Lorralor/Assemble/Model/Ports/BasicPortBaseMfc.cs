using System;
using System.IO;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports
{
	/// <summary>
	/// Base of the hardware ports: a pin (MAddress) of a module on a communication interface.
	/// A port whose Current is an input writes it to the device (SetPortValue); the others are
	/// read by the interface's polling (GetPortValue).
	/// </summary>
	public abstract class BasicPortBaseMfc : PortBaseMfc, ISerializeMfc
	{
		private byte version = 1;
		private ushort mAddress;
		private ushort modulInterfaceID;
		private ulong modulAddress;

		public AnyModulMfc Modul;
		public bool ReadBeforeWrite;
		public object InpIndex;
		public object OutIndex;
		public PortTypes AssignablePortType;

		protected BasicPortBaseMfc(FunctionBlockMfc fb, ushort iFBAddress, PortTypes portType)
			: base(fb, iFBAddress, portType)
		{
			AssignablePortType = portType;
		}

		protected BasicPortBaseMfc(AnyModulMfc parent, ushort iMAddress, PortTypes portType)
			: base(null, 0, portType)
		{
			Modul = parent;
			mAddress = iMAddress;
			AssignablePortType = portType;
		}

		public override ushort MAddress
		{
			get { return mAddress; }
		}

		public void SetMAddress(ushort address)
		{
			mAddress = address;
		}

		/// <summary>
		/// Calibration offset of the pin; empty (none) by default.
		/// </summary>
		public DoubleN GetKalibri()
		{
			return (DoubleN)null;
		}

		public ResultInfo SetPortValue()
		{
			if (Modul == null || Modul.ComPort == null)
			{
				return new ResultInfo(SystemMessageId.ComPortMissing, new[] { GetModulInfo() });
			}
			return Modul.ComPort.SetPortValue(this);
		}

		public ResultInfo SetPortConfig()
		{
			if (Modul == null || Modul.ComPort == null)
			{
				return new ResultInfo(SystemMessageId.ComPortMissing, new[] { GetModulInfo() });
			}
			return Modul.ComPort.SetPortConfig(this);
		}

		public void SendCurrentPortValueMessage()
		{
			if (Current != null)
			{
				SendCurrentPortValueMessage(Current.Value.ToString());
			}
		}

		public void SendCurrentPortValueMessage(string text)
		{
			MsgMfc.SendMessage(this, SystemMessageId.CurrentPortValue, text);
		}

		public override void ConnectorValueChanged(PortConnector connector)
		{
			base.ConnectorValueChanged(connector);
			if (connector != null && connector == Current && Current.IsInput && FreigabeEuI && FunctionBlock != null && FunctionBlock.Schema != null && FunctionBlock.Schema.IsRunning)
			{
				SetPortValue();
			}
		}

		/// <summary>
		/// Writes the base data, then the interface ID and address of the module and the pin.
		/// </summary>
		public new void Serialize(SerializeMfc serializer, Stream stream)
		{
			stream.WriteByte(version);
			base.Serialize(serializer, stream);
			stream.Write(serializer.SerializeUshort(Modul != null && Modul.ConnectionObject != null ? Modul.ConnectionObject.ID : modulInterfaceID));
			stream.Write(serializer.SerializeUlong(Modul != null ? Modul.Address : modulAddress));
			stream.Write(serializer.SerializeUshort(mAddress));
		}

		public new void DeSerialize(SerializeMfc serializer, Stream stream)
		{
			byte b = (byte)stream.ReadByte();
			if (b != 1)
			{
				throw new NotSupportedException("BasicPortBaseMfc - Version: " + b.ToString());
			}
			base.DeSerialize(serializer, stream);
			modulInterfaceID = serializer.DeSerializeUshort(stream);
			modulAddress = serializer.DeSerializeUlong(stream);
			mAddress = serializer.DeSerializeUshort(stream);
			if (FunctionBlock != null && FunctionBlock.Schema != null)
			{
				Modul = FunctionBlock.Schema.FindModul(modulInterfaceID, modulAddress);
				if (Modul != null)
				{
					Modul.PortListMfc.Add(this);
				}
			}
		}

		public override void Dispose()
		{
			Modul = null;
			base.Dispose();
		}
	}

	/// <summary>
	/// A hardware port whose pin mode (input or output) is set on the module.
	/// </summary>
	public abstract class KombiPortBaseMfc : BasicPortBaseMfc
	{
		protected KombiPortBaseMfc(FunctionBlockMfc fb, ushort iFBAddress, PortTypes portType)
			: base(fb, iFBAddress, portType)
		{
		}

		protected KombiPortBaseMfc(AnyModulMfc parent, ushort iMAddress, PortTypes portType)
			: base(parent, iMAddress, portType)
		{
		}
	}
}
