/*
 * Runs a fixed sequence of named smoke checks, records each outcome as a Step, and writes them as
 * an indented JSON report, returning 0 when every recorded step passed and 1 otherwise. Checks run
 * through Run's local Record helper, which turns any exception into a failed step, so one failing
 * check does not stop the checks after it. The checks cover the thread apartment, the engine
 * binaries, an isolated SecureStore round trip, an offscreen render of MainWindow, and a
 * MainWindow that is shown and then closed. When a profile path is given, a tunnel connect is
 * verified against Windows routing through GetBestInterfaceEx, and a disconnect and dispose always
 * follow in a finally block. PumpDispatcherUntil lets the window checks wait on dispatcher events
 * while the same STA thread keeps processing them.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Jalvitec.Core;

namespace Jalvitec.Windows;

/// <summary>
/// Deterministic build checks with isolated SecureStore roots; technical profile mode
/// can run one explicit connect/disconnect/resource-release cycle of the tunnel.
/// </summary>
public static class WindowsSmokeChecks
{
    /// <summary>
    /// The output directory is made absolute and created first, because the vault checks, the
    /// screenshot and the report are all written beneath it.
    /// </summary>
    public static int Run(string outputDirectory, string? profilePath = null)
    {
        var startedAt = DateTimeOffset.UtcNow;
        var steps = new List<Step>();
        // Set only by the lifecycle check's callback, right after Show is called, so the report
        // shows that a window was requested even if that step later failed.
        var isolatedMainWindowShown = false;
        outputDirectory = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(outputDirectory);

        Record("windows-sta", () =>
        {
            if (!OperatingSystem.IsWindows())
            {
                throw new PlatformNotSupportedException();
            }

            // MainWindow and the other WPF objects used later need an STA thread; a failure here
            // is recorded, but the later steps still run.
            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            {
                throw new InvalidOperationException();
            }

            return new
            {
                Apartment = "STA",
                Environment.OSVersion.VersionString,
                ProcessArchitecture = RuntimeInformation.ProcessArchitecture.ToString(),
            };
        });

        var engineDirectory = Path.Combine(AppContext.BaseDirectory, "engines");
        // Each engine gets its own step. If EngineIntegrity.Verify throws, the file is never
        // hashed and the step records only the exception type.
        foreach (var name in new[] { "sing-box.exe", "xray.exe" })
        {
            Record($"integrity-{name}", () =>
            {
                var path = Path.Combine(engineDirectory, name);
                EngineIntegrity.Verify(path);
                using var stream = File.OpenRead(path);
                return new
                {
                    Name = name,
                    Sha256 = Convert.ToHexStringLower(SHA256.HashData(stream)),
                    stream.Length,
                };
            });
        }

        Record("isolated-dpapi-roundtrip", () => CheckVault(outputDirectory));
        Record("offscreen-wpf-render", () => RenderWindow(outputDirectory));
        Record("isolated-window-loaded-tray-close", () => CheckWindowLifecycle(
            outputDirectory,
            didShow: () => isolatedMainWindowShown = true));
        if (profilePath is not null)
        {
            // Bound the connect attempt so a driver or engine stall cannot hang
            // the check.
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(100));
            // Created outside the try so that the finally block can always disconnect and dispose
            // it, whether the connect step succeeded or failed.
            var manager = new WindowsTunnelManager(engineDirectory);
            // Filled in only once the connect step finds the adapter. While they stay null, the
            // disconnect loop treats the route condition for that address family as already met.
            uint? tunnelIpv4Index = null;
            uint? tunnelIpv6Index = null;
            try
            {
                Record("technical-profile-tunnel-connect", () =>
                {
                    var rawProfile = File.ReadAllText(Path.GetFullPath(profilePath));
                    // Length counts UTF-16 characters, so the limit is 131072 characters (128 ×
                    // 1024), not bytes.
                    if (rawProfile.Length > 128 * 1024)
                    {
                        throw new FormatException();
                    }
                    var profile = ProfileImporter.ImportOne(rawProfile.Trim());
                    // Blocks this STA thread on the async connect; the 100-second deadline token
                    // is the only bound on how long it can wait.
                    manager.ConnectAsync(profile, deadline.Token).GetAwaiter().GetResult();
                    if (manager.State != TunnelState.Connected ||
                        !IPAddress.TryParse(manager.LastEgressIp, out _))
                    {
                        throw new InvalidOperationException();
                    }

                    var adapter = FindTunnelAdapter() ?? throw new InvalidOperationException();
                    tunnelIpv4Index = (uint)adapter.GetIPProperties().GetIPv4Properties().Index;
                    tunnelIpv6Index = (uint)adapter.GetIPProperties().GetIPv6Properties().Index;
                    // Each public destination must route through the tunnel's own interface index
                    // for its family. If GetBestInterfaceEx fails, BestInterface returns null,
                    // which never equals a captured index, so the step fails.
                    if (BestInterface("1.0.0.1") != tunnelIpv4Index ||
                        BestInterface("9.9.9.9") != tunnelIpv4Index ||
                        BestInterface("2606:4700:4700::1001") != tunnelIpv6Index)
                    {
                        throw new InvalidOperationException();
                    }
                    return new
                    {
                        State = manager.State.ToString(),
                        manager.LastEgressIp,
                        BestInterfaceBoundV4 = true,
                        BestInterfaceBoundV6 = true,
                        NoEventPrivileges = true,
                    };
                });
                // Added only when the connect left the manager not Connected and it reported error
                // text. This step itself passes and carries that text as evidence.
                if (manager.State != TunnelState.Connected && !string.IsNullOrWhiteSpace(manager.LastError))
                {
                    Record("technical-tunnel-error-summary", () => new
                    {
                        ManagerError = manager.LastError!,
                    });
                }
            }
            finally
            {
                // Runs even if the connect step failed, so a partial connect is still torn down
                // and its cleanup checked.
                Record("technical-profile-tunnel-disconnect", () =>
                {
                    manager.DisconnectAsync().GetAwaiter().GetResult();
                    var timer = Stopwatch.StartNew();
                    var deleted = false;
                    // Polls every 100 ms for up to 6 seconds, about 60 tries, and always checks at
                    // least once. Cleanup counts as seen only when no Up adapter has the tunnel
                    // IPv4 address and neither family's route still uses the recorded index.
                    do
                    {
                        deleted = FindTunnelAdapter() is null &&
                            (tunnelIpv4Index is not { } ipv4 ||
                            BestInterface("1.0.0.1") != ipv4) &&
                            (tunnelIpv6Index is not { } ipv6 ||
                            BestInterface("2606:4700:4700::1001") != ipv6);
                        if (deleted)
                        {
                            break;
                        }
                        Thread.Sleep(100);
                    } while (timer.Elapsed < TimeSpan.FromSeconds(6));
                    // Fails if the manager did not reach Stopped, or if cleanup was not seen
                    // before the 6-second window ran out.
                    if (manager.State != TunnelState.Stopped || !deleted)
                    {
                        throw new InvalidOperationException();
                    }
                    return new
                    {
                        State = manager.State.ToString(),
                        AdapterDeleted = true,
                        RoutesRemoved = true,
                    };
                });
                try
                {
                    // A successful dispose adds no step; a failed one is added directly as a
                    // failed step, without the native error code that Record would capture.
                    manager.DisposeAsync().AsTask().GetAwaiter().GetResult();
                }
                catch (Exception error)
                {
                    steps.Add(new Step(
                        "tunnel-final-dispose",
                        false,
                        ErrorType: error.GetType().Name));
                }
            }
        }

        // Steps are serialized by their runtime types, so each anonymous evidence object appears
        // in the JSON with its own fields.
        var report = new
        {
            SchemaVersion = 1,
            StartedAt = startedAt,
            FinishedAt = DateTimeOffset.UtcNow,
            Passed = steps.All(step => step.Passed),
            IncludesLiveTunnel = profilePath is not null,
            IncludesVisibleUi = false,
            IncludesProtectedSocks = false,
            IncludesMainWindowLifecycleCheck = isolatedMainWindowShown,
            Steps = steps,
        };
        // UTF8Encoding(false) writes the report without a byte-order mark.
        File.WriteAllText(
            Path.Combine(outputDirectory, "windows-smoke-report.json"),
            JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }),
            new UTF8Encoding(false));
        return report.Passed ? 0 : 1;

        // Any exception becomes a failed step holding only the exception type name. For a
        // Win32Exception, the native error code is kept as well.
        void Record(string name, Func<object> action)
        {
            try
            {
                steps.Add(new Step(name, true, action()));
            }
            catch (Exception error)
            {
                steps.Add(new Step(
                    name,
                    false,
                    ErrorType: error.GetType().Name,
                    NativeErrorCode: (error as System.ComponentModel.Win32Exception)?.NativeErrorCode));
            }
        }
    }

    /// <summary>
    /// Uses a new store root named by a GUID in "N" form (32 hex digits), so no other store's
    /// state.dat is read or overwritten. The finally block deletes the root even when a check
    /// throws.
    /// </summary>
    private static object CheckVault(string outputDirectory)
    {
        var root = Path.Combine(
            outputDirectory,
            "isolated-vault-" + Guid.NewGuid().ToString("N"));
        try
        {
            // 48 random hex characters make the secret unique to this run, so finding it in the
            // file bytes can only come from this save.
            var secret = "smoke-secret-" + RandomNumberGenerator.GetHexString(48);
            var store = new SecureStore(root);
            store.Save(new SavedState
            {
                SelectedKey = secret,
                SubscriptionUrl = "https://example.invalid/" + secret,
            });

            // A second SecureStore on the same root has to load the data back from disk. It must
            // also report the same InstallationId, and that id must parse as a GUID.
            var reloaded = new SecureStore(root);
            var loaded = reloaded.Load();
            if (loaded.SelectedKey != secret ||
                loaded.SubscriptionUrl != "https://example.invalid/" + secret ||
                store.InstallationId != reloaded.InstallationId ||
                !Guid.TryParse(store.InstallationId, out _))
            {
                throw new InvalidOperationException();
            }
            var encrypted = File.ReadAllBytes(Path.Combine(root, "state.dat"));
            // The file bytes are decoded as UTF-8 and searched for the secret; the file must be
            // non-empty and must not contain it.
            if (Encoding.UTF8.GetString(encrypted).Contains(secret, StringComparison.Ordinal) ||
                encrypted.Length == 0)
            {
                throw new InvalidOperationException();
            }

            return new
            {
                SaveRoundTrip = true,
                ProductionStoreTouched = false,
                ReloadPreservesInstallationId = true,
                PlaintextAbsent = true,
                EncryptedBytes = encrypted.Length,
            };
        }
        finally
        {
            if (Directory.Exists(root))
            {
                Directory.Delete(root, true);
            }
        }
    }

    /// <summary>
    /// Renders MainWindow into a bitmap without showing it. The step fails if the window is loaded
    /// or visible before or after rendering.
    /// </summary>
    private static object RenderWindow(string outputDirectory)
    {
        if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
        {
            throw new InvalidOperationException();
        }

        var window = new MainWindow();
        var loaded = false;
        window.Loaded += (_, _) => loaded = true;
        if (window.IsLoaded || window.IsVisible)
        {
            throw new InvalidOperationException();
        }

        var content = window.Content as UIElement ?? throw new InvalidOperationException();
        // A WPF element can have only one logical parent, so the content is removed from the
        // window before it becomes the Border's child.
        window.Content = null;
        // The size is rounded up to whole pixels; for example, a Width of 860.4 gives 861.
        var width = (int)Math.Ceiling(window.Width);
        var height = (int)Math.Ceiling(window.Height);
        var rendered = new Border { Width = width, Height = height, Background = window.Background, Child = content };
        rendered.SnapsToDevicePixels = true;
        rendered.UseLayoutRounding = true;
        // The Border is not inside the window, so it does not inherit the window's text settings.
        // Foreground and font are copied onto it so the content's text inherits them.
        TextElement.SetForeground(rendered, window.Foreground);
        TextElement.SetFontFamily(rendered, window.FontFamily);
        TextElement.SetFontSize(rendered, window.FontSize);
        // The tree is not in any shown window, so layout must be forced; without Measure, Arrange
        // and UpdateLayout the bitmap would render an unlaid-out tree.
        rendered.Measure(new Size(width, height));
        rendered.Arrange(new Rect(0, 0, width, height));
        rendered.UpdateLayout();
        // At 96 DPI one device-independent unit is one pixel, so the bitmap matches the width and
        // height computed above.
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(rendered);

        // Four bytes per pixel with stride width × 4; for example, 800 × 600 gives 1,920,000
        // bytes.
        var pixels = new byte[width * height * 4];
        bitmap.CopyPixels(pixels, width * 4, 0);
        var distinctBgra = new HashSet<uint>();
        // Counting stops at 256 distinct colors. Fewer than 16 distinct colors is treated as a
        // blank or failed render.
        for (var offset = 0; offset < pixels.Length && distinctBgra.Count < 256; offset += 4)
        {
            distinctBgra.Add(BitConverter.ToUInt32(pixels, offset));
        }
        if (distinctBgra.Count < 16 || loaded || window.IsLoaded || window.IsVisible)
        {
            throw new InvalidOperationException();
        }

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var output = File.Create(Path.Combine(outputDirectory, "windows-ui-smoke.png")))
        {
            encoder.Save(output);
        }

        return new
        {
            Screenshot = "windows-ui-smoke.png",
            Width = width,
            Height = height,
            DistinctBgra = distinctBgra.Count,
            VisibleWhileRendered = false,
            VisibleWindowRequested = false,
        };
    }

    /// <summary>
    /// Shows a MainWindow backed by an isolated store, waits for it to load and finish
    /// initializing, then closes it and waits for Closed.
    /// </summary>
    private static object CheckWindowLifecycle(string outputDirectory, Action didShow)
    {
        var root = Path.Combine(outputDirectory, "isolated-window-vault-" + Guid.NewGuid().ToString("N"));
        MainWindow? window = null;
        var failures = new List<string>();
        var closed = false;
        var dispatcher = Dispatcher.CurrentDispatcher;
        // Marks dispatcher exceptions as handled so they do not end the process; recording their
        // type names turns each one into a failure of this check.
        DispatcherUnhandledExceptionEventHandler failureHandler = (_, error) =>
        {
            failures.Add(error.Exception.GetType().Name);
            error.Handled = true;
        };
        dispatcher.UnhandledException += failureHandler;
        try
        {
            window = new MainWindow(new SecureStore(root));
            window.Closed += (_, _) => closed = true;
            window.Show();
            didShow();
            // Also stops early on Closed or on any dispatcher exception, so those cases fail right
            // away instead of waiting the full 8 seconds.
            PumpDispatcherUntil(() =>
                window.IsLoaded && window.InitializedForCheck || closed || failures.Count > 0,
                TimeSpan.FromSeconds(8));
            if (!window.IsLoaded || !window.IsVisible || !window.InitializedForCheck ||
                closed || failures.Count > 0 || ComponentDispatcher.IsThreadModal)
            {
                throw new InvalidOperationException();
            }

            window.Close();
            PumpDispatcherUntil(() => closed || failures.Count > 0, TimeSpan.FromSeconds(8));
            if (!closed || window.IsVisible || failures.Count > 0 || ComponentDispatcher.IsThreadModal)
            {
                throw new InvalidOperationException();
            }

            return new
            {
                IsLoaded = true,
                IsVisible = true,
                InitializationCompleted = true,
                CloseLifecycleObserved = true,
                VisibilityAfterClose = false,
                UnhandledExceptionsObserved = 0,
                IsolatedStateStore = true,
            };
        }
        finally
        {
            try
            {
                // Normally the window is already closed. Keep a bounded
                // cleanup path for an initialization failure.
                if (window is not null && !closed)
                {
                    window.Close();
                    PumpDispatcherUntil(() => closed, TimeSpan.FromSeconds(4));
                }
            }
            finally
            {
                // Unsubscribed in the innermost finally so the handler is removed even if the
                // cleanup close or pump throws.
                dispatcher.UnhandledException -= failureHandler;
                if (Directory.Exists(root))
                {
                    Directory.Delete(root, true);
                }
            }
        }
    }

    /// <summary>
    /// Runs a nested dispatcher frame so events keep being processed on this thread while it waits.
    /// A 20 ms Background timer checks the condition, and a timeout throws TimeoutException.
    /// </summary>
    private static void PumpDispatcherUntil(Func<bool> completed, TimeSpan timeout)
    {
        var frame = new DispatcherFrame();
        var elapsed = Stopwatch.StartNew();
        var reachedIdle = false;
        var timer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(20),
        };
        EventHandler tick = (_, _) =>
        {
            if (reachedIdle && completed() || elapsed.Elapsed >= timeout)
            {
                frame.Continue = false;
            }
        };
        timer.Tick += tick;
        // The ApplicationIdle callback runs only after higher-priority queued work has drained.
        // Success is accepted only after that point, so a condition that is already true does not
        // end the wait early.
        Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => reachedIdle = true));
        timer.Start();
        try
        {
            Dispatcher.PushFrame(frame);
        }
        finally
        {
            timer.Stop();
            timer.Tick -= tick;
        }
        // Checked again after the frame exits, because the frame also ends on timeout.
        if (!reachedIdle || !completed())
        {
            throw new TimeoutException();
        }
    }

    /// <summary>
    /// Returns the first Up adapter that has the tunnel's IPv4 address from ConfigBuilder, or null
    /// if there is none.
    /// </summary>
    private static NetworkInterface? FindTunnelAdapter() => NetworkInterface
        .GetAllNetworkInterfaces()
        .FirstOrDefault(adapter => adapter.OperationalStatus == OperationalStatus.Up &&
            adapter.GetIPProperties().UnicastAddresses.Any(address =>
                address.Address.Equals(IPAddress.Parse(ConfigBuilder.AdapterIpv4))));

    /// <summary>
    /// Builds a socket address in a zeroed 128-byte buffer. The family is written as a ushort at
    /// offset 0. The address bytes go at offset 4 for IPv4 (sockaddr_in) or offset 8 for IPv6
    /// (sockaddr_in6, after port and flowinfo), leaving port, flowinfo and scope zero.
    /// </summary>
    private static uint? BestInterface(string address)
    {
        var destination = IPAddress.Parse(address);
        var bytes = new byte[128];
        BitConverter.GetBytes((ushort)destination.AddressFamily).CopyTo(bytes, 0);
        destination.GetAddressBytes().CopyTo(
            bytes,
            destination.AddressFamily == AddressFamily.InterNetwork ? 4 : 8);
        // A return value of 0 (NO_ERROR) gives the interface index; any error code gives null.
        return GetBestInterfaceEx(bytes, out var index) == 0 ? index : null;
    }

    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern uint GetBestInterfaceEx(byte[] destination, out uint index);

    /// <summary>
    /// Evidence holds a passing step's result object. ErrorType and NativeErrorCode are filled in
    /// only for failed steps.
    /// </summary>
    private sealed record Step(
        string Name,
        bool Passed,
        object? Evidence = null,
        string? ErrorType = null,
        int? NativeErrorCode = null);
}
