/*
 * Fits a saved window size and position onto the visible work areas. If the saved top-left corner
 * lies inside a work area, the window stays there and is clamped to fit; otherwise it is centred
 * on the first work area.
 */
using PyEditor.Core.Localization;

namespace PyEditor.Core.Projects;

public readonly record struct WindowRectangle(int X, int Y, int Width, int Height);

public static class WindowPlacement
{
    public static WindowRectangle Resolve(int width, int height, int? x, int? y, IReadOnlyList<WindowRectangle> workAreas)
    {
        if (workAreas.Count == 0)
            throw new ArgumentException(AppText.T("A visible work area is required."), nameof(workAreas));
        var target = workAreas[0];
        var onVisibleDisplay = false;
        if (x is { } left && y is { } top)
        {
            foreach (var area in workAreas)
            {
                // Right and bottom edges are exclusive, and the long casts keep X + Width from
                // overflowing int.
                if (left >= area.X && left < (long)area.X + area.Width && top >= area.Y && top < (long)area.Y + area.Height)
                {
                    target = area;
                    onVisibleDisplay = true;
                    break;
                }
            }
        }

        // Math.Max keeps the upper bound at least 1, because a zero-sized area would otherwise
        // make Math.Clamp throw.
        var actualWidth = Math.Clamp(width, 1, Math.Max(1, target.Width));
        var actualHeight = Math.Clamp(height, 1, Math.Max(1, target.Height));
        // For example, in an area at X 0 with width 1920, an 800-wide window saved at x 1500 moves
        // to 1120, while an off-screen one is centred at 560.
        var actualX = onVisibleDisplay
            ? Math.Clamp(x!.Value, target.X, target.X + target.Width - actualWidth)
            : target.X + (target.Width - actualWidth) / 2;
        var actualY = onVisibleDisplay
            ? Math.Clamp(y!.Value, target.Y, target.Y + target.Height - actualHeight)
            : target.Y + (target.Height - actualHeight) / 2;
        return new WindowRectangle(actualX, actualY, actualWidth, actualHeight);
    }
}
