// Builds the browser script the preview's library host serves as highlight/highlight.min.js:
// npm's highlight.js ships CommonJS modules only, so its core and the languages of its
// "common" set are wrapped into one script that defines window.hljs.
// Usage: node highlight-bundle.cjs <node_modules/highlight.js> <output file>
'use strict';
const fs = require('fs');
const path = require('path');
const [root, output] = process.argv.slice(2);
const lib = path.join(root, 'lib');
const wrap = file => `load(function (module, exports) {\n${fs.readFileSync(path.join(lib, file), 'utf8')}\n})`;
const registrations = [...fs.readFileSync(path.join(lib, 'common.js'), 'utf8')
  .matchAll(/registerLanguage\('([\w-]+)', require\('\.\/languages\/([\w-]+)'\)\)/g)]
  .map(([, name, file]) => `hljs.registerLanguage(${JSON.stringify(name)}, ${wrap(`languages/${file}.js`)});`);
const script = `(function () {
function load(body) { const module = { exports: {} }; body(module, module.exports); return module.exports; }
const hljs = ${wrap('core.js')};
${registrations.join('\n')}
window.hljs = hljs;
})();
`;
fs.mkdirSync(path.dirname(output), { recursive: true });
fs.writeFileSync(output, script);
