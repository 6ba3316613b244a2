"""Renames a Python symbol across a project with rope and reports the files it changed.

The request arrives as JSON on stdin: root, path, content (the editor's text of path), line and
column (both 1-based, as the editor counts) and newName. Rope reads path as the editor's text, so
the rename acts on what the editor shows. The edits are written to disk; the answer on stdout is
{"changedFiles": [{"filePath": ..., "editCount": ...}]}, where a renamed module's file counts as
one edit under its new path.
"""
import json
import os
import re
import sys

from rope.base import libutils
from rope.base.change import MoveResource
from rope.base.fscommands import create_fscommands
from rope.base.project import Project
from rope.refactor.rename import Rename


def offset_of(text, line, column):
    """The character offset of a 1-based line and column; columns past the line's end stop at it."""
    lines = text.splitlines(keepends=True)
    start = sum(len(part) for part in lines[: line - 1])
    current = lines[line - 1] if 0 < line <= len(lines) else ""
    return start + min(max(column - 1, 0), len(current.rstrip("\r\n")))


def reading_editor_text(root, path, text):
    """The project's file commands, with path read as the editor's text in the file's own line endings."""
    fscommands = create_fscommands(root)
    read_disk = fscommands.read
    newline = "\r\n" if b"\r\n" in read_disk(path) else "\n"
    edited = text.replace("\r\n", "\n").replace("\n", newline).encode("utf-8")
    key = os.path.normcase(os.path.realpath(path))
    fscommands.read = lambda target: edited if os.path.normcase(os.path.realpath(target)) == key else read_disk(target)
    return fscommands


def main():
    request = json.load(sys.stdin)
    content = request.get("content")
    fscommands = reading_editor_text(request["root"], request["path"], content) if content else None
    # No .ropeproject folder is left in the user's project.
    project = Project(request["root"], fscommands=fscommands, ropefolder=None)
    try:
        resource = libutils.path_to_resource(project, request["path"])
        text = content or resource.read()
        offset = offset_of(text, request["line"], request["column"])
        rename = Rename(project, resource, offset)
        old_name = rename.get_old_name()
        changes = rename.get_changes(request["newName"])
        # Each renamed occurrence removes one whole-word use of the old name from a file.
        word = re.compile(r"\b" + re.escape(old_name) + r"\b")
        changed = [
            {"filePath": change.new_resource.real_path, "editCount": 1}
            if isinstance(change, MoveResource)
            else {
                "filePath": change.resource.real_path,
                "editCount": len(word.findall(change.old_contents or change.resource.read()))
                - len(word.findall(change.new_contents)),
            }
            for change in changes.changes
        ]
        project.do(changes)
    finally:
        project.close()
    json.dump({"changedFiles": changed}, sys.stdout)


if __name__ == "__main__":
    try:
        main()
    except Exception as error:  # rope raises its own errors for names it cannot rename
        print(f"{type(error).__name__}: {error}", file=sys.stderr)
        sys.exit(1)
