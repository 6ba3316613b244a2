// The terminal page: xterm.js plus the `pyTerminal` object TerminalLaunch and TerminalPanel call.
// It posts {type: 'ready'|'resize', cols, rows}, {type: 'input', data} and {type: 'key', action}.
(() => {
  'use strict';
  const post = message => window.chrome.webview.postMessage(message);
  const term = new Terminal({ fontFamily: "'Cascadia Mono', Consolas, monospace", fontSize: 13, cursorBlink: true, scrollback: 5000 });
  const host = document.getElementById('terminal');
  term.open(host);

  // The grid that fits the page, from the cell size xterm measured (the numbers its fit addon uses).
  const fit = () => {
    const cell = term._core._renderService.dimensions.css.cell;
    if (!cell.width || !cell.height) return false;
    const cols = Math.max(2, Math.floor((host.clientWidth - 14) / cell.width));
    const rows = Math.max(1, Math.floor(host.clientHeight / cell.height));
    if (cols === term.cols && rows === term.rows) return false;
    term.resize(cols, rows);
    return true;
  };
  fit();
  new ResizeObserver(() => { if (fit()) post({ type: 'resize', cols: term.cols, rows: term.rows }); }).observe(host);

  term.onData(data => post({ type: 'input', data }));
  // The project's shortcuts while the terminal has the keys; Ctrl with a letter alone stays the
  // shell's (Ctrl+C, Ctrl+R, ...), so only chords no shell uses go to the window.
  const actions = {
    'ctrl+shift+p': 'explore.commands', 'ctrl+shift+f': 'explore.findInFiles', 'ctrl+shift+e': 'view.project',
    'ctrl+shift+g': 'source.git', 'ctrl+shift+a': 'python.assistant', 'ctrl+shift+s': 'file.saveAll',
    'ctrl+shift+o': 'explore.symbol', 'ctrl+shift+r': 'run.rerun', 'ctrl+shift+n': 'file.newProject', 'ctrl+shift+h': 'file.launcher',
    'ctrl+`': 'python.terminal', 'ctrl+,': 'file.settings', 'ctrl+tab': 'explore.nextTab', 'ctrl+shift+tab': 'explore.previousTab',
    'f5': 'run.run', 'shift+f5': 'run.stop', 'f6': 'run.debug', 'f8': 'run.continue', 'f10': 'run.stepOver', 'f11': 'run.stepInto', 'shift+f11': 'run.stepOut'
  };
  term.attachCustomKeyEventHandler(e => {
    if (e.type !== 'keydown') return true;
    let key = e.key.toLowerCase();
    if (e.code === 'Backquote') key = '`';
    if (e.code === 'Comma') key = ',';
    const combo = (e.ctrlKey ? 'ctrl+' : '') + (e.shiftKey ? 'shift+' : '') + (e.altKey ? 'alt+' : '') + key;
    if (combo === 'ctrl+shift+c') { navigator.clipboard.writeText(term.getSelection()); return false; }
    if (combo === 'ctrl+shift+v' || combo === 'ctrl+v') {
      e.preventDefault();
      navigator.clipboard.readText().then(text => term.paste(text));
      return false;
    }
    if (!actions[combo]) return true;
    e.preventDefault();
    post({ type: 'key', action: actions[combo] });
    return false;
  });

  window.pyTerminal = {
    // Bytes, not text: xterm joins a UTF-8 sequence split across two writes.
    write: base64 => term.write(Uint8Array.from(atob(base64), c => c.charCodeAt(0))),
    theme: json => {
      const c = JSON.parse(json);
      term.options.theme = {
        background: c.bg, foreground: c.fg, cursor: c.cursor, selectionBackground: c.selection,
        black: c.black, red: c.red, green: c.green, yellow: c.yellow, blue: c.blue, magenta: c.magenta, cyan: c.cyan, white: c.white,
        brightBlack: c.brightBlack, brightRed: c.brightRed, brightGreen: c.brightGreen, brightYellow: c.brightYellow,
        brightBlue: c.brightBlue, brightMagenta: c.brightMagenta, brightCyan: c.brightCyan, brightWhite: c.brightWhite
      };
      document.body.style.background = c.bg;
    },
    clear: () => term.clear(),
    reset: () => term.reset(),
    focus: () => term.focus(),
    // The whole buffer with scrollback, trailing blank lines dropped.
    text: () => {
      const buffer = term.buffer.active;
      const lines = [];
      for (let i = 0; i < buffer.length; i++) lines.push(buffer.getLine(i).translateToString(true));
      return lines.join('\n').replace(/\s+$/, '');
    }
  };
  post({ type: 'ready', cols: term.cols, rows: term.rows });
})();
