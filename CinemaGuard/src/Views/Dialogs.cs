/*
 * Builds and shows the app's WinUI dialogs in code, from read-only result views to confirmations,
 * settings forms and audio-preview lists. Each public method builds a panel of controls, places it
 * in a ContentDialog attached to the given XamlRoot, awaits ShowAsync and turns the button pressed
 * into its return value. Two XAML row templates are loaded once, and the helpers Step, SourceName
 * and ParseTime are shared by several dialogs. The two listening dialogs each own a MediaPlayer
 * and a CancellationTokenSource for as long as the dialog is open, get their audio from a
 * caller-supplied prepare callback that returns a file path, and release both after the dialog
 * closes. All of these methods create XAML elements, so they must run on the UI thread, and WinUI
 * shows only one ContentDialog at a time.
 */
using CinemaGuard.Core;
using CinemaGuard.Core.Intervals;
using CinemaGuard.Core.Media;
using CinemaGuard.Core.Speech;
using Cinema_Guard.ViewModels;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;

namespace Cinema_Guard.Views;

/// <summary>Reusable dialogs.</summary>
public static class Dialogs
{
    /// <summary>
    /// Shows the findings for a file: the details of its source, then each filtered word with its times.
    /// The content is built in the ViewModel, which touches no UI.
    /// </summary>
    public static async Task ShowPeekAsync(XamlRoot root, PeekContent content)
    {
        // The minimum width keeps the dialog from shrinking to the width of a short subtitle when
        // there are few rows.
        var panel = new StackPanel { Spacing = 10, MinWidth = 520 };

        // The details block is added only when there is at least one line, so an empty list adds
        // no gap at the top.
        if (content.Details.Count > 0)
        {
            var origin = new StackPanel { Spacing = 4 };
            foreach (var line in content.Details)
            {
                var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
                // An ordinal search for ": " splits each line into a bold label and its value. For
                // "Source: subtitles" the split is 6, so the bold run is "Source:" and the plain
                // run is " subtitles", which keeps its leading space.
                var split = line.IndexOf(": ", StringComparison.Ordinal);
                // Requiring split > 0 means a line with no separator, or one that starts with ":
                // ", is shown as plain text with no bold label.
                if (split > 0)
                {
                    text.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = line[..(split + 1)], FontWeight = FontWeights.SemiBold });
                    text.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = line[(split + 1)..] });
                }
                else text.Text = line;
                origin.Children.Add(text);
            }
            panel.Children.Add(origin);
        }

        // MutedStyle is looked up by key in the application resources, so that key must be defined
        // there.
        panel.Children.Add(new TextBlock { Text = content.Subtitle, Style = (Style)Application.Current.Resources["MutedStyle"], TextWrapping = TextWrapping.Wrap });

        // With no rows, a sentence replaces the list, so the dialog never shows an empty list.
        if (content.Rows.Count == 0)
            panel.Children.Add(new TextBlock { Text = "No filtered words were found." });
        else
        {
            // The list has its own MaxHeight of 420 and scrolls by itself inside the outer
            // ScrollViewer, which is capped at 520. The details and subtitle stay above it.
            var list = new ListView
            {
                ItemsSource = content.Rows,
                ItemTemplate = PeekTemplate,
                SelectionMode = ListViewSelectionMode.None,
                MaxHeight = 420
            };
            panel.Children.Add(list);
        }

        // The dialog needs the XamlRoot of the calling window, or WinUI cannot place it.
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = "Peek — " + content.Header,
            Content = new ScrollViewer { Content = panel, MaxHeight = 520 },
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Close
        };
        // The dialog has only a Close button, so its result is not needed.
        await dialog.ShowAsync();
    }

    /// <summary>
    /// The template is parsed once, when the class is first used. Its three columns are 130 and 44
    /// pixels wide, then the rest of the width. They bind Word, Count (right-aligned) and Times on
    /// each item of content.Rows.
    /// </summary>
    private static readonly DataTemplate PeekTemplate = (DataTemplate)XamlReader.Load("""
        <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
                      xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
            <Grid ColumnDefinitions="130,44,*" ColumnSpacing="10" Padding="0,4">
                <TextBlock Text="{Binding Word}" FontWeight="SemiBold" VerticalAlignment="Center" />
                <TextBlock Grid.Column="1" Text="{Binding Count}" HorizontalAlignment="Right" VerticalAlignment="Center" />
                <TextBlock Grid.Column="2" Text="{Binding Times}" Style="{StaticResource CaptionTextBlockStyle}"
                           Foreground="{ThemeResource TextFillColorSecondaryBrush}" TextWrapping="Wrap" VerticalAlignment="Center" />
            </Grid>
        </DataTemplate>
        """);

    /// <summary>
    /// The row template for the language report. A header line shows Range, Language and Segments,
    /// then the heard Text is shown, then EnglishText in caption style. Each binding reads the
    /// property of that name on every ForeignSpanDto.
    /// </summary>
    private static readonly DataTemplate SpanTemplate = (DataTemplate)XamlReader.Load("""
        <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
                      xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
            <StackPanel Spacing="3" Padding="0,6">
                <StackPanel Orientation="Horizontal" Spacing="8">
                    <TextBlock Text="{Binding Range}" FontWeight="SemiBold" />
                    <TextBlock Text="{Binding Language}" Style="{StaticResource CaptionTextBlockStyle}"
                               Foreground="{ThemeResource AccentTextFillColorPrimaryBrush}" VerticalAlignment="Center" />
                    <TextBlock Text="{Binding Segments}" Style="{StaticResource CaptionTextBlockStyle}"
                               Foreground="{ThemeResource TextFillColorSecondaryBrush}" VerticalAlignment="Center" />
                </StackPanel>
                <TextBlock Text="{Binding Text}" TextWrapping="Wrap" />
                <TextBlock Text="{Binding EnglishText}" Style="{StaticResource CaptionTextBlockStyle}"
                           Foreground="{ThemeResource TextFillColorSecondaryBrush}" TextWrapping="Wrap" />
            </StackPanel>
        </DataTemplate>
        """);

    /// <summary>The language report from the foreign-dialogue pass: what was heard, and where.</summary>
    public static async Task ShowLanguageReportAsync(XamlRoot root, string title, IReadOnlyList<ForeignSpanDto> spans)
    {
        // The minimum width is a little wider than the peek dialog's, to give room for the span
        // header line and the translated text.
        var panel = new StackPanel { Spacing = 8, MinWidth = 560 };

        // With no spans, one explanation replaces the list. Otherwise a non-selectable list capped
        // at 460 pixels shows one template row per span.
        if (spans.Count == 0)
            panel.Children.Add(new TextBlock
            {
                Text = "No non-English dialogue was detected. (The multilingual pass adds this report when it is enabled.)",
                TextWrapping = TextWrapping.Wrap
            });
        else panel.Children.Add(new ListView { ItemsSource = spans, ItemTemplate = SpanTemplate, SelectionMode = ListViewSelectionMode.None, MaxHeight = 460 });

        // The outer ScrollViewer is capped at 560, so the 460-pixel list and its panel fit inside
        // it.
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = "Language report — " + title,
            Content = new ScrollViewer { Content = panel, MaxHeight = 560 },
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Close
        };
        await dialog.ShowAsync();
    }

    /// <summary>Two-button confirmation dialog.</summary>
    public static async Task<bool> ConfirmAsync(XamlRoot root, string title, string message, string primary = "Yes", string closeText = "Cancel")
    {
        // The primary button is the default, so Enter confirms.
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = primary,
            CloseButtonText = closeText,
            DefaultButton = ContentDialogButton.Primary
        };
        // Only the primary button counts as yes. The close button, Escape or any other dismissal
        // returns None, which gives false.
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>Shows the exact FFmpeg commands with a button that copies them.</summary>
    public static async Task ShowCommandLineAsync(XamlRoot root, string text)
    {
        // The commands are shown in a monospaced, selectable TextBlock that does not wrap. The
        // ScrollViewer scrolls sideways, so each long command stays on one line.
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = "Command-line options",
            Content = new ScrollViewer
            {
                Content = new TextBlock
                {
                    Text = text,
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = 12,
                    IsTextSelectionEnabled = true
                },
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollMode = ScrollMode.Auto,
                MaxHeight = 520
            },
            PrimaryButtonText = "Copy",
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Close,
            Resources = { ["ContentDialogMaxWidth"] = 820.0 }
        };
        // The Copy button puts the full text on the clipboard as plain text.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            // Cancelling the click keeps the dialog open after copying. The button label then
            // stays "Copied" for the rest of the dialog's life.
            args.Cancel = true;
            var data = new DataPackage();
            data.SetText(text);
            Clipboard.SetContent(data);
            dialog.PrimaryButtonText = "Copied";
        };
        await dialog.ShowAsync();
    }

    /// <summary>Shows the release notes.</summary>
    public static async Task ShowChangelogAsync(XamlRoot root, string title, string? intro,
        IReadOnlyList<ChangelogEntry> entries)
    {
        // The changelog uses MaxWidth rather than MinWidth, so long change lines wrap at 520
        // pixels.
        var panel = new StackPanel { Spacing = 18, MaxWidth = 520 };

        // A null intro adds nothing. An empty string still adds an empty TextBlock.
        if (intro != null)
            panel.Children.Add(new TextBlock { Text = intro, TextWrapping = TextWrapping.Wrap });

        // With no entries, a muted note is shown, and the loop below runs zero times.
        if (entries.Count == 0)
            panel.Children.Add(new TextBlock
            {
                Text = "No changes are listed for this version.",
                Style = (Style)Application.Current.Resources["MutedStyle"]
            });

        // Each entry becomes a section: a header line with the title and optional date, then one
        // bulleted row per change.
        foreach (var entry in entries)
        {
            var section = new StackPanel { Spacing = 6 };

            var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            header.Children.Add(new TextBlock { Text = entry.Title, FontWeight = FontWeights.SemiBold });
            // The date is shown only when present, aligned to the bottom so its smaller muted text
            // sits on the title's baseline area.
            if (entry.Date != null)
                header.Children.Add(new TextBlock { Text = entry.Date, Style = (Style)Application.Current.Resources["MutedStyle"], VerticalAlignment = VerticalAlignment.Bottom });
            section.Children.Add(header);

            foreach (var change in entry.Changes)
            {
                // A two-column grid keeps wrapped lines of a long change aligned under its text
                // instead of under the bullet.
                var row = new Grid { ColumnSpacing = 8 };
                row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });

                var text = new TextBlock { Text = change, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
                Grid.SetColumn(text, 1);

                // The bullet stays in column 0 by default, and only the text is moved to column 1.
                row.Children.Add(new TextBlock { Text = "•" });
                row.Children.Add(text);
                section.Children.Add(row);
            }

            panel.Children.Add(section);
        }

        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = title,
            Content = new ScrollViewer { Content = panel, MaxHeight = 560, Padding = new(0, 0, 16, 0) },
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Close
        };
        await dialog.ShowAsync();
    }

    /// <summary>"1 / 2 / 3 — title  text": a number in the accent colour, then two lines.</summary>
    internal static Grid Step(string number, string title, string detail)
    {
        // Builds one numbered step for the setup guide. The number goes in the auto-width column
        // and the title and detail in the column that fills the rest.
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });

        // A 26-pixel square with a corner radius of 13, half its side, draws as a circle. The
        // accent fill and its matching on-accent text brush keep the number readable in both
        // themes.
        var badge = new Border
        {
            Width = 26, Height = 26, CornerRadius = new(13),
            Background = (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"],
            VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock
            {
                Text = number, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeights.SemiBold, Foreground = (Brush)Application.Current.Resources["TextOnAccentFillColorPrimaryBrush"]
            }
        };

        var text = new StackPanel { Spacing = 2 };
        text.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold });
        text.Children.Add(new TextBlock { Text = detail, TextWrapping = TextWrapping.Wrap, Style = (Style)Application.Current.Resources["MutedStyle"] });

        // The badge stays in column 0, and the text stack is moved to column 1.
        grid.Children.Add(badge);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        return grid;
    }

    /// <summary>How a finding was made, in words.</summary>
    internal static string SourceName(HitSource source) => source switch
    {
        HitSource.English => "English model",
        HitSource.Multilingual => "multilingual model",
        HitSource.Subtitle => "subtitles",
        HitSource.LegacyOneWord => "one-word subtitles",
        _ => "masked in the source"
    };

    /// <summary>What the server dialog returns.</summary>
    public sealed record ServerSettings(string Url, string Model, string? ApiKey, int MaxUploadMb, bool Use);

    /// <summary>Asks for the address, model and key of a transcription server, with a button that tests it.</summary>
    public static async Task<ServerSettings?> ServerSetupAsync(XamlRoot root, RemoteSpec current, bool hasSavedKey)
    {
        // Each field is prefilled from the current settings. The placeholder shows only when the
        // text is empty.
        var url = new TextBox { Header = "Server address", Text = current.Url, PlaceholderText = "http://192.168.1.20:8000" };
        var model = new TextBox { Header = "Model name", Text = current.Model, PlaceholderText = "phonon-2.5-en for fermion serve, whisper-1 for OpenAI" };
        // The saved key is never put into the PasswordBox. An empty box means "keep the saved
        // key", and the placeholder says so when one exists.
        var key = new PasswordBox { Header = "API key (only for online services)", PlaceholderText = hasSavedKey ? "Saved. Leave empty to keep it" : "Optional" };
        // The range is 0 to 4096 MB with no spin buttons. A cleared box gives NaN, which is turned
        // into 0 when the result is built.
        var size = new NumberBox
        {
            Header = "Split uploads larger than (MB)", Value = current.MaxUploadMb, Minimum = 0, Maximum = 4096,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Hidden, PlaceholderText = "0"
        };
        var sizeHint = new TextBlock
        {
            Text = "0 sends each film in one piece (right for fermion serve). Use 25 for OpenAI.",
            Style = (Style)Application.Current.Resources["MutedStyle"],
            TextWrapping = TextWrapping.Wrap
        };

        // The test outcome is shown here, next to the button.
        var result = new TextBlock { Style = (Style)Application.Current.Resources["MutedStyle"], TextWrapping = TextWrapping.Wrap };

        var test = new Button { Content = "Test connection" };
        // The test uses whatever is typed now, so it can check an address before it is saved.
        test.Click += async (_, _) =>
        {
            // The button is disabled while a test runs, so tests do not overlap. The finally block
            // turns it back on whatever the outcome.
            test.IsEnabled = false;
            result.Text = "Testing…";
            try
            {
                // The test gives up after 60 seconds. The token source is disposed when the
                // handler's try block ends.
                using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                // An empty key box falls back to the saved key, which matches what saving does, so
                // the test uses the same key that will be kept.
                var apiKey = string.IsNullOrEmpty(key.Password) ? current.ApiKey : key.Password;
                // The typed address and model are tested as they stand, untrimmed. The string
                // returned by TestAsync becomes the message shown.
                result.Text = await RemoteTranscriber.TestAsync(new RemoteSpec(url.Text, model.Text, apiKey, 0, null), cancel.Token);
            }
            catch (Exception error)
            {
                // Any failure, including the 60-second timeout, is shown as text inside the dialog
                // instead of being thrown.
                result.Text = "Could not connect: " + error.Message;
            }
            finally { test.IsEnabled = true; }
        };

        var testRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        testRow.Children.Add(test);
        testRow.Children.Add(result);

        var panel = new StackPanel { Spacing = 12, MaxWidth = 480 };
        panel.Children.Add(new TextBlock
        {
            Text = "Any server with an OpenAI-style /v1/audio/transcriptions address that returns word timestamps works: Phonon's \"fermion serve\" in Docker on a GPU machine, or a service such as OpenAI or Groq.",
            TextWrapping = TextWrapping.Wrap
        });
        // The form fields are added in display order below the introduction.
        foreach (UIElement item in new UIElement[] { url, model, key, size, sizeHint, testRow })
            panel.Children.Add(item);

        // There are three outcomes: "Save and use" (primary), "Save" (secondary) and Cancel.
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = "Your own server",
            Content = new ScrollViewer { Content = panel, MaxHeight = 600 },
            PrimaryButtonText = "Save and use",
            SecondaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary
        };

        // The dialog closes on either save button, so the values are read after ShowAsync returns.
        var choice = await dialog.ShowAsync();
        // None means Cancel or Escape. Null tells the caller nothing is to be saved.
        if (choice == ContentDialogResult.None) return null;

        // The address and model are trimmed. An empty key becomes null, which the caller reads as
        // "keep the saved key". The size is rounded, so 24.6 becomes 25, and a cleared box becomes
        // 0. Use is true only for "Save and use".
        return new ServerSettings(url.Text.Trim(), model.Text.Trim(),
            string.IsNullOrEmpty(key.Password) ? null : key.Password,
            double.IsNaN(size.Value) ? 0 : (int)Math.Round(size.Value),
            choice == ContentDialogResult.Primary);
    }

    /// <summary>
    /// Lets the user pick the subtitle track of a file.  <c>null</c> asks for the automatic choice.
    /// </summary>
    public static async Task<(bool Changed, int? Track)> ChooseSubtitleTrackAsync(
        XamlRoot root, string fileName, MediaProbe probe, int? automatic, int? current, string? sidecar)
    {
        // The muted style is fetched once and reused by several text blocks.
        var muted = (Style)Application.Current.Resources["MutedStyle"];
        var panel = new StackPanel { Spacing = 12, MaxWidth = 480 };

        // The streams are copied to a list so FindIndex can map the current track to its position.
        var tracks = probe.SubtitleStreams.ToList();
        // The automatic choice is matched by stream Index, not by position. If no stream has that
        // index, the text reports that no track was found.
        var auto = automatic is { } a ? tracks.FirstOrDefault(s => s.Index == a) : null;
        var autoText = auto is null
            ? "Automatic finds no text track in your preferred language (Settings, Files)."
            : $"Automatic picks track {probe.SubtitleNumber(auto)}: the best one in your preferred language (Settings, Files).";
        // The sidecar note is added after the automatic text, so both are shown when an automatic
        // track and a sidecar file exist.
        if (sidecar is not null) autoText += " " + sidecar + " beside the video is used instead, unless you pick a track here.";
        panel.Children.Add(new TextBlock { Text = autoText, TextWrapping = TextWrapping.Wrap });

        // A video without subtitle streams still gets the list, which then holds only "Automatic".
        if (tracks.Count == 0) panel.Children.Add(new TextBlock { Text = "This video has no subtitle tracks.", Style = muted });

        // Item 0 is always "Automatic", with a null tag. Every later item holds its stream's Index
        // as its tag.
        var list = new RadioButtons();
        list.Items.Add(new RadioButton { Content = "Automatic", Tag = (int?)null });
        foreach (var stream in tracks)
        {
            var description = $"Track {probe.SubtitleNumber(stream)}: {stream.Describe()}";
            if (stream.IsBitmapSubtitle) description += " (an image track, which cannot be read)";
            // Any track that is not a text subtitle is added but disabled, so it is listed and
            // cannot be picked. Bitmap tracks also carry an explanation.
            list.Items.Add(new RadioButton { Content = description, Tag = stream.Index, IsEnabled = stream.IsTextSubtitle });
        }
        // Item 0 is Automatic, so a track's item is its list position plus one. If the current
        // track is the third stream, FindIndex gives 2 and item 3 is selected. A current index
        // that is not found gives -1 + 1 = 0, which selects Automatic.
        var selected = current is null ? 0 : tracks.FindIndex(s => s.Index == current) + 1;
        list.SelectedIndex = Math.Max(0, selected);

        panel.Children.Add(list);
        panel.Children.Add(new TextBlock
        {
            Text = "Picking a track also ticks Extract subtitles for this file. Peek shows the track used once the file is censored.",
            Style = muted,
            TextWrapping = TextWrapping.Wrap
        });

        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = "Subtitle track — " + fileName,
            Content = new ScrollViewer { Content = panel, MaxHeight = 560 },
            PrimaryButtonText = "Use this track",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary
        };

        // Anything but the primary button returns Changed = false, so the caller keeps its
        // setting.
        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary)
            return (false, null);

        // The tag is unboxed as int?. "Automatic", or no selection at all, yields null, which asks
        // for the automatic choice.
        return (true, (list.SelectedItem as RadioButton)?.Tag as int?);
    }

    /// <summary>Plays each channel of an audio track on its own, which is what finds where the dialogue sits.</summary>
    public static async Task ListenToChannelsAsync(
        XamlRoot root, string fileName,
        IReadOnlyList<ListenTrack> tracks, int chosenTrack,
        double durationSeconds,
        Func<int, string?, double, CancellationToken, Task<string?>> prepare)
    {
        // Shared style and width for this dialog. The panel is rebuilt only in its channel rows.
        var muted = (Style)Application.Current.Resources["MutedStyle"];
        var panel = new StackPanel { Spacing = 12, MinWidth = 460, MaxWidth = 520 };

        // The player and the token source belong to this dialog. The finally block at the end
        // cancels, stops and disposes them once the dialog closes.
        var player = new Windows.Media.Playback.MediaPlayer();
        var cancel = new CancellationTokenSource();
        // Holds the button whose clip is playing now, or null. It is read and cleared by Reset, by
        // the MediaEnded handler and by every row's click handler.
        Button? playing = null;

        panel.Children.Add(new TextBlock
        {
            Text = "Play each channel on its own for 20 seconds. Dialogue usually sits in the centre; Mute only the dialogue channels (Settings, Audio) mutes the channels that carry the words.",
            TextWrapping = TextWrapping.Wrap
        });

        var trackBox = new ComboBox { Header = "Audio track", HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var track in tracks) trackBox.Items.Add(track.Label);
        // The chosen track is clamped into range, so with three tracks a chosen value of 5 selects
        // track index 2.
        trackBox.SelectedIndex = Math.Clamp(chosenTrack, 0, Math.Max(0, tracks.Count - 1));
        // The combo box is shown only when there is a choice. One track shows its label as text,
        // and zero tracks show neither. The hidden combo box still drives ChannelsForTrack.
        if (tracks.Count > 1) panel.Children.Add(trackBox);
        else if (tracks.Count == 1) panel.Children.Add(new TextBlock { Text = tracks[0].Label, Style = muted, TextWrapping = TextWrapping.Wrap });

        // ten per cent into the film, where the talking is
        var suggestedStart = TimeSpan.FromMinutes(Math.Floor(durationSeconds / 10 / 60));
        // The suggested start is a tenth of the film, rounded down to whole minutes. A 7200-second
        // film gives 720 seconds, which is 12 minutes, shown as 0:12:00. The field is free text
        // and is parsed by ParseTime on each click.
        var start = new TextBox { Header = "Start at (h:mm:ss)", Text = suggestedStart.ToString(@"h\:mm\:ss"), Width = 160, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(start);

        // Status messages appear below the channel rows, which are added first.
        var status = new TextBlock { Style = muted, TextWrapping = TextWrapping.Wrap };
        var channels = new StackPanel { Spacing = 4 };
        panel.Children.Add(channels);
        panel.Children.Add(status);

        // Puts the playing button's label back to "Play" and forgets it. It does not stop the
        // player; callers pause first.
        void Reset()
        {
            if (playing != null) playing.Content = "Play";
            playing = null;
        }

        // MediaEnded is not raised on the UI thread, so the label and status updates are queued to
        // the panel's dispatcher.
        player.MediaEnded += (_, _) => panel.DispatcherQueue.TryEnqueue(() => { Reset(); status.Text = "Finished."; });

        // Rebuilds the rows for the selected track. An out-of-range selection, as when there are
        // no tracks, leaves the list empty.
        void ChannelsForTrack()
        {
            channels.Children.Clear();
            if (trackBox.SelectedIndex < 0 || trackBox.SelectedIndex >= tracks.Count) return;

            var track = tracks[trackBox.SelectedIndex];
            // Each channel of the track gets a row, then a final null row that plays the whole
            // track. The cast to string? lets Append add null.
            foreach (var selector in track.Channels.Cast<string?>().Append(null))
                channels.Children.Add(Row(track.Ordinal, selector));
        }

        // Builds one label-and-button row. A null channel means the whole track, shown in bold.
        Grid Row(int ordinal, string? channel)
        {
            var label = channel == null ? "The whole track" : ChannelLayouts.Describe(channel);
            var grid = new Grid { ColumnSpacing = 12 };
            grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

            var text = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
            if (channel == null) text.FontWeight = FontWeights.SemiBold;

            var button = new Button { Content = "Play", MinWidth = 72 };
            ToolTipService.SetToolTip(button, channel == null
                ? "Play the track as it normally sounds"
                : "Play only the " + label + " channel, through both speakers");

            // Clicking the button that is playing stops it. Clicking any other button stops the
            // current clip and starts this one.
            button.Click += async (_, _) =>
            {
                // The playing state is read before Reset clears it, otherwise a second click could
                // not be told apart from a new one.
                var wasPlaying = playing == button;
                player.Pause();
                Reset();

                if (wasPlaying)
                {
                    status.Text = "Stopped.";
                    return;
                }

                // The start time is parsed on each click, so edits apply to the next clip. Text
                // that cannot be parsed stops the click with a hint.
                var from = ParseTime(start.Text);
                if (from is not { } seconds)
                {
                    status.Text = "Type the start as h:mm:ss, such as 0:12:30.";
                    return;
                }

                // The button is disabled while the clip is prepared, so it cannot be prepared
                // twice at once. The finally block turns it back on.
                button.IsEnabled = false;
                status.Text = "Preparing " + label + "…";
                try
                {
                    // The callback gets the track ordinal, the channel (null for the whole track),
                    // the start in seconds and the dialog's token. It returns a file path, or null
                    // when the audio could not be read. Closing the dialog cancels the token, and
                    // the OperationCanceledException this may throw is ignored.
                    var file = await prepare(ordinal, channel, seconds.TotalSeconds, cancel.Token);
                    if (file == null) { status.Text = "Could not read " + label + ". The log has FFmpeg's message."; return; }

                    // The returned path is turned into a Uri, so prepare must return an absolute
                    // path or URI.
                    player.Source = Windows.Media.Core.MediaSource.CreateFromUri(new Uri(file));
                    player.Play();
                    // The button is recorded as playing only after playback has started, so a
                    // failed prepare leaves nothing marked as playing.
                    playing = button;
                    button.Content = "Stop";
                    status.Text = $"Playing {label} from {seconds:h\\:mm\\:ss}.";
                }
                catch (OperationCanceledException) { }
                finally { button.IsEnabled = true; }
            };

            grid.Children.Add(text);
            Grid.SetColumn(button, 1);
            grid.Children.Add(button);
            return grid;
        }

        // Changing the track stops any clip and rebuilds the rows for the newly selected track.
        trackBox.SelectionChanged += (_, _) => { player.Pause(); Reset(); ChannelsForTrack(); };
        // Builds the first set of rows before the dialog opens.
        ChannelsForTrack();

        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = "Listen to channels — " + fileName,
            Content = new ScrollViewer { Content = panel, MaxHeight = 600 },
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Close
        };

        // After the dialog closes, any prepare still running is cancelled, then playback is
        // stopped, the source is detached and both objects are disposed.
        try { await dialog.ShowAsync(); }
        finally
        {
            cancel.Cancel();
            player.Pause();
            player.Source = null;
            player.Dispose();
            cancel.Dispose();
        }
    }

    /// <summary>Tick the findings to mute, listen to the few seconds around one, then save.</summary>
    public static async Task<bool> ReviewWordsAsync(
        XamlRoot root, string fileName, IReadOnlyList<WordOccurrence> occurrences,
        Func<double, double, CancellationToken, Task<string?>> prepare)
    {
        // The styles and brush are fetched once and reused in every row.
        var muted = (Style)Application.Current.Resources["MutedStyle"];
        var secondary = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"];
        var panel = new StackPanel { Spacing = 10, MinWidth = 620 };

        // As in ListenToChannelsAsync, the player and token source live only while the dialog is
        // open and are released in the finally block at the end.
        var player = new Windows.Media.Playback.MediaPlayer();
        var cancel = new CancellationTokenSource();

        panel.Children.Add(new TextBlock
        {
            Text = "Untick a word to leave it in: the film keeps its sound there. Everything ticked is muted when you press Censor. Play a word to hear a few seconds around it.",
            TextWrapping = TextWrapping.Wrap
        });

        // Filter by word, so the long list is easy to look through.
        var filter = new ComboBox { MinWidth = 180 };
        // The combo box has no visible header, so screen readers are given the name "Show".
        AutomationProperties.SetName(filter, "Show");
        filter.Items.Add("All words");
        // After "All words", each distinct label appears once, sorted by ordinal comparison, so
        // upper and lower case sort and differ as distinct entries.
        foreach (var word in occurrences.Select(o => o.Label).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal))
            filter.Items.Add(word);
        filter.SelectedIndex = 0;

        var tickAll = new Button { Content = "Tick all shown" };
        var untickAll = new Button { Content = "Untick all shown" };

        var count = new TextBlock { Style = muted, VerticalAlignment = VerticalAlignment.Center };
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var item in new UIElement[] { filter, tickAll, untickAll, count })
            header.Children.Add(item);
        panel.Children.Add(header);

        var list = new StackPanel();
        // Keeps each occurrence with its checkbox and row. The count, the filter, the tick buttons
        // and the save step all work from this list.
        var rows = new List<(WordOccurrence occurrence, CheckBox tick, Grid row)>();

        void RecountMuted()
        {
            // The count covers every row, hidden or not. With 12 occurrences and 9 ticked, the
            // text is "9 of 12 will be muted" under any filter.
            var n = rows.Count(r => r.tick.IsChecked == true);
            count.Text = $"{n} of {rows.Count} will be muted";
        }

        var status = new TextBlock { Style = muted, TextWrapping = TextWrapping.Wrap };
        Button? playing = null;
        // The finished clip's button is reset on the UI thread, since MediaEnded is raised
        // elsewhere.
        player.MediaEnded += (_, _) => panel.DispatcherQueue.TryEnqueue(() =>
        {
            if (playing != null) playing.Content = "Play";
            playing = null;
            status.Text = string.Empty;
        });

        foreach (var occurrence in occurrences)
        {
            // A negative start is shown as 0:00:00. This string is also used in the accessible
            // name and status text.
            var time = TimeSpan.FromSeconds(Math.Max(0, occurrence.Start)).ToString(@"h\:mm\:ss");

            // Each checkbox starts from the occurrence's Mute value. Changes stay in the checkbox
            // until Save writes them back.
            var tick = new CheckBox { IsChecked = occurrence.Mute, MinWidth = 0, VerticalAlignment = VerticalAlignment.Top };
            AutomationProperties.SetName(tick, "Mute " + occurrence.Label + " at " + time);
            ToolTipService.SetToolTip(tick, "Ticked: muted. Unticked: left in.");
            // Both events recount, so the summary follows every tick, whether by hand or from the
            // tick-all buttons.
            tick.Checked += (_, _) => RecountMuted();
            tick.Unchecked += (_, _) => RecountMuted();

            var words = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            words.Children.Add(new TextBlock { Text = occurrence.Label, FontWeight = FontWeights.SemiBold });
            // The line lists how the word was found, using SourceName for each source, and adds a
            // note when the whole subtitle line is affected.
            words.Children.Add(new TextBlock
            {
                Text = string.Join(", ", occurrence.Sources.Select(SourceName)) + (occurrence.WholeCue ? " · the whole line" : string.Empty),
                Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
                Foreground = secondary,
                VerticalAlignment = VerticalAlignment.Center
            });

            var details = new StackPanel { Spacing = 2, Margin = new(0, 6, 0, 0) };
            details.Children.Add(words);
            // Subtitle and heard lines are added only when the occurrence has them.
            if (occurrence.SubtitleText is { } line) details.Children.Add(Detail("Subtitles", line));
            if (occurrence.HeardText is { } heard) details.Children.Add(Detail("Heard", heard));

            var play = new Button { Content = "Play", MinWidth = 64, VerticalAlignment = VerticalAlignment.Top };
            ToolTipService.SetToolTip(play, "Hear a few seconds around the word, as the film sounds now");
            // The same play-and-stop toggle as in the channel dialog, but for a short window
            // around this occurrence.
            play.Click += async (_, _) =>
            {
                var wasPlaying = playing == play;
                player.Pause();
                if (playing != null) playing.Content = "Play";
                playing = null;

                if (wasPlaying)
                {
                    status.Text = string.Empty;
                    return;
                }

                // The clip starts two seconds before the word, no earlier than 0, and lasts until
                // two seconds after it, capped at 15 seconds. A word from 100 to 101.5 gives a
                // start of 98 and a length of min(15, 101.5 - 98 + 2) = 5.5.
                const double margin = 2;
                const double length = 15;
                var from = Math.Max(0, occurrence.Start - margin);
                var wanted = Math.Min(length, occurrence.End - from + margin);

                play.IsEnabled = false;
                status.Text = "Preparing " + time + "…";
                try
                {
                    // The callback gets the start and length in seconds and returns a playable
                    // file path, or null on failure.
                    var file = await prepare(from, wanted, cancel.Token);
                    if (file == null) { status.Text = "Could not read the audio. The log has FFmpeg's message."; return; }

                    player.Source = Windows.Media.Core.MediaSource.CreateFromUri(new Uri(file));
                    player.Play();
                    playing = play;
                    play.Content = "Stop";
                    status.Text = "Playing " + time + ".";
                }
                catch (OperationCanceledException) { }
                finally { play.IsEnabled = true; }
            };

            // There are four columns: checkbox (auto), time (64 pixels), details (the rest) and
            // play button (auto).
            var grid = new Grid
            {
                ColumnSpacing = 12,
                Padding = new(0, 4, 0, 8)
            };
            grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new() { Width = new(64) });
            grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

            var stamp = new TextBlock { Text = time, Margin = new(0, 6, 0, 0), VerticalAlignment = VerticalAlignment.Top };

            Grid.SetColumn(stamp, 1);
            Grid.SetColumn(details, 2);
            Grid.SetColumn(play, 3);

            grid.Children.Add(tick);
            grid.Children.Add(stamp);
            grid.Children.Add(details);
            grid.Children.Add(play);
            list.Children.Add(grid);
            rows.Add((occurrence, tick, grid));
        }

        // Index 0 ("All words"), or no selection, shows every row. Otherwise only rows whose label
        // matches exactly stay visible.
        filter.SelectionChanged += (_, _) =>
        {
            var shown = filter.SelectedIndex <= 0 ? null : filter.SelectedItem as string;
            foreach (var (occurrence, _, row) in rows)
                row.Visibility = shown == null || occurrence.Label == shown ? Visibility.Visible : Visibility.Collapsed;
        };

        tickAll.Click += (_, _) => SetVisible(mute: true);
        untickAll.Click += (_, _) => SetVisible(mute: false);

        // Only visible rows are changed, so "Tick all shown" under a filter affects just that
        // word's rows.
        void SetVisible(bool mute)
        {
            foreach (var (_, tick, row) in rows)
                if (row.Visibility == Visibility.Visible)
                    tick.IsChecked = mute;
        }

        // Sets the count text once before the dialog opens, since the checkbox events fire only on
        // later changes.
        RecountMuted();

        // The list scrolls on its own with a 420-pixel cap, so the filter header and status stay
        // in view.
        panel.Children.Add(new ScrollViewer { Content = list, MaxHeight = 420, Padding = new(0, 0, 16, 0) });
        panel.Children.Add(status);

        // Builds a muted "Label: “text”" line with the label in bold.
        TextBlock Detail(string label, string text)
        {
            var block = new TextBlock { TextWrapping = TextWrapping.Wrap, Style = muted };
            block.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = label + ": ", FontWeight = FontWeights.SemiBold });
            block.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = "“" + text + "”" });
            return block;
        }

        // The content is the panel itself, not a ScrollViewer, because only the list scrolls. The
        // width override gives the four columns room.
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = "Review words — " + fileName,
            Content = panel,
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            Resources = { ["ContentDialogMaxWidth"] = 820.0 }
        };

        try
        {
            // Cancelling returns false and leaves every occurrence's Mute unchanged.
            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
                return false;

            // Only on Save are the ticks copied back into the occurrences. Anything not exactly
            // checked counts as not muted.
            foreach (var (occurrence, tick, _) in rows)
                occurrence.Mute = tick.IsChecked == true;

            return true;
        }
        finally
        {
            cancel.Cancel();
            player.Pause();
            player.Source = null;
            player.Dispose();
            cancel.Dispose();
        }
    }

    /// <summary>Parses 1:02:03, 62:03 or a plain number of seconds.</summary>
    internal static TimeSpan? ParseTime(string text)
    {
        // The text is trimmed and split on colons. More than three parts is rejected.
        var parts = text.Trim().Split(':');
        if (parts.Length is 0 or > 3) return null;

        // Each part multiplies the running total by 60 before adding itself. "1:02:03" gives 1,
        // then 62, then 3723 seconds; "62:03" and "3723" also give 3723. Parts are not limited to
        // 59, so "0:75" is 75 seconds, and decimals like "0:12:30.5" are accepted.
        double seconds = 0;
        foreach (var part in parts)
        {
            // An empty part, as in "1::2" or an empty string, fails to parse. A negative part is
            // also rejected, and either way the result is null.
            if (!double.TryParse(part, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) || value < 0)
                return null;
            seconds = seconds * 60 + value;
        }
        return TimeSpan.FromSeconds(seconds);
    }

    /// <summary>Simple message dialog.</summary>
    public static async Task MessageAsync(XamlRoot root, string title, string message)
    {
        // A one-button message. The result of the dialog is not used.
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Close
        };
        await dialog.ShowAsync();
    }

    /// <summary>
    /// Counts down and proceeds when it runs out or when the action button is pressed;
    /// Cancel stops it.
    /// </summary>
    public static async Task<bool> CountdownAsync(XamlRoot root, string title, Func<int, string> message, int seconds, string actionText)
    {
        // Counts down once per second from the given value.
        var left = seconds;
        // The message callback gets the seconds left, starting with the full count, and is called
        // again on each tick.
        var text = new TextBlock { Text = message(seconds), TextWrapping = TextWrapping.Wrap, MaxWidth = 420 };

        // Set only by the timer, so running out counts as going ahead even though Hide makes
        // ShowAsync return None.
        var proceed = false;
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = title,
            Content = text,
            PrimaryButtonText = actionText,
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close
        };

        // A dispatcher timer ticks on the UI thread, so it can update the text and hide the dialog
        // directly.
        var timer = dialog.DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(1);
        timer.Tick += (_, _) =>
        {
            // With 3 seconds the ticks show 2, 1 and 0, then the timer stops, proceed is set and
            // the dialog hides. With 0 or less, the first tick shows 0 and proceeds after one
            // second.
            left--;
            text.Text = message(Math.Max(0, left));
            if (left > 0) return;

            timer.Stop();
            proceed = true;
            dialog.Hide();
        };
        timer.Start();

        try
        {
            var choice = await dialog.ShowAsync();
            // The caller goes ahead when the time ran out or the action button was pressed. Cancel
            // or Escape before then returns false. The default button is Close, so pressing Enter
            // does not go ahead early.
            return proceed || choice == ContentDialogResult.Primary;
        }
        finally
        {
            // Stops the timer whenever the dialog closes by a button, so it cannot tick on a
            // closed dialog.
            timer.Stop();
        }
    }

    /// <summary>What would go, and what stays.</summary>
    public static async Task<bool> ConfirmDeleteAsync(XamlRoot root, string name, long bytes, string? extra = null)
    {
        // The size text comes from ModelsViewModel.Size.
        var panel = new StackPanel { Spacing = 8, MaxWidth = 440 };
        panel.Children.Add(new TextBlock
        {
            Text = "This frees " + ModelsViewModel.Size(bytes) + " on this PC. You can download it again at any time.",
            TextWrapping = TextWrapping.Wrap
        });
        // A non-null extra replaces the default reassurance line.
        panel.Children.Add(new TextBlock
        {
            Text = extra ?? "Films you already processed are not affected, and their saved transcripts are kept.",
            TextWrapping = TextWrapping.Wrap,
            Style = (Style)Application.Current.Resources["MutedStyle"]
        });

        // The default button is Close, so pressing Enter does not delete.
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = "Delete " + name + "?",
            Content = panel,
            PrimaryButtonText = "Delete",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close
        };
        // Only the Delete button returns true.
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>First-run welcome. Returns true when the recommended model should be downloaded.</summary>
    public static async Task<bool> SetupGuideAsync(XamlRoot root, bool recommendedInstalled, long recommendedBytes)
    {
        // The muted style is fetched once for the help lines.
        var muted = (Style)Application.Current.Resources["MutedStyle"];

        var panel = new StackPanel { Spacing = 14, MaxWidth = 480 };
        panel.Children.Add(new TextBlock
        {
            Text = "Cinema Guard listens to each film with a speech model, finds the words on your filter and mutes them.",
            TextWrapping = TextWrapping.Wrap
        });

        var steps = new StackPanel { Spacing = 10 };
        steps.Children.Add(Step("1", "Pick a speech model", "The recommended one suits almost everyone. You can change it later on the Models page."));
        // The text of step 2 depends on whether the recommended model is already installed, and
        // gives its download size when it is not.
        steps.Children.Add(Step("2", "Download it once", recommendedInstalled
            ? "The recommended model is already downloaded, so this step is done."
            : "About " + ModelsViewModel.Size(recommendedBytes) + ", one time. It stays on this PC; you can delete it on the Models page."));
        steps.Children.Add(Step("3", "Add films and press Censor", "On the Queue page, drop in films or folders. Cinema Guard writes a muted copy next to each one."));
        panel.Children.Add(steps);

        var help = new StackPanel { Spacing = 4 };
        help.Children.Add(new TextBlock { Text = "Which model should I pick?", FontWeight = FontWeights.SemiBold });
        foreach (var line in new[]
        {
            "Recommended (Phonon 2.5 pair): catches the most words in English films, with a second pass for other languages.",
            "Parakeet: faster. English, or 25 European languages.",
            "Whisper: the most languages, and fast on a graphics card.",
            "Your own server: for a GPU machine on your network or an online service."
        })
            help.Children.Add(new TextBlock { Text = "•  " + line, Style = muted, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(help);

        // When the model is installed, the empty close text hides the Close button, leaving "Got
        // it" as the only button.
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = "Set up Cinema Guard in three steps",
            Content = new ScrollViewer { Content = panel, MaxHeight = 560 },
            PrimaryButtonText = recommendedInstalled ? "Got it" : "Download the recommended model",
            CloseButtonText = recommendedInstalled ? string.Empty : "Not now",
            DefaultButton = ContentDialogButton.Primary
        };

        var choice = await dialog.ShowAsync();
        // Returns true only when a download was offered and accepted. "Got it" on an installed
        // model returns false.
        return !recommendedInstalled && choice == ContentDialogResult.Primary;
    }
}
