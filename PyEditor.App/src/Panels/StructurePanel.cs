using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PyEditor.App.Controls;
using PyEditor.Core.Localization;
using PyEditor.Core.Structure;
using PyEditor.Desktop;

namespace PyEditor.App.Panels;

/// <summary>
/// Code structure of the active Python file — the classes and functions in it,
/// indented by nesting, each of them a jump into the editor.
///
/// It rebuilds on any document switch *and* on edits, debounced: there is no
/// value refreshing on every keystroke.
/// </summary>
public sealed class StructurePanel : UserControl
{
	private readonly WorkspaceModel _model;
	private readonly ObservableCollection<OutlineRow> _rows = new();
	private readonly TextBlock _empty = Ui.Caption(AppText.T("Open a Python file to see its structure."), true);
	private Debouncer? _refresh;
	private int _generation;

	public StructurePanel(ProjectWindow window)
	{
		_model = window.Workspace;

		var list = new ListView
		{
			ItemsSource = _rows,
			ItemTemplate = Views.Templates.Get("OutlineRowTemplate"),
			IsItemClickEnabled = true,
			SelectionMode = ListViewSelectionMode.None,
		};
		list.ItemContainerStyle = ProjectTreePanel.CompactItemStyle();
		list.ItemClick += (_, e) =>
		{
			if (e.ClickedItem is OutlineRow row)
			{
				// The reveal is not awaited, so a click never blocks the list.
				_ = _model.Editor.RevealAsync(row.Line);
			}
		};

		_empty.Margin = new Thickness(12);

		var header = Ui.Header(AppText.T("Code Structure"),
			Ui.IconButton("\uE72C", AppText.T("Refresh"), (_, _) => _ = RefreshAsync(), 14));

		var stack = new Grid();
		stack.Children.Add(list);
		stack.Children.Add(_empty);

		Content = Ui.Panel(header, stack);

		_model.PropertyChanged += (_, e) =>
		{
			if (e.PropertyName == nameof(WorkspaceModel.Selected))
			{
				_ = RefreshAsync();
			}
		};
		// ContentChanged may be raised off the UI thread, and the timer and rows belong to the
		// dispatcher, so the handler is marshalled first.
		_model.Editor.ContentChanged += () => DispatcherQueue.TryEnqueue(() =>
		{
			// Each trigger drops the pending wait and restarts the 800 ms wait on every edit, so a
			// refresh runs only after typing pauses.
			_refresh ??= new Debouncer(SynchronizationContext.Current!, TimeSpan.FromMilliseconds(800), () => _ = RefreshAsync());
			_refresh.Trigger();
		});

		Loaded += (_, _) => _ = RefreshAsync();
	}

	private async Task RefreshAsync()
	{
		// Rows are cleared before the awaits, so the list stays empty while the file is read and
		// parsed.
		_rows.Clear();
		var generation = ++_generation;

		var document = _model.Selected;
		if (document is not { IsPython: true })
		{
			_empty.Text = AppText.T("Open a Python file to see its structure.");
			_empty.Visibility = Visibility.Visible;
			return;
		}

		// The parse runs off the UI thread; the results are cheap to map to rows,
		// so that part stays here.
		var text = await _model.TextOfAsync(document) ?? "";
		var items = await Task.Run(() => PythonOutline.Parse(text));
		// A later refresh started meanwhile owns the rows.
		if (generation != _generation)
		{
			return;
		}

		Add(items, 0);

		// An empty row list after a successful parse shows the no-definitions caption instead of a
		// blank panel.
		_empty.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
		_empty.Text = _rows.Count == 0 ? AppText.T("No classes or functions in this file.") : "";

		void Add(IEnumerable<OutlineItem> level, int depth)
		{
			foreach (var item in level)
			{
				_rows.Add(new OutlineRow(item.Name, item.Signature, item.Kind.ToString(), item.Line, depth));
				// Children follow their parent directly, one level deeper, so the flat list keeps
				// source nesting order for indentation.
				Add(item.Children, depth + 1);
			}
		}
	}
}
