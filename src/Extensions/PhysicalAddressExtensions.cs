/*
 * Converts between PhysicalAddress values and hex text and exposes two fixed six-byte addresses.
 * ToString renders the bytes in a chosen case with an optional separator, and ToPhysicalAddress
 * parses text back, returning a caller-supplied fallback when the text does not hold exactly
 * twelve hex digits.
 */
using System;
using System.Net.NetworkInformation;
using System.Text;
using System.Linq;

namespace Platform.Extensions
{
    public static class PhysicalAddressExtensions
    {
        /// <summary>
        /// Six bytes of 255, the Ethernet broadcast address; one instance is shared by every
        /// caller.
        /// </summary>
        private static PhysicalAddress _Broadcast = new PhysicalAddress(new byte[] { 255, 255, 255, 255, 255, 255 });
        public static PhysicalAddress Broadcast { get { return _Broadcast; } }

        private static PhysicalAddress _None = new PhysicalAddress(new byte[6]);
        public static PhysicalAddress None { get { return _None; } }

        /// <summary>
        /// "X" or "x" gives upper- or lowercase hex, and a second character is the separator. For
        /// example, "X:" gives 00:1A:2B:3C:4D:5E and "x" gives 001a2b3c4d5e. A provider that supplies
        /// a custom formatter takes over all formatting.
        /// </summary>
        public static string ToString(this PhysicalAddress address, string format, IFormatProvider provider)
        {
            if (address == null)
                return null;
            // With no format the built-in PhysicalAddress.ToString is used, which prints uppercase
            // hex with no separators.
            if (string.IsNullOrEmpty(format))
                return address.ToString();

            if (provider?.GetFormat(typeof(ICustomFormatter)) is ICustomFormatter formatter)
                return formatter.Format(format, address, null);

            // The letter test here ignores case while format[0] below picks the case; any other
            // leading character falls through to the ArgumentException.
            if (format.ToUpper().StartsWith("X"))
            {
                StringBuilder sb = new StringBuilder();
                foreach (byte b in address.GetAddressBytes())
                {
                    // The separator goes only between bytes, never before the first, and
                    // characters after the second are ignored.
                    if (sb.Length > 0 && format.Length > 1)
                        sb.Append(format[1]);

                    var conv = $"{b:X2}";
                    sb.AppendFormat(format[0] == 'X' ? conv.ToUpper() : conv.ToLower());
                }
                return sb.ToString();
            }

            throw new ArgumentException("Invalid formatting string");
        }

        public static PhysicalAddress ToPhysicalAddress(this string source)
        {
            return ToPhysicalAddress(source, null);
        }

        public static PhysicalAddress ToPhysicalAddress(this string source, PhysicalAddress address)
        {
            if (source == null || source.Length == 0)
                return address;

            // Uppercasing then keeping only digits and A to F drops every separator, so
            // "00-1a-2B:3c.4d 5e" reduces to "001A2B3C4D5E"; other letters are dropped rather than
            // rejected.
            string mac = new string(source.ToUpper().ToCharArray().Where(c => char.IsDigit(c) || (c >= 'A' && c <= 'F')).ToArray());
            if (mac.Length != 12)
                return address;

            // Each consecutive pair of hex digits becomes one byte in order, so "1A" at positions
            // 2 and 3 gives the second byte.
            return new PhysicalAddress(new byte[] {
        mac.Substring(0, 2).ToByte(16).Value,
        mac.Substring(2, 2).ToByte(16).Value,
        mac.Substring(4, 2).ToByte(16).Value,
        mac.Substring(6, 2).ToByte(16).Value,
        mac.Substring(8, 2).ToByte(16).Value,
        mac.Substring(10, 2).ToByte(16).Value });
        }
    }
}
