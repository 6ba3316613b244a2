// The editor page: Ace plus the `main` object whose calls PyEditor.Core.Editor.AceBridge builds,
// and the messages AceEditorController reads. Every message goes out as {channel: 'msg',
// body: {<kind>: payload}}; document text travels as base64 of UTF-8 both ways.
(() => {
  'use strict';
  ace.config.set('basePath', 'lib');
  const editor = ace.edit('editor', { showPrintMargin: false, enableBasicAutocompletion: true });
  window.editor = editor;
  const Range = ace.require('ace/range').Range;
  const languageTools = ace.require('ace/ext/language_tools');
  const whitespace = ace.require('ace/ext/whitespace');

  const post = (kind, payload) => window.chrome.webview.postMessage({ channel: 'msg', body: { [kind]: payload } });
  const encode = text => {
    const bytes = new TextEncoder().encode(text);
    let binary = '';
    // Chunks keep String.fromCharCode under the engine's argument limit on large files.
    for (let i = 0; i < bytes.length; i += 0x8000) binary += String.fromCharCode.apply(null, bytes.subarray(i, i + 0x8000));
    return btoa(binary);
  };
  const decode = base64 => new TextDecoder().decode(Uint8Array.from(atob(base64), c => c.charCodeAt(0)));
  // Windows paths: the host may spell the same file with other case or slashes.
  const samePath = (a, b) => !!a && !!b && a.replace(/\\/g, '/').toLowerCase() === b.replace(/\\/g, '/').toLowerCase();

  const modes = {
    py: 'python', pyw: 'python', pyi: 'python', json: 'json', ipynb: 'json', md: 'markdown', markdown: 'markdown',
    toml: 'toml', yaml: 'yaml', yml: 'yaml', cfg: 'ini', ini: 'ini', html: 'html', htm: 'html', css: 'css',
    js: 'javascript', ts: 'typescript', xml: 'xml', sh: 'sh', bat: 'batchfile', cmd: 'batchfile', ps1: 'powershell',
    sql: 'sql', rst: 'rst', c: 'c_cpp', h: 'c_cpp', cpp: 'c_cpp', pyx: 'python', csv: 'text', txt: 'text'
  };
  // The host's command names that Ace spells differently.
  const aliases = { toggleFold: 'toggleFoldWidget', unfoldAll: 'unfoldall', selectNextOccurrence: 'selectMoreAfter', extendSelection: 'expandToMatching' };

  let current = null;
  let opening = false;
  let pendingViewState = null;
  let breakpoints = [], disabledBreakpoints = [], debugLine = null, debugMarker = null;
  let diagnostics = [];
  let intelligence = { enabled: false, serverReady: false, interpreter: null, extraPaths: [] };
  let completionRequest = null, requestCounter = 0;
  let viewStateTimer = 0;

  const status = () => {
    const cursor = editor.getCursorPosition();
    const session = editor.session;
    post('editor_status', {
      line: cursor.row + 1, column: cursor.column + 1,
      lineEnding: session.doc.getNewLineCharacter() === '\r\n' ? 'CRLF' : 'LF',
      usesSpaces: session.getUseSoftTabs(), tabSize: session.getTabSize()
    });
  };
  const viewState = () => ({ cursor: editor.getCursorPosition(), scrollTop: editor.session.getScrollTop(), scrollLeft: editor.session.getScrollLeft() });
  const flushViewState = () => {
    if (viewStateTimer && current) post('editor_view_state', { path: current.path, state: viewState() });
    clearTimeout(viewStateTimer);
    viewStateTimer = 0;
  };
  // Cursor moves and scrolling come in bursts; one view state a quarter second later is enough,
  // and opening another document sends a pending one first.
  const queueViewState = () => {
    if (!current || opening) return;
    clearTimeout(viewStateTimer);
    viewStateTimer = setTimeout(flushViewState, 250);
  };

  const hideHover = () => { const hover = document.getElementById('pyeditor-hover'); if (hover) hover.remove(); };
  // A floating box under the cursor; the next key, click or scroll closes it.
  const showBox = () => {
    hideHover();
    const cursor = editor.getCursorPosition();
    const point = editor.renderer.textToScreenCoordinates(cursor.row, cursor.column);
    const box = document.createElement('div');
    box.id = 'pyeditor-hover';
    box.style.left = Math.max(0, point.pageX) + 'px';
    box.style.top = (point.pageY + editor.renderer.lineHeight + 2) + 'px';
    document.body.appendChild(box);
    return box;
  };
  editor.on('mousedown', hideHover);
  document.addEventListener('keydown', e => { if (!e.target.closest('#pyeditor-hover')) hideHover(); }, true);
  editor.session.on('changeScrollTop', hideHover);

  const languageRequest = (feature, extra) => {
    if (!current || !intelligence.enabled) return;
    const cursor = editor.getCursorPosition();
    post('project_language_request', Object.assign({ feature, line: cursor.row + 1, column: cursor.column + 1, content: encode(editor.getValue()) }, extra || {}));
  };
  const toggleBreakpoint = row => {
    const line = row + 1;
    breakpoints = breakpoints.includes(line) ? breakpoints.filter(l => l !== line) : breakpoints.concat([line]);
    disabledBreakpoints = disabledBreakpoints.filter(l => l !== line);
    renderBreakpoints();
    post('breakpoint_toggled', { line });
  };
  const renameSymbol = () => {
    if (!current || !intelligence.enabled) return;
    const box = showBox();
    const input = document.createElement('input');
    const word = editor.session.getTextRange(editor.session.getWordRange(editor.getCursorPosition().row, editor.getCursorPosition().column));
    input.value = word.trim();
    box.appendChild(input);
    input.addEventListener('keydown', e => {
      e.stopPropagation();
      if (e.key !== 'Enter' && e.key !== 'Escape') return;
      // The key must not follow the focus back into the editor.
      e.preventDefault();
      if (e.key === 'Escape') { hideHover(); editor.focus(); return; }
      const newName = input.value.trim();
      hideHover();
      editor.focus();
      if (newName && newName !== word.trim()) languageRequest('rename', { newName });
    });
    input.focus();
    input.select();
  };

  editor.commands.addCommands([
    { name: 'togglePyEditorBreakpoint', bindKey: { win: 'F9', mac: 'F9' }, exec: e => toggleBreakpoint(e.getCursorPosition().row), readOnly: true },
    { name: 'projectGoToDefinition', bindKey: { win: 'F12', mac: 'F12' }, exec: () => languageRequest('definition'), readOnly: true },
    { name: 'projectFindReferences', bindKey: { win: 'Shift-F12', mac: 'Shift-F12' }, exec: () => languageRequest('references'), readOnly: true },
    { name: 'projectQuickDocumentation', bindKey: { win: 'F1', mac: 'F1' }, exec: () => languageRequest('hover'), readOnly: true },
    { name: 'projectRenameSymbol', exec: renameSymbol }
  ]);
  editor.on('guttermousedown', e => {
    if (e.getButton() !== 0 || editor.renderer.$gutterLayer.getRegion(e) === 'foldWidgets') return;
    toggleBreakpoint(e.getDocumentPosition().row);
    e.stop();
  });
  // The host draws the menu; a line number means the gutter was clicked.
  editor.container.addEventListener('contextmenu', e => {
    e.preventDefault();
    const inGutter = !!e.target.closest('.ace_gutter');
    post('editor_context_menu', { line: inGutter ? editor.renderer.screenToTextCoordinates(e.clientX, e.clientY).row + 1 : null, x: e.clientX, y: e.clientY });
  });

  // Completion asks the host; only the newest request may fill the popup.
  const projectCompleter = {
    id: 'pyeditorProject',
    getCompletions: (ed, session, position, prefix, callback) => {
      const requestID = String(++requestCounter);
      completionRequest = { requestID, callback };
      post('project_language_request', { feature: 'completion', requestID, line: position.row + 1, column: position.column + 1, content: encode(session.getValue()) });
    }
  };

  const renderBreakpoints = () => {
    const session = editor.session;
    for (let row = 0; row < session.getLength(); row++) {
      session.removeGutterDecoration(row, 'pyeditor-breakpoint');
      session.removeGutterDecoration(row, 'pyeditor-breakpoint-disabled');
    }
    breakpoints.forEach(line => session.addGutterDecoration(line - 1, disabledBreakpoints.includes(line) ? 'pyeditor-breakpoint-disabled' : 'pyeditor-breakpoint'));
  };
  const renderDiagnostics = () => {
    if (!current) return;
    editor.session.setAnnotations(diagnostics.filter(d => samePath(d.file, current.path)).map(d => ({
      row: Math.max(0, d.line - 1), column: Math.max(0, d.column - 1),
      text: (d.source ? d.source + ': ' : '') + d.message,
      type: d.severity === 'error' ? 'error' : d.severity === 'warning' ? 'warning' : 'info'
    })));
  };
  const renderDebugLine = () => {
    const session = editor.session;
    if (debugMarker !== null) session.removeMarker(debugMarker);
    for (let row = 0; row < session.getLength(); row++) session.removeGutterDecoration(row, 'pyeditor-debug-gutter');
    debugMarker = null;
    if (debugLine === null) return;
    debugMarker = session.addMarker(new Range(debugLine - 1, 0, debugLine - 1, 1), 'pyeditor-debug-line', 'fullLine');
    session.addGutterDecoration(debugLine - 1, 'pyeditor-debug-gutter');
    editor.scrollToLine(debugLine - 1, true, true);
  };
  const applyCompleters = () => {
    const project = intelligence.enabled && intelligence.serverReady;
    editor.completers = project ? [projectCompleter] : [languageTools.keyWordCompleter, languageTools.textCompleter];
    editor.setOption('enableLiveAutocompletion', project);
  };
  const modulePath = (kind, name) => name.startsWith('ace/') ? name : 'ace/' + kind + '/' + name;
  const applyPreferences = preferences => {
    editor.setOptions({
      fontFamily: preferences.fontFamily, fontSize: preferences.fontSize,
      showLineNumbers: preferences.lineNumbers, wrap: preferences.softWrap, showInvisibles: preferences.showInvisibles
    });
    if (preferences.theme) editor.setTheme(modulePath('theme', preferences.theme));
    editor.setKeyboardHandler(preferences.keybinding ? modulePath('keyboard', preferences.keybinding) : null);
  };

  window.main = {
    open_document: (document, preferences) => {
      flushViewState();
      opening = true;
      try {
        hideHover();
        const session = ace.createEditSession(document.contents, 'ace/mode/' + (modes[document.fileType] || 'text'));
        session.setUndoManager(new ace.UndoManager());
        whitespace.detectIndentation(session);
        session.on('change', () => { if (!opening) post('changed_content', true); });
        session.on('changeScrollTop', () => { hideHover(); queueViewState(); });
        session.selection.on('changeCursor', () => { if (!opening) { status(); queueViewState(); } });
        editor.setSession(session);
        current = { id: document.id, path: document.path };
        breakpoints = []; disabledBreakpoints = []; debugLine = null; debugMarker = null;
        applyPreferences(preferences);
        pendingViewState = document.viewState ? JSON.parse(decode(document.viewState)) : null;
        const cursor = pendingViewState && pendingViewState.cursor;
        editor.moveCursorTo(cursor ? cursor.row : 0, cursor ? cursor.column : 0);
        editor.clearSelection();
        renderDiagnostics();
      } finally {
        opening = false;
      }
      status();
      return true;
    },
    // Scrolling waits until the new session has been laid out, or Ace clamps it to an empty view.
    finish_document_view_state: () => {
      editor.renderer.updateFull(true);
      if (pendingViewState) {
        editor.session.setScrollTop(pendingViewState.scrollTop || 0);
        editor.session.setScrollLeft(pendingViewState.scrollLeft || 0);
      } else {
        editor.renderer.scrollCursorIntoView();
      }
      pendingViewState = null;
      editor.focus();
      return true;
    },
    get_content: () => encode(editor.getValue()),
    get_selected_content: () => ({ selected_content: encode(editor.getSelectedText()) }),
    // Document.setValue goes through the undo manager, unlike Editor.setValue on a new session.
    replace_content: text => {
      const cursor = editor.getCursorPosition();
      editor.session.doc.setValue(text);
      editor.moveCursorToPosition(cursor);
      return true;
    },
    run_command: name => {
      const command = aliases[name] || name;
      editor.focus();
      // Ace leaves the clipboard to the browser's copy and cut events, which its text input answers;
      // its own cut command only deletes.
      if (command === 'copy' || command === 'cut') return document.execCommand(command);
      return editor.execCommand(command);
    },
    select_line: (line, column) => {
      editor.gotoLine(line, Math.max(0, column - 1), false);
      editor.scrollToLine(line - 1, true, false);
      editor.focus();
      return true;
    },
    set_preferences: preferences => { applyPreferences(preferences); return true; },
    apply_appearance: (fontFamily, fontSize, panelColor) => {
      editor.setOptions({ fontFamily, fontSize });
      let style = document.getElementById('pyeditor-appearance');
      if (!style) {
        style = document.createElement('style');
        style.id = 'pyeditor-appearance';
        document.head.appendChild(style);
      }
      style.textContent = '#editor.ace_editor, #editor .ace_gutter { background-color: ' + panelColor + ' !important; } body { background: ' + panelColor + '; }';
      return true;
    },
    set_breakpoints: (lines, disabled) => {
      breakpoints = lines.slice();
      disabledBreakpoints = disabled.slice();
      renderBreakpoints();
      return true;
    },
    set_debug_line: line => { debugLine = line; renderDebugLine(); return true; },
    set_diagnostics: list => { diagnostics = list; renderDiagnostics(); return true; },
    show_hover: message => { showBox().textContent = message; return true; },
    receive_completions: (requestID, items) => {
      if (!completionRequest || completionRequest.requestID !== requestID) return false;
      const callback = completionRequest.callback;
      completionRequest = null;
      callback(null, items.map((item, index) => ({ caption: item.label, value: item.insertText || item.label, meta: item.detail || '', score: 10000 - index })));
      return true;
    },
    set_language_intelligence: state => { intelligence = state; applyCompleters(); return true; }
  };
  editor.on('focus', () => { if (current) status(); });
  applyCompleters();

  // The host calls this after navigation if the page has not reported yet; the flag keeps it to one report.
  window.ace_on_load = () => {
    if (window.__pyEditorDocReady) return;
    window.__pyEditorDocReady = true;
    post('doc_ready', true);
  };
  window.ace_on_load();
})();
