namespace PyEditor.Core.Projects;

public static class ResponsiveColumns
{
    /// <summary>
    /// Closes outer columns before the user's editor can be squeezed out by
    /// chrome management. A temporary result panel may keep its pane open while
    /// still leaving room for the central editor.
    /// </summary>
    public static (bool LeftOpen, bool RightOpen) Resolve(
        double width,
        bool left,
        double leftWidth,
        bool right,
        double rightWidth,
        bool keepRightContent = false)
    {
        // The right pane closes below width 1000 unless it holds content that must stay visible.
        right &= width >= 1000 || keepRightContent;
        // Each open pane counts its clamped width plus 5 for the splitter.
        var leftPlusSplitter = left ? Math.Clamp(leftWidth, 180, 640) + 5 : 0;
        var rightPlusSplitter = right ? Math.Clamp(rightWidth, 260, 760) + 5 : 0;
        // The left pane is dropped if fewer than 360 units would remain for the editor after the
        // 104-unit reserve; the right pane is never closed here.
        if (width - 104 - leftPlusSplitter - rightPlusSplitter < 360)
            left = false;
        return (left, right);
    }
}
