// bridge.js, run as a page runs it, with and without the app's chrome.webview.
const test = require('node:test');
const assert = require('node:assert');
const fs = require('node:fs');
const vm = require('node:vm');
const source = fs.readFileSync(__dirname + '/../src/bridge.js', 'utf8').replace('__VERSION__', '1.2.3');

function page(webview) {
  const window = new EventTarget();
  window.chrome = webview && { webview };
  vm.runInNewContext(source, { window, CustomEvent });
  return window;
}

test('app messages become page events and page calls reach postMessage', () => {
  const webview = new EventTarget();
  const sent = [];
  webview.postMessage = m => sent.push(m);
  const window = page(webview);
  const seen = [];
  window.addEventListener('countycontrol', e => seen.push(e.detail));
  const message = new Event('message');
  message.data = { detail: { t: 'ptt', down: true } };
  webview.dispatchEvent(message);
  assert.deepStrictEqual(seen, [{ t: 'ptt', down: true }]);
  assert.strictEqual(window.countyControl.version, '1.2.3');
  window.countyControl.send('bodycam', { on: true });
  assert.deepStrictEqual(sent.map(m => JSON.stringify(m)), ['{"t":"bodycam","on":true}']);
});

test('outside the app it does nothing', () => {
  assert.strictEqual(page(undefined).countyControl, undefined);
});
