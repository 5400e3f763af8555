/*
 * Carries one configuration setting addressed to a function block, connector or connection: the
 * property identifier, its value already encoded as bytes, and a mode byte. The addressing fields
 * come from BaseItem, and the shorter constructors fill missing parts with 255 or UInt16.MaxValue.
 * GetConfigValue turns a number into the byte form for a given property. Serialize and DeSerialize
 * write and read the item behind a leading version byte, so version 1 data without the mode can
 * still be read.
 */
using System;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Communication
{
  [Serializable]
  public class ConfigItem : BaseItem, ISerializeMfc
  {
    /// <summary>
    /// Only the version 2 format carries this field.
    /// </summary>
    public byte Modus;
    public ConfigProperties Property;

    public byte[] Value;

    /// <summary>
    /// Neither Serialize nor SerializeLower28 writes this flag or the next one.
    /// </summary>
    public bool Saved2Flash;

    public bool SaveTemporaryForFreigabe;

    /// <summary>
    /// Format version that Serialize writes first; DeSerialize accepts 1 and 2.
    /// </summary>
    byte _versionNumber = 2;

    public ConfigItem(byte modus, ConfigProperties eProperty, byte[] pValue, string pFBGuid, ushort pFBAddress, byte pConnectorID, ushort uConnectionId)
      : base(pFBGuid, pFBAddress, pConnectorID, uConnectionId)
    {
      Property = eProperty; Value = pValue; Modus = modus;
    }

    /// <summary>
    /// Gives the copy its own clone of the Value bytes, so changing one array leaves the other
    /// intact; old.Value must not be null.
    /// </summary>
    public ConfigItem(ConfigItem old)
      : base(old)
    {
      Property = old.Property; Value = (byte[])old.Value.Clone(); Modus = old.Modus;
    }

    /// <summary>
    /// Uses UInt16.MaxValue as the connection ID.
    /// </summary>
    public ConfigItem(byte modus, ConfigProperties eProperty, byte[] pValue, string pFBGuid, ushort pFBAddress, byte pConnectorID)

      : this(modus, eProperty, pValue, pFBGuid, pFBAddress, pConnectorID, UInt16.MaxValue)
    {
    }

    /// <summary>
    /// Also uses 255 for the connector ID.
    /// </summary>
    public ConfigItem(byte modus, ConfigProperties eProperty, byte[] pValue, string pFBGuid, ushort pFBAddress)

      : this(modus, eProperty, pValue, pFBGuid, pFBAddress, 255, UInt16.MaxValue)
    {
    }

    /// <summary>
    /// Also uses UInt16.MaxValue for the function block address.
    /// </summary>
    public ConfigItem(byte modus, ConfigProperties eProperty, byte[] pValue, string pFBGuid)

      : this(modus, eProperty, pValue, pFBGuid, UInt16.MaxValue, 255, UInt16.MaxValue)
    {
    }

    /// <summary>
    /// Leaves every field at its default for DeSerialize to fill.
    /// </summary>
    public ConfigItem()
    {
    }
    ///<summary>Is this item for same connection, port, property and modus</summary>
    public bool IsSameProperty(string fbGuid, ushort fbAddress, byte conID, ushort connectionID, ConfigProperties property, byte modus)
    {
      // All six fields must match; the numeric ones are compared before the FBGuid string.
      if (FBAddress != fbAddress) { return false; }
      if (ConnectorID != conID) { return false; }
      if (ConnectionID != connectionID) { return false; }
      if (FBGuid != fbGuid) { return false; }
      if (Property != property) { return false; }
      if (Modus != modus) { return false; }
      return true;
    }
    ///<summary>Is this item for same port</summary>
    public bool IsFromPort(string fbGuid, ushort fbAddress)
    {
      if (FBAddress != fbAddress) { return false; }
      if (FBGuid != fbGuid) { return false; }
      return true;
    }


    /// <summary>
    /// Encodes a value for a property. Value keeps null through DoubleN; interval properties
    /// truncate to uint, so 2.7 becomes 2; flag properties give true for anything but 0, null
    /// included, because a lifted comparison of null with 0 is unequal; Modus and Config truncate
    /// to a byte and ModulAssignment to a ulong, and these conversions throw
    /// InvalidOperationException on null. Every other property yields an empty array.
    /// </summary>
    public static byte[] GetConfigValue(SerializeMfc serializer, ConfigProperties property, double? value)
    {
      switch (property)
      {
        case ConfigProperties.Value:
          DoubleN doubleValue = new DoubleN(value);
          return doubleValue.Serialize(serializer);

        case ConfigProperties.GetValueInterval:
        case ConfigProperties.GetHistoryInterval1:
        case ConfigProperties.GetHistoryInterval2:
          uint intValue = (uint)(value.Value);
          return serializer.SerializeUint(intValue);

        case ConfigProperties.ActivateWatchdog:

        case ConfigProperties.SendHistory2Offline:
        case ConfigProperties.SendHistory2Online:
        case ConfigProperties.SendMessage2Offline:
        case ConfigProperties.SendMessage2Online:
        case ConfigProperties.SendVisual2Offline:
        case ConfigProperties.SendVisual2Online:
        case ConfigProperties.FreigabeExt:
        case ConfigProperties.TraceComPort:
        case ConfigProperties.TraceQueues:
        case ConfigProperties.TraceNetwork:
        case ConfigProperties.TracePorts:
        case ConfigProperties.IsExternChangeable:
        case ConfigProperties.DirectMove:
        case ConfigProperties.Send2Flash:
        case ConfigProperties.ServiceModus:
          bool boolValue = value != 0;
          return serializer.SerializeBool(boolValue);
        case ConfigProperties.Modus:
        case ConfigProperties.Config:
          byte byteValue = (byte)value.Value;
          return serializer.SerializeByte(byteValue);
        case ConfigProperties.ModulAssignment:
          ulong ulongValue = (ulong)(value.Value);
          return serializer.SerializeUlong(ulongValue);

        case ConfigProperties.ActivateWatchdogInterval:
        case ConfigProperties.SchemaLoadInterval:
        case ConfigProperties.OnlineMessageItemTypes:
        case ConfigProperties.OfflineMessageItemTypes:
        case ConfigProperties.FreigabeErr:
        case ConfigProperties.Name:
        case ConfigProperties.DecimalPlaces:
        case ConfigProperties.GetVisualInterval:
        case ConfigProperties.DataItemsLimitVisualOffline:
        case ConfigProperties.DataItemsLimitHistoryOffline:
        case ConfigProperties.DataItemsLimitHistoryOnline:
        case ConfigProperties.Min:
        case ConfigProperties.Max:
        case ConfigProperties.PortConfig:
        case ConfigProperties.ClientHostname:
        case ConfigProperties.ClientPort:
        case ConfigProperties.ClientRequestInterval:
        case ConfigProperties.ErrorLimit:
        case ConfigProperties.EmptyValue:
        case ConfigProperties.FromMinValue:
        case ConfigProperties.ToMaxValue:
        case ConfigProperties.ToMinValue:
        case ConfigProperties.PollingInterval:
        case ConfigProperties.ReactivateInterval:
        case ConfigProperties.RetriesUntilWarning:
        case ConfigProperties.RetriesUntilError:
        case ConfigProperties.OnlineVisualInterval:
        case ConfigProperties.OnlineHistoryInterval:
        case ConfigProperties.OnlineMessageInterval:
        case ConfigProperties.NtpServer:
        case ConfigProperties.ActivateNtp:
        case ConfigProperties.Time:
        case ConfigProperties.ErrorsSinceLastOK:
        case ConfigProperties.RemoteRequest:
        case ConfigProperties.SchemaRSS:
        case ConfigProperties.SchemaMF:
        case ConfigProperties.Restart:
        case ConfigProperties.Visualization:
        case ConfigProperties.BusSlaveComPort:
        case ConfigProperties.BusSlaveAddress:
        case ConfigProperties.Firmware:
        case ConfigProperties.SchemaConfiguration:
        case ConfigProperties.VirtualConnectionGroup:
        case ConfigProperties.InterfaceInfo:
        case ConfigProperties.KeepConfig:
        case ConfigProperties.TeachInOut:
        case ConfigProperties.BusSlaveBaudRate:
        default:
          return new byte[0];
      }
    }

    public void Serialize(SerializeMfc serializer, System.IO.Stream stream)
    {
      // Field order must match DeSerialize: version, base fields, property as ushort, value bytes,
      // then Modus.
      stream.Write(serializer.SerializeByte(_versionNumber));
      base.Serialize(serializer, stream);
      stream.Write(serializer.SerializeUshort((ushort)Property));
      stream.Write(serializer.SerializeByteArray(Value));
      stream.Write(serializer.SerializeByte(this.Modus));
    }

    /// <summary>
    /// Writes the version 1 layout, without Modus; DeSerialize reads it back and leaves Modus
    /// unchanged.
    /// </summary>
    public void SerializeLower28(SerializeMfc serializer, System.IO.Stream stream)
    {
      stream.Write(serializer.SerializeByte(1));
      base.Serialize(serializer, stream);
      stream.Write(serializer.SerializeUshort((ushort)Property));
      stream.Write(serializer.SerializeByteArray(Value));
    }

    public void DeSerialize(SerializeMfc serializer, System.IO.Stream stream)
    {
      // ReadByte returns -1 at end of stream, which the cast turns into 255 and so into the
      // unsupported-version exception.
      byte readByte = (byte)stream.ReadByte();
      switch (readByte)
      {
        case 1:
        case 2:
          base.DeSerialize(serializer, stream);
          this.Property = (ConfigProperties)(serializer.DeSerializeUshort(stream));
          this.Value = serializer.DeSerializeByteArray(stream);
          // Only version 2 carries Modus; a version 1 record leaves the current value in place.
          if (readByte > 1)
          {
            this.Modus = (byte)stream.ReadByte();
          }
          break;

        default:
          throw new NotSupportedException("Unknows version number of ConfigItem: " + readByte);
      }
    }

  }
}
