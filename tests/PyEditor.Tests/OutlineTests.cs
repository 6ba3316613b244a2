/*
 * Checks PythonOutline.Parse on source that mixes real definitions with text that only looks like
 * one, and on a file cut off in the middle of a definition. Top-level items carry a name,
 * signature, kind and line, classes hold their methods as children, and Flatten lists everything
 * in document order.
 */
using PyEditor.Core.Structure;

namespace PyEditor.Tests;

public sealed class OutlineTests
{
    [Fact]
    public void OutlinesClassesMethodsFunctionsAndModuleVariables()
    {
        const string source = """
            '''Module docstring: def not_a_function(): is text.'''
            import os

            LIMIT: int = 10
            names = ["a", "b"]  # a comment with class Fake:


            class Store(Base, metaclass=Meta):
                kind = "store"

                @property
                def size(self) -> int:
                    return len(self.items)

                async def load(
                    self,
                    path: str = "(x)",
                ) -> dict[str, int]:
                    def helper():
                        pass
                    return {}


            def main(argv=None):
                text = \
                    "def inner(): pass"
            LIMIT = 20
            """;

        var items = PythonOutline.Parse(source);

        Assert.Equal(
            [("LIMIT", ": int", OutlineKind.Variable, 4), ("names", "", OutlineKind.Variable, 5),
             ("Store", "(Base, metaclass=Meta)", OutlineKind.Class, 8), ("main", "(argv=None)", OutlineKind.Function, 24)],
            items.Select(i => (i.Name, i.Signature, i.Kind, i.Line)));
        // The multi-line signature of load is joined onto one line, and the "(x)" default inside
        // quotes does not end the parameter list early.
        Assert.Equal(
            [("size", "(self) -> int", OutlineKind.Method, 12), ("load", "(self, path: str = \"(x)\") -> dict[str, int]", OutlineKind.Method, 15)],
            items[2].Children.Select(i => (i.Name, i.Signature, i.Kind, i.Line)));
        Assert.Equal(["LIMIT", "names", "Store", "size", "load", "helper", "main"], PythonOutline.Flatten(items).Select(i => i.Name));
        // helper, nested in a method, counts as a Function, not a Method, and appears only in the
        // flattened list.
        Assert.Equal(OutlineKind.Function, PythonOutline.Flatten(items).Single(i => i.Name == "helper").Kind);
    }

    [Fact]
    public void AFileBeingTypedStillOutlinesWhatCameBefore()
    {
        // The unfinished def keeps its partial signature, and the complete method before it is
        // still outlined.
        var items = PythonOutline.Parse("class A:\n    def ok(self):\n        pass\n\n    def typing(self, a,\n");

        var a = Assert.Single(items);
        Assert.Equal([("ok", "(self)"), ("typing", "(self, a,")], a.Children.Select(c => (c.Name, c.Signature)));
    }
}
