/*
 * Turns text into IPEndPoint values. ToIPEndPoint reads a plain "host:port" with a fallback
 * endpoint. ToIPEndPointsAsync reads scheme URLs, expands wildcard hosts and host names through
 * DNS, and removes duplicates with the address-and-port comparer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Platform.Extensions;
namespace Platform.Extensions
{
    public static class IPEndPointExtensions
    {
        public static IPEndPoint ToIPEndPoint(this string source) => source.ToIPEndPoint(null);

        public static IPEndPoint ToIPEndPoint(this string source, IPEndPoint endpoint)
        {
            if (source == null || source.Length == 0)
                return endpoint;

            string[] items = source.Split(':');
            // Only "address" or "address:port" is accepted; more colons return the fallback.
            if (items.Length < 1 || items.Length > 2)
                return endpoint;

            IPAddress address = items[0].Trim().ToIPAddress();
            if (address == null)
                return endpoint;

            int? port = endpoint == null ? (int?)null : endpoint.Port;
            if (items.Length == 2)
                port = items[1].Trim().ToInt32(10);

            if (port == null)
                return endpoint;

            return new IPEndPoint(address, (int)port);
        }

        private class IPEndPointEqualityComparer : IEqualityComparer<IPEndPoint>
        {
            public bool Equals(IPEndPoint x, IPEndPoint y) => x.Address.Equals(y.Address) && x.Port == y.Port;

            public int GetHashCode(IPEndPoint obj) => obj.GetHashCode();
        }

        public static async Task<IPEndPoint[]> ToIPEndPointsAsync(this string[] sources, string scheme, int defaultport, CancellationToken cancellationToken)
        {
            // The scheme is inserted as regex text, and the pattern is anchored only at the start,
            // so any path after the port is ignored. Group 1 is the host, bracketed or not, and
            // group 4 is the optional ":port".
            Regex regex = new Regex(string.Format("^{0}://((\\[[^\\]]+\\])|([^\\[\\]:]+))(:\\d+)?", scheme));
            var endpoints = new List<IPEndPoint>();
            foreach (string value in sources)
            {
                Match match = regex.Match(value);
                // Values that do not match the pattern are skipped.
                if (match.Success)
                {
                    int port = string.IsNullOrEmpty(match.Groups[4].Value) ? defaultport : int.Parse(match.Groups[4].Value.Substring(1));

                    string host = match.Groups[1].Value;
                    // "+" means every address of this machine plus loopback, and "*" means the
                    // same without loopback; both resolve the local host name through DNS.
                    if (host == "+")
                    {
                        foreach (var a in (await Dns.GetHostEntryAsync(Dns.GetHostName(), cancellationToken)).AddressList)
                            endpoints.Add(new IPEndPoint(a, port));

                        endpoints.Add(new IPEndPoint(IPAddress.Loopback, port));
                    }
                    else if (host == "*")
                    {
                        foreach (var a in (await Dns.GetHostEntryAsync(Dns.GetHostName(), cancellationToken)).AddressList)
                            endpoints.Add(new IPEndPoint(a, port));
                    }
                    else if (host.StartsWith("[") && host.EndsWith("]") && IPAddress.TryParse(host.Substring(1, host.Length - 2), out IPAddress a))
                    {
                        endpoints.Add(new IPEndPoint(a, port));
                    }
                    else if (IPAddress.TryParse(host, out a))
                    {
                        endpoints.Add(new IPEndPoint(a, port));
                    }
                    else
                    {
                        // Anything that is not an address literal is resolved as a host name, and
                        // every address returned is added.
                        foreach (var e in (await Dns.GetHostEntryAsync(host, cancellationToken)).AddressList)
                            endpoints.Add(new IPEndPoint(e, port));
                    }
                }
            }

            return endpoints.Distinct(new IPEndPointEqualityComparer()).ToArray();
        }
    }
}
