/*
 * Decodes the byte payloads of incoming protocol messages on the server side and keeps the
 * per-connection state they carry: the negotiated protocol version, the control-system Guid and
 * the reply to send back. Each Get* method wraps the payload in a MemoryStream and fills a fresh
 * object through the shared Deserializer. It logs any exception and still returns the object, so
 * callers get a possibly partial result rather than an exception. Message handlers set the reply
 * through ResponseOk, ResponseFailed, SetResponse or ProcessComVersionRequest, and the caller
 * reads it back through ResponseType and ResponseValue.
 */
using System;
using System.IO;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Points;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Core.Logging;

namespace Lorralor.Assemble.Model.Communication
{
	public class CommConnProps
	{
		/// <summary>
		/// Stays null until IsActive is assigned, so "not set" is distinct from false.
		/// </summary>
		private bool? _active;

		public SerializeMfc Deserializer = new SerializeMfc(true);

		private uint _useVersion;

		public SerializeMfc Serializer = new SerializeMfc(true);

		private Guid _csguid;

		/// <summary>
		/// Starts as Ok with a null value and changes only when one of the response methods or
		/// ProcessComVersionRequest runs.
		/// </summary>
		private MessageType               _responseType = MessageType.Ok;
		private byte[]                     _responseValue;
		private bool                      _sentStatisticConfig;

		public CommConnProps()
		{
			// Only the deserializer is switched to server mode; Serializer keeps the setting from
			// its constructor.
			Deserializer.SERVERMODE = true;
		}

		public bool? IsActive
		{
			get { return _active; }
			set { _active = value; }
		}

		public uint UseVersion => _useVersion;

		public Guid CsGuid { get { return _csguid; } set { _csguid = value; } }

		public MessageType ResponseType => _responseType;

		public byte[] ResponseValue => _responseValue;

		public bool SentStatisticConfig { get { return _sentStatisticConfig; } set { _sentStatisticConfig = value; } }


		/// <summary>
		/// Reads the header in a fixed order (version byte, context byte, count, then the Guid
		/// string) and returns the parsed Guid. A null or empty string gives Guid.Empty with no
		/// error. An unparseable string gives Guid.Empty with a message that carries the header
		/// values. A read failure gives Guid.Empty with the exception text, so the method never
		/// throws.
		/// </summary>
		public Guid GetCsID(byte[] data, out string errorMessage)
		{
			var  id           = Guid.Empty;
			errorMessage = string.Empty;
			try
			{
				using (var ms = new MemoryStream(data))
				{
					// Both header bytes must be read even though they only feed the error text,
					// because they move the stream to the count and the string.
					var version = (byte)ms.ReadByte();     //version of pack
					var context = (byte)ms.ReadByte();     //context of server
					var count   = (int)Deserializer.DeSerializeCount(ms);
					var csGuidString = Deserializer.DeSerializeString(ms);
					if (!string.IsNullOrEmpty(csGuidString) && !Guid.TryParse(csGuidString, out id))
					{
						errorMessage = "LoadSchema: " + "Die ID " + csGuidString + "ist ungültig!" + " (" +version+ "," +context+ "," +count;
					}
				}
			}
			catch (Exception ex)
			{
				errorMessage = "LoadSchema: ID couldn't be loaded: " + ex.Message;
			}
			return id;
		}

		public virtual void ResponseOk()
		{
			_responseType = MessageType.Ok;
			_responseValue = new byte[0];
		}

		public virtual void ResponseFailed()
		{
			_responseType = MessageType.Fail;
			_responseValue = new byte[0];
		}

		/// <summary>
		/// Stores the caller's array itself, so later changes to that array show up in
		/// ResponseValue.
		/// </summary>
		public virtual void SetResponse(MessageType type, byte[] value)
		{
			_responseType = type;
			_responseValue = value;
		}

