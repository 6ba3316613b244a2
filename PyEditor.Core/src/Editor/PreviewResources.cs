/*
 * Filters addresses the preview may load: data and blank or srcdoc pages, plus https on the
 * default port, without user info, to the two local hosts.
 */
namespace PyEditor.Core.Editor;

public static class PreviewResources
{
    public const string PageHost = "pyeditor-preview.local";
    public const string LibraryHost = "pyeditor-markdown.local";
    public static bool IsAllowed(string address)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme == "data") return true;
        if (uri.Scheme == "about") return uri.AbsolutePath is "blank" or "srcdoc";
        return uri.Scheme == "https" && uri.IsDefaultPort && uri.UserInfo.Length == 0 && uri.Host is PageHost or LibraryHost;
    }
    /// <summary>
    /// Narrows IsAllowed to the page host with a path exactly equal to "/" plus fileName.
    /// </summary>
    public static bool IsPage(string address, string fileName) => Uri.TryCreate(address, UriKind.Absolute, out var uri) && IsAllowed(address) && uri.Host == PageHost && uri.AbsolutePath == "/" + fileName;
}
