using CinemaGuard.Core.Settings;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace Cinema_Guard.Views;

public sealed partial class FilterPage : Page
{
    private readonly AppSettings _settings = App.Settings.Current;
    private readonly List<FamilyRow> _fullRows = [];
    private readonly List<FamilyRow> _singleRows = [];

    // ── Built-in family rows ────────────────────────────────────

    public FilterPage()
    {
        InitializeComponent();
        Build();
    }

    /// <summary>
    /// One enforced list per type of word. A family shows as one checkbox plus its
    /// single-word spellings behind a disclosure; everything else is a custom word.
    /// Each row checks itself against the saved list, so this works however the words
    /// were stored.
    /// </summary>
    private void Build()
    {
        // Ordinal comparison matches the exact stored spellings. A custom word is any saved word
        // not in this set.
        var familyWords = FilterCatalog.Roots.SelectMany(FilterCatalog.Associated).ToHashSet(StringComparer.Ordinal);
        foreach (var root in FilterCatalog.Roots)
        {
            // Each list gets its own row per root, and each row edits that list in place, so both
            // panels stay independent.
            _fullRows.Add(new FamilyRow(FullWordsPanel, _settings.WordsFull, root, ShowCount));
            _singleRows.Add(new FamilyRow(SingleWordsPanel, _settings.WordsSingle, root, ShowCount));
        }

        // Only the words that are not family spellings.
        FullCustom.Text = string.Join(Environment.NewLine, _settings.WordsFull.Where(word => !familyWords.Contains(word)));
        SingleCustom.Text = string.Join(Environment.NewLine, _settings.WordsSingle.Where(word => !familyWords.Contains(word)));

        ShowCount();
    }

    private void ShowCount()
    {
        Status.Text = $"{_settings.WordsFull.Count + _settings.WordsSingle.Count} word(s) active";
    }

