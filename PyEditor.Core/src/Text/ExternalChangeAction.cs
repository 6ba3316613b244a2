/*
 * Two enums: three external-change actions and four external-change choices.
 */
using System.Text.Json;
namespace PyEditor.Core.Text;

public enum ExternalChangeAction { None, Reload, Ask }
public enum ExternalChangeChoice { KeepEditorVersion, ReloadFromDisk, Overwrite, Cancel }
