using System.Net;
using CydaNo.Core.Abstractions;

namespace CydaNo.Core.Vpn;

/// <summary>
/// Accepts one [Interface] (PrivateKey, Address, optional DNS) and at least one [Peer] (PublicKey,
/// AllowedIPs, Endpoint, optional PresharedKey and PersistentKeepalive); keys are 32-byte base64.
/// Anything else, including script hooks such as PostUp, fails with InvalidConfiguration, and no text
/// of the configuration goes into the exception.
/// </summary>
public sealed class WireGuardConfigurationValidator : IWireGuardConfigurationValidator
{
    private static readonly string[] InterfaceRequired = ["PrivateKey", "Address"];
    private static readonly string[] PeerRequired = ["PublicKey", "AllowedIPs", "Endpoint"];

    public ValidatedWireGuardConfiguration Validate(string configurationText)
    {
        if (string.IsNullOrWhiteSpace(configurationText)) throw Invalid();
        var sections = new List<(string Name, Dictionary<string, string> Values)>();
        foreach (var rawLine in configurationText.Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            if (line.StartsWith('['))
            {
                var name = line switch
                {
                    _ when line.Equals("[Interface]", StringComparison.OrdinalIgnoreCase) => "Interface",
                    _ when line.Equals("[Peer]", StringComparison.OrdinalIgnoreCase) => "Peer",
                    _ => throw Invalid(),
                };
                sections.Add((name, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)));
                continue;
            }

            var separator = line.IndexOf('=');
            // A key line outside a section, without a value, or repeated in its section is rejected.
            if (sections.Count == 0 || separator <= 0 ||
                !sections[^1].Values.TryAdd(line[..separator].Trim(), line[(separator + 1)..].Trim()))
                throw Invalid();
        }

        if (sections.Count(section => section.Name == "Interface") != 1 || sections.All(section => section.Name != "Peer"))
            throw Invalid();
        foreach (var (name, values) in sections)
        {
            var required = name == "Interface" ? InterfaceRequired : PeerRequired;
            if (required.Any(key => !values.ContainsKey(key))) throw Invalid();
            foreach (var (key, value) in values)
            {
                var valid = (name, key.ToLowerInvariant()) switch
                {
                    ("Interface", "privatekey") or ("Peer", "publickey") or ("Peer", "presharedkey") => IsKey(value),
                    ("Interface", "address") => IsList(value, item => IsNetwork(item, prefixRequired: false)),
                    ("Interface", "dns") => IsList(value, item => IPAddress.TryParse(item, out _)),
                    ("Peer", "allowedips") => IsList(value, item => IsNetwork(item, prefixRequired: true)),
                    ("Peer", "endpoint") => IsEndpoint(value),
                    ("Peer", "persistentkeepalive") => ushort.TryParse(value, out _),
                    _ => false,
                };
                if (!valid) throw Invalid();
            }
        }

        return new ValidatedWireGuardConfiguration(configurationText);
    }

    private static bool IsKey(string value)
    {
        Span<byte> key = stackalloc byte[33];
        return value.Length == 44 && Convert.TryFromBase64String(value, key, out var written) && written == 32;
    }

    private static bool IsList(string value, Func<string, bool> isItem)
        => value.Split(',').All(item => isItem(item.Trim()));

    private static bool IsNetwork(string value, bool prefixRequired)
    {
        var slash = value.IndexOf('/');
        if (slash < 0) return !prefixRequired && IPAddress.TryParse(value, out _);
        if (!IPAddress.TryParse(value[..slash], out var address) || !int.TryParse(value[(slash + 1)..], out var prefix))
            return false;
        var maximum = address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? 128 : 32;
        return prefix >= 0 && prefix <= maximum;
    }

    /// <summary>
    /// host:port, with an IPv6 host in brackets; the host may be a name.
    /// </summary>
    private static bool IsEndpoint(string value)
    {
        var colon = value.LastIndexOf(':');
        if (colon <= 0 || !ushort.TryParse(value[(colon + 1)..], out var port) || port == 0) return false;
        var host = value[..colon];
        if (host.StartsWith('[') && host.EndsWith(']'))
            return IPAddress.TryParse(host[1..^1], out var v6) && v6.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6;
        return Uri.CheckHostName(host) is UriHostNameType.Dns or UriHostNameType.IPv4;
    }

    private static VpnConnectionException Invalid()
        => new(VpnConnectionFailureCode.InvalidConfiguration, recoverable: false);
}
