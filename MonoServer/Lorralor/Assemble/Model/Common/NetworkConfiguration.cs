#region Using Directives

using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Lorralor.Assemble.Model.Serializer;

#endregion

namespace Lorralor.Assemble.Model.Common
{
    /// <summary>
    ///   This class provides information for the user interface.
    /// </summary>
    public class NetworkConfiguration : ISerializeMfc
    {
        #region Variables Declaration

        /// <summary>
        ///   This variable defines the IP Address for network port on device.
        /// </summary>
        public string IPAddress = string.Empty;

        /// <summary>
        ///   This variable defines the Standard Gateway for network port on device.
        /// </summary>
        public string StandardGateway = string.Empty;

        /// <summary>
        ///   This variable defines the Subnet Mask for network port on device.
        /// </summary>
        public string SubnetMask = string.Empty;

        /// <summary>
        ///   This variable defines the DNS addresses, in a string format.
        /// </summary>
        public string[] DnsAddresses = new string[2];

        /// <summary>
        ///   This variable defines if DHCP is enabled.
        /// </summary>
        public bool IsDhcpEnabled;

        /// <summary>
        ///   This variable defines if DNS is enabled.
        /// </summary>
        public bool IsDnsEnabled;

        private byte ipCPart;

        private byte ipDPart;

        public string SSIDWlan = string.Empty; //SSID from wlan configuration
        public string PasswordWlan = string.Empty; //Password from wlan configuration
        public int SecurityType = 1; //Security type for wlan
        public bool IsDhcpEnabledWlan; //Check if Dhcp is enabled on wlan
        public string IPAddressWlan = string.Empty; //Contains IPAddress  from wlan
        public string StandardGatewayWlan = string.Empty; //Contains Standard Gateway from wlan
        public string SubnetMaskWlan = string.Empty; //Contains SubnetMask from wlan
        public bool IsWlanActive; //Check if Wireless connection is on from device

        private byte _configVersion = 3;

        #endregion

        #region Public Properties

        /// <summary>
        ///   C-Part of the IP Address e.g. 203.0.113.80
        /// </summary>
        public byte IpCPart
        {
            get { return ipCPart; }
            set { ipCPart = value; }
        }

