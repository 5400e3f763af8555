/*
 * Wraps one PortConnector of a port with an order number, two flags that mark it as exposed as a
 * function-block input or output, and two hide flags that mask the connector's input and output
 * roles. Changing IsFBInput or IsFBOutput tells the owning port's FunctionBlock that a free
 * connector was added or removed. Assigning a flag its current value does nothing. Serialize
 * writes a version byte and four flag bytes. DeSerialize accepts only version 2 and restores the
 * FB flags through the same setters, so reading can also fire those notifications.
 */
using System;
using System.IO;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Connect
{
	public class PortConnectorEntry : ISerializeMfc, IDisposable
	{
		/// <summary>
		/// Set once at construction. PortConnectorList gives a new entry the previous entry's order
		/// plus one, and CreateFBArray gives its slot index.
		/// </summary>
		private byte order;

		private PortConnector connector;

		private PortBaseMfc port;

		private bool isFBInput;

		private bool isFBOutput;

		/// <summary>
		/// Function-block port the connector is exposed on. PortConnectorList.CreateFBArray sets
		/// it, and PortConnectorList.Remove uses it to drop the connector from that port's list as
		/// well.
		/// </summary>
		private PortBaseMfc fbPort;

		private bool hideInput;

		private bool hideOutput;

		private byte version = 2;

		public byte Order
		{
			get
			{
				return this.order;
			}
		}

		public PortConnector Connector
		{
			get
			{
				return this.connector;
			}
		}

		public bool IsFBInput
		{
			get
			{
				return this.isFBInput;
			}
			set
			{
				// Repeating the current value returns here, so the function block hears only about
				// real changes.
				if (this.isFBInput == value)
				{
					return;
				}
				this.isFBInput = value;
				if (this.isFBInput)
				{
					this.port.FunctionBlock.OnFreeConnectorAdded(this.connector);
				}
				else
				{
					this.port.FunctionBlock.OnFreeConnectorRemoved(new PortConnector[]
					{
						this.connector
					});
				}
			}
		}

		public bool IsFBOutput
		{
			get
			{
				return this.isFBOutput;
			}
			set
			{
				if (this.isFBOutput == value)
				{
					return;
				}
				this.isFBOutput = value;
				if (this.isFBOutput)
				{
					this.port.FunctionBlock.OnFreeConnectorAdded(this.connector);
				}
				else
				{
					this.port.FunctionBlock.OnFreeConnectorRemoved(new PortConnector[]
					{
						this.connector
					});
				}
			}
		}

		public PortBaseMfc FbPort
		{
			get
			{
				return this.fbPort;
			}
			set
			{
				this.fbPort = value;
			}
		}

		public bool UseParameter
		{
			get
			{
				// A parameter connector counts only while neither direction is hidden.
				return this.connector.IsParameter && !this.hideInput && !this.hideOutput;
			}
		}

		public bool UseInput
		{
			get
			{
				return this.connector.IsInput && !this.hideInput;
			}
		}

		public bool UseOutput
		{
			get
			{
				return this.connector.IsOutput && !this.hideOutput;
			}
		}

		public PortConnectorEntry(PortBaseMfc port, byte order, PortConnector connector, bool hideInput, bool hideOutput)
		{
			this.port = port;
			this.order = order;
			this.connector = connector;
			// Both fields are still false here, so these setter calls stop at the equality check
			// and send no notification.
			this.IsFBInput = false;
			this.IsFBOutput = false;
			this.hideInput = hideInput;
			this.hideOutput = hideOutput;
		}

		public void Serialize(SerializeMfc serializer, Stream stream)
		{
			stream.WriteByte(this.version);
			stream.WriteByte(serializer.SerializeBoolToByte(this.IsFBInput));
			stream.WriteByte(serializer.SerializeBoolToByte(this.IsFBOutput));
			stream.WriteByte(serializer.SerializeBoolToByte(this.hideInput));
			stream.WriteByte(serializer.SerializeBoolToByte(this.hideOutput));
		}

		public void DeSerialize(SerializeMfc serializer, Stream stream)
		{
			// ReadByte returns -1 at end of stream; cast to a byte that is 255, which fails the
			// version check.
			byte b = (byte)stream.ReadByte();
			if (b != 2)
			{
				throw new NotSupportedException("PortConnectorEntry - Version: " + b.ToString());
			}
			// Assigned through the setters, so a stored true flag notifies the port's function
			// block, which means port must already be set.
			this.IsFBInput = serializer.DeSerializeBool(stream);
			this.IsFBOutput = serializer.DeSerializeBool(stream);
			this.hideInput = serializer.DeSerializeBool(stream);
			this.hideOutput = serializer.DeSerializeBool(stream);
		}

		public void Dispose()
		{
			// The setters run while port is still set, so a true flag still reaches
			// OnFreeConnectorRemoved. Nulling port first would make these calls throw.
			this.IsFBInput = false;
			this.IsFBOutput = false;
			this.port = null;
			this.FbPort = null;
			if (this.connector != null)
			{
				this.connector = null;
			}
		}

		public void RefreshConnectorBrush()
		{
		}
	}
}
