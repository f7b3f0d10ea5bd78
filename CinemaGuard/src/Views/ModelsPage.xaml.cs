/*
 * Code-behind for the page that lists speech models and engines, turning taps, clicks and dialog
 * answers into calls on a view model taken from the app's service container. Picking a model
 * always starts with Prepare, whose decision either blocks it with a warning, reports it already
 * applied, opens the server setup for a remote row, or asks before downloading. Model and engine
 * deletes check for a blocking reason, confirm, then delete, and a model delete may hand back an
 * engine pack that is offered for deletion as well. The variant-change handler is attached only
 * between OnNavigatedTo and OnNavigatedFrom.
 */
using CinemaGuard.Core.Speech;
using Cinema_Guard.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Threading.Tasks;

namespace Cinema_Guard.Views;

/// <summary>The models page: the speech models and engines the filter uses.</summary>
public sealed partial class ModelsPage : Page
{
	/// <summary>When set, the setup guide opens once as soon as the page has loaded.</summary>
	public static bool ShowGuideOnLoad { get; set; }

	/// <summary>
	/// Resolved once per page instance; GetRequiredService throws if the view model was never
	/// registered.
	/// </summary>
	public ModelsViewModel ViewModel { get; } = App.Services.GetRequiredService<ModelsViewModel>();

	public ModelsPage()
	{
		InitializeComponent();
		Loaded += Page_Loaded;
	}

	protected override void OnNavigatedTo(NavigationEventArgs e)
	{
		base.OnNavigatedTo(e);
		// Detached again in OnNavigatedFrom, so the view model only calls back into the page that
		// is on screen.
		ViewModel.VariantChangedOnActiveRow += OnVariantChangedOnActiveRow;
		ViewModel.Refresh();
	}

	protected override void OnNavigatedFrom(NavigationEventArgs e)
	{
		ViewModel.VariantChangedOnActiveRow -= OnVariantChangedOnActiveRow;
		base.OnNavigatedFrom(e);
	}

	private async void Page_Loaded(object sender, RoutedEventArgs e)
	{
		if (!ShowGuideOnLoad)
		{
			return;
		}
		// Cleared before the await, so a second Loaded event does not open the guide again.
		ShowGuideOnLoad = false;
		await ShowGuideAsync();
	}

	// Clicks on the controls inside the row (download, set up, pick a variant) are left to those controls.
	private async void Row_Tapped(object sender, TappedRoutedEventArgs e)
	{
		// Taps are ignored until the view model is ready, and so are taps that started on a
		// button, combo box or toggle inside the row.
		if (!ViewModel.IsReady || IsInsideControl(e.OriginalSource as DependencyObject, sender as DependencyObject))
		{
			return;
		}
		if ((sender as FrameworkElement)?.DataContext is ModelRowViewModel row)
		{
			await SelectAsync(row);
		}
	}

	private async void Radio_Click(object sender, RoutedEventArgs e)
	{
		if (sender is not RadioButton radio || radio.DataContext is not ModelRowViewModel row)
		{
			return;
		}
		// A click checks the radio by itself; resetting it to the row's real state keeps it from
		// showing a choice that a dialog may still refuse, and the second reset shows the outcome.
		radio.IsChecked = row.IsSelected;
		await SelectAsync(row);
		radio.IsChecked = row.IsSelected;
	}

	private async Task SelectAsync(ModelRowViewModel row)
	{
		// The decision is read in a fixed order: a blocking reason wins, then an already applied
		// choice, then the remote row, and only a row with download text gets the confirmation.
		SelectDecision decision = ViewModel.Prepare(row);
		if (decision.Blocked is not null)
		{
			ViewModel.Notify("Not right now", decision.Blocked, InfoBarSeverity.Warning);
			return;
		}
		if (decision.Applied)
		{
			return;
		}
		if (row.Kind == ModelRowKind.Remote)
		{
			await SetUpServerAsync();
			return;
		}
		if (decision.DownloadText is null)
		{
			return;
		}
		// A Pair row gets a fixed title; any other row is named in it, as "Download " plus the
		// name plus "?".
		string title = row.Kind == ModelRowKind.Pair ? "Download the recommended model?" : "Download " + row.Name + "?";
		if (await Dialogs.ConfirmAsync(XamlRoot, title, decision.DownloadText, "Download", "Cancel"))
		{
			ViewModel.DownloadAndSelect(row, true);
		}
	}

