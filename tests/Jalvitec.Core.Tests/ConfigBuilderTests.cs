/*
 * Checks ConfigBuilder.Build and GetProtocolLabel on profiles imported from the fixed test links,
 * reading the produced sing-box and Xray JSON with JsonNode. Two helpers pick out the first
 * sing-box outbound and the route rules that go to "direct". Tests cover each link kind, the XHTTP
 * path that chains sing-box to Xray over a loopback SOCKS inbound, the refused inputs, and the
 * labels.
 */
using System.Text.Json.Nodes;

namespace Jalvitec.Core.Tests;

public class ConfigBuilderTests
{
    private static JsonNode Outbound(EngineConfiguration configuration) => JsonNode.Parse(configuration.SingBoxJson)!["outbounds"]![0]!;

    /// <summary>
    /// Rules stay in array order and are turned back into JSON text, so the tests can search them
    /// by substring.
    /// </summary>
    private static string[] DirectRules(EngineConfiguration configuration) =>
        [.. JsonNode.Parse(configuration.SingBoxJson)!["route"]!["rules"]!.AsArray()
            .Where(rule => (string?)rule!["outbound"] == "direct")
            .Select(rule => rule!.ToJsonString())];

    [Fact]
    public void Build_WritesTheSingBoxOutboundOfEachKind()
    {
        var tls = ConfigBuilder.Build(ProfileImporter.ImportOne(Links.Tls));
        var reality = Outbound(ConfigBuilder.Build(ProfileImporter.ImportOne(Links.Reality)));
        var hysteria = Outbound(ConfigBuilder.Build(ProfileImporter.ImportOne(Links.Hysteria2)));

        // A TLS profile needs no Xray config, and UpstreamHost is the link host, not the sni
        // value.
        Assert.Null(tls.XrayJson);
        Assert.Equal("vpn.example.com", tls.UpstreamHost);
        // server_name comes from the link's sni parameter and the uTLS fingerprint from fp.
        Assert.Equal(("vless", Links.Id, "front.example.com", "firefox"), ((string?)Outbound(tls)["type"], (string?)Outbound(tls)["uuid"],
            (string?)Outbound(tls)["tls"]!["server_name"], (string?)Outbound(tls)["tls"]!["utls"]!["fingerprint"]));
        Assert.Equal(("xtls-rprx-vision", Links.RealityKey, "0a1b"), ((string?)reality["flow"],
            (string?)reality["tls"]!["reality"]!["public_key"], (string?)reality["tls"]!["reality"]!["short_id"]));
        // Password from the user part of the hy2 link, obfs password from obfs-password, and
        // upmbps=50 becomes up_mbps 50.
        Assert.Equal(("hysteria2", "secret", "pw", 50, "h3"), ((string?)hysteria["type"], (string?)hysteria["password"],
            (string?)hysteria["obfs"]!["password"], (int?)hysteria["up_mbps"], (string?)hysteria["tls"]!["alpn"]![0]));
    }

