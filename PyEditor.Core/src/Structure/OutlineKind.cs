/*
 * Enumerates four outline kinds: class, function, method and variable.
 */
using PyEditor.Core.Text;
namespace PyEditor.Core.Structure;

public enum OutlineKind { Class, Function, Method, Variable }
