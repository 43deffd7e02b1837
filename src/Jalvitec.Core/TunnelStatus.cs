/*
 * Immutable record of the tunnel state, with optional error text and egress IP.
 */
namespace Jalvitec.Core;

public sealed record TunnelStatus(TunnelState State, string? Error = null, string? EgressIp = null);
