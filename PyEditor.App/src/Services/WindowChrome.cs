/*
 * Sets up WinUI windows: it applies the app's language and reading direction, the icon, a custom
 * title bar and theme colors, then sizes and places the window in physical pixels across the
 * monitors' work areas. Configure drives that sequence. It calls Scale to turn logical sizes into
 * pixels and WorkAreas to list the monitors with the window's own display first. Title bar colors
 * are reapplied on every ThemeService.Changed until the window closes. A small JSON file under the
 * data root carries one position from SaveBounds to the next LoadBounds.
 */
namespace PyEditor.App.Services;
using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using PyEditor.Core.Localization;

public static class WindowChrome {
    [DllImport("user32.dll")] private static extern uint GetDpiForWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hwnd);

    public static void Configure(Window window, FrameworkElement dragRegion, int width, int height,
        int minWidth = 760, int minHeight = 520, bool tallTitleBar = true, int? x = null, int? y = null, bool maximized = false) {
        if (window.Content is FrameworkElement content) {
            content.Language = AppText.Language;
            content.FlowDirection = AppText.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        }
        var appWindow = window.AppWindow;
        var icon = Path.Combine(AppContext.BaseDirectory, "Assets", "PyEditor.ico");
        if (File.Exists(icon)) appWindow.SetIcon(icon);
        if (dragRegion != null) {
            // The drag region keeps left-to-right layout even when the content above was switched
            // to right-to-left.
            dragRegion.FlowDirection = FlowDirection.LeftToRight;
            window.ExtendsContentIntoTitleBar = true;
            window.SetTitleBar(dragRegion);
            appWindow.TitleBar.PreferredHeightOption = tallTitleBar ? TitleBarHeightOption.Tall : TitleBarHeightOption.Standard;
        }
        ApplyTitleBarColors(window);
        // The handler holds a reference to the window, so it is removed when the window closes.
        Action applyColors = () => ApplyTitleBarColors(window);
        ThemeService.Changed += applyColors;
        window.Closed += (_, _) => ThemeService.Changed -= applyColors;
        // Minimums are given in logical units, so at 150% scale the default 760 becomes 1140
        // pixels.
        if (appWindow.Presenter is OverlappedPresenter presenter) {
            presenter.PreferredMinimumWidth = Scale(window, minWidth);
            presenter.PreferredMinimumHeight = Scale(window, minHeight);
        }
        var areas = WorkAreas(window);
        var w = Scale(window, width);
        var h = Scale(window, height);
        // When no saved position is given, the size is capped at 92% of the first work area, which
        // is the window's own display. On a 1920x1040 work area, for example, a 2000x1200 request
        // becomes 1766x956.
        if (x == null || y == null) {
            w = Math.Min(w, (int)(areas[0].Width * 0.92));
            h = Math.Min(h, (int)(areas[0].Height * 0.92));
        }
        var rect = Core.Projects.WindowPlacement.Resolve(w, h, x, y, areas);
        appWindow.MoveAndResize(new Windows.Graphics.RectInt32(rect.X, rect.Y, rect.Width, rect.Height));
        // Maximizing after MoveAndResize maximizes on the display the placement chose.
        if (maximized && appWindow.Presenter is OverlappedPresenter maximizedPresenter) {
            maximizedPresenter.Maximize();
        }
    }

    public static IReadOnlyList<Core.Projects.WindowRectangle> WorkAreas(Window window) {
        // This is the display holding the window, or the primary display when that cannot be
        // found; it always becomes index 0.
        var primary = DisplayArea.GetFromWindowId(window.AppWindow.Id, DisplayAreaFallback.Primary);
        var areas = new List<Core.Projects.WindowRectangle>();
        void Add(DisplayArea area) => areas.Add(new Core.Projects.WindowRectangle(
            area.WorkArea.X, area.WorkArea.Y, area.WorkArea.Width, area.WorkArea.Height));

        Add(primary);
        foreach (var area in DisplayArea.FindAll()) {
            // Comparing DisplayId keeps the first display from being listed twice.
            if (area.DisplayId.Value != primary.DisplayId.Value) Add(area);
        }
        return areas;
    }

    public static void ApplyTitleBarColors(Window window) {
        var titleBar = window.AppWindow.TitleBar;
        var canvas = ThemeService.ColorOf("PyCanvasBrush");
        var hover = ThemeService.ColorOf("PyHoverBrush");
        titleBar.BackgroundColor = canvas;
        titleBar.InactiveBackgroundColor = canvas;
        titleBar.ButtonBackgroundColor = Microsoft.UI.Colors.Transparent;
        titleBar.ButtonInactiveBackgroundColor = Microsoft.UI.Colors.Transparent;
        titleBar.ButtonHoverBackgroundColor = hover;
        titleBar.ButtonPressedBackgroundColor = hover;
        titleBar.ButtonForegroundColor = Microsoft.UI.Colors.White;
        titleBar.ButtonHoverForegroundColor = Microsoft.UI.Colors.White;
        titleBar.ButtonInactiveForegroundColor = Windows.UI.Color.FromArgb(255, 140, 150, 160);
        titleBar.ForegroundColor = Microsoft.UI.Colors.White;
    }

    /// <summary>
    /// Uses the XAML root's rasterization scale once content is loaded, and otherwise the window
    /// DPI over 96. At 144 DPI the scale is 1.5, so 1000 becomes 1500.
    /// </summary>
    public static int Scale(Window window, int value) {
        var scale = window.Content?.XamlRoot?.RasterizationScale ??
            GetDpiForWindow(WinRT.Interop.WindowNative.GetWindowHandle(window)) / 96d;
        return (int)Math.Round(value * scale);
    }

    public static void BringToFront(Window window) {
        var handle = WinRT.Interop.WindowNative.GetWindowHandle(window);
        // SetForegroundWindow does not un-minimize, so a minimized window is restored first.
        if (window.AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } presenter) presenter.Restore();
        SetForegroundWindow(handle);
    }

    public static nint Handle(Window window) => WinRT.Interop.WindowNative.GetWindowHandle(window);

    /// <summary>
    /// One file serves every window that calls SaveBounds and LoadBounds, so the last save wins.
    /// </summary>
    private static string BoundsFile => Path.Combine(PyEditor.Desktop.AppServices.Paths.DataRoot, "window-position.json");

    /// <summary>
    /// Only the position is stored; callers supply the size again on load.
    /// </summary>
    private sealed record SavedPosition(int X, int Y);

    /// <summary>
    /// The position a utility window (Settings) was last closed at, with the default size; the
    /// size is not kept. No position when none was saved or the file cannot be read.
    /// </summary>
    public static (int? X, int? Y, int Width, int Height) LoadBounds(int defaultWidth, int defaultHeight) {
        try {
            // A missing file, or JSON that deserializes to null, falls through to the no-position
            // result.
            if (File.Exists(BoundsFile) && System.Text.Json.JsonSerializer.Deserialize<SavedPosition>(File.ReadAllText(BoundsFile)) is { } saved)
                return (saved.X, saved.Y, defaultWidth, defaultHeight);
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) {
            PyEditor.Desktop.Log.Error("Saved window position unreadable", e);
        }
        return (null, null, defaultWidth, defaultHeight);
    }

    /// <summary>Keeps the window's position for the next LoadBounds.</summary>
    public static void SaveBounds(Window window) {
        try {
            // Creates the data folder on first save.
            Directory.CreateDirectory(Path.GetDirectoryName(BoundsFile)!);
            File.WriteAllText(BoundsFile, System.Text.Json.JsonSerializer.Serialize(new SavedPosition(window.AppWindow.Position.X, window.AppWindow.Position.Y)));
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
            PyEditor.Desktop.Log.Error("Window position not saved", e);
        }
    }
}
