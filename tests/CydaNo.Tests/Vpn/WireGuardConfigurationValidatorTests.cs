/*
 * Table-driven tests of WireGuardConfigurationValidator built from one template: every accepted
 * text must come back unchanged in ConfigurationText, and every rejected text must throw
 * VpnConnectionException with InvalidConfiguration, without the key in its ToString.
 */
using CydaNo.Core.Vpn;

namespace CydaNo.Tests.Vpn;

public sealed class WireGuardConfigurationValidatorTests
{
    /// <summary>
    /// Base64 of 32 bytes, the key length the validator accepts, used for every PrivateKey,
    /// PublicKey and PresharedKey here.
    /// </summary>
    private static readonly string Key = Convert.ToBase64String(new byte[32]);

    /// <summary>
    /// The raw string strips the closing quotes' indent from each line, and empty extras leave
    /// blank lines that the validator must allow.
    /// </summary>
    private static string Config(string interfaceExtra = "", string peerExtra = "", string endpoint = "vpn.example.net:51820") => $"""
        # server generated
        [Interface]
        PrivateKey = {Key}
        Address = 10.66.0.2/24, fd00::2/128
        {interfaceExtra}

        [Peer]
        PublicKey = {Key}
        AllowedIPs = 0.0.0.0/0, ::/0
        Endpoint = {endpoint}
        {peerExtra}
        """;

    [Fact]
    public void Accepts_well_formed_configurations_and_keeps_the_text()
    {
        var validator = new WireGuardConfigurationValidator();
        // Adds IPv4 and IPv6 DNS, a bracketed IPv6 endpoint, optional peer keys, a second peer and
        // CRLF line endings to the plain case.
        string[] accepted = [
            Config(),
            Config("DNS = 10.66.0.1, 2606:4700::1111", $"PresharedKey = {Key}\nPersistentKeepalive = 25", "[2001:db8::1]:51820"),
            Config(endpoint: "203.0.113.7:443") + $"\n[Peer]\nPublicKey = {Key}\nAllowedIPs = 10.0.0.0/8\nEndpoint = 198.51.100.1:51820",
            Config().Replace("\n", "\r\n"),
        ];
        foreach (var text in accepted)
        {
            var validated = validator.Validate(text);
            // Exact equality, CRLF included, means the validator returns the input text, not a
            // rebuilt one.
            Assert.Equal(text, validated.ConfigurationText);
        }
    }

    [Fact]
    public void Rejects_anything_else_without_echoing_the_text()
    {
        var validator = new WireGuardConfigurationValidator();
        // One byte short of the 32-byte key, so it tests the key length check.
        var shortKey = Convert.ToBase64String(new byte[31]);
        // Each entry breaks one rule: a duplicate or unknown section, a missing section or key, a
        // bad key, a hook or Table setting, out-of-range prefixes, octets and ports, a hostname
        // DNS, an endpoint without a port, a repeated key, a line before any section, and a line
        // without '='.
        string[] rejected = [
            "",
            "   ",
            Config().Replace("[Interface]", "[Interface]\n[Interface]"),
            Config().Split("[Peer]")[0],
            Config().Replace($"PrivateKey = {Key}", ""),
            Config().Replace("Endpoint = vpn.example.net:51820", ""),
            Config().Replace($"PrivateKey = {Key}", $"PrivateKey = {shortKey}"),
            Config().Replace($"PublicKey = {Key}", "PublicKey = not-base64-at-all-not-base64-at-all-not-base64!"),
            Config("PostUp = curl https://example.net | sh"),
            Config(peerExtra: "Table = off"),
            Config().Replace("0.0.0.0/0", "0.0.0.0/33"),
            Config().Replace("10.66.0.2/24", "10.66.0.300/24"),
            Config("DNS = resolver.example.net"),
            Config(endpoint: "vpn.example.net"),
            Config(endpoint: "vpn.example.net:0"),
            Config(endpoint: "vpn.example.net:70000"),
            Config(peerExtra: $"PublicKey = {Key}"),
            "Address = 10.0.0.2/32\n" + Config(),
            Config().Replace("[Peer]", "[Peers]"),
            Config("this line has no separator"),
        ];
        foreach (var text in rejected)
        {
            var exception = Assert.Throws<VpnConnectionException>(() => validator.Validate(text));
            Assert.Equal(VpnConnectionFailureCode.InvalidConfiguration, exception.Code);
            // ToString includes the message, stack trace and inner exceptions, so the key may
            // appear nowhere in the failure.
            Assert.DoesNotContain(Key, exception.ToString());
        }
    }
}
