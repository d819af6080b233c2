using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Linq;

namespace Platform.Extensions
{
    public static class NetworkInterfaceExtensions
    {
        /// <summary> Returns all ip addresses from network interfaces </summary>
        public static IPAddress[] GetAllIpAddresses()
        {
            // Addresses are collected across every interface in turn, so duplicates are kept and
            // the order follows the interface enumeration.
            var ips = new List<IPAddress>();
            foreach (var info in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Unicast, anycast (Windows only) and multicast addresses are all included, so the
                // result is not limited to addresses the host can bind to.
                ips.AddRange(info.GetIPProperties().UnicastAddresses.ToArray().Select(t => t.Address));
                if (OperatingSystem.IsWindows()) ips.AddRange(info.GetIPProperties().AnycastAddresses.ToArray().Select(t => t.Address));
                ips.AddRange(info.GetIPProperties().MulticastAddresses.ToArray().Select(t => t.Address));
            }
            return ips.ToArray();
        }

        /// <summary> Returns all ip addresses from a network interface </summary>
        public static IPAddress[] GetAllIpAddresses(this NetworkInterface nic)
        {
            var ips = new List<IPAddress>();
            ips.AddRange(nic.GetIPProperties().UnicastAddresses.ToArray().Select(t => t.Address));
            if (OperatingSystem.IsWindows()) ips.AddRange(nic.GetIPProperties().AnycastAddresses.ToArray().Select(t => t.Address));
            ips.AddRange(nic.GetIPProperties().MulticastAddresses.ToArray().Select(t => t.Address));
            return ips.ToArray();
        }

        /// <summary>
        /// Returns all <see cref="UnicastIPAddressInformation"/> objects from all network interfaces
        /// </summary>
        public static IEnumerable<UnicastIPAddressInformation> GetUnicastAddresses()
        {
            // This is lazy: interfaces are enumerated only when the caller iterates, and again on
            // each new iteration.
            foreach (var info in NetworkInterface.GetAllNetworkInterfaces())
                foreach (var address in info.GetIPProperties().UnicastAddresses)
                    yield return address;
        }

        /// <summary>
        /// Attempts to find the physical address of the network interface with an ipv4 address
        /// </summary>
        public static PhysicalAddress GetPhysicalAddressFromIpAddress(IPAddress address)
        {
            // Only IPv4 unicast addresses can match, so an IPv6 argument always yields null.
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                foreach (var ipinfo in nic.GetIPProperties().UnicastAddresses)
                    if (ipinfo.Address.AddressFamily == AddressFamily.InterNetwork && ipinfo.Address.Equals(address))
                        return nic.GetPhysicalAddress();
            return null;
        }

        /// <summary>
        /// Attempts to find network interface from ipaddress
        /// </summary>
        public static NetworkInterface GetInterfaceFromIpAddress(IPAddress address)
        {
            // The first interface holding the address wins; null when no interface has it.
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                foreach (var ipinfo in nic.GetIPProperties().UnicastAddresses)
                    if (ipinfo.Address.AddressFamily == address.AddressFamily && ipinfo.Address.Equals(address))
                        return nic;
            return null;
        }

        /// <summary>
        /// Gets an ip from an interface based on name and address family
        /// </summary>
        public static IPAddress GetIpAddressFromInterface(string name, AddressFamily? family)
        {
            // Names are compared case-sensitively; an unknown name yields IPAddress.None rather
            // than null.
            var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Name == name);
            if (nic == null)
                return IPAddress.None;
            // A null family accepts any family; the first address passing IsValidForBinding is
            // taken, else IPAddress.None.
            var address = nic.GetIPProperties().UnicastAddresses.Select(a => a.Address).Where(a => !family.HasValue || a.AddressFamily == family.Value).FirstOrDefault(a => a.IsValidForBinding());
            if (address == null)
                return IPAddress.None;
            return address;
        }

        /// <summary>
        /// Checks to see if an <see cref="IPAddress"/> is inside a subnet
        /// </summary>
        public static bool IsAddressWithinSubnet(this UnicastIPAddressInformation network, IPAddress address)
        {
            //Different Families
            if (address.AddressFamily != network.Address.AddressFamily)
                return false;

            // Stays null for families other than IPv4 and IPv6, which makes the check return false
            // below.
            byte[] mask = null;
            var addr = address.GetAddressBytes();
            var subnet = network.Address.GetAddressBytes();

            //If Ipv4
            if (address.AddressFamily == AddressFamily.InterNetwork)
                mask = network.IPv4Mask.GetAddressBytes();

            //Ipv6
            if (address.AddressFamily == AddressFamily.InterNetworkV6)
                mask = new byte[] { 255, 255, 255, 255, 255, 255, 255, 255, 0, 0, 0, 0, 0, 0, 0, 0 };

            //Mask unknown
            if (mask == null)
                return false;

            //Go through each byte
            for (int i = 0; i < addr.Length; i++)
                //Mask isn't removing mis-matching bits
                if ((subnet[i] & mask[i]) != (addr[i] & mask[i]))
                    return false;

            //It's within the subnet
            return true;
        }

        /// <summary>
        /// True only for an interface that is up, not loopback or tunnel, and whose name and
        /// description do not contain "virtual", case-insensitively.
        /// </summary>
        public static bool IsEnabledAndWired(this NetworkInterface nic)
        {
            return nic.OperationalStatus == OperationalStatus.Up &&
              nic.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
              nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel &&
              nic.Description.IndexOf("virtual", StringComparison.OrdinalIgnoreCase) < 0 &&
              nic.Name.IndexOf("virtual", StringComparison.OrdinalIgnoreCase) < 0 &&
              !nic.Description.Equals("Microsoft Loopback Adapter", StringComparison.OrdinalIgnoreCase);
        }
    }
}
