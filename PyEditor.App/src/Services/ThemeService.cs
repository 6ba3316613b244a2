using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using PyEditor.Core.Settings;

namespace PyEditor.App.Services;

/// <summary>
/// The app theme: the palette's colours written into the Py* brushes of App.xaml. Every control
/// holds those same brush objects, so changing their colours repaints open windows without
/// rebuilding them.
/// </summary>
public static class ThemeService
{
    public static ThemePalette Current { get; private set; } = ThemePalette.For(AppTheme.Midnight);

    /// <summary>Raised after a theme is applied, for what paints outside XAML (title bars).</summary>
    public static event Action? Changed;

    public static void Apply(AppTheme theme)
    {
        var palette = ThemePalette.For(theme);
        Current = palette;
        Set("PyCanvasBrush", palette.Canvas);
        Set("PyPanelBrush", palette.Panel);
        Set("PyRaisedBrush", palette.Raised);
        Set("PyHoverBrush", palette.Hover);
        Set("PyBorderBrush", palette.Border);
        Set("PyTextBrush", palette.Text);
        Set("PyMutedTextBrush", palette.MutedText);
        Set("PyAccentBrush", palette.Accent);
        Set("PyAccentSubtleBrush", palette.AccentSubtle);
        Set("PyGoldBrush", palette.Gold);
        Set("PySuccessBrush", palette.Success);
        Set("PyWarningBrush", palette.Warning);
        Set("PyErrorBrush", palette.Error);
        Changed?.Invoke();
    }

    public static Brush Brush(string key) => (Brush)Application.Current.Resources[key];

    public static Windows.UI.Color ColorOf(string key) => ((SolidColorBrush)Application.Current.Resources[key]).Color;

    /// <summary>Parses "#RRGGBB" or "#AARRGGBB".</summary>
    public static Windows.UI.Color Parse(string hex)
    {
        var digits = hex.TrimStart('#');
        var value = uint.Parse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return digits.Length == 8
            ? Windows.UI.Color.FromArgb((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value)
            : Windows.UI.Color.FromArgb(255, (byte)(value >> 16), (byte)(value >> 8), (byte)value);
    }

    private static void Set(string key, string hex) => ((SolidColorBrush)Application.Current.Resources[key]).Color = Parse(hex);
}
