namespace Cinema_Guard.ViewModels;

/// <summary>Which files of the queue get a subtitle generated.</summary>
public enum GenerateMode
{
    All,

    /// <summary>Only files with no subtitles of their own.</summary>
    Missing,

    None,
}