    /// <summary>The family spellings in small print, so a glance shows what ticking it covers.</summary>
    private static ToolTip FamilyToolTip(string root)
    {
        var spellings = FilterCatalog.Associated(root);
        var countLine = spellings.Count == 1 ? "Includes 1 word" : $"Includes {spellings.Count} words";

        StackPanel tipContent = new() { Spacing = 4, MaxWidth = 420 };
        tipContent.Children.Add(new TextBlock { Text = countLine, Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"] });
        tipContent.Children.Add(new TextBlock
        {
            Text = string.Join(", ", spellings.Select(FilterCatalog.DisplayName)),
            TextWrapping = TextWrapping.Wrap,
        });
        return new ToolTip { Content = tipContent, MaxWidth = 460 };
    }

    private void ToggleAllFull_Click(object sender, RoutedEventArgs e) => ToggleAll(_fullRows);
    private void ToggleAllSingle_Click(object sender, RoutedEventArgs e) => ToggleAll(_singleRows);

    private static void ToggleAll(List<FamilyRow> rows)
    {
        // If every row is already fully on, the click turns all of them off; otherwise (any row
        // off or partly on) it turns all of them on.
        var allOn = rows.All(row => row.IsFullyOn);
        foreach (var row in rows) row.Set(!allOn);
    }

    // ── Save ────────────────────────────────────────────────────

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The lists are merged before the empty check, so the check sees the custom words as well
        // as the ticked families.
        ApplyCustomWords();

        if (_settings.WordsFull.Count == 0 && _settings.WordsSingle.Count == 0)
        {
            Status.Text = "Pick at least one word before saving.";
            return;
        }

        App.Settings.Save();

        var familyWords = FilterCatalog.Roots.SelectMany(FilterCatalog.Associated).ToHashSet(StringComparer.Ordinal);
        // The boxes are refilled from the saved lists, so they show the upper-cased, de-duplicated
        // words that were actually kept.
        FullCustom.Text = string.Join(Environment.NewLine, _settings.WordsFull.Where(word => !familyWords.Contains(word)));
        SingleCustom.Text = string.Join(Environment.NewLine, _settings.WordsSingle.Where(word => !familyWords.Contains(word)));
        Status.Text = $"Saved · {_settings.WordsFull.Count + _settings.WordsSingle.Count} word(s) active";
    }

    // ── Saving ──────────────────────────────────────────────────

    /// <summary>
    /// Whichever family checkboxes are ticked plus everything the custom boxes hold.
    /// A word that is already in the list is not saved twice.
    /// </summary>
    private void ApplyCustomWords()
    {
        var familyWords = FilterCatalog.Roots.SelectMany(FilterCatalog.Associated).ToHashSet(StringComparer.Ordinal);
        MergeCustomWords(_settings.WordsFull, familyWords, FullCustom.Text);
        MergeCustomWords(_settings.WordsSingle, familyWords, SingleCustom.Text);
        _settings.Normalise();
    }

    private static void MergeCustomWords(List<string> merged, HashSet<string> familyWords, string customText)
    {
        // Only family spellings survive from the current list, so custom words that were deleted
        // from the text box drop out. The family checkboxes already changed this list directly,
        // and it is merged in place, so the rows go on editing the list the settings hold.
        merged.RemoveAll(word => !familyWords.Contains(word));
        // Splitting on both '\r' and '\n' copes with either line ending. Blank lines and
        // surrounding spaces are dropped.
        foreach (var word in customText.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Custom words are stored upper-cased, so "Foo" and "FOO" on separate lines are saved
            // once. The duplicate check is ordinal against the merged list, which includes family
            // spellings.
            var upper = word.ToUpperInvariant();
            if (upper.Length > 0 && !merged.Contains(upper)) merged.Add(upper);
        }
    }

    /// <summary>
    /// One enforced list and one type of word: a family checkbox, and where the family
    /// has several spellings, a disclosure with one checkbox per spelling.
    /// </summary>
    private sealed class FamilyRow
    {
        private readonly List<string> _words;
        private readonly string _root;
        private readonly Action _changed;

        private readonly CheckBox _family;
        private readonly TextBlock? _countText;
        private readonly List<(CheckBox Box, string Word)> _spellings = [];

        public FamilyRow(StackPanel panel, List<string> words, string root, Action changed)
        {
            _words = words;
            _root = root;
            _changed = changed;

            var family = FilterCatalog.Associated(root);

            _family = new CheckBox { Content = FilterCatalog.DisplayName(root), Tag = root, MinWidth = 0 };
            ToolTipService.SetToolTip(_family, FamilyToolTip(root));
            _family.Click += (_, _) =>
            {
                // FamilyState is null when only some spellings are enabled. A partial or empty
                // family becomes fully enabled on click, and only a full one is cleared.
                FilterCatalog.EnableFamily(_words, _root, FilterCatalog.FamilyState(_words, _root) != true);
                Refresh();
            };

            // The grid keeps the disclosure flush to the row's right edge whatever the
            // label width.
            Grid header = new() { ColumnSpacing = 4 };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.Children.Add(_family);
            panel.Children.Add(header);

            // Most words have one spelling, so the disclosure is only offered where
            // choosing a spelling means something.
            if (family.Count < 2)
            {
                Refresh();
                return;
            }

            FontIcon chevron = new() { Glyph = "\uE70D", FontSize = 10 };
            _countText = new TextBlock { Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"], VerticalAlignment = VerticalAlignment.Center };

            var toggle = new Button
            {
                Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { _countText, chevron } },
                Style = (Style)Application.Current.Resources["TransparentButtonStyle"],
                Padding = new Thickness(8, 2, 8, 2),
                VerticalAlignment = VerticalAlignment.Center,
            };
            AutomationProperties.SetName(toggle, "Spellings of " + FilterCatalog.DisplayName(root));
            ToolTipService.SetToolTip(toggle, "Choose single spellings");

            VariableSizedWrapGrid? details = null;
            toggle.Click += (_, _) =>
            {
                // The spelling checkboxes are built on the first expand only. Families that are
                // never opened cost just one checkbox.
                if (details is null)
                {
                    details = Spellings(family);
                    // The details are inserted right after this row's header, so they appear under
                    // their own family and not at the end of the panel.
                    panel.Children.Insert(panel.Children.IndexOf(header) + 1, details);
                    // Refresh must run after Spellings has filled _spellings, or the new boxes
                    // would start unticked regardless of the list.
                    Refresh();
                }
                var collapsed = details.Visibility == Visibility.Collapsed;
                details.Visibility = collapsed ? Visibility.Visible : Visibility.Collapsed;
                // The glyph is swapped to show the new state. The row starts collapsed with the
                // first glyph.
                chevron.Glyph = collapsed ? "\uE70E" : "\uE70D";
            };

            Grid.SetColumn(toggle, 1);
            header.Children.Add(toggle);

            Refresh();
        }

        private VariableSizedWrapGrid Spellings(IReadOnlyList<string> family)
        {
            VariableSizedWrapGrid grid = new()
            {
                Orientation = Orientation.Horizontal,
                ItemWidth = 170,
                Margin = new Thickness(28, 0, 0, 8),
                Visibility = Visibility.Collapsed,
            };
            foreach (var word in family)
            {
                var box = new CheckBox { Content = FilterCatalog.DisplayName(word), MinWidth = 0 };
                box.Click += (_, _) =>
                {
                    // A spelling checkbox adds or removes just that word. The family checkbox then
                    // follows through Refresh.
                    FilterCatalog.EnableWord(_words, word, box.IsChecked == true);
                    Refresh();
                };
                grid.Children.Add(box);
                _spellings.Add((box, word));
            }
            return grid;
        }

        public void Set(bool enable)
        {
            FilterCatalog.EnableFamily(_words, _root, enable);
            Refresh();
        }

        public bool IsFullyOn => FilterCatalog.FamilyState(_words, _root) == true;

        private void Refresh()
        {
            var family = FilterCatalog.Associated(_root);
            // The value is tri-state: null shows the indeterminate mark when the family is partly
            // enabled.
            _family.IsChecked = FilterCatalog.FamilyState(_words, _root);
            foreach (var (box, word) in _spellings) box.IsChecked = _words.Contains(word);
            // The count shows enabled spellings over the family size, e.g. 2 of 5 when two of five
            // spellings are in the list.
            if (_countText is not null) _countText.Text = $"{family.Count(_words.Contains)} of {family.Count}";
            // Every change reports back so the page's active-word count stays current.
            _changed();
        }
    }
}
