/*
 * Parses dotted IPv4 and colon IPv6 text into IPAddress by hand, and classifies addresses.
 * ToIPAddress picks the IPv6 parser whenever the text has a colon, or else the IPv4 parser when it
 * has a dot, and returns the caller's fallback on any failure. The IPv6 parser reuses the IPv4
 * parser for a dotted tail. IsUnicast and IsValidForBinding both reject unspecified and broadcast
 * addresses; IsUnicast also rejects multicast, while IsValidForBinding rejects loopback instead.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Platform.Extensions;
namespace Platform.Extensions
{
    public static class IPAddressExtensions
    {
        private static byte[] ToIP4(this string source)
        {
            string[] items = source.Split('.');
            // Exactly four parts are required, and any part whose byte conversion yields null
            // makes the whole result null.
            if (items.Length != 4)
                return null;

            byte? a = items[0].ToByte();
            byte? b = items[1].ToByte();
            byte? c = items[2].ToByte();
            byte? d = items[3].ToByte();

            if (a == null || b == null || c == null || d == null)
                return null;

            return new byte[] { (byte)a, (byte)b, (byte)c, (byte)d };
        }

        private static byte[] ToIP6(this string source)
        {
            string[] items = source.Split(':');

            byte[] bytes = new byte[16];
            int length = items.Length;
            int index = 0;
            int max = 16;

            // A dotted last group is an embedded IPv4 address: it fills bytes 12 to 15, which
            // leaves only the first 12 bytes for the hex groups.
            if (items[length - 1].Contains('.'))
            {
                byte[] ip4 = items[length - 1].ToIP4();
                if (ip4 == null)
                    return null;

                Array.Copy(ip4, 0, bytes, 12, 4);
                max -= 4;
                length--;
            }

            for (int i = 0; i < length;)
            {
                // An empty item comes from "::". Zeros are written until just enough room is left
                // for the remaining groups, at two bytes each. E.g. "fe80::1" splits into fe80,
                // empty, 1: fe80 fills bytes 0-1, the empty item writes zeros up to index 16 - 2*1
                // = 14, and 1 fills bytes 14-15.
                if (items[i].Length == 0)
                {
                    while (index < max - 2 * (length - i - 1))
                        bytes[index++] = 0;
                }
                else
                {
                    ushort? hexa = items[i].ToUInt16(16);
                    // More groups than the bytes left for them is not an address.
                    if (hexa == null || index > max - 2)
                        return null;

                    // The group is written high byte first, e.g. 0xfe80 gives 0xfe then 0x80.
                    bytes[index++] = (byte)(((ushort)hexa) >> 8);
                    bytes[index++] = (byte)(((ushort)hexa) & 0xff);
                }

                i++;
            }

            return bytes;
        }

        public static IPAddress ToIPAddress(this string source) => source.ToIPAddress(null);

        public static IPAddress ToIPAddress(this string source, IPAddress address)
        {
            if (source == null || source.Length == 0)
                return address;

            if (source.Contains(':'))
            {
                byte[] bytes = source.ToIP6();
                if (bytes == null)
                    return address;

                return new IPAddress(bytes);
            }
            else if (source.Contains('.'))
            {
                byte[] bytes = source.ToIP4();
                if (bytes == null)
                    return address;

                return new IPAddress(bytes);
            }
            return address;
        }

        public static bool IsMulticast(this IPAddress address)
        {
            if (address == null)
                return false;

            if (address.AddressFamily == AddressFamily.InterNetworkV6)
                return (address.GetAddressBytes()[0] == 255);

            if (address.AddressFamily == AddressFamily.InterNetwork)
                return (address.GetAddressBytes()[0] >= 224 && address.GetAddressBytes()[0] <= 239);

            return false;
        }

        public static bool IsUnicast(this IPAddress address)
        {
            if (address == null)
                return false;

            // Multicast is excluded before the family checks, and any family other than IPv4 and
            // IPv6 is not unicast.
            if (IsMulticast(address))
                return false;

            if (address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                if (address.Equals(IPAddress.IPv6Any))
                    return false;

                if (address.Equals(IPAddress.IPv6None))
                    return false;

                return true;
            }

            if (address.AddressFamily == AddressFamily.InterNetwork)
            {
                if (address.Equals(IPAddress.Any))
                    return false;

                if (address.Equals(IPAddress.Broadcast))
                    return false;

                if (address.Equals(IPAddress.None))
                    return false;

                return true;
            }

            return false;
        }

        public static bool IsValidForBinding(this IPAddress address)
        {
            if (address == null)
                return false;

            if (address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                if (address.Equals(IPAddress.IPv6Any))
                    return false;

                if (address.Equals(IPAddress.IPv6Loopback))
                    return false;

                if (address.Equals(IPAddress.IPv6None))
                    return false;

                return true;
            }

            if (address.AddressFamily == AddressFamily.InterNetwork)
            {
                if (address.Equals(IPAddress.Any))
                    return false;

                if (address.Equals(IPAddress.Broadcast))
                    return false;

                if (address.Equals(IPAddress.Loopback))
                    return false;

                if (address.Equals(IPAddress.None))
                    return false;

                return true;
            }

            return false;
        }
    }
}
