/*
 * Runs the settings page: it filters its own rows by a typed search and passes save, reset,
 * timing-preset and navigation buttons to a view model taken from the app's service container or
 * to shared dialogs. The search walks the settings panel's children in order. Each header text
 * block is remembered and applies to the bordered groups after it, so a row is matched against its
 * group header plus its own text. Reset asks for confirmation, then opens a fresh page and clears
 * the back stack.
 */
using CinemaGuard.Core.Pipeline;
using CinemaGuard.Core;
using CinemaGuard.Core.Settings;
using Cinema_Guard.Controls;
using Cinema_Guard.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System.Collections.Generic;
using System.Linq;
using System;

namespace Cinema_Guard.Views;

public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// Resolved once for each page instance; GetRequiredService throws if no SettingsViewModel is
    /// registered.
    /// </summary>
    public SettingsViewModel ViewModel { get; } = App.Services.GetRequiredService<SettingsViewModel>();

    public SettingsPage()
    {
        InitializeComponent();
    }

    private void FocusSearch_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        SearchBox.Focus(FocusState.Programmatic);
        // Marking the accelerator handled stops the key press from being processed further.
        args.Handled = true;
    }

    private void Search_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        ApplySearch(sender.Text);
    }

    private void ApplySearch(string query)
    {
        // A blank query yields no words, and All over no words is true, so every row and group
        // shows and the no-match notice hides.
        var words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var anyMatches = false;
        TextBlock? groupHeader = null;

        foreach (var item in SettingsList.Children)
        {
            if (item is TextBlock header)
            {
                groupHeader = header;
                continue;
            }

            // Borders that come before any header are skipped and keep their current visibility.
            if (item is not Border group || groupHeader is null)
            {
                continue;
            }

            // A group holds either one row or a panel of rows; any other child type fails the
            // Panel cast.
            List<SettingRow> rows = group.Child is SettingRow single
                ? [single]
                : [.. ((Panel)group.Child).Children.OfType<SettingRow>()];
            var anyRowMatches = false;

            foreach (var row in rows)
            {
                // For example, the query "audio fade" matches a row "Fade" under the header
                // "Audio", because each word only has to appear somewhere in the combined text.
                var text = groupHeader.Text + " " + RowText(row);
                var match = words.All(word => text.Contains(word, StringComparison.CurrentCultureIgnoreCase));
                row.Visibility = match ? Visibility.Visible : Visibility.Collapsed;
                // Highlights are refreshed on every row, including rows just collapsed.
                row.Highlight(words);
                anyRowMatches |= match;
            }

            // A header and its group share one visibility, hidden when none of the group's rows
            // match.
            groupHeader.Visibility = group.Visibility = anyRowMatches ? Visibility.Visible : Visibility.Collapsed;
            SearchHighlight.Apply(groupHeader, words);
            anyMatches |= anyRowMatches;
        }

        NoMatches.Text = "No settings match \u201C" + query.Trim() + "\u201D.";
        NoMatches.Visibility = anyMatches ? Visibility.Collapsed : Visibility.Visible;
        // Jumps back to the top with animation disabled, so results are not left scrolled out of
        // view.
        SettingsScroller.ChangeView(null, 0, null, true);
    }

    // A row's searchable text: its header and description, plus a dropdown's
    // options, so a setting found only by one of its options still matches.
    private static string RowText(SettingRow row)
    {
        var text = row.Header + " " + row.Description;
        if (row.Body is ComboBox comboBox)
        {
            // Items that are not ComboBoxItem are joined directly through their string form.
            text += " " + string.Join(" ", comboBox.Items.Select(item => item is ComboBoxItem option ? option.Content : item));
        }

        return text;
    }

    private void EditFilter_Click(object sender, RoutedEventArgs e)
    {
        Frame.Navigate(typeof(FilterPage));
    }

    private void ExactWord_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.UseExactWordTiming();
        SaveStatus.Text = "Exact word only: the single-word padding and the fade are 0. Save settings to keep it.";
    }

    private void RecommendedWord_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.UseRecommendedWordTiming();
        SaveStatus.Text = "The single-word padding and the fade are back to the recommended values. Save settings to keep them.";
    }

    private void OpenTools_Click(object sender, RoutedEventArgs e)
    {
        App.Shell?.NavigateTo("tools");
    }

    private void ChangeModel_Click(object sender, RoutedEventArgs e)
    {
        App.Shell?.NavigateTo("models");
    }

    private async void CommandLine_Click(object sender, RoutedEventArgs e)
    {
        await Dialogs.ShowCommandLineAsync(XamlRoot, LaunchArguments.HelpText);
    }

    private async void Changelog_Click(object sender, RoutedEventArgs e)
    {
        await Dialogs.ShowChangelogAsync(XamlRoot, "What's new in Cinema Guard",
            "You have version " + CoreInfo.Version + ".", Changelog.Entries);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var (success, message) = ViewModel.Save();
        SaveStatus.Text = message;

        // The theme accent brush marks success, and a fixed opaque red-pink marks failure.
        SaveStatus.Foreground = success
            ? (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["AccentTextFillColorPrimaryBrush"]
            : new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 129, 141));
    }

    private async void Reset_Click(object sender, RoutedEventArgs e)
    {
        var reset = await Dialogs.ConfirmAsync(XamlRoot, "Reset the settings?", "This restores the recommended defaults, including the filter word lists.", "Reset", "Cancel");
        if (!reset)
        {
            return;
        }

        ViewModel.ResetToDefaults();
        // Navigating to a new SettingsPage rebuilds the page from the reset values, and clearing
        // the back stack keeps Back from returning to the old page.
        Frame.Navigate(typeof(SettingsPage));
        Frame.BackStack.Clear();
    }

}
