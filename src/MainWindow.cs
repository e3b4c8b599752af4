/*
 * Hosts the agent portal in a WebView2 browser inside a WPF window, with an overlay that shows
 * loading progress or a failure with a retry button. WindowLoaded checks for the WebView2 runtime
 * and installs it silently if it is missing. It then creates a browser environment with a per-user
 * data folder, wires the navigation handlers and navigates to HomeUrl. ShowLoading and ShowFailure
 * switch the overlay, the orbit animation and a 45-second timer that turns a stalled load into a
 * failure. The flags initializing and closing guard against re-entry and against UI work after
 * close, and workspaceShown and activeNavigationId decide how each navigation event updates the
 * screen.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Telsalix.AgentDesktop;

public partial class MainWindow : Window
{
    private const string HomeUrl = "https://agents.telsalix.example/";

    private bool initializing;
    private bool closing;
    private bool workspaceShown;
    /// <summary>
    /// Set only for navigations that pass the scheme check; while it is 0, NavigationCompleted
    /// ignores every event.
    /// </summary>
    private ulong activeNavigationId;
    /// <summary>
    /// Tick calls ShowFailure, which stops the timer, so each Start produces at most one timeout.
    /// </summary>
    private readonly DispatcherTimer loadingTimer = new() { Interval = TimeSpan.FromSeconds(45) };

    public MainWindow()
    {
        InitializeComponent();
        Browser.DefaultBackgroundColor = System.Drawing.Color.FromArgb(244, 247, 251);
        loadingTimer.Tick += (_, _) => ShowFailure("This is taking longer than expected. Check your connection and try again.");
        // Sets closing first so that awaited continuations in WindowLoaded and late browser events
        // skip UI work once the browser is disposed.
        Closed += (_, _) =>
        {
            closing = true;
            loadingTimer.Stop();
            OrbitRotation.BeginAnimation(RotateTransform.AngleProperty, null);
            Browser.Dispose();
        };
        ShowLoading("Connecting to your agent portal. Please wait...");
    }

    /// <summary>
    /// Runs on Loaded and again from RetryClicked. The guard stops a second setup while one is
    /// awaiting or after the browser core already exists.
    /// </summary>
    private async void WindowLoaded(object sender, RoutedEventArgs e)
    {
        if (initializing || Browser.CoreWebView2 is not null)
        {
            return;
        }

        initializing = true;
        try
        {
            try
            {
                // Used only as a probe: it throws WebView2RuntimeNotFoundException when no runtime
                // is installed, and its return value is ignored.
                CoreWebView2Environment.GetAvailableBrowserVersionString();
            }
            catch (WebView2RuntimeNotFoundException)
            {
                // The timeout is off because a download and install can outlast the 45-second
                // timer.
                ShowLoading("Installing the browser component. This may take a few minutes...", timeout: false);
                Status.Text = "Installing Microsoft WebView2. Please wait; internet access is required…";
                var setup = Path.Combine(AppContext.BaseDirectory, "MicrosoftEdgeWebview2Setup.exe");
                using var installer = Process.Start(new ProcessStartInfo(setup, "/silent /install")
                {
                    UseShellExecute = false,
                });
                if (installer is null)
                {
                    throw new InvalidOperationException("Could not start WebView2 installation.");
                }
                await installer.WaitForExitAsync();
                // Probes again after the installer exits; if the runtime is still missing, the
                // exception reaches the outer catch and shows the failure screen.
                CoreWebView2Environment.GetAvailableBrowserVersionString();
            }
            // The window may have closed during the install, and Closed disposes the browser.
            if (closing)
            {
                return;
            }
            ShowLoading("Connecting to your agent portal. Please wait...");
            // A fixed folder under LocalApplicationData keeps the browser profile, such as
            // cookies, between runs.
            var userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Telsalix", "Agents", "WebView2");
            var environment = await CoreWebView2Environment.CreateAsync(null, userData);
            await Browser.EnsureCoreWebView2Async(environment);
            if (closing)
            {
                return;
            }
            var core = Browser.CoreWebView2 ?? throw new InvalidOperationException("Browser initialization did not complete.");

            // Pop-ups never open inside the app; OpenExternal either passes them to the system or
            // drops them.
            core.NewWindowRequested += (_, args) =>
            {
                args.Handled = true;
                OpenExternal(args.Uri);
            };
            core.NavigationStarting += (_, args) =>
            {
                var isBlocked = Uri.TryCreate(args.Uri, UriKind.Absolute, out var destination)
                    && destination.Scheme is not ("https" or "about");
                if (isBlocked)
                {
                    args.Cancel = true;
                    OpenExternal(args.Uri);
                    return;
                }
                activeNavigationId = args.NavigationId;
                // Before the first successful load, or while the overlay is up after a failure,
                // the full loading screen is used. Otherwise the current page stays visible.
                if (!workspaceShown || LoadingScreen.Visibility == Visibility.Visible)
                {
                    ShowLoading("Connecting to your agent portal. Please wait...");
                }
                else
                { // In-workspace navigation: keep the page visible with a small progress cue.
                    NavigationProgress.Visibility = Visibility.Visible;
                    // Stop then Start restarts the 45-second countdown from this navigation.
                    loadingTimer.Stop();
                    loadingTimer.Start();
                }
                Status.Text = "Loading…";
            };
            core.NavigationCompleted += (_, args) =>
            {
                // Ignores completions that belong to a navigation replaced by a newer one.
                if (closing || activeNavigationId == 0 || args.NavigationId != activeNavigationId)
                {
                    return;
                }

                // If an intermediate navigation is canceled, the next real document
                // has a new navigation id and can update the workspace. In the workspace the
                // current page stays, so its progress cue and countdown stop until one starts.
                if (args.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled)
                {
                    if (workspaceShown && LoadingScreen.Visibility != Visibility.Visible)
                    {
                        loadingTimer.Stop();
                        NavigationProgress.Visibility = Visibility.Collapsed;
                        Status.Text = "Ready";
                    }
                    return;
                }
                // An HTTP status of 400 or higher counts as a failure even when the navigation
                // itself succeeded.
                if (!args.IsSuccess || args.HttpStatusCode >= 400)
                {
                    ShowFailure("Unable to load the portal. Check your internet connection and try again.");
                    return;
                }
                loadingTimer.Stop();
                // Stops the infinite orbit animation before the page is revealed.
                OrbitRotation.BeginAnimation(RotateTransform.AngleProperty, null);
                LoadingScreen.Visibility = Visibility.Collapsed;
                Browser.Visibility = Visibility.Visible;
                workspaceShown = true;
                Toolbar.Visibility = Visibility.Visible;
                Status.Visibility = Visibility.Visible;
                NavigationProgress.Visibility = Visibility.Collapsed;
                Status.Text = "Ready";
            };
            core.ProcessFailed += (_, _) => ShowFailure("The browser stopped unexpectedly. Please restart the app.");
            // Leaving Handled false keeps the browser's default download handling.
            core.DownloadStarting += (_, args) => args.Handled = false;
            // Setting Source raises NavigationStarting, which records the id that the completion
            // handler matches.
            Browser.Source = new Uri(HomeUrl);
        }
        catch (Exception)
        {
            // No failure screen after close, because the controls and browser are being torn down.
            if (!closing)
            {
                ShowFailure("Unable to start the workspace. Check your connection and try again. Microsoft Edge WebView2 Runtime is required.");
            }
        }
        finally
        {
            // Cleared on every exit path so Retry can start setup again.
            initializing = false;
        }
    }

    private static void OpenExternal(string address)
    {
        // Only https, mailto, tel and whatsapp links leave the app; any other link is dropped
        // silently.
        if (!Uri.TryCreate(address, UriKind.Absolute, out var destination)
            || destination.Scheme is not ("https" or "mailto" or "tel" or "whatsapp"))
        {
            return;
        }
        try
        {
            // Shell execute hands the address to whatever handler the system has registered for
            // that scheme.
            Process.Start(new ProcessStartInfo(destination.AbsoluteUri) { UseShellExecute = true });
        }
        catch
        {
            // Any exception from Process.Start, such as a scheme with no handler, ends here.
            MessageBox.Show("No application is available to open this link.", "Telsalix Agents");
        }
    }

    private void ShowLoading(string message, bool timeout = true)
    {
        if (closing)
        {
            return;
        }
        Browser.Visibility = Visibility.Hidden;
        LoadingScreen.Visibility = Visibility.Visible;
        LoadingTitle.Text = "Welcome to Telsalix Agents";
        NavigationProgress.Visibility = Visibility.Collapsed;
        LoadingMessage.Text = message;
        LoadingProgress.Visibility = Visibility.Visible;
        RetryButton.Visibility = Visibility.Collapsed;
        Status.Text = message;
        // Slow continuous orbit of the loading graphic. Explicitly stop when the
        // workspace arrives, so HTML/WPF animations do not contend for the GPU.
        OrbitRotation.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 360, TimeSpan.FromSeconds(3))
        {
            RepeatBehavior = RepeatBehavior.Forever,
        });
        // Always stops first, so a call with timeout false leaves no earlier countdown running.
        loadingTimer.Stop();
        if (timeout)
        {
            loadingTimer.Start();
        }
    }

    private void ShowFailure(string message)
    {
        if (closing)
        {
            return;
        }
        // Stops the timer so a pending timeout cannot show a second failure.
        loadingTimer.Stop();
        NavigationProgress.Visibility = Visibility.Collapsed;
        Browser.Visibility = Visibility.Hidden;
        LoadingScreen.Visibility = Visibility.Visible;
        OrbitRotation.BeginAnimation(RotateTransform.AngleProperty, null);
        LoadingTitle.Text = "Let's get you connected";
        LoadingMessage.Text = message;
        LoadingProgress.Visibility = Visibility.Collapsed;
        RetryButton.Visibility = Visibility.Visible;
        Status.Text = message;
    }

    private void RetryClicked(object sender, RoutedEventArgs e)
    {
        if (initializing)
        {
            return;
        }
        // The browser core is still null when setup failed before it was created, so setup runs
        // again instead of a reload.
        if (Browser.CoreWebView2 is null)
        {
            WindowLoaded(sender, e);
            return;
        }
        ShowLoading("Reconnecting to your agent portal...");
        try
        {
            // An about: page, such as a blank page, has nothing to reload, so the portal home is
            // loaded instead.
            if (Browser.Source is null || Browser.Source.Scheme == "about")
            {
                Browser.Source = new Uri(HomeUrl);
            }
            else
            {
                Browser.Reload();
            }
        }
        catch (InvalidOperationException)
        {
            // An InvalidOperationException from Source or Reload is shown as needing an app
            // restart.
            ShowFailure("The browser needs to restart. Please close and reopen the app.");
        }
    }

    private void BackClicked(object sender, RoutedEventArgs e)
    {
        // Does nothing when there is no earlier entry in the history.
        if (Browser.CanGoBack)
        {
            Browser.GoBack();
        }
    }

    private void ReloadClicked(object sender, RoutedEventArgs e)
    {
        // Reload and Home do nothing until the browser core exists.
        if (Browser.CoreWebView2 is not null)
        {
            Browser.Reload();
        }
    }

    private void HomeClicked(object sender, RoutedEventArgs e)
    {
        if (Browser.CoreWebView2 is not null)
        {
            Browser.Source = new Uri(HomeUrl);
        }
    }
}
