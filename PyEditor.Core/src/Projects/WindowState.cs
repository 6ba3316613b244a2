namespace PyEditor.Core.Projects;

/// <summary>
/// A project window's layout, saved per project. Size is in DIPs and position in physical pixels,
/// as the window reports them; null size or position means none was saved yet.
/// </summary>
public sealed class WindowState
{
    public int? Width { get; set; }
    public int? Height { get; set; }
    public int? X { get; set; }
    public int? Y { get; set; }
    public bool Maximized { get; set; }

    public bool LeftVisible { get; set; } = true;
    public bool RightVisible { get; set; }
    public bool BottomVisible { get; set; }

    public string LeftTool { get; set; } = "project";
    public string RightTool { get; set; } = "assistant";
    public string BottomTool { get; set; } = "run";

    public double LeftWidth { get; set; } = 260;
    public double RightWidth { get; set; } = 360;
    public double BottomHeight { get; set; } = 240;
}