		/// <summary>
		/// Picks the protocol version from the count at the start of the payload: 0 gives 1, 1
		/// gives 1, and 2 or more gives 2, so the agreed version is never above 2. It also clears
		/// CsGuid and sets the reply to SetComVersion with the version as a single byte. Unlike the
		/// Get* methods, a read error here reaches the caller.
		/// </summary>
		public virtual void ProcessComVersionRequest(byte[] data, string remoteAddress)
		{
			var i = 0U;
			_csguid = Guid.Empty;

			using (var ms = new MemoryStream(data)) 
				i = Deserializer.DeSerializeCount(ms);

			if (i < 1)
			{
				LogMfc.Debug("ProcessVersion: Server des Systems (" + remoteAddress + ") hat keine Versionsinformation gesendet: " + i);
				_useVersion = 1;
			}
			else
			{
				_useVersion = 2;
				if (i < 2)
					_useVersion = i;
			}


			_responseType = MessageType.SetComVersion;
			_responseValue = new byte[] { (byte)_useVersion };
		} 

        public virtual PointsInformation GetPointsInformation(byte[] data)
        {
            var bpPi = new PointsInformation();
            try
            {
                using (var ms = new MemoryStream(data))
                    Deserializer.DeSerialize(ms, bpPi);
 
            }
            catch (Exception ex)
            {
                Log.Error("GetPointsInformation", ex);
            }
            return bpPi;
        }

		public virtual NetworkConfiguration GetNetworkData(byte[] data)
		{
			var config = new NetworkConfiguration();
			try
			{
				using (var ms = new MemoryStream(data))
					config.DeSerialize(Deserializer, ms);
			}
			catch (Exception ex)
			{
				Log.Error("GetNetworkData", ex);
			}
			return config;
		}

		public virtual DataPack GetDataPack(byte[] data)
		{
			var bpDP = new DataPack();
			try
			{
				using (var ms = new MemoryStream(data))
					Deserializer.DeSerialize(ms, bpDP);
				// CsGuid changes only when both decoding and Guid construction succeed; after a
				// failure it keeps its previous value.
				_csguid = new Guid(bpDP.ControlSystemGuid);
			}
			catch (Exception ex)
			{
				Log.Error("GetDataPack", ex);
			}
			return bpDP;
		}

        /// <summary>
        /// Decodes exactly as GetDataPack does, including the CsGuid update, and logs failures
        /// under the name GetDataPack.
        /// </summary>
        public virtual DataPack GetDataPackFast(byte[] data)
        {
            var bpDP = new DataPack();
            try
            {
                using (var ms = new MemoryStream(data))
                    Deserializer.DeSerialize(ms, bpDP);
                _csguid = new Guid(bpDP.ControlSystemGuid);
            }
            catch (Exception ex)
            {
                Log.Error("GetDataPack", ex);
            }
            return bpDP;
        }

        public virtual ConfigPack GetConfigPack(byte[] data)
        {
            var bpCP = new ConfigPack();
            try
            {
                using (var ms = new MemoryStream(data))
                    Deserializer.DeSerialize(ms, bpCP);
                _csguid = new Guid(bpCP.ControlSystemGuid);
            }
            catch (Exception ex)
            {
                Log.Error("GetConfigPack", ex);
            }
            return bpCP;
        }

		public virtual MultiMessagePack GetMultiMessagePack(byte[] data)
		{
			var bp = new MultiMessagePack();
			try
			{
				using (var ms = new MemoryStream(data))
					bp.DeSerialize(Deserializer, ms);
				_csguid = new Guid(bp.ControlSystemGuid);
			}
			catch (Exception ex)
			{
				Log.Error("GetMultiMessagePack", ex);
			}
			return bp;
		}

		public virtual MessagePack GetMessagePack(byte[] data)
		{
			var bp = new MessagePack();
			try
			{
				using (var ms = new MemoryStream(data))
					bp.DeSerialize(Deserializer, ms);
				_csguid = new Guid(bp.ControlSystemGuid);
			}
			catch (Exception ex)
			{
				Log.Error("GetMessagePack", ex);
			}
			return bp;
		}
	}
}
