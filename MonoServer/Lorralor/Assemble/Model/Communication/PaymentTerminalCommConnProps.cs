/*
 * Holds the request and response state of a payment-terminal connection. It reads the version
 * handshake and the terminal id from byte payloads with a server-mode SerializeMfc. The last
 * response type and payload are kept until ResponseOk, ResponseFailed, SetResponse or
 * ProcessComVersionRequest replaces them.
 */
using System;
using System.IO;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Communication
{
	public class PaymentTerminalCommConnProps
	{
		public PaymentTerminalCommConnProps()
		{
			// Only the deserializer is put into server mode; Serializer keeps its default.
			this.Deserializer.SERVERMODE = true;
		}

		public PaymentTerminalMessageType ResponseType
		{
			get
			{
				return this._responseType;
			}
		}

		public byte[] ResponseValue
		{
			get
			{
				return this._responseValue;
			}
		}

		public bool? IsActive
		{
			get
			{
				return this._isActive;
			}
			set
			{
				this._isActive = value;
			}
		}

		public uint UseVersion
		{
			get
			{
				return this._useVersion;
			}
		}

		public string TerminalId
		{
			get
			{
				return this._terminalId;
			}
			set
			{
				this._terminalId = value;
			}
		}

		public string GetTerminalId(byte[] data, out string errorMessage)
		{
			string text = string.Empty;
			errorMessage = string.Empty;
			try
			{
				MemoryStream memoryStream = new MemoryStream(data);
				try
				{
					// Skips two leading bytes and a serialized count before reading the id string.
					// A null or empty id yields an empty result, and any exception yields an empty
					// result plus an error message.
					memoryStream.ReadByte();
					memoryStream.ReadByte();
					this.Deserializer.DeSerializeCount(memoryStream);
					string terminalId = this.Deserializer.DeSerializeString(memoryStream);
					if (!String.IsNullOrEmpty(terminalId))
					{
						text = terminalId;
					}
				}
				finally
				{
					memoryStream.Dispose();
				}
			}
			catch (Exception ex)
			{
				errorMessage = StringLookup.aj(-2118780835) + ex.Message;
			}
			return text;
		}

		public virtual void ResponseOk()
		{
			this._responseType = PaymentTerminalMessageType.Ok;
			this._responseValue = new byte[0];
		}

		public virtual void ResponseFailed()
		{
			this._responseType = PaymentTerminalMessageType.Fail;
			this._responseValue = new byte[0];
		}

		public virtual void SetResponse(PaymentTerminalMessageType type, byte[] value)
		{
			this._responseType = type;
			this._responseValue = value;
		}

		public virtual void ProcessComVersionRequest(byte[] data, string remoteAddress)
		{
			uint num = 0U;
			this._terminalId = String.Empty;
			MemoryStream memoryStream = new MemoryStream(data);
			try
			{
				num = this.Deserializer.DeSerializeCount(memoryStream);
			}
			finally
			{
				memoryStream.Dispose();
			}
			// A reported version below 1 is logged with the remote address.
			if (num < 1U)
			{
				LogMfc.Debug(StringLookup.aj(-2118780820) + remoteAddress + StringLookup.aj(-2118780815) + num.ToString());
				this._useVersion = 1U;
			}
			else
			{
				this._useVersion = 1U;
				if (num < 1U)
				{
					this._useVersion = num;
				}
			}
			// The reply carries the chosen version as a single byte.
			this._responseType = PaymentTerminalMessageType.ComVersionAnswer;
			this._responseValue = new byte[]
			{
				(byte)this._useVersion
			};
		}

		public SerializeMfc Deserializer = new SerializeMfc(true);

		public SerializeMfc Serializer = new SerializeMfc(true);

		private PaymentTerminalMessageType _responseType;

		private bool? _isActive;

		private uint _useVersion;

		private string _terminalId;

		private byte[] _responseValue;
	}
}