	/// <summary>Buttons and flyouts live inside the row; a click on them must not also select the model.</summary>
	private static bool IsInsideControl(DependencyObject? source, DependencyObject? row)
	{
		// Walks up from the tapped element and stops at the row or at the tree's top; RadioButton
		// derives from ButtonBase, so taps on the radio are left to Radio_Click.
		for (DependencyObject? current = source; current is not null && current != row; current = VisualTreeHelper.GetParent(current))
		{
			if (current is ButtonBase or ComboBox or ToggleSwitch)
			{
				return true;
			}
		}
		return false;
	}

	private void Download_Click(object sender, RoutedEventArgs e)
	{
		if (Row(sender) is { } row)
		{
			ViewModel.DownloadAndSelect(row, false);
		}
	}

	private void Cancel_Click(object sender, RoutedEventArgs e)
	{
		if (Row(sender) is { } row)
		{
			ViewModel.Cancel(row);
		}
	}

	private async void Delete_Click(object sender, RoutedEventArgs e)
	{
		if (Row(sender) is not { } row)
		{
			return;
		}
		string? blocked = ViewModel.DeleteBlocked(row);
		if (blocked is not null)
		{
			await Dialogs.MessageAsync(XamlRoot, row.Name + " can't be deleted now", blocked);
			return;
		}

		// With variants, the label is added in brackets so the dialog names the exact variant.
		string name = row.HasVariants ? row.Name + " (" + row.Variant!.Label + ")" : row.Name;
		if (!await Dialogs.ConfirmDeleteAsync(XamlRoot, name, ViewModel.SizeOnDisk(row), null))
		{
			return;
		}
		EnginePack? engine;
		try
		{
			// Returns the engine pack the deleted model needed when it may now be unused,
			// otherwise null.
			engine = ViewModel.Delete(row);
		}
		catch (Exception error)
		{
			await Dialogs.MessageAsync(XamlRoot, "Could not delete it", error.Message);
			return;
		}
		ViewModel.Notify("Deleted", name + " was deleted.", InfoBarSeverity.Success);

		if (engine is null)
		{
			return;
		}
		// PhononRuntime packs are shown as "Phonon engine"; the pack is wrapped in a new engine
		// row only to ask its size.
		string what = engine.Kind == PackKind.PhononRuntime ? "Phonon engine" : engine.Name;
		if (await Dialogs.ConfirmDeleteAsync(XamlRoot, "the " + what + " too", ViewModel.EngineSize(new EngineRowViewModel(engine)), "No other downloaded model uses the " + what + ". It is downloaded again if you pick such a model later."))
		{
			try
			{
				ViewModel.DeleteEngine(engine);
			}
			catch (Exception error)
			{
				await Dialogs.MessageAsync(XamlRoot, "Could not delete it", error.Message);
			}
		}
	}

	private async void SetUp_Click(object sender, RoutedEventArgs e)
	{
		await SetUpServerAsync();
	}

	private async Task SetUpServerAsync()
	{
		RemoteSpec current = ViewModel.RemoteSpec;
		// The last argument tells the dialog whether an API key is already stored.
		Dialogs.ServerSettings? settings = await Dialogs.ServerSetupAsync(XamlRoot, current, !string.IsNullOrEmpty(current.ApiKey));
		if (settings is null)
		{
			return;
		}
		// While a queue is running the server is saved, but not switched to.
		if (settings.Use && ViewModel.IsQueueRunning)
		{
			// The final false stores the settings without making the server the active choice.
			ViewModel.SaveRemote(settings.Url, settings.Model, settings.ApiKey, settings.MaxUploadMb, false);
			ViewModel.Notify("Saved, not switched", "The queue is running. Pick Your own server once it has finished.", InfoBarSeverity.Warning);
			return;
		}
		ViewModel.SaveRemote(settings.Url, settings.Model, settings.ApiKey, settings.MaxUploadMb, settings.Use);
		// A saved but empty URL is kept without the ready notice.
		if (settings.Use && settings.Url.Length > 0)
		{
			ViewModel.Notify("Ready", "Cinema Guard now sends the audio to your server.", InfoBarSeverity.Success);
		}
	}

	private void More_Click(object sender, RoutedEventArgs e)
	{
		if ((sender as FrameworkElement)?.DataContext is ModelSection section)
		{
			ViewModel.ToggleOlder(section);
		}
	}

