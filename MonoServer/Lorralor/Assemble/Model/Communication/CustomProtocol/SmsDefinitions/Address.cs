/*
 * Holds an SMS address: a phone number with its type of address and numbering plan. The
 * parameterless constructor gives an empty number with both set to Unknown.
 */
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Communication.CustomProtocol.SmsDefinitions;

internal class Address
{
    public string        PhoneNumber;
    public TypeOfAddress TypeOfAddress;
    public NumberingPlan NumberingPlan;

    internal Address() : this(string.Empty, TypeOfAddress.Unknown, NumberingPlan.Unknown) { }


    /// <summary>
    /// Passes the number through ConvertMfc.FormatPhoneNumber and fixes the type to International
    /// and the plan to ISDNOrPhone.
    /// </summary>
    internal Address(string phoneNumber) : this(ConvertMfc.FormatPhoneNumber(phoneNumber), TypeOfAddress.International, NumberingPlan.ISDNOrPhone) { }

    internal Address(string phoneNumber, TypeOfAddress typeOfAddress, NumberingPlan numberingPlan)
    {
        PhoneNumber     = phoneNumber;
        TypeOfAddress = typeOfAddress;
        NumberingPlan = numberingPlan;
    }
}
