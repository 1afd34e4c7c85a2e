/*
 * Orders IP addresses by address family, then byte length, then byte by byte as unsigned values,
 * so IPv4 addresses sort together apart from IPv6 ones.
 */
using System;
using System.Net;

namespace TokenVault.Helpers
{
    public static class IPAddressComparer
    {
        public static int Compare(IPAddress a, IPAddress b)
        {
            var result = a.AddressFamily.CompareTo(b.AddressFamily);

            if (result == 0)
            {
                var aBytes = a.GetAddressBytes();
                var bBytes = b.GetAddressBytes();

                result = aBytes.Length.CompareTo(bBytes.Length);

                if (result == 0)
                {
                    for (var i = 0; i < aBytes.Length; i++)
                    {
                        result = aBytes[i].CompareTo(bBytes[i]);

                        if (result != 0)
                            break;
                    }
                }
            }

            return result;
        }
    }
}
