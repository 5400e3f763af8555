/*
 * Reads and rewrites an ifupdown-style interfaces file holding an eth0 and a wlan0 stanza, and
 * applies changes by cycling the interfaces with ifconfig. ReadConfig parses the file line by line
 * into a NetworkConfiguration. It takes addresses from the live interface when a stanza uses DHCP
 * or the file is missing, then derives the last two IPv4 octets. WriteConfig rejects values with
 * line breaks and reads the old configuration to decide whether eth0 must restart. It then
 * rewrites the file in place, replacing both stanzas by position and copying other rows. "#" marks
 * disabled lines, and "#!" lines carry the WLAN password next to the hashed wpa-psk from
 * wpa_passphrase.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Diagnostics;

using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Common;

namespace Lorralor.Assemble.Model.Communication
{
    /// <summary>
    /// Holds no state between calls besides the two public fields; every read goes back to the file
    /// and to the live interfaces.
    /// </summary>
    class LinuxNetworkManager : INetworkManager
    {
        /// <summary>
        /// Both markers start with "#", so a DisableSign check also matches "#!" password lines;
        /// the WLAN loop tests CommentSign separately for that reason.
        /// </summary>
        const string DisableSign = "#";
        const string CommentSign = "#!";
        /// <summary>
        /// A WLAN header may start with "#" when WLAN is switched off, which is why it is matched
        /// with Contains in several places while the eth0 header is matched with StartsWith.
        /// </summary>
        const string EthernetConfigBegin = "iface eth0 inet ";
        const string WlanConfigBegin = "iface wlan0 inet ";
        /// <summary>
        /// The parser cuts fixed character counts after these keys: 8 for address, netmask and
        /// gateway (seven letters plus a space), 15 for wireless-essid and 13 for wireless-key.
        /// </summary>
        const string AddressBegin = "address";
        const string SubnetBegin = "netmask";
        const string GatewayBegin = "gateway";
        const string WpaSSidBegin = "wpa-ssid";
        const string WpaPskBegin = "wpa-psk";
        const string WepSSidBegin = "wireless-essid";
        const string WepKeyBegin = "wireless-key";

        /// <summary>The interfaces file of the controller (in the flash folder).</summary>
        public string ConfigFile = "/boot/Assemble/Network/config";

        /// <summary>False where the host is not the controller: interfaces are left as they are.</summary>
        public bool ManageInterfaces = true;

        /// <summary>
        /// Returns the first interface of the given type that is up and whose Description equals
        /// the given text, or null when none matches. An interface that is down is never returned,
        /// so it yields no live address.
        /// </summary>
        public NetworkInterface GetLocalIPv4(NetworkInterfaceType _type, string description) 
        { 
            foreach (NetworkInterface item in NetworkInterface.GetAllNetworkInterfaces()) 
            { 
                if (item.NetworkInterfaceType == _type && item.OperationalStatus == OperationalStatus.Up) 
                { 
                    if (item.Description == description)
                    {
                        return item;
                    }
                } 
            } 
            return null; 
        }

        /// <summary>
        /// Always returns an object. Any exception is logged, and the fields filled so far are
        /// kept. When the file does not exist, only the live eth0 address and gateway are filled,
        /// and every other field stays as NetworkConfiguration initialises it.
        /// </summary>
        public NetworkConfiguration ReadConfig()
        {
            NetworkConfiguration conf = new NetworkConfiguration();
            try
            {
                string network = ConfigFile;
                if (File.Exists(network))
                {
                    using (StreamReader sr = File.OpenText(network))
                    {
                        string row;
                        while (!sr.EndOfStream) 
                        {
                            row = sr.ReadLine();
                            // A disabled line is skipped unless it holds the WLAN header, so a
                            // commented-out "#iface wlan0 inet" stanza is still parsed and marks
                            // WLAN as inactive.
                            if (!row.StartsWith(DisableSign) || row.Contains(WlanConfigBegin))
                            {
                                if (row.StartsWith(EthernetConfigBegin))
                                {
                                    // Any eth0 header mentioning "dhcp" counts as DHCP. For
                                    // static, the following lines up to the next disabled line or
                                    // WLAN header are read as address, netmask and gateway.
                                    conf.IsDhcpEnabled = row.Contains("dhcp");
                                    if (!conf.IsDhcpEnabled)
                                    {
                                        // Rows are trimmed so indented keys match. The loop leaves
                                        // row at the line that stopped it, and the WLAN check
                                        // below examines that row instead of reading a new one.
                                        row = sr.ReadLine()?.Trim();
                                        while (row != null && !row.StartsWith(DisableSign) && !row.StartsWith(WlanConfigBegin))
                                        {
                                            if (row.StartsWith(AddressBegin))
                                            {
                                                row = row.Remove(0, 8);
                                                conf.IPAddress = row.Trim();
                                            }
                                            else if (row.StartsWith(SubnetBegin))
                                            {
                                                row = row.Remove(0, 8);
                                                conf.SubnetMask = row.Trim();
                                            }
                                            else if (row.StartsWith(GatewayBegin))
                                            {
                                                row = row.Remove(0, 8);
                                                conf.StandardGateway = row.Trim();
                                            }
                                            row = sr.ReadLine()?.Trim();
                                        }
                                    }
                                    else 
                                    { 
                                        try
                                        {
                                            // With DHCP the file holds no current address, so the
                                            // IPv4 address and gateway come from the live
                                            // interface named GlobalsMfc.NetworkInterfaceName.
                                            // With several IPv4 entries, the last one in the list
                                            // wins.
                                            NetworkInterface netInterface = GetLocalIPv4(NetworkInterfaceType.Ethernet, GlobalsMfc.NetworkInterfaceName);
                                            if (netInterface != null && netInterface.Description == GlobalsMfc.NetworkInterfaceName)
                                            {
                                                IPInterfaceProperties adapterProperties = netInterface.GetIPProperties();

                                                foreach (UnicastIPAddressInformation uni in adapterProperties.UnicastAddresses)
                                                { 
                                                    if (uni.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) 
                                                    { 
                                                        conf.IPAddress = uni.Address.ToString(); 
                                                    } 
                                                }
                                                foreach (GatewayIPAddressInformation gwi in adapterProperties.GatewayAddresses)
                                                {
                                                    if (gwi.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                                                    { 
                                                        conf.StandardGateway = gwi.Address.ToString(); 
                                                    } 
                                                } 
                                            } 
                                        }
                                        catch (Exception e) 
                                        { 
                                            LogMfc.DebugExc("Error read networkconfig", e); 
                                        }
                                    }
                                }
                                // Reached with the current line or with the line that ended the
                                // eth0 block. A header without "#" sets IsWlanActive, while one
                                // with a leading "#" is parsed but marked inactive.
                                if (row != null && row.Contains(WlanConfigBegin))
                                {
                                    if (row.StartsWith(WlanConfigBegin))
                                    {
                                        conf.IsWlanActive = true;
                                    }
                                    else
                                    {
                                        conf.IsWlanActive = false;
                                    }
                                    conf.IsDhcpEnabledWlan = row.Contains("dhcp");
                                    row = sr.ReadLine()?.Trim();
                                    // The WLAN block runs until the next disabled line. "#!" lines
                                    // and any line with wpa-ssid or wpa-psk continue it even when
                                    // disabled, because WriteConfig writes those commented out
                                    // when WLAN is off or the password is empty.
                                    while (row != null && (!row.StartsWith(DisableSign) || row.StartsWith(CommentSign) || row.Contains(WpaSSidBegin) || row.Contains(WpaPskBegin)))
                                    {
                                        if (row.Contains(WpaSSidBegin))
                                        {
                                            // wpa-ssid may follow a "#" and spaces, so the cut
                                            // starts at the position of "wpa" plus 9. For "#
                                            // wpa-ssid Plant", x is 6, 15 characters are removed,
                                            // and "Plant" is left. SecurityType is 1 for this WPA
                                            // form and 2 for the wireless-essid form.
                                            int x = row.IndexOf("wpa");
                                            row = row.Remove(0, 9 + x);
                                            conf.SecurityType = 1;
                                            conf.SSIDWlan = row.Trim();
                                        }
                                        else if (row.Contains(WepSSidBegin))
                                        {
                                            row = row.Remove(0, 15);
                                            conf.SecurityType = 2;
                                            conf.SSIDWlan = row.Trim();
                                        }
                                        else if (row.StartsWith(CommentSign))
                                        {
                                            // The password comes from this "#!" line, where
                                            // WriteConfig stores it as typed; removing two
                                            // characters strips the marker. The hashed wpa-psk
                                            // line is not read and only keeps the loop going.
                                            row = row.Remove(0, 2);
                                            conf.PasswordWlan = row.Trim();
                                        }
                                        else if (row.StartsWith(WepKeyBegin))
                                        {
                                            row = row.Remove(0, 13);
                                            conf.PasswordWlan = row.Trim();
                                        }
                                        else if (row.StartsWith(AddressBegin))
                                        {
                                            row = row.Remove(0, 8);
                                            conf.IPAddressWlan = row.Trim();
                                        }
                                        else if (row.StartsWith(SubnetBegin))
                                        {
                                            row = row.Remove(0, 8);
                                            conf.SubnetMaskWlan = row.Trim();
                                        }
                                        else if (row.StartsWith(GatewayBegin))
                                        {
                                            row = row.Remove(0, 8);
                                            conf.StandardGatewayWlan = row.Trim();
                                        }
                                        row = sr.ReadLine()?.Trim();
                                    }
                                    // For an inactive WLAN set to DHCP with no address in the
                                    // file, the values are read from wlan0. They are filled only
                                    // when wlan0 is up, because GetLocalIPv4 returns no interface
                                    // that is down.
                                    if (!conf.IsWlanActive && conf.IsDhcpEnabledWlan && string.IsNullOrEmpty(conf.IPAddressWlan))
                                    {
                                        try
                                        {
                                            string config = "wlan0";
                                            NetworkInterface netInterface = GetLocalIPv4(NetworkInterfaceType.Wireless80211, config);
                                            if (netInterface != null && netInterface.Description == config)
                                            {
                                                IPInterfaceProperties adapterProperties = netInterface.GetIPProperties();

                                                foreach (UnicastIPAddressInformation uni in adapterProperties.UnicastAddresses)
                                                {
                                                    if (uni.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                                                    {
                                                        conf.IPAddressWlan = uni.Address.ToString();
                                                    }
                                                }
                                                foreach (GatewayIPAddressInformation gwi in adapterProperties.GatewayAddresses)
                                                {
                                                    if (gwi.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                                                    {
                                                        conf.StandardGatewayWlan = gwi.Address.ToString();
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            LogMfc.DebugExc("Error read wlannetworkconfig", e);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Without a config file the eth0 values come only from the live interface, and
                    // the DHCP and WLAN fields are not touched.
                    try
                    {
                        NetworkInterface netInterface = GetLocalIPv4(NetworkInterfaceType.Ethernet, GlobalsMfc.NetworkInterfaceName);
                        if (netInterface != null && netInterface.Description == GlobalsMfc.NetworkInterfaceName)
                        {
                            IPInterfaceProperties adapterProperties = netInterface.GetIPProperties();

                            foreach (UnicastIPAddressInformation uni in adapterProperties.UnicastAddresses)
                            {
                                if (uni.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                                {
                                    conf.IPAddress = uni.Address.ToString();
                                }
                            }
                            foreach (GatewayIPAddressInformation gwi in adapterProperties.GatewayAddresses)
                            {
                                if (gwi.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                                {
                                    conf.StandardGateway = gwi.Address.ToString();
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        LogMfc.DebugExc("Error read networkconfig", e);
                    }
                }
                if (!string.IsNullOrEmpty(conf.IPAddress))
                {
                    int pos = conf.IPAddress.LastIndexOf(".");
                    conf.IpDPart = Convert.ToByte(conf.IPAddress.Substring(pos + 1));
                    string ipc = conf.IPAddress.Substring(0, pos);
                    pos = ipc.LastIndexOf(".");
                    conf.IpCPart = Convert.ToByte(ipc.Substring(pos + 1));
                }
            }
            catch (Exception ex)
            {
                LogMfc.Debug("Error at read NetworkConfig: " + ex.Message);
            }

            return conf;
        }

        /// <summary>
        /// Writes nothing when a value contains CR or LF, since such a value would add rows to the
        /// file, and nothing when the file does not exist. Errors are logged, not thrown, apart
        /// from what the logger itself may throw.
        /// </summary>
        public void WriteConfig(NetworkConfiguration config)
        {
            try
            {
                // Null values pass this check; string concatenation later writes them as empty
                // text.
                if (!IsSingleLine(config.IPAddress) || !IsSingleLine(config.SubnetMask) || !IsSingleLine(config.StandardGateway) ||
                    !IsSingleLine(config.SSIDWlan) || !IsSingleLine(config.PasswordWlan) ||
                    !IsSingleLine(config.IPAddressWlan) || !IsSingleLine(config.SubnetMaskWlan) || !IsSingleLine(config.StandardGatewayWlan))
                {
                    LogMfc.Debug("Error at write NetworkConfig: value contains a line break");
                    return;
                }

                // Must run before the file is rewritten so the comparison sees the previous state.
                NetworkConfiguration oldConfig = ReadConfig();
                // eth0 restarts only when DHCP is switched on or off, or when a static value
                // differs. A change to only the WLAN SSID leaves eth0 up. string.Equals treats
                // null and "" as different, so that pair counts as a change.
                bool refreshNetwork = oldConfig.IsDhcpEnabled != config.IsDhcpEnabled ||
                                     (!config.IsDhcpEnabled && (!string.Equals(oldConfig.IPAddress, config.IPAddress) || !string.Equals(oldConfig.StandardGateway, config.StandardGateway) || !string.Equals(oldConfig.SubnetMask, config.SubnetMask)));

                string network = ConfigFile;
                if (File.Exists(network))
                {
                    // Positions default to 0, and the last matching header wins. The file is
                    // expected to hold one header of each kind; if one is missing, row 0 is
                    // treated as that header's position.
                    int eth0Pos = 0;
                    int wlan0Pos = 0;
                    int i = 0;
                    List<string> configRows = new List<string>();
                    using (StreamReader sr = File.OpenText(network))
                    {
                        string row;
                        while (!sr.EndOfStream)
                        {
                            row = sr.ReadLine();
                            configRows.Add(row);
                            if (row.StartsWith(EthernetConfigBegin))
                            {
                                eth0Pos = i;
                            }
                            if (row.Contains(WlanConfigBegin))
                            {
                                wlan0Pos = i;
                            }
                            i++;
                        }
                    }

                    // The whole file is rewritten from configRows. At each stanza's header row,
                    // that row and a fixed number of following rows are replaced; every other row
                    // is copied unchanged.
                    using (StreamWriter sw = new StreamWriter(network))
                    {
                        for (i = 0; i < configRows.Count; i++)
                        {
                            if (i == eth0Pos)
                            {
                                if (config.IsDhcpEnabled)
                                {
                                    sw.WriteLine(EthernetConfigBegin + "dhcp");
                                    sw.WriteLine(DisableSign + "     " + AddressBegin + " " + config.IPAddress);
                                    sw.WriteLine(DisableSign + "     " + SubnetBegin + " " + config.SubnetMask);
                                    sw.WriteLine(DisableSign + "     " + GatewayBegin + " " + config.StandardGateway);
                                }
                                else
                                {
                                    // A static eth0 with no address gets an active 192.168.0.100.
                                    // A missing netmask or gateway is written as a disabled line
                                    // with a placeholder value, so it takes no effect.
                                    sw.WriteLine(EthernetConfigBegin + "static");
                                    if (string.IsNullOrEmpty(config.IPAddress))
                                    { 
                                        sw.WriteLine("      " + AddressBegin + " 192.168.0.100"); 
                                    }
                                    else 
                                    { 
                                        sw.WriteLine("      " + AddressBegin + " " + config.IPAddress); 
                                    }
                                    if (string.IsNullOrEmpty(config.SubnetMask))
                                    { 
                                        sw.WriteLine(DisableSign + "     " + SubnetBegin + " 255.255.255.0"); 
                                    }
                                    else 
                                    { 
                                        sw.WriteLine("      " + SubnetBegin + " " + config.SubnetMask); 
                                    }
                                    if (string.IsNullOrEmpty(config.StandardGateway))
                                    { 
                                        sw.WriteLine(DisableSign + "     " + GatewayBegin + " 192.168.0.1"); 
                                    }
                                    else
                                    { 
                                        sw.WriteLine("      " + GatewayBegin + " " + config.StandardGateway); 
                                    }
                                }
                                // Together with the loop's i++, this skips the header and the
                                // three rows after it, matching the four lines written here:
                                // header, address, netmask and gateway.
                                i = i + 3;
                            }
                            else if (i == wlan0Pos)
                            {
                                // When WLAN is inactive, the header and the indented key lines get
                                // a "#" prefix, so ReadConfig later sees a commented header and
                                // sets IsWlanActive false.
                                if (config.IsDhcpEnabledWlan)
                                {
                                    string wlanPrefix = "";
                                    string wlanIndent = "      ";
                                    if (!config.IsWlanActive)
                                    {
                                        wlanPrefix = DisableSign;
                                        wlanIndent = DisableSign + "     ";
                                    }
                                    sw.WriteLine(wlanPrefix + WlanConfigBegin + "dhcp");
                                    sw.WriteLine(wlanIndent + WpaSSidBegin + " " + config.SSIDWlan);
                                    // With no password, the psk line is always disabled and left
                                    // empty; otherwise wpa_passphrase turns the SSID and password
                                    // into the hashed key.
                                    if (string.IsNullOrEmpty(config.PasswordWlan))
                                    {
                                        sw.WriteLine(DisableSign + "     " + WpaPskBegin + " ");
                                    }
                                    else
                                    {
                                        sw.WriteLine(wlanIndent + WpaPskBegin + " " + GenerateWPAPassphrase(config.SSIDWlan, config.PasswordWlan));
                                    }
                                    // The password is also stored after "#!" so ReadConfig can
                                    // return it. The address lines are written disabled because
                                    // DHCP assigns them.
                                    sw.WriteLine(CommentSign + config.PasswordWlan);
                                    sw.WriteLine(DisableSign + "     " + AddressBegin + " " + config.IPAddressWlan);
                                    sw.WriteLine(DisableSign + "     " + SubnetBegin + " " + config.SubnetMaskWlan);
                                    sw.WriteLine(DisableSign + "     " + GatewayBegin + " " + config.StandardGatewayWlan);
                                }
                                else
                                {
                                    string wlanPrefix = "";
                                    string wlanIndent = "      ";
                                    if (!config.IsWlanActive)
                                    {
                                        wlanPrefix = DisableSign;
                                        wlanIndent = DisableSign + "     ";
                                    }
                                    // A static WLAN with no address gets 192.168.43.100. A missing
                                    // netmask or gateway becomes a disabled placeholder line, as
                                    // for eth0.
                                    sw.WriteLine(wlanPrefix + WlanConfigBegin + "static");
                                    sw.WriteLine(wlanIndent + WpaSSidBegin + " " + config.SSIDWlan);
                                    if (string.IsNullOrEmpty(config.PasswordWlan))
                                    {
                                        sw.WriteLine(DisableSign + "     " + WpaPskBegin + " ");
                                    }
                                    else
                                    {
                                        sw.WriteLine(wlanIndent + WpaPskBegin + " " + GenerateWPAPassphrase(config.SSIDWlan, config.PasswordWlan));
                                    }
                                    sw.WriteLine(CommentSign + config.PasswordWlan);
                                    if (string.IsNullOrEmpty(config.IPAddressWlan))
                                    {
                                        sw.WriteLine(wlanIndent + AddressBegin + " 192.168.43.100");
                                    }
                                    else 
                                    { 
                                        sw.WriteLine(wlanIndent + AddressBegin + " " + config.IPAddressWlan); 
                                    }
                                    if (string.IsNullOrEmpty(config.SubnetMaskWlan))
                                    { 
                                        sw.WriteLine(DisableSign + "     " + SubnetBegin + " 255.255.255.0"); 
                                    }
                                    else 
                                    { 
                                        sw.WriteLine(wlanIndent + SubnetBegin + " " + config.SubnetMaskWlan); 
                                    }
                                    if (string.IsNullOrEmpty(config.StandardGatewayWlan))
                                    { 
                                        sw.WriteLine(DisableSign + "     " + GatewayBegin + " 192.168.0.1"); 
                                    }
                                    else
                                    { 
                                        sw.WriteLine(wlanIndent + GatewayBegin + " " + config.StandardGatewayWlan); 
                                    }
                                }
                                // With i++, this skips seven rows, the count written by either
                                // WLAN branch: header, SSID, psk, password, address, netmask and
                                // gateway.
                                i = i + 6;
                            }
                            else
                            {
                                sw.WriteLine(configRows[i]);
                            }
                        }
                    }


                    // Called only after the using block has closed the writer, so the finished
                    // file is in place.
                    Lorralor.Assemble.Model.Communication.Futus.ModulIO.SyncFat32Linux();

                    // Both interfaces are taken down before either is brought up, with a
                    // three-second pause between. wlan0 always goes down but only comes back up
                    // when WLAN is active, and eth0 is cycled only when refreshNetwork is set.
                    if (refreshNetwork)
                    {
                        DoNetworkTask("ifconfig", "eth0 down");
                    }
                    DoNetworkTask("ifconfig", "wlan0 down");
                    Thread.Sleep(3000);

                    if (refreshNetwork)
                    {
                        DoNetworkTask("ifconfig", "eth0 up");
                    }
                    if (config.IsWlanActive)
                    {
                        DoNetworkTask("ifconfig", "wlan0 up");
                    }
                }
            }
            catch (Exception ex)
            {
                LogMfc.Debug("Error at write NetworkConfig: " + ex.Message);
            }
        }

        /// <summary>
        /// Null counts as a single line; only CR and LF are rejected.
        /// </summary>
        private static bool IsSingleLine(string value)
        {
            return value == null || value.IndexOfAny(new[] { '\r', '\n' }) < 0;
        }

        /// <summary>
        /// Starts the command without a shell, passing iface as the whole argument string, and
        /// returns without waiting for it to finish. When ManageInterfaces is false it only logs.
        /// Start failures are rethrown to WriteConfig, which logs them.
        /// </summary>
        private void DoNetworkTask(string task, string iface)
        {
            if (!ManageInterfaces)
            {
                LogMfc.Debug("Network: " + task + " " + iface + " skipped, interfaces are not managed");
                return;
            }
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo();

                startInfo.FileName = task;
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.Arguments = iface;

                using (Process exeProcess = Process.Start(startInfo))
                {
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Runs wpa_passphrase with the SSID and password as separate arguments, so no shell
        /// quoting is involved. It keeps the text after "psk=" from the last trimmed output line
        /// starting with "psk", so "psk=abc" yields "abc". On failure it logs and returns an empty
        /// string.
        /// </summary>
        private string GenerateWPAPassphrase(string ssid, string password)
        {
            string ret = string.Empty;
            try
            {
                Process process = new Process();
                process.StartInfo = new ProcessStartInfo()
                                {
                                    FileName = "wpa_passphrase",
                                    ArgumentList = { ssid ?? string.Empty, password ?? string.Empty },
                                    UseShellExecute = false,
                                    RedirectStandardOutput = true,
                                    CreateNoWindow = true
                                };

                process.Start();
                while (!process.StandardOutput.EndOfStream)
                {
                    string x = process.StandardOutput.ReadLine();
                    if (x.Trim().StartsWith("psk"))
                    {
                        ret = x.Trim().Substring(4).Trim();
                    }
                } 
                if (string.IsNullOrEmpty(ret))
                {
                    LogMfc.Debug("Error generating WPA Passphrase!");
                }
            }
            catch (Exception ex) 
            {
                LogMfc.Debug("Error generating WPA Passphrase: " + ex.Message);
            }
            return ret;
        }
    }
}