	/// <summary>
	/// Raised by the view model when the variant of the active row changes; previous is the variant
	/// to go back to.
	/// </summary>
	private async void OnVariantChangedOnActiveRow(ModelRowViewModel row, bool needsDownload, int previous)
	{
		if (!needsDownload)
		{
			return;
		}
		SelectDecision decision = ViewModel.Prepare(row);
		// With no download text the dialog is skipped and this counts as a refusal.
		bool confirmed = decision.DownloadText is not null && await Dialogs.ConfirmAsync(XamlRoot, $"Download {row.Name} ({row.Variant!.Label})?", decision.DownloadText, "Download", "Cancel");
		if (confirmed)
		{
			ViewModel.DownloadAndSelect(row, true);
		}
		else
		{
			// A refusal puts back the previous variant without raising the event again, and
			// Refresh redraws the rows with it.
			row.SetVariantSilently(previous);
			ViewModel.Refresh();
		}
	}

	private void EngineDownload_Click(object sender, RoutedEventArgs e)
	{
		if (Engine(sender) is { } engine)
		{
			ViewModel.DownloadEngine(engine);
		}
	}

	private void EngineCancel_Click(object sender, RoutedEventArgs e)
	{
		if (Engine(sender) is { } engine)
		{
			ViewModel.CancelEngine(engine);
		}
	}

	private async void EngineDelete_Click(object sender, RoutedEventArgs e)
	{
		if (Engine(sender) is not { } engine)
		{
			return;
		}
		string? blocked = ViewModel.DeleteEngineBlocked(engine);
		if (blocked is not null)
		{
			await Dialogs.MessageAsync(XamlRoot, "The " + engine.Name + " can't be deleted now", blocked);
			return;
		}
		// Only the engine goes; models that use it stay on disk.
		if (!await Dialogs.ConfirmDeleteAsync(XamlRoot, "the " + engine.Name, ViewModel.EngineSize(engine), "Models that need it stay downloaded; the engine is fetched again when one of them is used."))
		{
			return;
		}
		try
		{
			ViewModel.DeleteEngine(engine.Pack);
			ViewModel.Notify("Deleted", "The " + engine.Name + " was deleted.", InfoBarSeverity.Success);
		}
		catch (Exception error)
		{
			await Dialogs.MessageAsync(XamlRoot, "Could not delete it", error.Message);
		}
	}

	private void Filter_SelectionChanged(SelectorBar sender, SelectorBarSelectionChangedEventArgs args)
	{
		// IndexOf gives -1 when nothing is selected, and that value is passed on as is.
		ViewModel.FilterIndex = sender.Items.IndexOf(sender.SelectedItem);
	}

	private void OpenFolder_Click(object sender, RoutedEventArgs e) => ViewModel.OpenFolder();

	private async void Redetect_Click(object sender, RoutedEventArgs e)
	{
		// The button stays disabled until the scan is over.
		if (sender is Button button)
		{
			button.IsEnabled = false;
		}
		try
		{
			await ViewModel.RedetectAsync();
		}
		finally
		{
			// Runs in finally, so the button comes back even when the scan throws.
			if (sender is Button again)
			{
				again.IsEnabled = true;
			}
		}
	}

	private async void Guide_Click(object sender, RoutedEventArgs e)
	{
		await ShowGuideAsync();
	}

	/// <summary>Shows the setup guide and downloads the model it offers once the user accepts.</summary>
	private async Task ShowGuideAsync()
	{
		// The guide is told whether the recommended pair is installed and how many bytes are still
		// missing.
		bool pairInstalled = ViewModel.PairInstalled;
		if (await Dialogs.SetupGuideAsync(XamlRoot, pairInstalled, ViewModel.PairMissingBytes))
		{
			// Accepting while the queue runs only warns; nothing is downloaded.
			if (ViewModel.IsQueueRunning)
			{
				ViewModel.Notify("Not right now", "The queue is running. Download the model once it has finished.", InfoBarSeverity.Warning);
			}
			else
			{
				ViewModel.DownloadAndSelect(ViewModel.PairRow, true);
			}
		}
	}

	/// <summary>
	/// Null when the sender is not a FrameworkElement or its DataContext is another type; every
	/// caller then does nothing.
	/// </summary>
	private static ModelRowViewModel? Row(object sender) => (sender as FrameworkElement)?.DataContext as ModelRowViewModel;
	private static EngineRowViewModel? Engine(object sender) => (sender as FrameworkElement)?.DataContext as EngineRowViewModel;
}
