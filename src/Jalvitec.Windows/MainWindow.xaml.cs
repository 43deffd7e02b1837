/*
 * Window that fetches a subscription over HTTPS, lists its profiles, and connects or disconnects
 * the selected one through WindowsTunnelManager. The `state` record is replaced with `with` and
 * written through SecureStore whenever the subscription address or selected profile key changes,
 * so the next run restores both in OnLoaded. `connecting` and `connectTask` tie the connect click
 * to StopAsync, so a stop, or a close, first cancels and awaits any running connect before
 * disconnecting. Closing is cancelled once and only allowed through after StopAsync has finished.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Jalvitec.Core;

namespace Jalvitec.Windows;

/// <summary>
/// The one screen: the subscription address, its profiles, the connect button and the status line.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Shared by every window; when the 30-second timeout runs out, GetStringAsync throws, and the
    /// callers' catch blocks show that message in the status line.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly SecureStore store;
    private readonly WindowsTunnelManager tunnel = new(Path.Combine(AppContext.BaseDirectory, "engines"));
    private SavedState state = new();
    /// <summary>
    /// Token source of the latest connect; StopAsync cancels it, and ShowState reads its
    /// cancellation flag to tell a user stop from a failure.
    /// </summary>
    private CancellationTokenSource? connecting;
    /// <summary>
    /// Starts as a completed task so StopAsync can await it even if no connect has ever run.
    /// </summary>
    private Task connectTask = Task.CompletedTask;
    /// <summary>
    /// Set after the engines are stopped, so the Close queued from OnClosing passes through instead
    /// of being cancelled again.
    /// </summary>
    private bool stoppedForClose;

    public MainWindow()
        : this(new SecureStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jalvitec")))
    {
    }

    public MainWindow(SecureStore store)
    {
        this.store = store;
        InitializeComponent();
        Loaded += OnLoaded;
        Closing += OnClosing;
    }

    /// <summary>
    /// True once Loaded has restored the saved state, also when reloading the subscription failed.
    /// </summary>
    public bool InitializedForCheck { get; private set; }

    /// <summary>
    /// async void: nothing awaits it, so every failure is caught here and shown as status, and
    /// InitializedForCheck is set on both paths.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            state = store.Load();
            SubscriptionBox.Text = state.SubscriptionUrl;
            // The saved address defaults to empty, so a first run makes no request.
            if (state.SubscriptionUrl.Length > 0)
            {
                await LoadSubscriptionAsync(state.SubscriptionUrl);
            }
        }
        catch (Exception error)
        {
            StatusText.Text = error.Message;
        }
        InitializedForCheck = true;
    }

    private async void OnLoadClick(object sender, RoutedEventArgs e)
    {
        try
        {
            await LoadSubscriptionAsync(SubscriptionBox.Text.Trim());
        }
        catch (Exception error)
        {
            StatusText.Text = error.Message;
        }
    }

    private async Task LoadSubscriptionAsync(string address)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new FormatException("Адрес подписки должен начинаться с https://.");
        }
        LoadButton.IsEnabled = false;
        StatusText.Text = "Загрузка подписки…";
        try
        {
            // If the download or import throws, the old list, the saved address and the selection
            // stay as they were.
            var profiles = ProfileImporter.Import(await Http.GetStringAsync(uri));
            var items = profiles
                .Select(profile => new ListBoxItem { Content = $"{profile.Name} · {ConfigBuilder.GetProtocolLabel(profile)}", Tag = profile })
                .ToList();
            ProfileList.ItemsSource = items;
            // The address is saved only after a successful import.
            state = state with { SubscriptionUrl = address };
            store.Save(state);
            // Reselects the saved profile by key; with no match FirstOrDefault gives null and the
            // selection is cleared. This assignment raises OnProfileSelected.
            ProfileList.SelectedItem = items.FirstOrDefault(item => ((VpnProfile)item.Tag).Key == state.SelectedKey);
            StatusText.Text = $"Загружено профилей: {profiles.Count}.";
        }
        finally
        {
            // Re-enabled whether the load succeeded or threw.
            LoadButton.IsEnabled = true;
        }
    }

    private void OnProfileSelected(object sender, SelectionChangedEventArgs e)
    {
        // Saves only when the key actually changes, so reselecting the saved profile after a load
        // does not rewrite the store.
        if ((ProfileList.SelectedItem as ListBoxItem)?.Tag is VpnProfile profile && profile.Key != state.SelectedKey)
        {
            state = state with { SelectedKey = profile.Key };
            store.Save(state);
        }
    }

    private async void OnConnectClick(object sender, RoutedEventArgs e)
    {
        // Connecting and Connected both make the button act as disconnect.
        if (tunnel.State != TunnelState.Stopped)
        {
            await StopAsync();
            ShowState();
            return;
        }
        if ((ProfileList.SelectedItem as ListBoxItem)?.Tag is not VpnProfile profile)
        {
            StatusText.Text = "Выберите профиль.";
            return;
        }
        connecting = new CancellationTokenSource();
        // The task is stored before it is awaited, so a second click or a close during Connecting
        // can reach it through StopAsync.
        connectTask = tunnel.ConnectAsync(profile, connecting.Token);
        ShowState();
        try
        {
            await connectTask;
        }
        catch (Exception)
        {
            // The manager keeps the message in LastError, which ShowState prints.
        }
        // Shown again once the connect ends, as Connected or as Stopped with the manager's error.
        ShowState();
    }

    /// <summary>
    /// Cancels a connect in progress, waits for it to clean up, then stops the engines.
    /// </summary>
    private async Task StopAsync()
    {
        // Cancelling first keeps the await below from waiting out a full connect.
        connecting?.Cancel();
        try
        {
            await connectTask;
        }
        catch (Exception)
        {
            // A cancelled or failed connect has already stopped what it started.
        }
        // Runs even when the connect had already finished, so a Connected tunnel is torn down.
        await tunnel.DisconnectAsync();
    }

    private void ShowState()
    {
        ConnectButton.Content = tunnel.State == TunnelState.Stopped ? "Подключить" : "Отключить";
        // An error is shown only if the last connect was not cancelled, so a user stop reads as
        // disconnected instead of printing the cancellation error.
        StatusText.Text = tunnel.State switch
        {
            TunnelState.Connecting => "Подключение…",
            TunnelState.Connected => $"Подключено. Внешний IP: {tunnel.LastEgressIp}",
            _ when connecting is { IsCancellationRequested: false } && tunnel.LastError is { } error => error,
            _ => "Отключено",
        };
    }

    /// <summary>
    /// The first close is held until the engines have stopped, then the window closes for real, so
    /// no engine outlives the program.
    /// </summary>
    private async void OnClosing(object? sender, CancelEventArgs e)
    {
        if (stoppedForClose)
        {
            return;
        }
        e.Cancel = true;
        await StopAsync();
        stoppedForClose = true;
        // The flag is set before the queued Close, so the OnClosing call it raises returns without
        // cancelling.
        _ = Dispatcher.InvokeAsync(Close);
    }
}
