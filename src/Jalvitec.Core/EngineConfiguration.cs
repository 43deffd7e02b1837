namespace Jalvitec.Core;

/// <summary>
/// Immutable view over the launcher's generated config — exposes the
/// two JSON artefacts (sing-box, xray) plus the upstream host, the
/// loopback SOCKS credentials and the probe and upstream SOCKS ports.
/// </summary>
public sealed record EngineConfiguration(
    string SingBoxJson,
    string? XrayJson,
    string UpstreamHost,
    string LoopbackUsername,
    string LoopbackPassword,
    int ProbePort,
    int UpstreamSocksPort);
