/*
 * Maps each supported region code to its NetDocuments web host and resolves a stored region string
 * to a host, falling back to the US host.
 */
using System.Collections.Generic;

namespace TokenVault.Connectors.NetDocuments;

internal sealed class NetDocumentsRegion
{
    internal enum ID
    {
        AU, CAN, DE, EU, US
    }

    public static readonly Dictionary<ID, NetDocumentsRegion> All = new Dictionary<ID, NetDocumentsRegion>
    {
        { ID.AU, new NetDocumentsRegion("au.netdocuments.com") },
        { ID.CAN, new NetDocumentsRegion("can.netdocuments.com") },
        { ID.DE, new NetDocumentsRegion("de.netdocuments.com") },
        { ID.EU, new NetDocumentsRegion("eu.netdocuments.com") },
        { ID.US, new NetDocumentsRegion("vault.netvoyage.com") },
    };

    public string URI { get; }

    private NetDocumentsRegion(string uri)
    {
        URI = uri;
    }

    public static string GetUri(string regionID)
    {
        NetDocumentsRegion result = null;
        // Parsing ignores case, so "eu" maps to EU. A numeric string such as "7" parses to an
        // undefined value, misses the lookup and falls through to US, as do null and unknown
        // names.
        if (System.Enum.TryParse<ID>(regionID, ignoreCase: true, out ID id))
        {
            All.TryGetValue(id, out result);
        }

        result ??= All[ID.US];
        return result.URI;
    }
}
