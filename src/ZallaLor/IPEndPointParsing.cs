using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;

namespace ZallaLor;

/// <summary>
/// IPEndPoint.TryParse as .NET Core has it, for net48: "203.0.113.10:4210" and "[::1]:4210"
/// carry a port, a bare address such as "203.0.113.10" gets port 0, and a host name fails.
/// </summary>
internal static class IPEndPointParsing
{
    extension(IPEndPoint)
    {
        public static bool TryParse(string s, [NotNullWhen(true)] out IPEndPoint? result)
        {
            result = null;
            // The address ends at the last ':' when that colon follows "]" (bracketed IPv6) or is
            // the only colon (IPv4); any other colon belongs to a bare IPv6 address.
            int addressLength = s.Length;
            int lastColon = s.LastIndexOf(':');
            if (lastColon > 0 && (s[lastColon - 1] == ']' || s.LastIndexOf(':', lastColon - 1) == -1))
                addressLength = lastColon;
            var addressText = s.Substring(0, addressLength);
            if (addressText.StartsWith("[", StringComparison.Ordinal) && addressText.EndsWith("]", StringComparison.Ordinal))
                addressText = addressText.Substring(1, addressText.Length - 2);
            if (!IPAddress.TryParse(addressText, out var address)) return false;
            uint port = 0;
            if (addressLength != s.Length &&
                (!uint.TryParse(s.Substring(addressLength + 1), NumberStyles.None, CultureInfo.InvariantCulture, out port) || port > IPEndPoint.MaxPort))
                return false;
            result = new IPEndPoint(address, (int)port);
            return true;
        }
    }
}
