namespace PyEditor.Core.Testing;
