namespace PyEditor.Desktop;

/// <summary>
/// What the dialog that follows a script dying with <c>ModuleNotFoundError</c>
/// says, and which package it offers to install.
/// </summary>
public sealed record MissingModuleOffer(string Title,string Message,string? InstallPackage);
