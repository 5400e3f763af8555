/*
 * Builds a hex-text SMS submit PDU from an address and message text. SmsMessage is an empty
 * abstract base. SmsSubmitMessage appends fixed octets around the address and message fields and
 * stores the result in Pdu.
 */
using System.Linq;
using System.Text;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Communication.CustomProtocol.SmsDefinitions;

internal abstract class SmsMessage
{
    protected SmsMessage() { }
}

internal class SmsSubmitMessage : SmsMessage
{
    internal string Pdu;

    internal SmsSubmitMessage(Address address, string message) 
    {
        StringBuilder sb = new StringBuilder();
        sb.Append("00");
        sb.Append("11");
        sb.Append("00");
        // The address length is the character count of PhoneNumber, written as two uppercase hex
        // digits.
        sb.Append(address.PhoneNumber.Length.ToString("X02"));
        // The type octet is 0x80 plus the integer values of both enums, added together.
        sb.Append((0x80 + (int)address.TypeOfAddress + (int)address.NumberingPlan).ToString("X02"));
        sb.Append(ConvertMfc.ToDecimalSemi(address.PhoneNumber));
		sb.Append("00");
        sb.Append("00");
		sb.Append("A7");
		// The length is counted in characters of the text before encoding, not in encoded octets.
		sb.Append(message.Length.ToString("X02"));
        var encodemessage = ConvertMfc.ConvertMessageToGsm7Bit(message);
        sb.Append(encodemessage);
        Pdu = sb.ToString();
    }
}
