using System;
using System.IO;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Database
{
	/// <summary>
	/// What a charge point port reports to the server.
	/// </summary>
	public enum ChargePointDataType : byte
	{
		Init = 0,
		DataChange = 1,
		StartTransaction = 2,
		StopTransaction = 3,
		StatusUpdate = 4,
		CardCheck = 5,
		Authorize = 6,
	}

	/// <summary>
	/// Data of a charge point port sent to the server: the station, its connector, the card and
	/// the transaction.
	/// </summary>
	public class ChargePointPortData : ISerializeMfc
	{
		/// <summary>
		/// DeSerialize accepts only this value, so a change to the field list or its order needs a
		/// new version on both sides.
		/// </summary>
		private const byte DataVersion = 1;

		public string Name = string.Empty;
		public ChargePointDataType DataType;
		public int ConnectorId = 1;
		public string ConnectorName = string.Empty;
		public byte ConnectorType;
		public string CardNumber = string.Empty;
		public bool CardCheckActive;
		public byte CheckType;
		public bool CurrentChargeRelease;
		public bool StopWithCard;
		public int Status = -1;
		public Guid TransactionId;
		public DateTime StartTime;
		public DateTime StopTime;
		public long MeterStart;
		public long MeterStop;
		public long MeterValue = -1;
		public int ChargeDuration = -1;
		public double ChargePrice;
		public long ChargeAmount;
		public byte SOC = 255;
		public int CurrentPowerW;
		public int MaxPowerW = -1;
		/// <summary>
		/// Trace is not serialized, so DeSerialize leaves it unchanged.
		/// </summary>
		public bool Trace;

		public void LogDebugInfo()
		{
			LogMfc.Debug("ChargePointPortData " + Name + "-" + ConnectorId + " " + DataType + " Card=" + CardNumber + " CardCheck=" + CardCheckActive + " Release=" + CurrentChargeRelease +
				" Status=" + Status + " Transaction=" + TransactionId + " Meter=" + MeterStart + "/" + MeterStop + "/" + MeterValue + " Duration=" + ChargeDuration + " SOC=" + SOC + " Power=" + CurrentPowerW + "/" + MaxPowerW);
		}

		public void Serialize(SerializeMfc serializer, Stream stream)
		{
			// The stream holds no field names, so DeSerialize must read the fields in exactly this
			// order and with the same sizes.
			stream.WriteByte(DataVersion);
			stream.Write(serializer.SerializeString(Name));
			stream.WriteByte((byte)DataType);
			stream.Write(serializer.SerializeInt(ConnectorId));
			stream.Write(serializer.SerializeString(ConnectorName));
			stream.WriteByte(ConnectorType);
			stream.Write(serializer.SerializeString(CardNumber));
			stream.Write(serializer.SerializeBool(CardCheckActive));
			stream.WriteByte(CheckType);
			stream.Write(serializer.SerializeBool(CurrentChargeRelease));
			stream.Write(serializer.SerializeBool(StopWithCard));
			stream.Write(serializer.SerializeInt(Status));
			// The GUID goes out as its 16-byte array; new Guid(byte[]) throws when fewer or more
			// bytes come back.
			stream.Write(serializer.SerializeByteArray(TransactionId.ToByteArray()));
			stream.Write(serializer.SerializeDateTime(StartTime));
			stream.Write(serializer.SerializeDateTime(StopTime));
			stream.Write(serializer.SerializeLong(MeterStart));
			stream.Write(serializer.SerializeLong(MeterStop));
			stream.Write(serializer.SerializeLong(MeterValue));
			stream.Write(serializer.SerializeInt(ChargeDuration));
			stream.Write(serializer.SerializeDouble(ChargePrice));
			stream.Write(serializer.SerializeLong(ChargeAmount));
			stream.WriteByte(SOC);
			stream.Write(serializer.SerializeInt(CurrentPowerW));
			stream.Write(serializer.SerializeInt(MaxPowerW));
		}

		public void DeSerialize(SerializeMfc serializer, Stream stream)
		{
			// ReadByte returns -1 at the end of the stream, so an empty stream also fails the
			// version check.
			int dataVersion = stream.ReadByte();
			if (dataVersion != DataVersion)
			{
				throw new NotSupportedException("DataVersion != 1:" + dataVersion.ToString());
			}
			Name = serializer.DeSerializeString(stream);
			DataType = (ChargePointDataType)(byte)serializer.DeSerialize(stream, typeof(byte));
			ConnectorId = serializer.DeSerializeInt(stream);
			ConnectorName = serializer.DeSerializeString(stream);
			ConnectorType = (byte)serializer.DeSerialize(stream, typeof(byte));
			CardNumber = serializer.DeSerializeString(stream);
			CardCheckActive = serializer.DeSerializeBool(stream);
			CheckType = (byte)serializer.DeSerialize(stream, typeof(byte));
			CurrentChargeRelease = serializer.DeSerializeBool(stream);
			StopWithCard = serializer.DeSerializeBool(stream);
			Status = serializer.DeSerializeInt(stream);
			TransactionId = new Guid(serializer.DeSerializeByteArray(stream));
			StartTime = serializer.DeSerializeDateTime(stream);
			StopTime = serializer.DeSerializeDateTime(stream);
			MeterStart = serializer.DeSerializeLong(stream);
			MeterStop = serializer.DeSerializeLong(stream);
			MeterValue = serializer.DeSerializeLong(stream);
			ChargeDuration = serializer.DeSerializeInt(stream);
			ChargePrice = serializer.DeSerializeDouble(stream);
			ChargeAmount = serializer.DeSerializeLong(stream);
			SOC = (byte)serializer.DeSerialize(stream, typeof(byte));
			CurrentPowerW = serializer.DeSerializeInt(stream);
			MaxPowerW = serializer.DeSerializeInt(stream);
		}
	}
}
