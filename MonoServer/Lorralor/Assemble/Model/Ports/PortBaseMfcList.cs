using System;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports.Extensions;

namespace Lorralor.Assemble.Model.Ports
{
	/// <summary>
	/// Growable list of ports; Values may be longer than Count. The Execute/Check methods are the
	/// polling steps of a communication interface.
	/// </summary>
	public class PortBaseMfcList : IDisposable
	{
		private PortBaseMfc[] values = new PortBaseMfc[0];
		private int count;
		private int nextOutput;

		public int Count
		{
			get { return count; }
		}

		public PortBaseMfc[] Values
		{
			get
			{
				if (values.Length != count)
				{
					Array.Resize(ref values, count);
				}
				return values;
			}
		}

		public void Add(PortBaseMfc port)
		{
			if (count == values.Length)
			{
				Array.Resize(ref values, count * 2 + 4);
			}
			values[count++] = port;
		}

		public bool Remove(PortBaseMfc port)
		{
			int index = Array.IndexOf(values, port, 0, count);
			if (index < 0)
			{
				return false;
			}
			Array.Copy(values, index + 1, values, index, count - index - 1);
			values[--count] = null;
			return true;
		}

		private void ReadPort(PortBaseMfc port)
		{
			BasicPortBaseMfc basic = port as BasicPortBaseMfc;
			if (basic != null && basic.FreigabeEuI && basic.Modul != null && basic.Modul.ComPort != null)
			{
				ModbusPortMfc modbus = basic as ModbusPortMfc;
				if (modbus == null)
				{
					basic.Modul.ComPort.GetPortValue(basic);
					return;
				}
				// A Modbus port is read item by item; its Current is its own.
				foreach (PortConnector connector in modbus.ReadConnectors)
				{
					basic.Modul.ComPort.GetPortValue(basic, connector);
				}
			}
		}

		private void WritePort(PortBaseMfc port)
		{
			BasicPortBaseMfc basic = port as BasicPortBaseMfc;
			if (basic != null && basic.FreigabeEuI && basic.Modul != null && basic.Modul.ComPort != null)
			{
				basic.Modul.ComPort.SetPortValue(basic);
			}
		}

		public void ExecuteInputComplex()
		{
			ExecuteInputSimple();
		}

		public void ExecuteInputSimple()
		{
			for (int i = 0; i < count; i++)
			{
				ReadPort(values[i]);
			}
		}

		public void ExecuteInputFast()
		{
			ExecuteInputSimple();
		}

		public void CheckAllOutputPorts()
		{
			for (int i = 0; i < count; i++)
			{
				WritePort(values[i]);
			}
		}

		/// <summary>
		/// Writes the next output port again; true when the round through all ports is complete.
		/// </summary>
		public bool CheckNextOutputPort()
		{
			if (count == 0)
			{
				return true;
			}
			if (nextOutput >= count)
			{
				nextOutput = 0;
			}
			WritePort(values[nextOutput++]);
			return nextOutput >= count;
		}

		public void Dispose()
		{
			values = new PortBaseMfc[0];
			count = 0;
		}
	}
}
