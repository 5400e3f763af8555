/*
 * A radio packet whose data is the single byte Db0. Parsing runs the base parse and then takes Db0
 * from index 1 of the payload data. Filling writes Db0 alone as the data array.
 */
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Address;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets;
using Lorralor.Assemble.Model.Ports.Extensions;

namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets
{
  // described in EnOcean-Equipment-Profiles.pdf: Profile F6-10-00
  public class RadioPacketRPS_F6 : RadioPacketRPS
  {
    public RadioPacketRPS_F6 ( ESP3RawPacket rawPacket ) : base ( rawPacket )
    {
    }

    public RadioPacketRPS_F6 ( EnoceanId senderId, EnoceanId destinationId )
      : base ( senderId, EnoceanRadioTypes.RadioRPS_F6, destinationId )
    {
    }

    protected internal override void ParseData ( )
    {
      base.ParseData ();
      this.Db0 = this.Payload.Data[1];
    }

    protected internal override void FillData ( )
    {
      // There is no base FillData call, so nothing besides Db0 ends up in the data.
      this.Payload.Data = new byte[ 1 ] { this.Db0 };
    }
  }
}
