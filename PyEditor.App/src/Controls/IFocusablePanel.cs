namespace PyEditor.App.Controls;

/// <summary>A panel with a primary input the window focuses when it shows the panel for typing.</summary>
public interface IFocusablePanel
{
    void FocusPrimary();
}
