using System.Collections.Generic;

namespace Cinema_Guard.ViewModels;

/// <summary>One row of data shown in the peek flyout grid.</summary>
public sealed record PeekRow(string Word, int Count, string Times);

/// <summary>Content of the peek flyout: a header/subtitle line plus a words grid.</summary>
/// <param name="Details">Small-print lines under the grid.</param>
public sealed record PeekContent(string Header, string Subtitle,
    IReadOnlyList<PeekRow> Rows, IReadOnlyList<string> Details);
