/*
 * A radio packet of type RadioVLD_D2 that implements IParseDataVLD and leaves all parsing and
 * filling to RadioPacket.
 */
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Address;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets;
using Lorralor.Assemble.Model.Communication.EnOcean.common;
using Lorralor.Assemble.Model.Ports.Extensions;

namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets
{
  // described in EnOcean-Equipment-Profiles.pdf: Profile D2
  public class RadioPacketVLD_D2 : RadioPacket, IParseDataVLD
  {
    public RadioPacketVLD_D2 ( ESP3RawPacket rawPacket ) : base ( rawPacket )
    {
    }

    public RadioPacketVLD_D2 ( EnoceanId senderId, EnoceanId destinationId )
      : base ( senderId, destinationId )
    {
      // Only this sending constructor sets RadioType; the raw-packet constructor leaves it to the
      // base.
      RadioType = EnoceanRadioTypes.RadioVLD_D2;
    }

    protected internal override void ParseData ( )
    {
      base.ParseData ();
    }
  }
}
