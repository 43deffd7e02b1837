namespace Jalvitec.Core;

/// <summary>
/// Tunnel lifecycle: Stopped, then Connecting, then Connected; any failure or disconnect returns to Stopped.
/// </summary>
public enum TunnelState
{
    Stopped,
    Connecting,
    Connected,
}
