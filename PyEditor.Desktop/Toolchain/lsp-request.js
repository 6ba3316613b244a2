// Answers one language request (completion, hover, definition, references) with the bundled
// Pyright language server: starts it over stdio, opens the document with the editor's text, asks,
// prints the answer as one JSON object on stdout and shuts the server down.
// The request arrives as JSON on stdin: feature, server (langserver.index.js), root, path, content,
// line and column (both 1-based, as the editor counts), python, extraPaths.
'use strict';
const { spawn } = require('child_process');
const { pathToFileURL, fileURLToPath } = require('url');
const path = require('path');

// Pyright analyses the whole project before answering, so a large project needs this long.
const TIMEOUT_MS = 60000;

function fail(message) {
  // Exiting only once the message is written, so a piped stderr is not cut short.
  process.stderr.write(message + '\n', () => process.exit(1));
}

function readStdin() {
  return new Promise(resolve => {
    const chunks = [];
    process.stdin.on('data', c => chunks.push(c));
    process.stdin.on('end', () => resolve(Buffer.concat(chunks).toString('utf8')));
  });
}

function toLocation(item) {
  // A LocationLink names its target differently from a plain Location.
  const uri = item.targetUri || item.uri;
  const range = item.targetSelectionRange || item.range;
  return { filePath: fileURLToPath(uri), line: range.start.line + 1, column: range.start.character + 1 };
}

function hoverText(contents) {
  if (!contents) return '';
  if (typeof contents === 'string') return contents;
  if (Array.isArray(contents)) return contents.map(hoverText).join('\n\n');
  return contents.value || '';
}

async function main() {
  const request = JSON.parse(await readStdin());
  const methods = {
    completion: 'textDocument/completion',
    hover: 'textDocument/hover',
    definition: 'textDocument/definition',
    references: 'textDocument/references'
  };
  const method = methods[request.feature];
  if (!method) throw new Error('Unsupported language feature: ' + request.feature);

  const server = spawn(process.execPath, [request.server, '--stdio'], { cwd: request.root, stdio: ['pipe', 'pipe', 'pipe'] });
  server.stderr.on('data', () => {});
  server.on('exit', code => fail('The language server stopped (exit code ' + code + ').'));
  setTimeout(() => fail('The language server did not answer within ' + TIMEOUT_MS / 1000 + ' seconds.'), TIMEOUT_MS).unref();

  let nextId = 1;
  const pending = new Map();
  const settings = {
    python: { pythonPath: request.python || undefined },
    'python.analysis': { extraPaths: request.extraPaths || [], diagnosticMode: 'openFilesOnly' }
  };

  function send(message) {
    const body = Buffer.from(JSON.stringify(Object.assign({ jsonrpc: '2.0' }, message)), 'utf8');
    server.stdin.write('Content-Length: ' + body.length + '\r\n\r\n');
    server.stdin.write(body);
  }
  function call(method, params) {
    const id = nextId++;
    send({ id, method, params });
    return new Promise((resolve, reject) => pending.set(id, { resolve, reject }));
  }
  function notify(method, params) { send({ method, params }); }

  function onMessage(message) {
    if (message.id !== undefined && message.method) {
      // The server asks the client for settings and capabilities; only settings carry an answer.
      let result = null;
      if (message.method === 'workspace/configuration') {
        result = message.params.items.map(item => settings[item.section] || {});
      }
      send({ id: message.id, result });
      return;
    }
    if (message.id !== undefined && pending.has(message.id)) {
      const { resolve, reject } = pending.get(message.id);
      pending.delete(message.id);
      if (message.error) reject(new Error(message.error.message));
      else resolve(message.result);
    }
  }

  // Messages arrive as Content-Length framed JSON, possibly split across or joined in chunks.
  let buffer = Buffer.alloc(0);
  server.stdout.on('data', chunk => {
    buffer = Buffer.concat([buffer, chunk]);
    for (;;) {
      const headerEnd = buffer.indexOf('\r\n\r\n');
      if (headerEnd < 0) return;
      const match = /Content-Length: *(\d+)/i.exec(buffer.slice(0, headerEnd).toString('ascii'));
      const length = match ? Number(match[1]) : 0;
      if (buffer.length < headerEnd + 4 + length) return;
      const body = buffer.slice(headerEnd + 4, headerEnd + 4 + length).toString('utf8');
      buffer = buffer.slice(headerEnd + 4 + length);
      onMessage(JSON.parse(body));
    }
  });

  const rootUri = pathToFileURL(request.root).href;
  await call('initialize', {
    processId: process.pid,
    rootUri,
    workspaceFolders: [{ uri: rootUri, name: path.basename(request.root) }],
    capabilities: {
      workspace: { configuration: true, workspaceFolders: true },
      textDocument: {
        completion: { completionItem: { snippetSupport: false, documentationFormat: ['plaintext'] } },
        hover: { contentFormat: ['markdown', 'plaintext'] },
        definition: { linkSupport: false },
        references: {}
      }
    }
  });
  notify('initialized', {});
  notify('workspace/didChangeConfiguration', { settings });
  const uri = pathToFileURL(request.path).href;
  notify('textDocument/didOpen', { textDocument: { uri, languageId: 'python', version: 1, text: request.content } });

  const position = { line: Math.max(request.line - 1, 0), character: Math.max(request.column - 1, 0) };
  const params = { textDocument: { uri }, position };
  if (request.feature === 'references') params.context = { includeDeclaration: true };
  const result = await call(method, params);

  const answer = { definitions: [], references: [], completions: [], hover: null };
  if (request.feature === 'completion') {
    const items = Array.isArray(result) ? result : (result && result.items) || [];
    answer.completions = items.map(i => ({
      label: i.label,
      detail: i.detail || null,
      kind: i.kind || null,
      insertText: (i.textEdit && i.textEdit.newText) || i.insertText || null
    }));
  } else if (request.feature === 'hover') {
    answer.hover = result ? hoverText(result.contents) : null;
  } else {
    const locations = (Array.isArray(result) ? result : result ? [result] : []).map(toLocation);
    answer[request.feature === 'definition' ? 'definitions' : 'references'] = locations;
  }
  server.removeAllListeners('exit');
  process.stdout.write(JSON.stringify(answer), () => {
    // The answer is out; the server is asked to stop, and stopped if it lingers.
    call('shutdown', null).then(() => notify('exit', null), () => {});
    setTimeout(() => { server.kill(); process.exit(0); }, 1000).unref();
    server.on('exit', () => process.exit(0));
  });
}

main().catch(error => fail(error && error.message ? error.message : String(error)));