    [Fact]
    public void Build_RunsXhttpThroughXrayBehindSocksWithSharedCredentials()
    {
        // The two ports end up as the Xray SOCKS inbound port (30_001) and the sing-box health
        // inbound port (30_002), as the asserts below check.
        var configuration = ConfigBuilder.Build(ProfileImporter.ImportOne(Links.Xhttp), 30_001, 30_002, "/engines/xray.exe", ["203.0.113.7", "2001:db8::7"]);

        var outbound = Outbound(configuration);
        var xray = JsonNode.Parse(configuration.XrayJson!)!;
        var account = xray["inbounds"]![0]!["settings"]!["accounts"]![0]!;
        var health = JsonNode.Parse(configuration.SingBoxJson)!["inbounds"]![1]!;
        Assert.Equal(("socks", "127.0.0.1", 30_001), ((string?)outbound["type"], (string?)outbound["server"], (int?)outbound["server_port"]));
        Assert.Equal(30_001, (int?)xray["inbounds"]![0]!["port"]);
        Assert.Equal((configuration.LoopbackUsername, configuration.LoopbackPassword), ((string?)outbound["username"], (string?)outbound["password"]));
        // The same generated loopback username and password appear on both ends of the SOCKS hop.
        Assert.Equal((configuration.LoopbackUsername, configuration.LoopbackPassword), ((string?)account["user"], (string?)account["pass"]));
        Assert.Equal((configuration.LoopbackUsername, 30_002), ((string?)health["users"]![0]!["username"], (int?)health["listen_port"]));
        // Xray dials the first given upstream address rather than the link host; path=%2Fx arrives
        // decoded as "/x".
        Assert.Equal(("203.0.113.7", "/x", "packet-up"), ((string?)xray["outbounds"]![0]!["settings"]!["vnext"]![0]!["address"],
            (string?)xray["outbounds"]![0]!["streamSettings"]!["xhttpSettings"]!["path"], (string?)xray["outbounds"]![0]!["streamSettings"]!["xhttpSettings"]!["mode"]));
        // Two direct rules: the first matches the Xray process by full path, the second the
        // upstream addresses as /32 and /128 prefixes.
        Assert.Equal(2, DirectRules(configuration).Length);
        Assert.Contains(Path.GetFullPath("/engines/xray.exe"), DirectRules(configuration)[0]);
        Assert.Contains("\"203.0.113.7/32\",\"2001:db8::7/128\"", DirectRules(configuration)[1]);
        Assert.Equal("edge.example.com", configuration.UpstreamHost);

        // A TLS profile gets no direct rules even when given a bypass path and addresses, but its
        // server becomes the given address.
        var tls = ConfigBuilder.Build(ProfileImporter.ImportOne(Links.Tls), bypassProcessPath: "/engines/xray.exe", upstreamAddresses: ["203.0.113.7"]);
        Assert.Empty(DirectRules(tls));
        Assert.Equal("203.0.113.7", (string?)Outbound(tls)["server"]);
    }

    [Fact]
    public void Build_RefusesUnusableProfilesPortsAndAddresses()
    {
        var tls = ProfileImporter.ImportOne(Links.Tls);

        Assert.Throws<NotSupportedException>(() => ConfigBuilder.Build(new VpnProfile("k", "AWG", "amneziawg", AwgConfig: "[Interface]")));
        Assert.Equal("Протокол профиля не соответствует ссылке.",
            Assert.Throws<FormatException>(() => ConfigBuilder.Build(tls with { Kind = "hysteria2" })).Message);
        Assert.Throws<FormatException>(() => ConfigBuilder.Build(tls with { Uri = null }));
        // Equal ports are refused, and so is 1023 as the second port.
        Assert.Throws<ArgumentOutOfRangeException>(() => ConfigBuilder.Build(tls, 20_000, 20_000));
        Assert.Throws<ArgumentOutOfRangeException>(() => ConfigBuilder.Build(tls, 1080, 1023));
        // A host name where an IP address is expected is refused.
        Assert.Throws<ArgumentException>(() => ConfigBuilder.Build(tls, upstreamAddresses: ["vpn.example.com"]));
    }

    [Theory]
    [InlineData(Links.Tls, "vless", "VLESS · TLS")]
    [InlineData(Links.Reality, "vless", "Reality")]
    [InlineData(Links.Xhttp, "vless", "VLESS · XHTTP")]
    [InlineData(Links.Hysteria2, "hysteria2", "Hysteria2")]
    [InlineData(null, "amneziawg", "AmneziaWG · недоступен")]
    [InlineData("vless://broken", "vless", "Неподдерживаемый профиль")]
    public void GetProtocolLabel_NamesEachKind(string? link, string kind, string label)
    {
        Assert.Equal(label, ConfigBuilder.GetProtocolLabel(new VpnProfile("k", "name", kind, link)));
    }
}
