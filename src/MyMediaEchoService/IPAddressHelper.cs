/*
 * Picks the local IPv4 address the service reports, and logs the machine's network setup for
 * diagnosis. PrintIPConfig walks every interface and logs its status, name, description, type,
 * unicast addresses and gateways, then ends with the address GetLocalIPAddress picks.
 * GetLocalIPAddress first records in the shared dynamic configuration whether an up TAP-Windows
 * adapter with a gateway is present, unless that warning is being ignored. It then returns a
 * configured override if one is set, or else the first IPv4 address found by three searches that
 * get looser each time. Failures are logged, and callers get an empty string instead of an
 * exception.
 */
using System;
using System.Linq;
using System.Net.Sockets;

namespace MyMediaEchoService
{
    public static class IPAddressHelper
    {
        /// <summary>
        /// Writes to the log only; an exception while enumerating interfaces is caught below and
        /// logged, so the listing can stop partway through.
        /// </summary>
        public static void PrintIPConfig()
        {
            try
            {
                foreach (System.Net.NetworkInformation.NetworkInterface networkInterface in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    Logger.Log("NIC " + networkInterface.OperationalStatus.ToString() + ", " + networkInterface.Name + ", " + networkInterface.Description + ", " + networkInterface.NetworkInterfaceType.ToString());
                    var ipProperties = networkInterface.GetIPProperties();
                    Logger.Log("\tIP Addresses:");
                    foreach (var ip in ipProperties.UnicastAddresses)
                    {
                        Logger.Log("\t\t" + ip.Address.AddressFamily.ToString() + " " + ip.Address.ToString());
                    }
                    Logger.Log("\tGateways:");
                    foreach (var addr in ipProperties.GatewayAddresses)
                    {
                        Logger.Log("\t\t" + addr.Address.AddressFamily.ToString() + " " + addr.Address.ToString());
                    }
                }
                // GetLocalIPAddress also rewrites the VPN warning state in the dynamic
                // configuration, so printing the config has that side effect.
                Logger.Log("Autoselected IP: " + GetLocalIPAddress());
                Logger.Log("Done.");
            }
            catch (Exception e)
            {
                Logger.Log("Error getting IPs: " + e.ToString());
            }
        }
        public static string GetLocalIPAddress()
        {
            try
            {
                try
                {
                    // The TAP check runs unless the status is IgnoringWarning, and it then
                    // overwrites the status with YesVPNConnected or NoVPNConnected on every call;
                    // any exception here is swallowed so the address lookup below still runs.
                    if (DynamicConfigurationManager.DynamicConfiguration.VPNConnectedWarning != DynamicConfiguration.VPNStatus.IgnoringWarning)
                    {
                        // Counts adapters that are up, have TAP-Windows in their description, are
                        // Ethernet or Wi-Fi, and have at least one gateway; the Apple-device
                        // exclusion only matters for a description that contains both strings.
                        int tapAdapterCount = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                           .Where(n => { return n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
                               && n.Description.Contains("TAP-Windows")
                               && !n.Description.Contains("Apple Mobile Device Ethernet")
                               && (n.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet || n.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211)
                               && (n.GetIPProperties().GatewayAddresses.Count > 0); }).Count();
                        if (tapAdapterCount > 0)
                        {
                            DynamicConfigurationManager.DynamicConfiguration.VPNConnectedWarning = DynamicConfiguration.VPNStatus.YesVPNConnected;
                        }
                        else
                        {
                            DynamicConfigurationManager.DynamicConfiguration.VPNConnectedWarning = DynamicConfiguration.VPNStatus.NoVPNConnected;
                        }
                    }
                }
                catch (Exception)
                {
                }
                // A non-empty UseIP4Address is returned as is, without checking that it belongs to
                // a local interface; it wins over every search below, but only after the VPN
                // status above has been updated.
                if (DynamicConfigurationManager.DynamicConfiguration.UseIP4Address != "")
                {
                    return DynamicConfigurationManager.DynamicConfiguration.UseIP4Address;
                }
                // First and strictest pass: the interface must be up, not TAP, not the Apple
                // mobile Ethernet adapter, Ethernet or Wi-Fi, and must have a gateway; the first
                // match in enumeration order is taken, or null if none matches.
                var card = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => { return n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
                        && !n.Description.Contains("TAP-Windows")
                        && !n.Description.Contains("Apple Mobile Device Ethernet")
                        && (n.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet || n.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211)
                        && (n.GetIPProperties().GatewayAddresses.Count > 0); }).FirstOrDefault(a => a != null);
                System.Net.NetworkInformation.UnicastIPAddressInformation addr = null;
                if (card != null)
                {
                    // Only IPv4 (InterNetwork) unicast addresses count; if the chosen card has
                    // only IPv6 addresses, the method moves on to the next pass instead of trying
                    // a later card in this pass.
                    addr = card.GetIPProperties().UnicastAddresses.FirstOrDefault(d => d.Address.AddressFamily == AddressFamily.InterNetwork);
                }
                if (addr != null)
                {
                    return addr.Address.ToString();
                }

                // Second pass drops the gateway requirement and the Apple exclusion, so an up
                // adapter on a network with no default route can still be picked.
                card = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => { return n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
                        && !n.Description.Contains("TAP-Windows")
                        && (n.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet || n.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211); })
                        .FirstOrDefault(a => a != null);
                addr = null;
                if (card != null)
                {
                    addr = card.GetIPProperties().UnicastAddresses.FirstOrDefault(d => d.Address.AddressFamily == AddressFamily.InterNetwork);
                }
                if (addr != null)
                {
                    return addr.Address.ToString();
                }

                // Third pass also accepts interfaces whose status is Unknown, but it requires a
                // gateway again.
                card = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => { return (n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up || n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Unknown)
                        && !n.Description.Contains("TAP-Windows")
                        && (n.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet || n.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211)
                        && (n.GetIPProperties().GatewayAddresses.Count > 0); })
                        .FirstOrDefault(a => a != null);
                addr = null;
                if (card != null)
                {
                    addr = card.GetIPProperties().UnicastAddresses.FirstOrDefault(d => d.Address.AddressFamily == AddressFamily.InterNetwork);
                }
                if (addr != null)
                {
                    return addr.Address.ToString();
                }
                // Thrown only so the catch below logs it; callers never see this exception.
                throw new System.Exception("Local IP Address Not Found!");
            }
            catch (Exception e)
            {
                Logger.Log("Cannot find IP address - " + e.ToString());
                // An empty string means no address was found; PrintIPConfig logs it as an empty
                // autoselected IP.
                return "";
            }
        }

    }
}
