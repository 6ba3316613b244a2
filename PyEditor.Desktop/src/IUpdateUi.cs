namespace PyEditor.Desktop;

/// <summary>Progress handle the updater streams a download through; dispose when finished.</summary>
public interface IUpdateProgress : IDisposable
{
    /// <summary>
    /// Fraction of the download completed, from 0 to 1.
    /// </summary>
    void Report(double fraction);
}

/// <summary>User interaction for the updater.</summary>
public interface IUpdateUi
{
    Task MessageAsync(string title, string message);
    /// <summary>
    /// True when the user accepts the offer.
    /// </summary>
    Task<bool> OfferAsync(string title, string message);
    IUpdateProgress ShowProgress(string title);
    Task QuitAsync();
}
