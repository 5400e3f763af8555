/*
 * A radio packet assembled from a caller-supplied radio type, user data, sender and Status4Bit.
 * The second constructor also passes subTelNum, destination, dBm and securityLevel to the base.
 * Filling and parsing add nothing of their own, so the data layout is whatever RadioPacket
 * produces from these fields.
 */
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Address;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets;
using Lorralor.Assemble.Model.Ports.Extensions;


namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets
{
  public class RadioPacketADT_A6 : RadioPacket
  {
    public RadioPacketADT_A6 ( EnoceanRadioTypes radioType, byte[] userData, EnoceanId senderId, byte status4Bit,
      EnoceanId destinationId ) : base ( senderId, destinationId )
    {
      this.RadioType = radioType;
      this.UserData = userData;
      // SenderId is assigned again after already being handed to the base constructor.
      this.SenderId = senderId;
      this.Status4Bit = status4Bit;
    }

    public RadioPacketADT_A6 ( EnoceanRadioTypes radioType, byte[] userData, EnoceanId senderId, byte status4Bit,
      byte subTelNum,
      EnoceanId destinationId, byte dBm, byte securityLevel )
      : base ( senderId, subTelNum, destinationId, dBm, securityLevel )
    {
      this.RadioType = radioType;
      this.UserData = userData;
      this.SenderId = senderId;
      this.Status4Bit = status4Bit;
    }

    /// <summary>
    /// Both overrides only call the base, so any change to the layout belongs in RadioPacket.
    /// </summary>
    protected internal override void FillData ( )
    {
      base.FillData ();
    }

    protected internal override void ParseData ( )
    {
      base.ParseData ();
    }
  }
}
