/*
 * Hosts the app's main window: the constructor sizes and centres it for the monitor's DPI, ties
 * taskbar progress to view-model changes, asks before closing while scanned files are held, picks
 * the start page and starts update and GPU image checks. NavigateTo only changes the navigation
 * selection, and Nav_SelectionChanged maps the selected tag to a page type and navigates the
 * frame. One cancellation source is shared by the background checks and is cancelled when the
 * window closes.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Cinema_Guard.Services;
using Cinema_Guard.ViewModels;
using Cinema_Guard.Views;
using CinemaGuard.Core;
using CinemaGuard.Core.Logging;
using CinemaGuard.Core.Tools;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Graphics;
using WinRT.Interop;

namespace Cinema_Guard
{
    public sealed partial class MainWindow : Window
    {
        private const int MinimumWidth = 1040;
        private const int MinimumHeight = 680;
        public const string ExtensionUrl = "https://chromewebstore.google.com/detail/cinema-guard/EXTENSION_ID";

        private readonly TaskbarProgress _taskbar;
        private readonly CancellationTokenSource _updateCheck = new CancellationTokenSource();
        /// <summary>
        /// Set once the user agrees or the dialog fails, so the second Close call passes through
        /// the Closing handler without asking again.
        /// </summary>
        private bool _closeConfirmed;

        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(nint hwnd);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(nint hwnd);

        public MainViewModel ViewModel => App.MainViewModel;

        public MainWindow()
        {
            InitializeComponent();
            ExtendsContentIntoTitleBar = true;
            SetTitleBar(TitleBar);

            // GetDpiForWindow reports 96 at 100% scaling, so 144 gives a scale of 1.5; a zero
            // result would shrink every size to zero, so it falls back to 1.
            double scale = GetDpiForWindow(WindowNative.GetWindowHandle(this)) / 96d;
            if (scale <= 0d)
            {
                scale = 1d;
            }

            RectInt32 workArea = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
            // The 1240x860 logical size is scaled to physical pixels and capped at the work area:
            // at scale 1.5 the width is 1860, which fits a 1920-wide work area and leaves a left
            // offset of 30.
            int width = Math.Min((int)(1240d * scale), workArea.Width);
            int height = Math.Min((int)(860d * scale), workArea.Height);
            AppWindow.Resize(new SizeInt32(width, height));
            AppWindow.Move(new PointInt32(
                workArea.X + Math.Max(0, (workArea.Width - width) / 2),
                workArea.Y + Math.Max(0, (workArea.Height - height) / 2)));

            if (AppWindow.Presenter is OverlappedPresenter presenter)
            {
                // Minimums are capped to the work area too, so a small or highly scaled screen
                // never forces a minimum larger than itself.
                presenter.PreferredMinimumWidth = Math.Min((int)(MinimumWidth * scale), workArea.Width);
                presenter.PreferredMinimumHeight = Math.Min((int)(MinimumHeight * scale), workArea.Height);
            }

            string iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico");
            // The icon is optional; without the file the window keeps its default icon.
            if (File.Exists(iconPath))
            {
                AppWindow.SetIcon(iconPath);
            }

            AppWindow.TitleBar.ButtonBackgroundColor = Colors.Transparent;
            AppWindow.TitleBar.ButtonInactiveBackgroundColor = Colors.Transparent;

            _taskbar = new TaskbarProgress(WindowNative.GetWindowHandle(this));
            ViewModel.PropertyChanged += ViewModel_PropertyChanged;

            // The handler is async, so Cancel must be set before the first await to take effect;
            // if the user confirms, the window is closed again explicitly.
            AppWindow.Closing += async (_, e) =>
            {
                int heldCount = ViewModel.HeldScanCount;
                // With no held scans, or after confirmation, closing proceeds untouched.
                if (heldCount == 0 || _closeConfirmed)
                {
                    return;
                }

                e.Cancel = true;
                bool close;
                try
                {
                    close = await Dialogs.ConfirmAsync(
                        Content.XamlRoot,
                        "Close Cinema Guard?",
                        (heldCount == 1 ? "One file has" : $"{heldCount} files have")
                            + " been scanned but not censored yet. Closing forgets "
                            + (heldCount == 1 ? "its words and your review of them; it is" : "their words and your review of them; they are")
                            + " scanned again next time.",
                        "Close",
                        "Keep open");
                }
                catch (Exception ex)
                {
                    Log.Warn("Could not ask before closing: " + ex.Message);
                    // If the question cannot be shown, closing goes ahead rather than leaving a
                    // window that can never close.
                    close = true;
                }

                if (!close)
                {
                    return;
                }

                _closeConfirmed = true;
                Close();
            };

            Closed += (_, _) =>
            {
                // Background checks are cancelled first, then work is stopped and any pending
                // update is applied.
                _updateCheck.Cancel();
                ViewModel.Stop();
                ViewModel.ApplyUpdateOnExit();
            };

            var settings = App.Settings.Current;
            bool showSetupGuide = settings.FirstRun || !settings.SetupGuideShown;
            if (showSetupGuide)
            {
                // The flags are flipped and saved at once, so the guide is requested only on this
                // launch.
                settings.FirstRun = false;
                settings.SetupGuideShown = true;
                App.Settings.Save();
                ModelsPage.ShowGuideOnLoad = true;
            }

            // The tools page is shown first when the guide is due or no ffmpeg path can be
            // resolved from the settings.
            bool startOnTools = showSetupGuide
                || App.Services.GetRequiredService<ToolLocator>().ResolveFfmpeg(settings) == null;
            NavigateTo(startOnTools ? "tools" : "queue");
            Type startPage = startOnTools ? typeof(ToolsPage) : typeof(QueuePage);
            // NavigateTo only changes the selection; if that raised no navigation, for example
            // because the item was already selected, the frame is navigated directly.
            if (ContentFrame.CurrentSourcePageType != startPage)
            {
                ContentFrame.Navigate(startPage);
            }

            ViewModel.TakeWhatsNew();
            if (ViewModel.ReportUpdateResult())
            {
                // Queued rather than called directly, so the window is brought forward after
                // construction finishes.
                DispatcherQueue.TryEnqueue(BringToFront);
            }

            if (ViewModel.HasWhatsNew)
            {
                // The dialog needs a XamlRoot, which exists only once the navigation view has
                // loaded.
                Nav.Loaded += ShowWhatsNewOnce;
            }

            // Neither check is awaited; both stop through the shared token when the window closes.
            ViewModel.CheckForUpdatesAsync(_updateCheck.Token);
            ViewModel.CheckGpuImageAsync(_updateCheck.Token);

            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
            {
                // The resolved instance is discarded; resolving it at low priority creates the
                // models view model after startup work.
                App.Services.GetRequiredService<ModelsViewModel>();
            });
        }

        public void BringToFront()
        {
            // Moves the window to the current virtual desktop, restores it if minimised, then
            // activates it and asks Windows to give it the foreground.
            nint hwnd = WindowNative.GetWindowHandle(this);
            VirtualDesktops.MoveToCurrent(hwnd);
            if (AppWindow.Presenter is OverlappedPresenter presenter && presenter.State == OverlappedPresenterState.Minimized)
            {
                presenter.Restore();
            }

            Activate();
            SetForegroundWindow(hwnd);
        }

        public void NavigateTo(string tag)
        {
            // The settings item is not among MenuItems, so it is selected through SettingsItem; a
            // tag matching no item leaves the selection unchanged.
            if (tag == "settings")
            {
                Nav.SelectedItem = Nav.SettingsItem;
                return;
            }

            foreach (object menuItem in Nav.MenuItems)
            {
                if (menuItem is NavigationViewItem item && (string)item.Tag == tag)
                {
                    Nav.SelectedItem = item;
                    return;
                }
            }
        }

        private async void RestartToUpdate_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.RestartToUpdateAsync();
        }

        private async void DownloadGpuImage_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.DownloadGpuImageAsync();
        }

        private async void WhatsNew_Click(object sender, RoutedEventArgs e)
        {
            await ShowWhatsNewAsync();
        }

        private async void ShowWhatsNewOnce(object sender, RoutedEventArgs e)
        {
            // Unsubscribes first so a later Loaded event cannot show the dialog again; a
            // COMException from showing it is ignored.
            Nav.Loaded -= ShowWhatsNewOnce;
            try
            {
                await ShowWhatsNewAsync();
            }
            catch (COMException)
            {
            }
        }

        private Task ShowWhatsNewAsync()
        {
            return Dialogs.ShowChangelogAsync(
                Nav.XamlRoot,
                "What's new",
                "Cinema Guard is now version " + CoreInfo.Version + ".",
                ViewModel.WhatsNew);
        }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the two properties the taskbar shows trigger an update, and both values are
            // passed together.
            if (e.PropertyName is "OverallProgress" or "IsRunning")
            {
                _taskbar.Set(ViewModel.OverallProgress, ViewModel.IsRunning);
            }
        }

        private void Nav_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
        {
            Type pageType;
            if (args.IsSettingsSelected)
            {
                pageType = typeof(SettingsPage);
            }
            else
            {
                // A missing or unrecognised tag falls back to the queue page.
                pageType = ((args.SelectedItem as NavigationViewItem)?.Tag as string) switch
                {
                    "filter" => typeof(FilterPage),
                    "models" => typeof(ModelsPage),
                    "tools" => typeof(ToolsPage),
                    _ => typeof(QueuePage),
                };
            }

            // Skipping navigation to the page already shown avoids stacking duplicate entries in
            // the frame's history.
            if (ContentFrame.CurrentSourcePageType != pageType)
            {
                ContentFrame.Navigate(pageType);
            }
        }

        private void Nav_ItemInvoked(NavigationView sender, NavigationViewItemInvokedEventArgs args)
        {
            if (args.InvokedItemContainer?.Tag as string == "extension")
            {
                // UseShellExecute is needed for the URL to open in the default browser instead of
                // being started as a program.
                Process.Start(new ProcessStartInfo(ExtensionUrl) { UseShellExecute = true });
            }
        }
    }
}
