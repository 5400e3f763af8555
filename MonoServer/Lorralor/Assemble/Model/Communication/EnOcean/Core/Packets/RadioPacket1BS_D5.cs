/*
 * A radio packet whose data is the single byte Db0, with bit 3 of Db0 exposed as IsData. Parsing
 * runs the base parse and then reads Db0 from index 1 of the payload data. Filling writes Db0 back
 * as the whole data array.
 */
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Address;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets;
using Lorralor.Assemble.Model.Ports.Extensions;

namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets
{
  // described in EnOcean-Equipment-Profiles.pdf: Profile D5-00-01
  public class RadioPacket1BS_D5 : RadioPacket1BS
  {
    public RadioPacket1BS_D5 ( ESP3RawPacket rawPacket ) : base ( rawPacket )
    {
    }

    public RadioPacket1BS_D5 ( EnoceanId senderId, EnoceanId destinationId )
      : base ( senderId, EnoceanRadioTypes.RadioBS1_D5, destinationId )
    {
    }

    protected internal override void ParseData ( )
    {
      base.ParseData ();
      this.Db0 = this.Payload.Data[1];
      this.IsData = Bits.IsBitSet ( this.Db0, 3);
    }

    protected internal override void FillData ( )
    {
      // IsData is copied into bit 3 before writing, so it overrides whatever bit 3 of Db0 held.
      this.Db0 = Bits.SetBit ( this.Db0, 3, this.IsData );
      this.Payload.Data = new byte[ 1 ] { this.Db0 };
    }
  }
}
