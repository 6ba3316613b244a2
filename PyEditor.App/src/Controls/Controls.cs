/*
 * Provides reusable WinUI controls: a left-to-right text box for code, a batched output pane,
 * side-rail buttons whose active state is reported as selection, and a draggable divider. Append
 * can be called off the UI thread. It adds text to a locked StringBuilder, and a 50 ms one-shot
 * dispatcher timer later moves that text into the buffer and the TextBox. ScheduleAnchor then
 * restores the scroll position on a low-priority dispatcher pass. Splitter reads the starting size
 * through a getter on press, writes clamped sizes through a setter while the pointer moves, and
 * raises Resized on release.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using PyEditor.App.Services;
using PyEditor.Core.Diagnostics;
using PyEditor.Core.Text;
using System.IO;
using System.Text;
using System.Threading;

namespace PyEditor.App.Controls;

/// <summary>
/// A left-to-right TextBox without spell checking or text prediction, for
/// literal text such as code. Its content is never translated.
/// </summary>
public sealed class LiteralTextBox : TextBox {
    public LiteralTextBox() {
        // Fixed left-to-right so code keeps its character order even when the app runs in a
        // right-to-left language.
        FlowDirection = FlowDirection.LeftToRight;
        IsSpellCheckEnabled = false;
        IsTextPredictionEnabled = false;
    }
}

/// <summary>
/// A monospace, selectable, LTR output well: batched appends, bounded scrollback,
/// scroll-lock, and traceback locations opened by double-click.
/// <para>
/// Appends are coalesced on the UI thread. While the view is at the end, the
/// caret is moved to the end and the scroller is kept at the bottom.
/// </para>
/// </summary>
public sealed class OutputView : UserControl {
    /// <summary>
    /// Holds all flushed output; Text and the TextBox content are both read from it, while _pending
    /// holds only text not yet flushed.
    /// </summary>
    private readonly TerminalTextBuffer _buffer = new(2_000_000);
    private readonly TextBox _text;
    /// <summary>
    /// _pending is the only state touched from other threads, so every access to it goes through
    /// _gate.
    /// </summary>
    private readonly StringBuilder _pending = new();
    private readonly Lock _gate = new();
    private readonly DispatcherQueueTimer _flush;
    private bool _wrap;
    /// <summary>
    /// True while the view is within 2 units of the bottom. It decides whether new output pins the
    /// view to the end or keeps the earlier offset.
    /// </summary>
    private bool _wasAtEnd = true;
    private ScrollViewer? _scroller;
    /// <summary>
    /// _programmaticScroll makes the ViewChanged handler ignore the control's own scrolls so they
    /// cannot overwrite _wasAtEnd. _anchorQueued lets repeated ScheduleAnchor calls share one
    /// queued scroll.
    /// </summary>
    private bool _programmaticScroll, _anchorQueued;
    private double? _retainedOffset;
    public event Action<string, int>? LocationActivated;
    public string Text => _buffer.Text;
    /// <summary>
    /// Anonymous snapshot of scroll and selection state; the scroll members are null until the
    /// ScrollViewer has been found.
    /// </summary>
    public object? ViewportState => new { Offset = _scroller?.VerticalOffset, Extent = _scroller?.ScrollableHeight, Viewport = _scroller?.ViewportHeight, AtEnd = _wasAtEnd, Selection = _text.SelectionStart, Length = _text.SelectionLength, Wrap = Wrap };
    public void ScrollTo(double offset) => _scroller?.ChangeView(null, offset, null, disableAnimation: true);
    public void SelectText(int start, int length) => _text.Select(start, length);

    public OutputView() {
        _text = Ui.CodeOutput();
        _text.Padding = new Thickness(12, 8, 12, 8);
        _text.DoubleTapped += (_, _) => NavigateFromCaret();
        Content = _text;
        Loaded += (_, _) => {
            // The ScrollViewer sits inside the TextBox template and exists only once loaded. The
            // null check stops a repeated Loaded event from hooking the handlers twice.
            if (_scroller is null && FindScrollViewer(_text) is { } scroller) {
                _scroller = scroller;
                scroller.ViewChanged += (_, _) => {
                    // Example: with ScrollableHeight 500, an offset of 498.5 counts as at the end
                    // and 497 does not.
                    if (!_programmaticScroll) _wasAtEnd = scroller.VerticalOffset >= scroller.ScrollableHeight - 2;
                };
                scroller.SizeChanged += (_, _) => {
                    if (_wasAtEnd) ScheduleAnchor();
                };
            }
            if (_wasAtEnd) ScheduleAnchor();
        };
        _text.SizeChanged += (_, _) => {
            if (_wasAtEnd) ScheduleAnchor();
        };
        // The first Append starts the timer. Later appends within the 50 ms only add to _pending,
        // so a burst of writes becomes one Text replacement.
        _flush = DispatcherQueue.GetForCurrentThread().CreateTimer();
        _flush.Interval = TimeSpan.FromMilliseconds(50);
        _flush.IsRepeating = false;
        _flush.Tick += (_, _) => Flush();
    }

    public bool Wrap {
        get => _wrap;
        set {
            _wrap = value;
            // Rewrapping changes the scroll extent, so a view at the end is re-pinned after the
            // new layout.
            if (_wasAtEnd) ScheduleAnchor();
            _text.TextWrapping = value ? TextWrapping.Wrap : TextWrapping.NoWrap;
        }
    }

    public void Append(string text) {
        using (_gate.EnterScope()) _pending.Append(text);
        // The timer is started on the dispatcher thread.
        DispatcherQueue.TryEnqueue(() => {
            // Only a stopped timer is started; after it ticks and stops, the next Append opens a
            // new window.
            if (!_flush.IsRunning) _flush.Start();
        });
    }

    /// <summary>
    /// Always appends '\n', which is the separator NavigateFromCaret splits lines on.
    /// </summary>
    public void AppendLine(string text = "") => Append(text + "\n");

    /// <summary>
    /// Drops both unflushed and shown text and pins the view to the end again. A timer tick that is
    /// still pending then finds an empty chunk and returns.
    /// </summary>
    public void Clear() {
        using (_gate.EnterScope()) _pending.Clear();
        _buffer.Clear();
        _wasAtEnd = true;
        _text.Text = "";
        ScheduleAnchor();
    }

    private void Flush() {
        string chunk;
        int selection, length;
        // The lock covers only taking and emptying _pending, so other threads can keep appending
        // while the TextBox is updated.
        using (_gate.EnterScope()) { chunk = _pending.ToString(); _pending.Clear(); }
        if (chunk.Length == 0) return;
        selection = _text.SelectionStart;
        length = _text.SelectionLength;
        // Capture the offset before the text is replaced.
        ScheduleAnchor(_scroller?.VerticalOffset);
        _buffer.Append(chunk);
        _text.Text = _buffer.Text;
        // At the end, the caret follows the new text. Otherwise the old selection is restored,
        // clamped to the new length. Example: start 120 and length 30 over 100 characters give
        // start 100 and length 0.
        if (_wasAtEnd) _text.SelectionStart = _text.Text.Length;
        else {
            _text.SelectionStart = Math.Min(selection, _text.Text.Length);
            _text.SelectionLength = Math.Min(length, _text.Text.Length - _text.SelectionStart);
        }
    }

    /// <summary>
    /// Queues one low-priority scroll: to the bottom when _wasAtEnd, otherwise to retainedOffset.
    /// Away from the end and without an offset there is nothing to restore. While a scroll is
    /// queued, only the first call sets _retainedOffset, so the earliest captured offset wins.
    /// </summary>
    private void ScheduleAnchor(double? retainedOffset = null) {
        if (!_wasAtEnd && retainedOffset is null) return;
        if (!_anchorQueued) _retainedOffset = retainedOffset;
        _programmaticScroll = true;
        if (_anchorQueued) return;
        _anchorQueued = true;
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => {
            // Layout is updated first so ScrollableHeight covers the new text before the view
            // scrolls to it.
            _scroller?.UpdateLayout();
            _scroller?.ChangeView(null, _wasAtEnd ? _scroller.ScrollableHeight : _retainedOffset, null, disableAnimation: true);
            _retainedOffset = null;
            _anchorQueued = false;
            // The flag is cleared one more low-priority pass later, so ViewChanged events raised
            // by this scroll are still ignored.
            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => _programmaticScroll = false);
        });
    }

    /// <summary>
    /// Cuts out the line holding the caret. Example: text "a\nb" with caret 3 gives
    /// LastIndexOf('\n', 2) = 1, start 2, no newline after it, and the line "b".
    /// </summary>
    private void NavigateFromCaret() {
        var text = _text.Text;
        var caret = Math.Clamp(_text.SelectionStart, 0, text.Length);
        var start = text.LastIndexOf('\n', Math.Max(caret - 1, 0)) + 1;
        // With the caret at 0 and the text starting with '\n', the search finds index 0, giving
        // start 1, which is past end 0. The line begins at 0 instead.
        if (caret == 0) start = 0;
        var end = text.IndexOf('\n', caret);
        var line = text[start..(end < 0 ? text.Length : end)];
        var match = DiagnosticParsers.TracebackPattern.Match(line);
        // A traceback location is raised only when the matched file exists on disk.
        if (match.Success && File.Exists(match.Groups["file"].Value))
            LocationActivated?.Invoke(match.Groups["file"].Value, int.Parse(match.Groups["line"].Value));
    }

    /// <summary>
    /// Depth-first search that checks each child before descending into it and returns the first
    /// ScrollViewer found.
    /// </summary>
    private static ScrollViewer? FindScrollViewer(DependencyObject root) {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++) {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is ScrollViewer sv) return sv;
            if (FindScrollViewer(child) is { } found) return found;
        }
        return null;
    }
}

/// <summary>
/// A side-rail button with an icon tile, an active marker and a count badge.
/// It exposes selection semantics to UI automation through its base class.
/// </summary>
public sealed class RailButton : SelectableToolButton {
    private readonly Border _tile;
    private readonly Border _marker;
    private readonly FontIcon _icon;
    private readonly Border _badge;
    private readonly TextBlock _badgeText;

    /// <summary>
    /// Stacks the tile, marker and badge in one Grid cell. Negative margins push the marker left of
    /// the tile and the badge past its top-right corner. The automation id is "rail." plus id, and
    /// a given shortcut is added to the tool tip in parentheses.
    /// </summary>
    public RailButton(string id, string glyph, string title, string? shortcut = null) {
        Id = id;
        Title = title;
        _icon = new FontIcon { Glyph = glyph, FontSize = 17, Foreground = ThemeService.Brush("PyMutedTextBrush") };
        _tile = new Border { Width = 38, Height = 38, CornerRadius = new CornerRadius(9), Child = _icon };
        _marker = new Border {
            Width = 3, Height = 16, CornerRadius = new CornerRadius(2),
            Background = ThemeService.Brush("PyGoldBrush"),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(-6, 0, 0, 0), Visibility = Visibility.Collapsed,
        };
        _badgeText = new TextBlock { FontSize = 9, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center };
        _badge = new Border {
            MinWidth = 15, Height = 15, CornerRadius = new CornerRadius(8), Padding = new Thickness(3, 0, 3, 0),
            Background = ThemeService.Brush("PyErrorBrush"),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -2, -4, 0), Visibility = Visibility.Collapsed, Child = _badgeText,
        };
        var root = new Grid();
        root.Children.Add(_tile);
        root.Children.Add(_marker);
        root.Children.Add(_badge);
        Content = root;
        Padding = new Thickness(0);
        Margin = new Thickness(0, 2, 0, 2);
        Background = new SolidColorBrush(Colors.Transparent);
        BorderThickness = new Thickness(0);
        HorizontalAlignment = HorizontalAlignment.Center;
        ToolTipService.SetToolTip(this, shortcut is null ? title : $"{title} ({shortcut})");
        AutomationProperties.SetName(this, title);
        AutomationProperties.SetAutomationId(this, $"rail.{id}");
    }

    public string Id { get; }
    public string Title { get; }

    /// <summary>
    /// The base setter raises the automation event only on a change, but the visuals are restyled
    /// on every set.
    /// </summary>
    public override bool IsActive {
        get => base.IsActive;
        set {
            base.IsActive = value;
            _marker.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            _tile.Background = value ? ThemeService.Brush("PyAccentSubtleBrush") : null;
            _icon.Foreground = ThemeService.Brush(value ? "PyGoldBrush" : "PyMutedTextBrush");
        }
    }

    /// <summary>
    /// The accent colour lasts only until the next IsActive set replaces the icon brush.
    /// </summary>
    public void UseAccent() => _icon.Foreground = ThemeService.Brush("PyAccentBrush");

    /// <summary>
    /// Write-only. Zero or less hides the badge, and values above 99 show "99+". Example: 5 shows
    /// "5" and 150 shows "99+".
    /// </summary>
    public int Badge {
        set {
            _badge.Visibility = value > 0 ? Visibility.Visible : Visibility.Collapsed;
            _badgeText.Text = value > 99 ? "99+" : value.ToString();
        }
    }
}

/// <summary>
/// A Button with an IsActive flag that UI Automation sees as selection state, unless
/// IsSelectionTool is false.
/// </summary>
public class SelectableToolButton : Button {
    private bool _isActive;
    public virtual bool IsActive {
        get => _isActive;
        set {
            // An unchanged value returns early, so IsSelected events are raised only on real
            // transitions.
            if (_isActive == value) return;
            var old = _isActive;
            _isActive = value;
            // FromElement returns only an existing peer, so no event is raised before an
            // automation client has caused one to be created.
            FrameworkElementAutomationPeer.FromElement(this)?.RaisePropertyChangedEvent(
                SelectionItemPatternIdentifiers.IsSelectedProperty, old, value);
        }
    }
    public Action? DeselectRequested { get; set; }
    /// <summary>
    /// Invokes through the button's Invoke pattern, so the Click handlers run as for a user press.
    /// </summary>
    public void InvokeClick() =>
        (FrameworkElementAutomationPeer.CreatePeerForElement(this)?.GetPattern(PatternInterface.Invoke) as IInvokeProvider)?.Invoke();
    protected override AutomationPeer OnCreateAutomationPeer() => !IsSelectionTool
        ? new ButtonAutomationPeer(this)
        : new ToolPeer(this);
    public bool IsSelectionTool { get; set; } = true;
    /// <summary>
    /// Select clicks only an inactive, enabled button and leaves setting IsActive to the click
    /// handler. RemoveFromSelection calls DeselectRequested if set, otherwise it clicks again.
    /// SelectionContainer is null, so the item reports no container.
    /// </summary>
    private sealed class ToolPeer(SelectableToolButton owner) : ButtonAutomationPeer(owner), ISelectionItemProvider {
        public bool IsSelected => owner.IsActive;
        public IRawElementProviderSimple? SelectionContainer => null;
        protected override object? GetPatternCore(PatternInterface patternInterface) => patternInterface == PatternInterface.SelectionItem ? this : base.GetPatternCore(patternInterface);
        public void Select() { if (!owner.IsActive && owner.IsEnabled) owner.InvokeClick(); }
        public void AddToSelection() => Select();
        public void RemoveFromSelection() { if (owner.IsActive && owner.IsEnabled) { if (owner.DeselectRequested is { } d) d(); else owner.InvokeClick(); } }
    }
}

/// <summary>
/// A thin draggable divider. The get/set delegates read and write whichever
/// dimension it resizes.
/// </summary>
public sealed class Splitter : Grid {
    private readonly Func<double> _get;
    private readonly Action<double> _set;
    private readonly double _min, _max;
    private readonly bool _vertical;
    private readonly int _direction;
    private Windows.Foundation.Point _start;
    private double _startSize;
    private bool _dragging;
    public event Action? Resized;

    /// <param name="direction">+1 grows the dimension with the pointer, −1 inversely (handle-right panes).</param>
    public Splitter(bool vertical, Func<double> get, Action<double> set, double min, double max, int direction = 1) {
        _vertical = vertical;
        _get = get;
        _set = set;
        _min = min;
        _max = max;
        _direction = direction;
        Background = new SolidColorBrush(Colors.Transparent);
        // A 5-unit-wide hit area with a 1-unit centred line. Vertical means a vertical bar that
        // resizes along X.
        if (vertical) Width = 5; else Height = 5;
        var line = new Border { Background = ThemeService.Brush("PyBorderBrush") };
        if (vertical) { line.Width = 1; line.HorizontalAlignment = HorizontalAlignment.Center; }
        else { line.Height = 1; line.VerticalAlignment = VerticalAlignment.Center; }
        Children.Add(line);
        ProtectedCursor = InputSystemCursor.Create(vertical ? InputSystemCursorShape.SizeWestEast : InputSystemCursorShape.SizeNorthSouth);
        PointerPressed += OnPressed;
        PointerMoved += OnMoved;
        PointerReleased += OnReleased;
        PointerCaptureLost += (_, _) => _dragging = false;
    }

    private void OnPressed(object sender, PointerRoutedEventArgs e) {
        // Positions are taken relative to the window content, not the splitter, so they stay
        // stable while the splitter itself moves.
        _start = e.GetCurrentPoint(XamlRoot!.Content).Position;
        _startSize = _get();
        // _dragging is true only if capture succeeded, so moves without capture are ignored.
        _dragging = CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void OnMoved(object sender, PointerRoutedEventArgs e) {
        if (!_dragging) return;
        var p = e.GetCurrentPoint(XamlRoot!.Content).Position;
        var delta = _vertical ? p.X - _start.X : p.Y - _start.Y;
        // Example: a start size of 240 and a pointer moved 30 left with direction −1 give 240 +
        // (−30)(−1) = 270, then clamped to [_min, _max].
        _set(Math.Clamp(_startSize + delta * _direction, _min, _max));
        e.Handled = true;
    }
    /// <summary>
    /// Resized fires once per drag, on release. A lost capture clears _dragging without raising it.
    /// </summary>
    private void OnReleased(object sender, PointerRoutedEventArgs e) {
        if (!_dragging) return;
        _dragging = false;
        ReleasePointerCapture(e.Pointer);
        Resized?.Invoke();
    }
}
