/*
 * Closes the workspace's documents one at a time, either all of them or all but a given one, and
 * stops at the first close that returns false.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using PyEditor.Core;
using PyEditor.Desktop;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI.Core;

namespace PyEditor.App;

public sealed partial class ProjectWindow : Window, IWorkspaceUi
{
    private async Task CloseOtherDocumentsAsync(EditorDocument document)
    {
        // ToList takes a snapshot, so the loop walks a fixed list even if closing a document
        // changes Workspace.Documents.
        foreach (var d in Workspace.Documents.Where(d => d != document).ToList())
        {
            // A false result ends the loop. Documents closed before it stay closed, and the rest
            // stay open.
            if (!await Workspace.CloseAsync(d))
                return;
        }
    }

    private async Task CloseAllDocumentsAsync()
    {
        foreach (var d in Workspace.Documents.ToList())
        {
            if (!await Workspace.CloseAsync(d))
                return;
        }
    }
}
