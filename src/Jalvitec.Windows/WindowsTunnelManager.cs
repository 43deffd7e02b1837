/*
 * Connects one profile by building its engine configurations, checking the engine executables,
 * writing each configuration into a temp folder and launching the engines, then waiting until the
 * probe port accepts and reading the egress IP through it. The engines list is shared by Start,
 * WaitForProbePortAsync and DisconnectAsync. Any failure inside ConnectAsync runs DisconnectAsync
 * before rethrowing, which stops every tracked engine, deletes the folder and leaves State at
 * Stopped.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Jalvitec.Core;

namespace Jalvitec.Windows;

/// <summary>
/// Runs the verified sing-box engine, with xray behind it for VLESS over XHTTP, and reports the
/// tunnel's state, its egress IP and the last error.
/// </summary>
public sealed class WindowsTunnelManager(string engineDirectory) : IAsyncDisposable
{
    /// <summary>
    /// HTTPS address that answers with the caller's IP address as plain text.
    /// </summary>
    private const string EgressIpUrl = "https://api.ipify.org";

    /// <summary>
    /// Per-user folder for the configuration files; they hold the loopback credentials, so they are
    /// deleted whenever the engines stop.
    /// </summary>
    private static readonly string WorkingDirectory = Path.Combine(Path.GetTempPath(), "Jalvitec");

    /// <summary>
    /// Filled by Start in launch order and emptied only by DisconnectAsync.
    /// </summary>
    private readonly List<Process> engines = [];

    public TunnelState State { get; private set; } = TunnelState.Stopped;

    public string? LastEgressIp { get; private set; }

    public string? LastError { get; private set; }

    public async Task ConnectAsync(VpnProfile profile, CancellationToken cancellationToken)
    {
        State = TunnelState.Connecting;
        LastError = null;
        LastEgressIp = null;
        try
        {
            var singBoxPath = Path.Combine(engineDirectory, "sing-box.exe");
            var xrayPath = Path.Combine(engineDirectory, "xray.exe");
            var configuration = ConfigBuilder.Build(profile);
            // The first Build only supplies UpstreamHost; when xray is needed, the configuration
            // is rebuilt with the xray path and every resolved address.
            if (configuration.XrayJson is not null)
            {
                // The helper's own traffic to the server must stay out of the tunnel it feeds.
                var addresses = await Dns.GetHostAddressesAsync(configuration.UpstreamHost, cancellationToken).ConfigureAwait(false);
                configuration = ConfigBuilder.Build(profile, bypassProcessPath: xrayPath, upstreamAddresses: [.. addresses.Select(address => address.ToString())]);
            }
            // Verification comes before the working folder is created or any engine starts.
            EngineIntegrity.Verify(singBoxPath);
            if (configuration.XrayJson is not null)
            {
                EngineIntegrity.Verify(xrayPath);
            }

            Directory.CreateDirectory(WorkingDirectory);
            if (configuration.XrayJson is not null)
            {
                // xray is launched before sing-box, so DisconnectAsync also stops them in that
                // order.
                Start(xrayPath, "xray.json", configuration.XrayJson);
            }
            Start(singBoxPath, "sing-box.json", configuration.SingBoxJson);
            await WaitForProbePortAsync(configuration.ProbePort, cancellationToken).ConfigureAwait(false);
            LastEgressIp = await FetchEgressIpAsync(configuration, cancellationToken).ConfigureAwait(false);
            State = TunnelState.Connected;
        }
        catch (Exception error)
        {
            // DisconnectAsync runs before LastError is set and does not clear it, so the message
            // survives the cleanup while State returns to Stopped.
            await DisconnectAsync().ConfigureAwait(false);
            LastError = error.Message;
            throw;
        }
    }

    public async Task DisconnectAsync()
    {
        foreach (var engine in engines)
        {
            if (!engine.HasExited)
            {
                // Engines that already exited skip Kill but are still awaited and disposed.
                engine.Kill(entireProcessTree: true);
            }
            await engine.WaitForExitAsync().ConfigureAwait(false);
            engine.Dispose();
        }
        engines.Clear();
        // Recursive delete, removing both configuration files.
        if (Directory.Exists(WorkingDirectory))
        {
            Directory.Delete(WorkingDirectory, true);
        }
        State = TunnelState.Stopped;
        LastEgressIp = null;
    }

    /// <summary>
    /// Repeated calls find an empty list and only recheck the folder.
    /// </summary>
    public async ValueTask DisposeAsync() => await DisconnectAsync().ConfigureAwait(false);

    private void Start(string enginePath, string configurationName, string json)
    {
        var configurationPath = Path.Combine(WorkingDirectory, configurationName);
        File.WriteAllText(configurationPath, json);
        var start = new ProcessStartInfo(enginePath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = engineDirectory,
        };
        // ArgumentList quotes each argument separately, so a configuration path containing spaces
        // reaches the engine as one argument.
        start.ArgumentList.Add("run");
        start.ArgumentList.Add("-c");
        start.ArgumentList.Add(configurationPath);
        // Each process is tracked as soon as it starts, so a later failure still kills it.
        engines.Add(Process.Start(start) ?? throw new InvalidOperationException("Не удалось запустить VPN ядро."));
    }

    private async Task WaitForProbePortAsync(int port, CancellationToken cancellationToken)
    {
        // sing-box opens the health inbound once it runs; the wait is bounded at 30 seconds.
        for (var waited = Stopwatch.StartNew(); waited.Elapsed < TimeSpan.FromSeconds(30);)
        {
            // An engine that exits early ends the wait at once instead of after the full 30
            // seconds.
            if (engines.Any(engine => engine.HasExited))
            {
                throw new InvalidOperationException("VPN ядро завершило работу при запуске.");
            }
            // A fresh client for each attempt, disposed when the loop iteration ends.
            using var probe = new TcpClient();
            try
            {
                await probe.ConnectAsync(IPAddress.Loopback, port, cancellationToken).ConfigureAwait(false);
                return;
            }
            catch (SocketException)
            {
                // Retries every 200 ms, so at most about 150 attempts fit in 30 seconds.
                // Cancellation surfaces from Delay or ConnectAsync as an exception that
                // ConnectAsync's catch handles.
                await Task.Delay(200, cancellationToken).ConfigureAwait(false);
            }
        }
        throw new TimeoutException("VPN ядро не запустилось вовремя.");
    }

    private static async Task<string> FetchEgressIpAsync(EngineConfiguration configuration, CancellationToken cancellationToken)
    {
        // The health inbound is routed into the tunnel, so the address seen is the tunnel's egress.
        using var http = new HttpClient(new HttpClientHandler
        {
            Proxy = new WebProxy($"http://127.0.0.1:{configuration.ProbePort}")
            {
                Credentials = new NetworkCredential(configuration.LoopbackUsername, configuration.LoopbackPassword),
            },
            UseProxy = true,
        })
        {
            // The timeout covers the whole request, including the connection through the tunnel.
            Timeout = TimeSpan.FromSeconds(20),
        };
        var text = (await http.GetStringAsync(EgressIpUrl, cancellationToken).ConfigureAwait(false)).Trim();
        // A response that does not parse as an IP address, such as an error page, is treated as a
        // failure.
        return IPAddress.TryParse(text, out _)
            ? text
            : throw new InvalidOperationException("Не удалось определить внешний IP адрес VPN.");
    }
}