        /// <summary>
        ///   D-Part of the IP Address e.g. 203.0.113.80
        /// </summary>
        public byte IpDPart
        {
            get { return ipDPart; }
            set { ipDPart = value; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        ///   Calculate the next value for the C part of the IP-Address
        /// </summary>
        public byte GetNextCPart(bool positive)
        {
            // Stepping up only carries into C when D is already at its top value 254, so C
            // advances together with a D that wraps; C never passes 254. Example: C=5, D=254 gives
            // 6; C=5, D=100 gives 5.
            if (positive) return (byte) ((IpDPart >= 254 && IpCPart < 254) ? IpCPart + 1 : IpCPart);
            // Stepping down mirrors the carry: C drops only when D is at its floor of 2, and never
            // goes below 0. Example: C=5, D=2 gives 4.
            return (byte) ((IpDPart <= 2 && IpCPart > 0) ? IpCPart - 1 : IpCPart);
        }

        /// <summary>
        ///   Calculate the next value for the D part of the IP-Address
        /// </summary>
        public byte GetNextDPart(bool positive)
        {
            // D is kept within 2..254 when stepping, so 0, 1 and 255 are never produced here. The
            // result is the clamped neighbour, not a wrap: 254 stays 254.
            if (positive) return (byte) ((IpDPart >= 254) ? 254 : IpDPart + 1);
            // Below 2 the value is pinned at 2, so a D of 0 or 1 set through the property steps to
            // 2, not downward.
            return (byte) ((IpDPart <= 2) ? 2 : IpDPart - 1);
        }


        /// <summary>
        ///   Check if the configuration is valid, e.g. can be used to configure a communication module.
        ///   If the configuration is invalid the method returns false.
        /// </summary>
        /// <returns></returns>
        public bool CheckConfiguration()
        {
            IPAddress outIP; // Wanna use the IP-Adress class as static ParseMethod

            // With DHCP the wired address comes from the network, so nothing wired is checked; an
            // empty or malformed address is only rejected when DHCP is off.
            if (IsDhcpEnabled == false) // No DHCP - so there we can check the settings
            {
                // Check the variables
                if (String.IsNullOrEmpty(IPAddress)) return false;
                if (System.Net.IPAddress.TryParse(IPAddress, out outIP) == false) return false;

                // Mask and gateway may be left empty; only a non-empty value must parse as an IP
                // address.
                if (!String.IsNullOrEmpty(SubnetMask))
                {
                    if (System.Net.IPAddress.TryParse(SubnetMask, out outIP) == false) return false;
                }

                if (!String.IsNullOrEmpty(StandardGateway))
                {
                    if (System.Net.IPAddress.TryParse(StandardGateway, out outIP) == false) return false;
                }
            }
            // Wireless fields are checked only when wireless is active and not on DHCP, so
            // inactive wireless settings may hold anything.
            if ((IsWlanActive == true) && (IsDhcpEnabledWlan == false)) // No DHCP - so there we can check the settings
            {
                // Check the variables
                if (String.IsNullOrEmpty(IPAddressWlan)) return false;
                if (System.Net.IPAddress.TryParse(IPAddressWlan, out outIP) == false) return false;

                if (!String.IsNullOrEmpty(SubnetMaskWlan))
                {
                    if (System.Net.IPAddress.TryParse(SubnetMaskWlan, out outIP) == false) return false;
                }

                if (!String.IsNullOrEmpty(StandardGatewayWlan))
                {
                    if (System.Net.IPAddress.TryParse(StandardGatewayWlan, out outIP) == false) return false;
                }
            }

            return true;
        }

        /// <summary>
        ///   Resolves an entered peer name and returns the IP address
        /// </summary>
        /// <param name="_peerName">string: DNS like 192.168.88.80 or www.host.example</param>
        /// <param name="_peerIP">string: out IP adress as string</param>
        /// <returns>bool: True, if DNS can be resolved. False, if the DNS could not be resolved and False is a given IP</returns>
        public static bool Resolve(string _peerName, out IPAddress _peerIP)
        {
            // None is the failure marker; the final check compares against it, so every failure
            // path must leave this value.
            _peerIP = System.Net.IPAddress.None;
            if (_peerName.Length > 0) // Anything?
            {
                // A literal address is returned as is, without a DNS lookup, and may be IPv6.
                if (System.Net.IPAddress.TryParse(_peerName, out _peerIP)) return true; // Is a given IP address, not a DNS name
                // TryParse writes to the out value even on failure, so the marker is restored
                // before resolving.
                _peerIP = System.Net.IPAddress.None; // It must be a DNS name
                IPHostEntry ipHostInfo = null;
                // Any lookup exception, such as an unknown host or no network, is turned into a
                // false result rather than thrown.
                try
                {
                    ipHostInfo = Dns.GetHostEntry(_peerName); // DNS Resolve
                }
                catch
                {
                    ipHostInfo = null; // No Network Host Entry
                }
                if (ipHostInfo == null) return false;
                foreach (IPAddress ipadr in ipHostInfo.AddressList)
                {
                    // Only an IPv4 entry is accepted; a host with IPv6 addresses alone resolves to
                    // false.
                    if (ipadr.AddressFamily == AddressFamily.InterNetwork) // take the first IPV4
                    {
                        _peerIP = ipadr;
                        break;
                    }
                }
                if (_peerIP != System.Net.IPAddress.None) return true;
            }
            return false;
        }

        #endregion

        #region ISerializeMfc Members

        public NetworkConfiguration()
        {
        }

        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            // The version byte always comes first and is the current layout 3; DeSerialize picks
            // its field list from it, so any field change here needs a new version and a matching
            // case there.
            stream.WriteByte(_configVersion);
            stream.WriteByte(serializer.SerializeBoolToByte(IsDhcpEnabled));
            stream.WriteByte(serializer.SerializeBoolToByte(IsDnsEnabled));
            stream.Write(serializer.SerializeString(IPAddress));
            stream.Write(serializer.SerializeString(StandardGateway));
            stream.Write(serializer.SerializeString(SubnetMask));
            // The DNS list is written with its own count, so its length is not fixed at two on the
            // wire.
            serializer.SerializeCount(stream, (uint) DnsAddresses.Length);
            for (int i = 0; i < DnsAddresses.Length; i++)
                stream.Write(serializer.SerializeString(DnsAddresses[i]));
            stream.WriteByte(serializer.SerializeBoolToByte(IsDhcpEnabledWlan));
            stream.Write(serializer.SerializeString(IPAddressWlan));
            stream.Write(serializer.SerializeString(StandardGatewayWlan));
            stream.Write(serializer.SerializeString(SubnetMaskWlan));
            stream.Write(serializer.SerializeString(SSIDWlan));
            stream.Write(serializer.SerializeString(PasswordWlan));
            stream.Write(serializer.SerializeInt(SecurityType));
            stream.WriteByte(serializer.SerializeBoolToByte(IsWlanActive));
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // ReadByte returns -1 at end of stream, which casts to 255 and lands in the default
            // case.
            byte configVersion = (byte) stream.ReadByte();
            switch (configVersion)
            {
                case 3:
                {
                    IsDhcpEnabled = serializer.DeSerializeBool(stream);
                    IsDnsEnabled = serializer.DeSerializeBool(stream);
                    IPAddress = serializer.DeSerializeString(stream);
                    StandardGateway = serializer.DeSerializeString(stream);
                    SubnetMask = serializer.DeSerializeString(stream);
                    uint count = serializer.DeSerializeCount(stream);
                    DnsAddresses = new string[count];
                    for (int i = 0; i < DnsAddresses.Length; i++)
                        DnsAddresses[i] = serializer.DeSerializeString(stream);
                    IsDhcpEnabledWlan = serializer.DeSerializeBool(stream);
                    IPAddressWlan = serializer.DeSerializeString(stream);
                    StandardGatewayWlan = serializer.DeSerializeString(stream);
                    SubnetMaskWlan = serializer.DeSerializeString(stream);
                    SSIDWlan = serializer.DeSerializeString(stream);
                    PasswordWlan = serializer.DeSerializeString(stream);
                    SecurityType = serializer.DeSerializeInt(stream);
                    IsWlanActive = serializer.DeSerializeBool(stream);
                }
                    break;
                // Version 2 has every field of version 3 except the trailing wireless active flag,
                // which keeps its current value.
                case 2:
                {
                    IsDhcpEnabled = serializer.DeSerializeBool(stream);
                    IsDnsEnabled = serializer.DeSerializeBool(stream);
                    IPAddress = serializer.DeSerializeString(stream);
                    StandardGateway = serializer.DeSerializeString(stream);
                    SubnetMask = serializer.DeSerializeString(stream);
                    uint count = serializer.DeSerializeCount(stream);
                    DnsAddresses = new string[count];
                    for (int i = 0; i < DnsAddresses.Length; i++)
                        DnsAddresses[i] = serializer.DeSerializeString(stream);
                    IsDhcpEnabledWlan = serializer.DeSerializeBool(stream);
                    IPAddressWlan = serializer.DeSerializeString(stream);
                    StandardGatewayWlan = serializer.DeSerializeString(stream);
                    SubnetMaskWlan = serializer.DeSerializeString(stream);
                    SSIDWlan = serializer.DeSerializeString(stream);
                    PasswordWlan = serializer.DeSerializeString(stream);
                    SecurityType = serializer.DeSerializeInt(stream);
                }
                    break;
                // Version 1 holds only the wired settings and DNS list; all wireless fields keep
                // the values already in this object.
                case 1:
                {
                    IsDhcpEnabled = serializer.DeSerializeBool(stream);
                    IsDnsEnabled = serializer.DeSerializeBool(stream);
                    IPAddress = serializer.DeSerializeString(stream);
                    StandardGateway = serializer.DeSerializeString(stream);
                    SubnetMask = serializer.DeSerializeString(stream);
                    uint count = serializer.DeSerializeCount(stream);
                    DnsAddresses = new string[count];
                    for (int i = 0; i < DnsAddresses.Length; i++)
                        DnsAddresses[i] = serializer.DeSerializeString(stream);
                }
                    break;
                default:
                    // Unknown versions are refused rather than guessed, since field boundaries
                    // cannot be known without the layout.
                    throw new NotSupportedException("Configuration data version on device not supported, version: " +
                                                    configVersion.ToString());
            }
        }

        #endregion
    }
}
