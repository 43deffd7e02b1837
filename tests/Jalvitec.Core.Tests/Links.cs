/*
 * Fixed links, one per supported kind: VLESS over TLS, VLESS with Reality, VLESS over XHTTP, and
 * Hysteria2. The VLESS links share one UUID, and their fragments are the expected profile names.
 */
namespace Jalvitec.Core.Tests;

/// <summary>
/// Links built for the tests; no address in them is ever contacted.
/// </summary>
internal static class Links
{
    internal const string Id = "6f1c2a4e-0b7d-4c1e-9a3f-2d5e8b7c9a10";
    internal const string Tls = $"vless://{Id}@vpn.example.com:443?security=tls&sni=front.example.com&fp=firefox#Tls%20one";
    internal const string RealityKey = "AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA";
    internal const string Reality = $"vless://{Id}@reality.example.com:8443?security=reality&pbk={RealityKey}&sid=0a1b&flow=xtls-rprx-vision#Reality";
    /// <summary>
    /// No port is given, and the path is percent-encoded as %2Fx.
    /// </summary>
    internal const string Xhttp = $"vless://{Id}@edge.example.com?security=tls&type=xhttp&path=%2Fx&mode=packet-up#XHTTP";
    internal const string Hysteria2 = "hy2://secret@hy.example.com:8443?obfs=salamander&obfs-password=pw&upmbps=50";
}
